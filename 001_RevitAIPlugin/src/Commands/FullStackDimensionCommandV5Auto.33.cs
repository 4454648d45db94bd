using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Side classification for a facade segment. Interior and Unknown cover segments that match
        /// none of the four plan sides.
        /// </summary>
        private enum SideDirection
        {
            Left,
            Right,
            Top,
            Bottom,
            Interior,
            Unknown
        }
        /// <summary>
        /// Role of a segment within a dimension stack. Unknown is the fallback when no role
        /// applies.
        /// </summary>
        private enum SegmentKind
        {
            Wall,
            Opening,
            Corner,
            Gap,
            Overall,
            Unknown
        }
    }
}
