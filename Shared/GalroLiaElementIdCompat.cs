/*
 * Converts between Revit ElementId and long through the 32-bit IntegerValue, so ids can be stored
 * and compared as longs. A null id reads as 0.
 */
using System;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    public static class GalroLiaElementIdCompat
    {
        public static long GetValue(this ElementId id)
        {
            if (id == null)
                return 0L;
            return id.IntegerValue;
        }

        public static ElementId Create(long value)
        {
            // The int-based constructor cannot hold larger values, so out-of-range values throw
            // here instead of being truncated.
            if (value > int.MaxValue || value < int.MinValue)
                throw new OverflowException("ElementId value out of Int32 range for Revit 2021: " + value);
            return new ElementId((int)value);
        }

        public static bool CategoryIdEquals(this ElementId id, BuiltInCategory category)
        {
            if (id == null)
                return false;
            return GetValue(id) == (int)category;
        }
    }
}
