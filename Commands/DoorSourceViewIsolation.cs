using System.Text;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Isolates a door in its source section: the door analogue of WindowPresentationIsolationService,
    /// whose isolation keeps the given family instance with its nested parts and hides the rest.
    /// </summary>
    internal static class DoorSourceViewIsolation
    {
        /// <summary>
        /// Returns the window service's result unchanged, and builds the door result from its
        /// output whether isolation passed or failed. DoorCode is not set here, so it keeps the
        /// value a new DoorIsolationResult starts with.
        /// </summary>
        public static bool IsolateSourceView(Document doc, ViewSection view, FamilyInstance door, out DoorIsolationResult result)
        {
            WindowIsolationResult isolation;
            bool done = WindowPresentationIsolationService.IsolateWindow(doc, view, door, out isolation);
            result = new DoorIsolationResult
            {
                SourceViewName = isolation.SourceViewName,
                RepresentativeDoorId = isolation.RepresentativeWindowId,
                ElementHiddenCount = isolation.ElementHiddenCount,
                RepresentativeDoorVisible = isolation.RepresentativeWindowVisible,
                IsolationPassed = isolation.IsolationPassed,
                FailureReason = isolation.FailureReason
            };
            return done;
        }

        /// <summary>
        /// A null log or result writes nothing. Null text fields print as empty, so every key line
        /// is always present. RepresentativeDoorId must be non-null because its IntegerValue is
        /// read directly.
        /// </summary>
        public static void AppendIsolationAudit(StringBuilder log, DoorIsolationResult result)
        {
            if (log == null || result == null)
                return;

            log.AppendLine("DOOR VIEW ISOLATION");
            log.AppendLine("sourceViewName=" + (result.SourceViewName ?? string.Empty));
            log.AppendLine("doorCode=" + (result.DoorCode ?? string.Empty));
            log.AppendLine("representativeDoorId=" + result.RepresentativeDoorId.IntegerValue.ToString());
            log.AppendLine("elementHiddenCount=" + result.ElementHiddenCount.ToString());
            log.AppendLine("representativeDoorVisible=" + (result.RepresentativeDoorVisible ? "yes" : "no"));
            log.AppendLine("isolationPassed=" + (result.IsolationPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (result.FailureReason ?? string.Empty));
            log.AppendLine();
        }
    }
}
