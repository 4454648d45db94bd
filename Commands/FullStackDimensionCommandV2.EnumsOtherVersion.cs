/*
 * Declares three private enums nested in the Revit external command class; in two of them Unknown
 * comes first, so it is their zero default.
 */
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        private enum ChainOrder
        {
            Ascending,
            Descending
        }

        private enum PlannedAnchorEdge
        {
            Unknown,
            Start,
            End
        }

        private enum ReferenceKind
        {
            Unknown,
            Face,
            Edge
        }
    }
}
