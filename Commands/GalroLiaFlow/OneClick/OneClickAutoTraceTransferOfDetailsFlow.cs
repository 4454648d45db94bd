/*
 * Exposes a one-click run, which takes setup choices and the current section view, and a reset of
 * workflow state; both method bodies are empty.
 */
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands.GalroLiaFlow.OneClick
{
    internal static class OneClickAutoTraceTransferOfDetailsFlow
    {
        public static void RunOneClick(
            GalroLiaOneClickContext.SetupChoices setup,
            Autodesk.Revit.DB.ViewSection currentSection)
        {
        }

        public static void ResetOneClickWorkflowState()
        {
        }
    }
}
