/*
 * Creates new instances of the door legend, window legend and curtain wall commands, typed as
 * IExternalCommand, so callers can run them through this bridge alone.
 */
namespace RevitAIPlugin.Shared
{
    public static class GalroLiaOneClickModuleBridge
    {
        public static Autodesk.Revit.UI.IExternalCommand CreateDoorCommand()
        {
            return new RevitAIPlugin.Commands.DoorLegendCommandV2();
        }

        public static Autodesk.Revit.UI.IExternalCommand CreateWindowCommand()
        {
            return new RevitAIPlugin.Commands.WindowLegendCommandV2();
        }

        public static Autodesk.Revit.UI.IExternalCommand CreateCurtainWallCommand()
        {
            return new RevitAIPlugin.Commands.CurtainWallCommand();
        }
    }
}
