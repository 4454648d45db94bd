// Stand-in for Revit's RoomTagType (Revit cannot be had here): a room tag family type; the model file's
// "roomTagTypes" (names) load them into a "Room Tag" family.
using Autodesk.Revit.Model;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB.Architecture
{
    public class RoomTagType : FamilySymbol
    {
        internal RoomTagType(Document d, Family family, string name) : base(d, family, name) { }

        [ModelSection("roomTagTypes", 35)]
        private static void ReadRoomTagTypes(ModelFile.Context ctx, JToken t)
        {
            Family family = ctx.Doc.Register(new Family(ctx.Doc, "Room Tag", ctx.Doc.Settings.Categories.get_Item(BuiltInCategory.OST_RoomTags)));
            foreach (JObject o in t) ModelFile.ApplyParams(ctx.Doc.Register(new RoomTagType(ctx.Doc, family, (string)o["name"])), o["params"]);
        }
    }
}
