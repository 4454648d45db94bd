// Part of the Revit stand-in (Revit cannot be had here): reads a JSON model file into a Document. Lengths in the
// file are millimetres; inside, as in Revit, feet. Each section of the file is read by a method marked
// [ModelSection(name, order)], here or beside the stand-in type it creates, in order.
//
// {
//   "title": "Box", "trueNorthDegrees": 0,
//   "levels": [ { "name": "Level 1", "elevation": 0 } ],
//   "wallTypes": [ { "name": "Ext 300", "width": 300, "function": "Exterior", "kind": "Basic" } ],
//   "walls": [ { "name": "S", "type": "Ext 300", "level": "Level 1", "start": [0, 0], "end": [12000, 0], "height": 3000,
//                "baseOffset": 0, "flipped": false, "params": { "Comments": "" } } ],
//   "families": [ { "category": "Doors", "name": "Single", "types": [ { "name": "D900", "params": { "Width": 900, "Height": 2100 } } ] } ],
//   "instances": [ { "type": "Single:D900", "host": "S", "at": [3000, 0], "sill": 0, "level": "Level 1" } ],
//   "floorTypes": [...], "floors": [ { "type": "...", "level": "...", "outline": [[x, y], ...], "offset": 0 } ],
//   "rooms": [ { "name": "Living", "number": "1", "level": "Level 1", "at": [x, y] } ],
//   "textNoteTypes": [ { "name": "2.5mm", "size": 2.5 } ], "dimensionTypes": [ { "name": "Linear" } ],
//   "filledRegionTypes": [ { "name": "Solid" } ], "viewportTypes": [ { "name": "Title w Line" } ],
//   "views": [ { "type": "FloorPlan", "name": "Level 1", "level": "Level 1", "scale": 100, "crop": [[x0, y0], [x1, y1]] } ],
//   "activeView": "Level 1"
// }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.Model
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModelSectionAttribute : Attribute
    {
        public ModelSectionAttribute(string name, int order) { Name = name; Order = order; }
        public string Name { get; }
        public int Order { get; }
    }

    public static class ModelFile
    {
        public const double MmPerFoot = 304.8;

        /// <summary>What the sections read so far, for later sections to look up by name.</summary>
        internal sealed class Context
        {
            public Document Doc;
            public JObject Root;
            public readonly Dictionary<string, Element> Named = new Dictionary<string, Element>(StringComparer.OrdinalIgnoreCase);

            public T Find<T>(string name) where T : Element
            {
                if (name == null) return null;
                if (Named.TryGetValue(typeof(T).Name + ":" + name, out Element e)) return (T)e;
                return Doc.AllElements.OfType<T>().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            }

            public T Need<T>(string name) where T : Element => Find<T>(name) ?? throw new InvalidDataException("Model file: no " + typeof(T).Name + " named '" + name + "'.");

            public void Name(Element e, string key) { if (!string.IsNullOrEmpty(key)) Named[e.GetType().Name + ":" + key] = e; }
        }

        internal static double Ft(JToken mm) => mm == null || mm.Type == JTokenType.Null ? 0 : (double)mm / MmPerFoot;

        internal static XYZ Point(JToken p, double z = 0)
        {
            JArray a = (JArray)p;
            return new XYZ((double)a[0] / MmPerFoot, (double)a[1] / MmPerFoot, a.Count > 2 ? (double)a[2] / MmPerFoot : z);
        }

        public static Document Open(Autodesk.Revit.ApplicationServices.Application app, string path)
        {
            if (!File.Exists(path)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The model file does not exist: " + path);
            JObject root = JObject.Parse(File.ReadAllText(path));
            Document doc = Empty(app, path);
            if (root["title"] != null) doc.Title = (string)root["title"];
            Context ctx = new Context { Doc = doc, Root = root };
            var readers = typeof(ModelFile).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                .Select(m => new { Method = m, Attr = m.GetCustomAttribute<ModelSectionAttribute>() })
                .Where(x => x.Attr != null).OrderBy(x => x.Attr.Order).ToList();
            foreach (var r in readers)
            {
                JToken section = root[r.Attr.Name];
                if (section != null) r.Method.Invoke(null, new object[] { ctx, section });
            }
            string active = (string)root["activeView"];
            if (active != null) doc.ActiveView = ctx.Need<View>(active);
            else doc.ActiveView = doc.AllElements.OfType<ViewPlan>().FirstOrDefault();
            return doc;
        }

        /// <summary>A document with what every project template holds: view types, project information and location.</summary>
        internal static Document Empty(Autodesk.Revit.ApplicationServices.Application app, string path)
        {
            Document doc = new Document(app, path);
            foreach (ViewFamily f in new[] { ViewFamily.FloorPlan, ViewFamily.CeilingPlan, ViewFamily.StructuralPlan, ViewFamily.Section, ViewFamily.Detail, ViewFamily.Elevation, ViewFamily.Drafting, ViewFamily.Legend, ViewFamily.Schedule, ViewFamily.Sheet, ViewFamily.ThreeDimensional })
                doc.Register(new ViewFamilyType(doc, f, DefaultTypeName(f)));
            doc.Register(new ProjectInfo(doc));
            doc.Register(new ProjectLocation(doc, 0));
            doc.Register(new SunAndShadowSettings(doc));
            return doc;
        }

        private static string DefaultTypeName(ViewFamily f)
        {
            switch (f)
            {
                case ViewFamily.FloorPlan: return "Floor Plan";
                case ViewFamily.CeilingPlan: return "Ceiling Plan";
                case ViewFamily.StructuralPlan: return "Structural Plan";
                case ViewFamily.Section: return "Building Section";
                case ViewFamily.Detail: return "Detail View";
                case ViewFamily.Elevation: return "Building Elevation";
                case ViewFamily.Drafting: return "Drafting View";
                case ViewFamily.ThreeDimensional: return "3D View";
                default: return f.ToString();
            }
        }

        internal static void ApplyParams(Element e, JToken p)
        {
            if (!(p is JObject o)) return;
            foreach (JProperty prop in o.Properties())
            {
                object v;
                switch (prop.Value.Type)
                {
                    case JTokenType.Integer:
                    case JTokenType.Float:
                        // Numbers are lengths in millimetres unless the element declares an integer parameter.
                        Parameter existing = e.LookupParameter(prop.Name);
                        v = existing != null && existing.StorageType == StorageType.Integer ? (object)(int)prop.Value : (double)prop.Value / MmPerFoot;
                        break;
                    case JTokenType.Boolean: v = (bool)prop.Value ? 1 : 0; break;
                    default: v = (string)prop.Value; break;
                }
                Parameter param = e.LookupParameter(prop.Name);
                if (param != null && !param.IsReadOnly && e.paramDefs.TryGetValue(prop.Name, out Parameter.Def def) && def.Setter != null) def.Setter(e, v);
                else e.values[prop.Name] = v;
            }
        }

        [ModelSection("trueNorthDegrees", 5)]
        private static void ReadTrueNorth(Context ctx, JToken t) => ctx.Doc.ActiveProjectLocation.angle = (double)t * Math.PI / 180;

        [ModelSection("projectInformation", 6)]
        private static void ReadProjectInformation(Context ctx, JToken t) => ApplyParams(ctx.Doc.ProjectInformation, t);

        [ModelSection("levels", 10)]
        private static void ReadLevels(Context ctx, JToken t)
        {
            foreach (JObject o in t) ctx.Doc.Register(new Level(ctx.Doc, (string)o["name"], Ft(o["elevation"])));
        }

        [ModelSection("wallTypes", 20)]
        private static void ReadWallTypes(Context ctx, JToken t)
        {
            foreach (JObject o in t)
            {
                WallKind kind = o["kind"] != null ? (WallKind)Enum.Parse(typeof(WallKind), (string)o["kind"], true) : WallKind.Basic;
                WallFunction fn = o["function"] != null ? (WallFunction)Enum.Parse(typeof(WallFunction), (string)o["function"], true) : WallFunction.Exterior;
                WallType wt = ctx.Doc.Register(new WallType(ctx.Doc, (string)o["name"], kind, Ft(o["width"]), fn));
                ApplyParams(wt, o["params"]);
            }
        }

        [ModelSection("floorTypes", 20)]
        private static void ReadFloorTypes(Context ctx, JToken t)
        {
            foreach (JObject o in t) ApplyParams(ctx.Doc.Register(new FloorType(ctx.Doc, (string)o["name"], Ft(o["thickness"]))), o["params"]);
        }

        [ModelSection("textNoteTypes", 20)]
        private static void ReadTextNoteTypes(Context ctx, JToken t)
        {
            foreach (JObject o in t) ApplyParams(ctx.Doc.Register(new TextNoteType(ctx.Doc, (string)o["name"], Ft(o["size"] ?? 2.5))), o["params"]);
        }

        [ModelSection("dimensionTypes", 20)]
        private static void ReadDimensionTypes(Context ctx, JToken t)
        {
            foreach (JObject o in t)
            {
                DimensionStyleType st = o["style"] != null ? (DimensionStyleType)Enum.Parse(typeof(DimensionStyleType), (string)o["style"], true) : DimensionStyleType.Linear;
                ApplyParams(ctx.Doc.Register(new DimensionType(ctx.Doc, (string)o["name"], st)), o["params"]);
            }
        }

        [ModelSection("filledRegionTypes", 20)]
        private static void ReadFilledRegionTypes(Context ctx, JToken t)
        {
            foreach (JObject o in t) ApplyParams(ctx.Doc.Register(new FilledRegionType(ctx.Doc, (string)o["name"])), o["params"]);
        }

        [ModelSection("viewportTypes", 20)]
        private static void ReadViewportTypes(Context ctx, JToken t)
        {
            foreach (JObject o in t)
            {
                ElementType vt = ctx.Doc.Register(new ElementType(ctx.Doc) { name = (string)o["name"], familyName = "Viewport" });
                vt.category = ctx.Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Viewports);
                vt.DeclareStored(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL, StorageType.Integer, 1);
                vt.DeclareStored(BuiltInParameter.VIEWPORT_ATTR_SHOW_EXTENSION_LINE, StorageType.Integer, 1);
                vt.DeclareStored(BuiltInParameter.VIEWPORT_ATTR_LABEL_TAG, StorageType.ElementId, ElementId.InvalidElementId);
            }
        }

        [ModelSection("families", 30)]
        private static void ReadFamilies(Context ctx, JToken t)
        {
            foreach (JObject o in t)
            {
                Category cat = ctx.Doc.Settings.Categories.get_Item((string)o["category"]) ?? ctx.Doc.Settings.Categories.get_Item((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), "OST_" + ((string)o["category"]).Replace(" ", "")));
                Family fam = ctx.Doc.Register(new Family(ctx.Doc, (string)o["name"], cat));
                foreach (JObject ty in o["types"] ?? new JArray())
                {
                    FamilySymbol s = ctx.Doc.Register(new FamilySymbol(ctx.Doc, fam, (string)ty["name"]));
                    ApplyParams(s, ty["params"]);
                    ctx.Name(s, fam.Name + ":" + s.Name);
                }
            }
        }

        [ModelSection("walls", 40)]
        private static void ReadWalls(Context ctx, JToken t)
        {
            foreach (JObject o in t)
            {
                Level level = ctx.Need<Level>((string)o["level"]);
                Curve c = Line.CreateBound(Point(o["start"], level.Elevation), Point(o["end"], level.Elevation));
                Wall w = ctx.Doc.Register(new Wall(ctx.Doc, c, ctx.Need<WallType>((string)o["type"]), level, Ft(o["height"] ?? 3000))
                {
                    baseOffset = Ft(o["baseOffset"]),
                    flipped = (bool?)o["flipped"] ?? false,
                    structural = (bool?)o["structural"] ?? false
                });
                if (o["topLevel"] != null) { w.topLevelId = ctx.Need<Level>((string)o["topLevel"]).Id; w.topOffset = Ft(o["topOffset"]); }
                ApplyParams(w, o["params"]);
                ctx.Name(w, (string)o["name"]);
            }
        }

        [ModelSection("floors", 40)]
        private static void ReadFloors(Context ctx, JToken t)
        {
            foreach (JObject o in t)
            {
                Level level = ctx.Need<Level>((string)o["level"]);
                List<XYZ> outline = ((JArray)o["outline"]).Select(p => Point(p, level.Elevation)).ToList();
                Floor f = ctx.Doc.Register(new Floor(ctx.Doc, ctx.Need<FloorType>((string)o["type"]), level, new List<List<XYZ>> { outline }, Ft(o["offset"])));
                ApplyParams(f, o["params"]);
                ctx.Name(f, (string)o["name"]);
            }
        }

        /// <summary>Family instances: hosted ones sit on their wall's location line at "at", raised by "sill".</summary>
        [ModelSection("instances", 50)]
        private static void ReadInstances(Context ctx, JToken t)
        {
            foreach (JObject o in t)
            {
                FamilySymbol s = ctx.Need<FamilySymbol>((string)o["type"]);
                Wall host = o["host"] != null ? ctx.Need<Wall>((string)o["host"]) : null;
                Level level = o["level"] != null ? ctx.Need<Level>((string)o["level"]) : host != null ? ctx.Doc.GetElement(host.LevelId) as Level : null;
                double baseZ = host != null ? host.BaseZ : level?.Elevation ?? 0;
                XYZ at = Point(o["at"], baseZ);
                if (host != null) at = host.Curve.Project(at).XYZPoint;
                at = new XYZ(at.X, at.Y, baseZ + Ft(o["sill"]));
                FamilyInstance fi = ctx.Doc.Register(new FamilyInstance(ctx.Doc, s, at, host, level));
                if ((bool?)o["facingFlipped"] == true) fi.facingFlipped = true;
                if ((bool?)o["handFlipped"] == true) fi.handFlipped = true;
                if (o["rotationDegrees"] != null) ((LocationPoint)fi.location).rotation = (double)o["rotationDegrees"] * Math.PI / 180;
                ApplyParams(fi, o["params"]);
                ctx.Name(fi, (string)o["name"]);
            }
        }

        [ModelSection("rooms", 60)]
        private static void ReadRooms(Context ctx, JToken t)
        {
            foreach (JObject o in t)
            {
                Level level = ctx.Need<Level>((string)o["level"]);
                var room = ctx.Doc.Register(new Autodesk.Revit.DB.Architecture.Room(ctx.Doc, level, Point(o["at"], level.Elevation), (string)o["name"], (string)o["number"]));
                ApplyParams(room, o["params"]);
            }
        }

        [ModelSection("views", 70)]
        private static void ReadViews(Context ctx, JToken t)
        {
            foreach (JObject o in t)
            {
                string type = (string)o["type"];
                string name = (string)o["name"];
                View v;
                switch (type)
                {
                    case "FloorPlan":
                    case "CeilingPlan":
                    case "EngineeringPlan":
                        ViewType vt = (ViewType)Enum.Parse(typeof(ViewType), type);
                        ViewFamily fam = vt == ViewType.CeilingPlan ? ViewFamily.CeilingPlan : vt == ViewType.EngineeringPlan ? ViewFamily.StructuralPlan : ViewFamily.FloorPlan;
                        v = new ViewPlan(ctx.Doc, vt, name, ctx.Need<Level>((string)o["level"]))
                        {
                            typeId = ctx.Doc.AllElements.OfType<ViewFamilyType>().First(f => f.ViewFamily == fam).Id
                        };
                        if (o["crop"] != null)
                        {
                            double z = ((ViewPlan)v).GenLevel.Elevation;
                            v.cropBox = new BoundingBoxXYZ { Min = Point(o["crop"][0], z - 100), Max = Point(o["crop"][1], z + 100) };
                            v.cropBoxActive = true;
                        }
                        break;
                    case "Section":
                    case "Elevation":
                    case "Detail":
                        // "origin" and "direction" (the way the view looks) in plan, "width", "bottom"/"top" (model
                        // heights) and "depth" give the crop box.
                        XYZ origin = Point(o["origin"]);
                        XYZ look = new XYZ((double)o["direction"][0], (double)o["direction"][1], 0).Normalize();
                        XYZ right = new XYZ(look.Y, -look.X, 0);
                        Transform tr = Transform.Identity;
                        tr.Origin = new XYZ(origin.X, origin.Y, 0);
                        tr.BasisX = right; tr.BasisY = XYZ.BasisZ; tr.BasisZ = look.Negate();
                        double hw = Ft(o["width"] ?? 20000) / 2;
                        BoundingBoxXYZ box = new BoundingBoxXYZ
                        {
                            Transform = tr,
                            Min = new XYZ(-hw, Ft(o["bottom"] ?? -1000), -Ft(o["depth"] ?? 10000)),
                            Max = new XYZ(hw, Ft(o["top"] ?? 6000), 0)
                        };
                        ViewType st = (ViewType)Enum.Parse(typeof(ViewType), type);
                        ViewFamily sf = st == ViewType.Section ? ViewFamily.Section : st == ViewType.Elevation ? ViewFamily.Elevation : ViewFamily.Detail;
                        v = new ViewSection(ctx.Doc, st, name, box) { typeId = ctx.Doc.AllElements.OfType<ViewFamilyType>().First(f => f.ViewFamily == sf).Id };
                        break;
                    default:
                        throw new InvalidDataException("Model file: unknown view type '" + type + "'.");
                }
                if (o["scale"] != null) v.scale = (int)o["scale"];
                if ((bool?)o["template"] == true) v.isTemplate = true;
                ctx.Doc.Register(v);
                if (v is ViewSection section && section.ViewType != ViewType.Elevation) ctx.Doc.Register(new ViewerMarker(ctx.Doc, section));
                ApplyParams(v, o["params"]);
                ctx.Name(v, name);
            }
        }
    }
}
