// Stand-in for Revit's UI event arguments (Revit cannot be had here): the stand-in raises no UI events.
using System;

namespace Autodesk.Revit.UI.Events
{
    public class RevitAPIEventArgs : EventArgs { }
    public class IdlingEventArgs : RevitAPIEventArgs { public bool SetRaiseWithoutDelay() => true; }

    public class DialogBoxShowingEventArgs : RevitAPIEventArgs
    {
        public string DialogId => "";
        public bool OverrideResult(int resultCode) => true;
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public string Message => "";
    }
}
