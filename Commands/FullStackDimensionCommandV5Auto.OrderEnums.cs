/*
 * Declares two private ordering enums for the command, each with six zero-based values from First
 * (0) through Sixth (5).
 */
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        private enum PrimaryOrder
        {
            First = 0,
            Second = 1,
            Third = 2,
            Fourth = 3,
            Fifth = 4,
            Sixth = 5,
        }

        private enum SecondaryOrder
        {
            First = 0,
            Second = 1,
            Third = 2,
            Fourth = 3,
            Fifth = 4,
            Sixth = 5,
        }
    }
}
