using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace RevitAIPlugin.UI
{
    /// <summary>
    /// Non-modal status pane in the bottom-right corner of the work area: a working indicator that
    /// stays until closed, and a brief completion toast that closes itself.
    /// </summary>
    public sealed class GalroLiaOneClickToast : Window
    {
        private static GalroLiaOneClickToast _working;

        private GalroLiaOneClickToast(string message)
        {
            Title = "GALROLIA";
            Width = 320;
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Background = new SolidColorBrush(Color.FromRgb(246, 245, 242));
            BorderBrush = new SolidColorBrush(Color.FromRgb(200, 196, 188));
            BorderThickness = new Thickness(1);
            FontFamily = new FontFamily("Segoe UI");
            Content = new TextBlock
            {
                Text = message ?? "",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Margin = new Thickness(16, 12, 16, 12)
            };
            Loaded += (s, e) =>
            {
                Rect area = SystemParameters.WorkArea;
                Left = area.Right - ActualWidth - 16;
                Top = area.Bottom - ActualHeight - 16;
            };
        }

        /// <summary>Shows the working pane with the message, replacing any pane already shown.</summary>
        public static void ShowWorking(string message, IntPtr owner)
        {
            CloseWorking();
            var pane = new GalroLiaOneClickToast(message);
            if (owner != IntPtr.Zero)
                new WindowInteropHelper(pane).Owner = owner;
            pane.Show();
            _working = pane;
        }

        public static void CloseWorking()
        {
            GalroLiaOneClickToast pane = _working;
            _working = null;
            if (pane != null)
                pane.Close();
        }

        /// <summary>Shows the message and closes it after the given number of seconds.</summary>
        public static void ShowBriefCompletion(string message, int seconds)
        {
            var toast = new GalroLiaOneClickToast(message);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, seconds)) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                toast.Close();
            };
            toast.Show();
            timer.Start();
        }
    }
}
