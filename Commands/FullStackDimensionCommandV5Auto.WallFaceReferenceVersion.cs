/*
 * Declares a mutable holder, private to the dimension command, that pairs a Revit wall with one
 * face reference and that face's geometry.
 */
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : Autodesk.Revit.UI.IExternalCommand
    {
        private class WallFaceReference
        {
            public Wall Wall;
            public Reference Reference;
            public string Kind;
            public XYZ Origin;
            public XYZ Normal;
            public double Offset;
            public XYZ Direction;
            public bool IsExterior;
            public string Description;
            /// <summary>
            /// Starts false, since nothing here sets it.
            /// </summary>
            public bool IsValid;
        }

    }
}
