// Stand-in for Revit's ProjectInfo, ProjectLocation, ProjectPosition and Units (Revit cannot be had here).
using System;

namespace Autodesk.Revit.DB
{
    public class ProjectInfo : Element
    {
        internal ProjectInfo(Document d) : base(d)
        {
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_ProjectInformation);
            name = "Project Information";
        }

        public string Number { get => GetValue("Project Number", ""); set { Modify(); values["Project Number"] = value; } }
        public string ClientName { get => GetValue("Client Name", ""); set { Modify(); values["Client Name"] = value; } }
        public string Address { get => GetValue("Project Address", ""); set { Modify(); values["Project Address"] = value; } }
        public string Status { get => GetValue("Project Status", ""); set { Modify(); values["Project Status"] = value; } }
        public string IssueDate { get => GetValue("Project Issue Date", ""); set { Modify(); values["Project Issue Date"] = value; } }
        public string OrganizationName { get => GetValue("Organization Name", ""); set { Modify(); values["Organization Name"] = value; } }
        public string Author { get => GetValue("Author", ""); set { Modify(); values["Author"] = value; } }
        public string BuildingName { get => GetValue("Building Name", ""); set { Modify(); values["Building Name"] = value; } }
    }

    /// <summary>The project's location; its position's angle is the rotation from project north to true north.</summary>
    public class ProjectLocation : Element
    {
        internal double angle;

        internal ProjectLocation(Document d, double angleToTrueNorth) : base(d)
        {
            name = "Internal";
            angle = angleToTrueNorth;
        }

        /// <summary>
        /// The point is ignored and the east-west, north-south and elevation offsets are always
        /// zero in this stub; Revit gives the shared-coordinate position at that point.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point) => new ProjectPosition(0, 0, 0, angle);
        /// <summary>
        /// Only the angle is kept; the point and the offsets are ignored, unlike Revit, which
        /// stores the whole position.
        /// </summary>
        public void SetProjectPosition(XYZ point, ProjectPosition position) { Modify(); angle = position.Angle; }
    }

    public class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle;
        }

        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        public double Angle { get; set; }
    }

    public enum UnitSystem { Imperial = 0, Metric = 1 }

    public class Units
    {
        public Units(UnitSystem system) { System = system; }
        internal UnitSystem System { get; }
        /// <summary>
        /// Always millimetres whatever the spec or unit system, unlike Revit, which gives the
        /// project's format options for that spec.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) => new FormatOptions(UnitTypeId.Millimeters);
    }
}
