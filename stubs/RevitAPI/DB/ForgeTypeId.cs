// Stand-in for Revit's ForgeTypeId, UnitTypeId and UnitUtils (Revit cannot be had here): unit identifiers and
// conversion between feet (Revit's internal length unit) and display units.
using System;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId other) => other != null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters => new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Meters => new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Feet => new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Degrees => new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
        public static ForgeTypeId Radians => new ForgeTypeId("autodesk.unit.unit:radians-1.0.1");
    }

    public static class UnitUtils
    {
        private static double FeetPer(ForgeTypeId unit)
        {
            if (unit == UnitTypeId.Millimeters) return 1 / 304.8;
            if (unit == UnitTypeId.Meters) return 1 / 0.3048;
            if (unit == UnitTypeId.Degrees) return Math.PI / 180;
            // Every unit not named above converts 1:1 in this stub, so inches or centimeters pass
            // through unchanged, unlike Revit, which scales each unit by its own factor.
            return 1;
        }

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * FeetPer(unitTypeId);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / FeetPer(unitTypeId);
    }
}
