/*
 * Private nested enums of the partial command class name classification passes and their status,
 * basis modes, selection refinement stages and preview projection modes, each numbered from zero.
 */
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    public partial class RoofAICommand : IExternalCommand
    {
        private enum ClassificationPass
        {
            Strict = 0,
            Tightened = 1,
            Fallback = 2,
        }

        private enum ClassificationPassStatus
        {
            /// <summary>
            /// Zero is the enum default, so an unset status reads as Pending.
            /// </summary>
            Pending = 0,
            Succeeded = 1,
            Failed = 2,
        }

        private enum CanonicalBasisMode
        {
            /// <summary>
            /// An unassigned basis mode defaults to Unknown.
            /// </summary>
            Unknown = 0,
            Single = 1,
            Double = 2
        }

        private enum SelectionRefinementStage
        {
            Initial = 0,
            Refined = 1,
            Final = 2,
        }

        private enum PreviewProjectionMode
        {
            Local = 0,
            Plane = 1,
            Fallback = 2,
        }
    }
}
