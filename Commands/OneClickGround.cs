/*
 * Caches three values per section element id: the ground floor element id, a scan boundary in feet
 * and a signature string, each in its own static dictionary. CacheResult writes all three, and
 * InvalidateSection removes all three. TryGetCachedEntry and GetReusableManualGroundSlabElementId
 * read them back. GetLastConsumedResultId reports the floor id passed to the latest CacheResult
 * call, even when that call's ids were rejected. ResolveFloor hands the floor lookup to
 * SectionEnhancementCommand.
 */
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Commands
{
    internal static class OneClickGround
    {
        private static readonly Dictionary<long, long> _sectionToGroundFloorId = new Dictionary<long, long>();
        private static readonly Dictionary<long, double> _sectionToScanBoundaryFt = new Dictionary<long, double>();
        private static readonly Dictionary<long, string> _sectionToSignature = new Dictionary<long, string>();

        /// <summary>
        /// CacheResult sets this before it checks its ids, so it can hold zero or a negative id.
        /// </summary>
        private static long _lastConsumedResultId;

        public static long GetLastConsumedResultId()
        {
            return _lastConsumedResultId;
        }

        private static void SetLastConsumedResultId(long value)
        {
            _lastConsumedResultId = value;
        }

        public static long GetReusableManualGroundSlabElementId(long sectionElementId)
        {
            long floorId;
            // Returns 0 when nothing is cached for the section.
            return _sectionToGroundFloorId.TryGetValue(sectionElementId, out floorId) ? floorId : 0L;
        }

        public static bool TryGetCachedEntry(
            long sectionElementId,
            out long floorElementId,
            out double scanBoundaryFt,
            out string signature)
        {
            floorElementId = 0L;
            scanBoundaryFt = double.NaN;
            signature = "";

            // A missing entry or a stored id of zero or less returns false, with scanBoundaryFt
            // left as NaN and signature left empty.
            if (!_sectionToGroundFloorId.TryGetValue(sectionElementId, out floorElementId) || floorElementId <= 0)
            {
                return false;
            }

            // When no boundary is stored, TryGetValue sets scanBoundaryFt to 0, not NaN.
            _sectionToScanBoundaryFt.TryGetValue(sectionElementId, out scanBoundaryFt);
            _sectionToSignature.TryGetValue(sectionElementId, out signature);
            if (signature == null)
            {
                signature = "";
            }

            return true;
        }

        public static void InvalidateSection(long sectionElementId)
        {
            // Only zero is skipped, so a negative id still runs the removals, though CacheResult
            // never stores one.
            if (sectionElementId == 0L)
            {
                return;
            }

            _sectionToGroundFloorId.Remove(sectionElementId);
            _sectionToScanBoundaryFt.Remove(sectionElementId);
            _sectionToSignature.Remove(sectionElementId);
        }

        public static void CacheResult(
            long sectionElementId,
            long floorElementId,
            double scanBoundaryFt,
            string signature)
        {
            SetLastConsumedResultId(floorElementId);

            if (sectionElementId <= 0 || floorElementId <= 0)
            {
                return;
            }

            _sectionToGroundFloorId[sectionElementId] = floorElementId;
            _sectionToScanBoundaryFt[sectionElementId] = scanBoundaryFt;
            // A null signature is stored as empty, so a cached entry never yields null.
            _sectionToSignature[sectionElementId] = signature ?? "";
        }

        public static Floor ResolveFloor(Document doc, ViewSection section, out string error)
        {
            return SectionEnhancementCommand.ResolveOneClickGroundSlabManualEquivalent(doc, section, out error);
        }
    }
}
