/*
 * Makes sure a Wall instance parameter named "CD Panel Count" exists, and writes panel counts into
 * it. TryEnsureBound must run first, inside a transaction the caller opens. It points the
 * application at a generated shared-parameter file, takes the definition from that file, and binds
 * it to the Walls category. Afterwards it puts back the application's shared-parameter path.
 * TrySetPanelCount and Lookup then find the parameter on each element by name only, so they work
 * whether the binding came from this code or already existed.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Fixed shared parameter for curtain wall panel counts.
    /// Created once in the GalroLia parameter group; bound to Walls only.
    /// Never changes ALL_MODEL_MARK / TypeMark / IfcTag / IFC semantic fields.
    /// </summary>
    public static class GalroLiaCurtainWallPanelCountParameter
    {
        public const string ParameterName = "CD Panel Count";
        public const string SharedGroupName = "GalroLia";
        /// <summary>
        /// The same GUID gives the temp file name, the PARAM row in that file and the definition's
        /// GUID, so repeated runs reuse one file and one definition.
        /// </summary>
        public static readonly Guid SharedParameterGuid = new Guid("B4E8C2A1-7D3F-4E9B-9A12-6F5D8C0E1A27");

        /// <summary>
        /// Ensures the "CD Panel Count" shared parameter exists and is bound to Wall
        /// instances. Safe to call repeatedly: single shared-parameter file link and
        /// a single instance binding. Returns false if the API refuses (e.g. read-only).
        /// </summary>
        public static bool TryEnsureBound(Document doc, out string failureReason)
        {
            failureReason = null;
            if (doc == null)
            {
                failureReason = "NoDocument";
                return false;
            }
            try
            {
                // An existing binding is matched by name alone, so any binding called "CD Panel
                // Count" counts as done and the shared-parameter file is never touched.
                if (FindExistingDefinition(doc) != null)
                    return true;

                Autodesk.Revit.ApplicationServices.Application app = doc.Application;
                if (app == null)
                {
                    failureReason = "NoApplication";
                    return false;
                }

                // The original path is kept so the finally block can restore it. Null becomes
                // empty, and an empty path is never written back, so the temp file then stays as
                // the application's shared-parameter file.
                string originalSpFile = app.SharedParametersFilename ?? "";
                string tempSpFile = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    "GalroLia_SharedParams_" + SharedParameterGuid.ToString("N") + ".txt");

                try
                {
                    // The file is written only when missing. An existing file at that path is
                    // reused as it is, which is why the group and definition lookups below can
                    // still find nothing and fall back to creating them.
                    if (!System.IO.File.Exists(tempSpFile))
                    {
                        using (System.IO.StreamWriter sw = System.IO.File.CreateText(tempSpFile))
                        {
                            sw.WriteLine("# This is a Revit shared parameter file.");
                            sw.WriteLine("*META\tVERSION\tMINVERSION");
                            sw.WriteLine("META\t2\t1");
                            sw.WriteLine("*GROUP\tID\tNAME");
                            sw.WriteLine("GROUP\t1\t" + SharedGroupName);
                            sw.WriteLine("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE");
                            sw.WriteLine("PARAM\t" + SharedParameterGuid.ToString() + "\t" + ParameterName
                                + "\tINTEGER\t\t1\t1\tGalroLia curtain wall panel count\t1");
                        }
                    }
                    // OpenSharedParameterFile reads whatever SharedParametersFilename names, so
                    // the path has to be switched before that call.
                    app.SharedParametersFilename = tempSpFile;
                    DefinitionFile defFile = app.OpenSharedParameterFile();
                    if (defFile == null)
                    {
                        failureReason = "OpenSharedParameterFileFailed";
                        return false;
                    }

                    DefinitionGroup grp = defFile.Groups[SharedGroupName];
                    if (grp == null)
                        grp = defFile.Groups.Create(SharedGroupName);

                    Definition def = grp.Definitions[ParameterName];
                    if (def == null)
                    {
                        ExternalDefinitionCreationOptions opt =
                            new ExternalDefinitionCreationOptions(ParameterName, ParameterType.Integer);
                        opt.GUID = SharedParameterGuid;
                        opt.Visible = true;
                        opt.UserModifiable = true;
                        opt.Description = "GalroLia curtain wall panel count";
                        def = grp.Definitions.Create(opt);
                    }
                    // Creation can return null, so this catches a failed create as well as a
                    // failed lookup.
                    if (def == null)
                    {
                        failureReason = "DefinitionCreateFailed";
                        return false;
                    }

                    Category walls = doc.Settings.Categories[BuiltInCategory.OST_Walls];
                    if (walls == null)
                    {
                        failureReason = "WallsCategoryMissing";
                        return false;
                    }

                    // The category set holds only Walls, so the instance binding adds the
                    // parameter to wall elements only.
                    CategorySet cats = app.Create.NewCategorySet();
                    cats.Insert(walls);

                    InstanceBinding ib = app.Create.NewInstanceBinding(cats);
                    BindingMap bm = doc.ParameterBindings;
                    // Insert can return false; ReInsert then replaces any binding the map holds
                    // for this definition with the Walls instance binding.
                    if (!bm.Contains(def))
                    {
                        if (!bm.Insert(def, ib, BuiltInParameterGroup.PG_DATA))
                            bm.ReInsert(def, ib, BuiltInParameterGroup.PG_DATA);
                    }

                    // Success is checked again after binding: either the binding map now lists the
                    // name, or the first wall in the document exposes the parameter.
                    return FindExistingDefinition(doc) != null || LookupOnAnyWall(doc) != null;
                }
                finally
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(originalSpFile))
                            app.SharedParametersFilename = originalSpFile;
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Any API exception, such as one thrown when there is no open transaction, becomes
                // a false result whose reason is the exception message.
                failureReason = ex.Message ?? "EnsureBoundException";
                return false;
            }
        }

        /// <summary>
        /// Converts the count to the parameter's storage type. For example, 12 is stored as the
        /// integer 12, the double 12.0 or the string "12". A missing, read-only or ElementId-typed
        /// parameter, or an exception from Set, returns false.
        /// </summary>
        public static bool TrySetPanelCount(Wall wall, int panelCount)
        {
            if (wall == null)
                return false;
            Parameter p = wall.LookupParameter(ParameterName);
            if (p == null || p.IsReadOnly)
                return false;
            try
            {
                if (p.StorageType == StorageType.Integer)
                {
                    p.Set(panelCount);
                    return true;
                }
                if (p.StorageType == StorageType.Double)
                {
                    p.Set((double)panelCount);
                    return true;
                }
                if (p.StorageType == StorageType.String)
                {
                    p.Set(panelCount.ToString());
                    return true;
                }
            }
            catch { }
            return false;
        }

        public static Parameter Lookup(Element element)
        {
            if (element == null)
                return null;
            // Matches by parameter name, so any parameter named "CD Panel Count" on the element is
            // returned, shared or not.
            return element.LookupParameter(ParameterName);
        }

        /// <summary>
        /// Finds an existing binding for the panel-count definition by name scan.
        /// </summary>
        private static Definition FindExistingDefinition(Document doc)
        {
            if (doc == null)
                return null;
            try
            {
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                while (it.MoveNext())
                {
                    Definition d = it.Key;
                    if (d != null && string.Equals(d.Name, ParameterName, StringComparison.OrdinalIgnoreCase))
                        return d;
                }
            }
            catch { }
            return null;
        }

        private static Parameter LookupOnAnyWall(Document doc)
        {
            try
            {
                // Only the first wall the collector yields is checked. A document with no walls
                // gives null.
                Wall w = new FilteredElementCollector(doc).OfClass(typeof(Wall))
                    .Cast<Wall>().FirstOrDefault();
                if (w == null)
                    return null;
                return w.LookupParameter(ParameterName);
            }
            catch
            {
                return null;
            }
        }
    }
}
