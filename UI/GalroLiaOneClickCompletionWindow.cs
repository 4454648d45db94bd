/*
 * Shows a fixed-size modal after documentation finishes, with a caller-supplied summary and, when
 * the count is positive, a warning line. The user chooses between viewing detailed results and
 * closing. ShowCompletion builds the window, shows it modally and turns the outcome into one bool.
 * Only the VIEW RESULTS button yields true; Close and the title-bar close both yield false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RevitAIPlugin.UI
{
    /// <summary>
    /// Clean modal shown after GALROLIA documentation completes.
    /// Provides a direct route to detailed results.
    /// </summary>
    public sealed class GalroLiaOneClickCompletionWindow : Window
    {
        /// <summary>
        /// Set to true only by the VIEW RESULTS handler and reset to false by CLOSE; ShowCompletion
        /// reads it after the dialog returns.
        /// </summary>
        public bool ViewResultsRequested { get; private set; }

        public GalroLiaOneClickCompletionWindow(string summaryBody, int attentionCount)
        {
            Title = "GALROLIA — DOCUMENTATION COMPLETE";
            Width = 420;
            Height = 360;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush(Color.FromRgb(246, 245, 242));
            FontFamily = new FontFamily("Segoe UI");

            // The first row takes all remaining height for the text. The second sizes to the
            // buttons, so they stay pinned at the bottom.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Content = grid;

            var stack = new StackPanel { Margin = new Thickness(20) };
            stack.Children.Add(new TextBlock
            {
                Text = "Documentation created successfully.",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 12)
            });
            stack.Children.Add(new TextBlock
            {
                Text = summaryBody ?? "",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                LineHeight = 22,
                Margin = new Thickness(0, 0, 0, 12)
            });
            // Zero or negative counts add no line. A count of 3 adds "3 items need attention." in
            // amber.
            if (attentionCount > 0)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = attentionCount + " items need attention.",
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(140, 90, 20)),
                    Margin = new Thickness(0, 0, 0, 8)
                });
            }
            Grid.SetRow(stack, 0);
            grid.Children.Add(stack);

            var buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(20, 0, 20, 20)
            };
            var viewBtn = new Button
            {
                Content = "VIEW RESULTS",
                Width = 130,
                Height = 32,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 8, 0)
            };
            viewBtn.Click += (s, e) =>
            {
                ViewResultsRequested = true;
                // ShowCompletion needs this true result together with the flag above before it
                // reports that results were requested.
                DialogResult = true;
                Close();
            };
            var closeBtn = new Button { Content = "CLOSE", Width = 100, Height = 32 };
            closeBtn.Click += (s, e) =>
            {
                ViewResultsRequested = false;
                DialogResult = false;
                Close();
            };
            buttons.Children.Add(viewBtn);
            buttons.Children.Add(closeBtn);
            Grid.SetRow(buttons, 1);
            grid.Children.Add(buttons);
        }

        /// <summary>Returns true when user chose to open the detailed results window.</summary>
        public static bool ShowCompletion(string summaryBody, int attentionCount)
        {
            var win = new GalroLiaOneClickCompletionWindow(summaryBody, attentionCount);
            // Blocks until the window closes. A title-bar close without a button sets no
            // DialogResult, so r is false.
            bool? r = win.ShowDialog();
            // The r == true comparison also handles the nullable result. Both conditions must hold
            // for the caller to proceed to results.
            return r == true && win.ViewResultsRequested;
        }
    }
}
