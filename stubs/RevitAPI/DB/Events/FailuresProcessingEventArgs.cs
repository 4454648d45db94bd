// Stand-in for Revit's FailuresProcessingEventArgs (Revit cannot be had here): raised by Application.FailuresProcessing
// when a transaction commits with posted failures, after its failures preprocessor.
namespace Autodesk.Revit.DB.Events
{
    public class FailuresProcessingEventArgs : System.EventArgs
    {
        private readonly FailuresAccessor accessor;
        internal FailuresProcessingEventArgs(FailuresAccessor accessor) { this.accessor = accessor; }
        internal FailureProcessingResult ProcessingResult { get; private set; } = FailureProcessingResult.Continue;
        public FailuresAccessor GetFailuresAccessor() => accessor;
        public void SetProcessingResult(FailureProcessingResult result) { ProcessingResult = result; }
    }
}
