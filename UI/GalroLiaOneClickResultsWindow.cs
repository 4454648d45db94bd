/*
 * Shows a modal, scrollable results window that sorts lines into three sections: completed,
 * skipped by design and needs attention. Two inputs feed the same three buffers. First come the
 * free-form overview lines, classified by leading tags. Then come the structured issues,
 * classified by severity. Each buffer is rendered by AppendSection, and an empty one shows "None".
 * The Open Full Log button passes the stored path to the shell, and ShowResults is the entry point
 * that builds the window and shows it modally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.UI
{
    /// <summary>
    /// Detailed GALROLIA results in a standard WPF window.
    /// </summary>
    public sealed class GalroLiaOneClickResultsWindow : Window
    {
        /// <summary>
        /// Null is stored as empty, so OpenLog_Click only needs an empty check.
        /// </summary>
        private readonly string _fullLogPath;

        public GalroLiaOneClickResultsWindow(string overviewText, List<GalroLiaOneClickContext.Issue> issues, string fullLogPath)
        {
            _fullLogPath = fullLogPath ?? "";
            Title = "GALROLIA — RESULTS";
            Width = 580;
            Height = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(246, 245, 242));
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Content = root;

            var scroll = new ScrollViewer
            {
                Padding = new Thickness(16),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            var stack = new StackPanel();
            scroll.Content = stack;
            Grid.SetRow(scroll, 0);
            root.Children.Add(scroll);

            var completed = new StringBuilder();
            var skipped = new StringBuilder();
            var attention = new StringBuilder();

            if (!string.IsNullOrEmpty(overviewText))
            {
                // CRLF is folded to LF so splitting on '\n' works. A lone '\r' separator does not
                // split lines.
                string[] lines = overviewText.Replace("\r\n", "\n").Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    string L = lines[i].Trim();
                    // Blank and whitespace-only lines are dropped.
                    if (string.IsNullOrEmpty(L)) continue;
                    // Tags are matched case-insensitively, in the order completed, skipped,
                    // attention. A line with no recognised tag falls into completed with its text
                    // unchanged. For example, "Skipped: grids hidden" goes to the skipped buffer
                    // as "grids hidden".
                    if (L.StartsWith("COMPLETED:", StringComparison.OrdinalIgnoreCase) ||
                        L.StartsWith("[COMPLETED]", StringComparison.OrdinalIgnoreCase))
                        completed.AppendLine(StripTag(L));
                    else if (L.StartsWith("SKIPPED:", StringComparison.OrdinalIgnoreCase) ||
                             L.StartsWith("[SKIPPED]", StringComparison.OrdinalIgnoreCase) ||
                             L.StartsWith("BY DESIGN:", StringComparison.OrdinalIgnoreCase))
                        skipped.AppendLine(StripTag(L));
                    else if (L.StartsWith("ATTENTION:", StringComparison.OrdinalIgnoreCase) ||
                             L.StartsWith("[ATTENTION]", StringComparison.OrdinalIgnoreCase))
                        attention.AppendLine(StripTag(L));
                    else
                        completed.AppendLine(L);
                }
            }

            // Issues are appended after all overview lines, so in each section the tagged text
            // comes first.
            if (issues != null)
            {
                for (int i = 0; i < issues.Count; i++)
                {
                    var it = issues[i];
                    string l = it.Module + " — " + it.Message;
                    // Info maps to completed and Skipped to skipped. Any other severity value goes
                    // to needs attention.
                    if (it.Severity == GalroLiaOneClickContext.IssueSeverity.Info) completed.AppendLine(l);
                    else if (it.Severity == GalroLiaOneClickContext.IssueSeverity.Skipped) skipped.AppendLine(l);
                    else attention.AppendLine(l);
                }
            }

            AppendSection(stack, "COMPLETED", completed.ToString());
            AppendSection(stack, "SKIPPED BY DESIGN", skipped.ToString());
            AppendSection(stack, "NEEDS ATTENTION", attention.ToString());

            var buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(16)
            };
            var openLog = new Button { Content = "Open Full Log", Width = 120, Height = 30, Margin = new Thickness(0, 0, 8, 0) };
            openLog.Click += OpenLog_Click;
            var close = new Button { Content = "Close", Width = 90, Height = 30 };
            close.Click += (s, e) => Close();
            buttons.Children.Add(openLog);
            buttons.Children.Add(close);
            Grid.SetRow(buttons, 1);
            root.Children.Add(buttons);
        }

        /// <summary>
        /// Removes a leading tag. A colon at index 1 to 11 covers the colon forms: "COMPLETED:" and
        /// "BY DESIGN:" have it at 9, "SKIPPED:" at 7. Everything after that colon is returned
        /// trimmed. Otherwise, for a bracketed tag, the text after the first ']' is returned. For
        /// example, "[SKIPPED] sheets" gives "sheets".
        /// </summary>
        private static string StripTag(string line)
        {
            int colon = line.IndexOf(':');
            if (colon > 0 && colon < 12) return line.Substring(colon + 1).Trim();
            if (line.StartsWith("[") && line.Contains("]"))
            {
                int close = line.IndexOf(']');
                // A line that is only a bracketed tag, such as "[SKIPPED]", has nothing after ']'
                // and is returned unchanged.
                if (close > 0 && close + 1 < line.Length) return line.Substring(close + 1).Trim();
            }
            return line;
        }

        private static void AppendSection(StackPanel host, string title, string body)
        {
            host.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 6)
            });
            // An empty or whitespace-only buffer shows "None". Otherwise the trailing newline left
            // by AppendLine is trimmed.
            string b = string.IsNullOrWhiteSpace(body) ? "None" : body.TrimEnd();
            host.Children.Add(new TextBlock
            {
                Text = b,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Margin = new Thickness(0, 0, 0, 14)
            });
        }

        private void OpenLog_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // An empty or missing path makes the click do nothing. UseShellExecute opens the
                // file with its associated application rather than treating the path as an
                // executable.
                if (!string.IsNullOrEmpty(_fullLogPath) && File.Exists(_fullLogPath))
                    Process.Start(new ProcessStartInfo(_fullLogPath) { UseShellExecute = true });
            }
            catch { }
        }

        public static void ShowResults(string overviewText, List<GalroLiaOneClickContext.Issue> issues, string fullLogPath)
        {
            var w = new GalroLiaOneClickResultsWindow(overviewText, issues, fullLogPath);
            // The ShowDialog result is not used, because the window's only action is Close.
            w.ShowDialog();
        }
    }
}
