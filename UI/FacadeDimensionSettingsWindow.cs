/*
 * Shows a modal WPF dialog, built entirely in code, that asks which wall reference the facade
 * dimensioning run should use before it starts. After the dialog closes, the caller reads
 * Confirmed and ReferenceMode. ReferenceMode is read from the radio buttons only when Run is
 * clicked. On Cancel or a title-bar close it keeps the ExteriorFace value set in the constructor,
 * and Confirmed stays false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.UI
{
    /// <summary>
    /// Pre-run settings for FacadeDime: wall reference mode (exterior face vs centerline).
    /// </summary>
    public sealed class FacadeDimensionSettingsWindow : Window
    {
        /// <summary>
        /// True only after Run is clicked. Cancel sets it to false explicitly, and closing through
        /// the window frame leaves the initial false.
        /// </summary>
        public bool Confirmed { get; private set; }
        public FacadeDimeRuntimeContext.WallReferenceMode ReferenceMode { get; private set; }

        public FacadeDimensionSettingsWindow()
        {
            Title = "GALROLIA — FACADE DIME";
            Width = 420;
            Height = 280;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush(Color.FromRgb(248, 248, 248));
            // Matches the pre-checked exterior radio button, so the property already holds a
            // usable value if the dialog is dismissed without Run.
            ReferenceMode = FacadeDimeRuntimeContext.WallReferenceMode.ExteriorFace;

            var stack = new StackPanel { Margin = new Thickness(20) };

            stack.Children.Add(new TextBlock
            {
                Text = "FACADE DIME",
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });

            stack.Children.Add(new TextBlock
            {
                Text = "Dimensions connected facade systems independently. Disconnected blocks never share a chain. Deep returns greater than 15 m split into separate systems.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16),
                Foreground = new SolidColorBrush(Color.FromRgb(60, 60, 60))
            });

            stack.Children.Add(new TextBlock
            {
                Text = "Wall Dimension Reference",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });

            // These two radio buttons have no GroupName, so WPF makes them mutually exclusive
            // because they share the same parent StackPanel.
            var rbExterior = new RadioButton
            {
                Content = "Exterior Face (default)",
                IsChecked = true,
                Margin = new Thickness(0, 0, 0, 6)
            };
            var rbCenterline = new RadioButton
            {
                Content = "Wall Centerline",
                Margin = new Thickness(0, 0, 0, 16)
            };
            stack.Children.Add(rbExterior);
            stack.Children.Add(rbCenterline);

            var buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            var cancel = new Button { Content = "Cancel", Width = 96, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
            cancel.Click += (s, e) =>
            {
                Confirmed = false;
                // Setting DialogResult is only allowed on a window opened with ShowDialog, and it
                // becomes that call's return value.
                DialogResult = false;
                Close();
            };
            var ok = new Button { Content = "Run", Width = 96, Height = 28, FontWeight = FontWeights.SemiBold };
            ok.Click += (s, e) =>
            {
                // Only the centerline button is tested, so every other state maps to ExteriorFace.
                ReferenceMode = rbCenterline.IsChecked == true
                    ? FacadeDimeRuntimeContext.WallReferenceMode.Centerline
                    : FacadeDimeRuntimeContext.WallReferenceMode.ExteriorFace;
                Confirmed = true;
                DialogResult = true;
                Close();
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(ok);
            stack.Children.Add(buttons);

            Content = stack;
        }
    }
}
