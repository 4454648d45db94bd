// Stand-in for Revit's TaskDialog (Revit cannot be had here): prints its title and text and answers with the next
// result from the answer queue a test or the host example fills, else with the dialog's default button.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
    public enum TaskDialogIcon { TaskDialogIconNone = 0, TaskDialogIconWarning = 1, TaskDialogIconError = 2, TaskDialogIconInformation = 3, TaskDialogIconShield = 4 }

    public class TaskDialog : IDisposable
    {
        /// <summary>Answers for the next dialogs, in order; an empty queue takes each dialog's default.</summary>
        public static readonly Queue<TaskDialogResult> Answers = new Queue<TaskDialogResult>();

        /// <summary>Every dialog shown: title and text, in order.</summary>
        public static readonly List<string> Shown = new List<string>();

        private readonly List<TaskDialogCommandLinkId> links = new List<TaskDialogCommandLinkId>();
        private bool verificationChecked;

        public TaskDialog(string title) { Title = title; }

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string FooterText { get; set; }
        public string ExpandedContent { get; set; }
        public string VerificationText { get; set; }
        public string DialogId { get; set; }
        public bool TitleAutoPrefix { get; set; } = true;
        public bool AllowCancellation { get; set; } = true;
        public bool EnableMarqueeProgressBar { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.None;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;

        /// <summary>
        /// The link text is dropped here; Revit shows it on the link.
        /// </summary>
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) { links.Add(id); }
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) { links.Add(id); }
        /// <summary>
        /// Always false here; Revit reports whether the user ticked the verification box.
        /// </summary>
        public bool WasVerificationChecked() => verificationChecked;

        public TaskDialogResult Show()
        {
            string text = string.Join(Environment.NewLine, new[] { MainInstruction, MainContent, ExpandedContent, FooterText }.Where(s => !string.IsNullOrEmpty(s)));
            Record(Title, text);
            if (Answers.Count > 0) return Answers.Dequeue();
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            if (links.Count > 0) return (TaskDialogResult)(int)links[0];
            foreach (var pair in new[] { (TaskDialogCommonButtons.Ok, TaskDialogResult.Ok), (TaskDialogCommonButtons.Yes, TaskDialogResult.Yes), (TaskDialogCommonButtons.No, TaskDialogResult.No), (TaskDialogCommonButtons.Cancel, TaskDialogResult.Cancel), (TaskDialogCommonButtons.Retry, TaskDialogResult.Retry), (TaskDialogCommonButtons.Close, TaskDialogResult.Close) })
                if ((CommonButtons & pair.Item1) != 0) return pair.Item2;
            return TaskDialogResult.Close;
        }

        internal static void Record(string title, string text)
        {
            Shown.Add(title + ": " + text);
            Console.WriteLine("[TaskDialog] " + title + ": " + text);
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = TaskDialogCommonButtons.Close }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons, DefaultButton = defaultButton }.Show();

        public void Dispose() { }
    }
}
