/*
 * Holds one title block type's layout: sheet size, the reserved edge and its size, how it was
 * detected and with what confidence, safe margins in millimetres, and the safe drawing rectangle
 * in feet. Only SafeWidthMm and SafeHeightMm are computed here; they convert that rectangle to
 * millimetres. AppendReport writes every field as key=value lines into a caller's log.
 */
using System;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Title block geometry: sheet dims, reserved edges, safe drawing rectangle (ft).
    /// </summary>
    public sealed class GalroLiaTitleBlockLayoutProfile
    {
        /// <summary>
        /// Exact millimetres per foot, used to convert the feet-based rectangle into millimetres.
        /// </summary>
        public const double MmPerFoot = 304.8;

        public ElementId TitleBlockTypeId = ElementId.InvalidElementId;
        public string FamilyName = "";
        public string TypeName = "";

        public double SheetWidthMm;
        public double SheetHeightMm;

        public string DetectionMethod = "";
        public string ReservedEdge = "Unknown";
        public double ReservedWidthMm;
        public double ReservedHeightMm;

        public string Confidence = "Low";
        public string Notes = "";
        public bool OuterBorderIgnored;

        public double SafeLeftMm;
        public double SafeRightMm;
        public double SafeTopMm;
        public double SafeBottomMm;

        public ArchitecturalSheetEngine.SheetRectFt SafeDrawingFt = new ArchitecturalSheetEngine.SheetRectFt();

        /// <summary>
        /// A rectangle width of 0.5 ft gives 152.4 mm; a negative width reports 0.
        /// </summary>
        public double SafeWidthMm
        {
            get { return Math.Max(0.0, SafeDrawingFt.Width * MmPerFoot); }
        }

        public double SafeHeightMm
        {
            get { return Math.Max(0.0, SafeDrawingFt.Height * MmPerFoot); }
        }

        public bool CacheUsed;

        public void AppendReport(StringBuilder log)
        {
            if (log == null)
            {
                return;
            }

            log.AppendLine();
            log.AppendLine("TITLE BLOCK LAYOUT PROFILE");
            log.AppendLine("--------------------------");
            log.AppendLine("Family=" + FamilyName);
            log.AppendLine("Type=" + TypeName);
            // The "0.###" format prints at most three decimals, and Notes is written only when it
            // is non-empty.
            log.AppendLine("SheetWidthMm=" + SheetWidthMm.ToString("0.###"));
            log.AppendLine("SheetHeightMm=" + SheetHeightMm.ToString("0.###"));
            log.AppendLine("DetectionMethod=" + DetectionMethod);
            log.AppendLine("ReservedEdge=" + ReservedEdge);
            log.AppendLine("ReservedWidthMm=" + ReservedWidthMm.ToString("0.###"));
            log.AppendLine("ReservedHeightMm=" + ReservedHeightMm.ToString("0.###"));
            log.AppendLine("Confidence=" + Confidence);
            log.AppendLine("OuterBorderIgnored=" + (OuterBorderIgnored ? "yes" : "no"));
            log.AppendLine("SafeLeftMm=" + SafeLeftMm.ToString("0.###"));
            log.AppendLine("SafeRightMm=" + SafeRightMm.ToString("0.###"));
            log.AppendLine("SafeTopMm=" + SafeTopMm.ToString("0.###"));
            log.AppendLine("SafeBottomMm=" + SafeBottomMm.ToString("0.###"));
            log.AppendLine("CacheUsed=" + (CacheUsed ? "yes" : "no"));
            if (!string.IsNullOrEmpty(Notes))
            {
                log.AppendLine("Notes=" + Notes);
            }
        }
    }
}
