/*
 * Declares the data holders that the sheet engine fills in and passes around: title block
 * geometry, viewport alignment and grid rows, measured groups, the global packing result and the
 * adaptive production outcome. Every member declared here is a field, and there are no methods, so
 * any rule about these values lives in the code that writes them. Public types are nested in the
 * static engine class so callers reach them through it. The private types are usable only inside
 * the engine.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    public static partial class ArchitecturalSheetEngine
    {
        public sealed partial class TitleBlockGeometry
        {
            /// <summary>
            /// Both corners start at the origin, so an unset box is a zero-size box at the origin
            /// rather than null.
            /// </summary>
            public XYZ TitleBlockBBoxMin = XYZ.Zero;
            public XYZ TitleBlockBBoxMax = XYZ.Zero;
            /// <summary>
            /// Holds "Ambiguous" until placement detection stores another value.
            /// </summary>
            public string DetectedPlacement = "Ambiguous";
            /// <summary>Drawing usable area read out of the title block alone (NOT the sheet box).</summary>
            public SheetRectFt UsableDrawing = new SheetRectFt();
            /// <summary>
            /// Starts as an empty string rather than null, so it can be appended or logged without
            /// a check.
            /// </summary>
            public string Method = "";
            /// <summary>Source title block instance id (if any).</summary>
            public ElementId TitleBlockInstanceId = ElementId.InvalidElementId;
        }

        public sealed class FloorPlanRowAlignmentRow
        {
            /// <summary>
            /// Starts as InvalidElementId rather than null, so an unfilled row still has a
            /// comparable id.
            /// </summary>
            public ElementId ViewId = ElementId.InvalidElementId;
            public string ViewName = "";
            public double ViewportWidthMm;
            public double ViewportHeightMm;
            public double TopBeforeMm;
            public double TopAfterMm;
            public double CommonTopMm;
            public double HorizontalGapToPreviousMm;
            public bool Aligned;
        }

        public sealed class ElevationGridRow
        {
            /// <summary>
            /// Like the alignment row, the id defaults to InvalidElementId and the name to an empty
            /// string.
            /// </summary>
            public ElementId ViewId = ElementId.InvalidElementId;
            public string ViewName = "";
            public int Row;
            public int Column;
            public double ViewportWidthMm;
            public double ViewportHeightMm;
            public double FinalCentreX;
            public double FinalCentreY;
        }

        private sealed class MeasuredViewportRow
        {
            /// <summary>
            /// Unlike the public rows, these ids and the name have no initializer and stay null
            /// until assigned.
            /// </summary>
            public ElementId ViewId;
            public ElementId ViewportId;
            public string ViewName;
            public double WidthMm;
            public double HeightMm;
            public double CentreX;
            public double CentreY;
        }

        private sealed class GroupMeasurement
        {
            /// <summary>
            /// Defaults to false, so a measurement that is never filled reads as an absent group.
            /// </summary>
            public bool Present;
            public double WidthMm;
            public double HeightMm;
            public string Name = "";
        }

        /// <summary>One measured group handed to the global packer; only required groups with a size take part.</summary>
        private sealed class GroupSpecEntry
        {
            public string GroupName = "";
            public double WidthMm;
            public double HeightMm;
            public bool IsRequired;
        }

        public sealed class PackedSheetPlan
        {
            public List<string> GroupNames = new List<string>();
            public double RequiredWidthMm;
            public double RequiredHeightMm;
            public bool Fits;
            public string Arrangement = "";
        }

        public sealed class MeasuredGroupRect
        {
            public string Name = "";
            public double WidthMm;
            public double HeightMm;
        }

        public sealed class GlobalPackResult
        {
            public int MinimumSafeSheetCount;
            public List<PackedSheetPlan> Sheets = new List<PackedSheetPlan>();
            public bool ArchitecturalTieBreakUsed;
            public string SelectedGrouping = "";
            public string LogBlock = "";
            public long ElapsedMs;
            public double SafeWidthMm;
            public double SafeHeightMm;
            public double InterGroupGapMm;
            public List<string> GroupsPresent = new List<string>();
            public List<MeasuredGroupRect> MeasuredGroups = new List<MeasuredGroupRect>();
        }
        public sealed class AdaptiveSpecialistSlot
        {
            /// <summary>
            /// Has no default, so it is null until a sheet is assigned to the slot.
            /// </summary>
            public ViewSheet Host;
            public SheetRectFt AllocatedRect;
            public string GroupName = "";
            public string SheetNumber = "";
            public string SheetName = "";
        }

        public sealed class AdaptiveProductionResult
        {
            /// <summary>
            /// The three flags all start false, so a result that is never updated reports no
            /// adaptive attempt.
            /// </summary>
            public bool AdaptiveAttempted;
            public bool AdaptiveSucceeded;
            public bool AdaptiveFallbackUsed;
            public int FinalPackageSheetCount;
            public string FallbackReason = "";
            /// <summary>
            /// Uses an ordinal, case-insensitive comparer, so "Walls" and "walls" count as one
            /// group, and adding the second returns false.
            /// </summary>
            public HashSet<string> GroupsPlacedAdaptively = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public List<AdaptiveSpecialistSlot> SpecialistSlots = new List<AdaptiveSpecialistSlot>();
            public string Audit = "";
        }
    }
}
