// Stand-in for Revit's SunAndShadowSettings (Revit cannot be had here): the project's sun settings, one per
// project, that views show shadows by.
namespace Autodesk.Revit.DB
{
    public enum SunAndShadowType { StillImage = 0, OneDayStudy = 1, MultiDayStudy = 2, Lighting = 3 }

    public class SunAndShadowSettings : Element
    {
        internal SunAndShadowType type = SunAndShadowType.StillImage;

        internal SunAndShadowSettings(Document d) : base(d) { name = "Sun Settings"; }

        public SunAndShadowType SunAndShadowType { get => type; set { Modify(); type = value; } }
    }
}
