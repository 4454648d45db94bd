/*
 * Builds a fixed-size WPF window in code and runs a two-step activation: the user asks for a code
 * for an email address, then submits that code, and a Refresh path retries the licence without a
 * code. Each of the three async click handlers follows the same pattern: a `_busy` guard, lock the
 * controls, await the licence authority on the UI thread, report through `ShowStatus`, then unlock
 * in `finally`. The request step stores a challenge id that the verify step needs. A successful
 * verify or refresh sets `ActivatedSuccessfully` and `DialogResult` to true and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RevitAIPlugin.Shared.Licensing;

namespace RevitAIPlugin.UI
{
    /// <summary>
    /// In-app email + one-time code flow for first activation.
    /// Uses GalroLiaLicenseAuthority only.
    /// </summary>
    public sealed class GalroLiaActivationWindow : Window
    {
        /// <summary>
        /// Falls back to a default prompt when the caller passes null or whitespace; shown once
        /// above the email field.
        /// </summary>
        private readonly string _initialMessage;
        /// <summary>
        /// Set only by a successful code request and cleared when a request fails or throws. Verify
        /// refuses to run while it is blank, and a failed verify keeps it, so the user can retry a
        /// code against the same challenge.
        /// </summary>
        private string _challengeId;

        private TextBox _emailBox;
        private TextBox _codeBox;
        private TextBlock _status;
        private Button _requestBtn;
        private Button _verifyBtn;
        private Button _refreshBtn;
        private Button _closeBtn;
        /// <summary>
        /// Re-entrancy flag for the async void handlers; each handler returns at once while another
        /// call is in flight.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Lets the caller check the outcome after the window closes, alongside `DialogResult`.
        /// </summary>
        public bool ActivatedSuccessfully { get; private set; }

        public GalroLiaActivationWindow(string initialMessage)
        {
            _initialMessage = string.IsNullOrWhiteSpace(initialMessage)
                ? "Sign in with the email used for your GalroLia subscription."
                : initialMessage;

            Title = "GALROLIA — LICENCE";
            Width = 460;
            Height = 460;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush(Color.FromRgb(246, 245, 242));
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;

            // Must run last so the controls exist before any handler or `SetBusy` touches the
            // fields.
            BuildUi();
        }

        private void BuildUi()
        {
            // The header docks top and the footer docks bottom, and both are added before the main
            // stack. A DockPanel fills its remaining space with the last child, so the stack takes
            // the middle.
            var root = new DockPanel
            {
                Margin = new Thickness(20)
            };

            var header = new StackPanel();
            header.Margin = new Thickness(0, 0, 0, 16);
            header.Children.Add(new TextBlock
            {
                Text = "GALROLIA",
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(28, 28, 28))
            });
            header.Children.Add(new TextBlock
            {
                Text = "Activate your subscription",
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(80, 80, 80))
            });
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var footer = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            _refreshBtn = new Button
            {
                Content = "Refresh",
                Width = 90,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0)
            };
            _refreshBtn.Click += OnRefreshClick;
            _closeBtn = new Button
            {
                Content = "Close",
                Width = 90,
                Height = 30,
                IsCancel = true
            };
            // `IsCancel` also routes the Escape key to this button, so Escape closes the window
            // too.
            _closeBtn.Click += (s, e) => Close();
            footer.Children.Add(_refreshBtn);
            footer.Children.Add(_closeBtn);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = _initialMessage,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14),
                Foreground = new SolidColorBrush(Color.FromRgb(55, 55, 55))
            });

            stack.Children.Add(Label("Email"));
            _emailBox = new TextBox
            {
                Height = 28,
                Margin = new Thickness(0, 0, 0, 10)
            };
            stack.Children.Add(_emailBox);

            _requestBtn = new Button
            {
                Content = "Send code",
                Height = 30,
                Margin = new Thickness(0, 0, 0, 14),
                HorizontalAlignment = HorizontalAlignment.Left,
                MinWidth = 110
            };
            _requestBtn.Click += OnRequestCodeClick;
            stack.Children.Add(_requestBtn);

            stack.Children.Add(Label("One-time code"));
            _codeBox = new TextBox
            {
                Height = 28,
                Margin = new Thickness(0, 0, 0, 10)
            };
            stack.Children.Add(_codeBox);

            _verifyBtn = new Button
            {
                Content = "Activate",
                Height = 32,
                Margin = new Thickness(0, 0, 0, 14),
                HorizontalAlignment = HorizontalAlignment.Left,
                MinWidth = 110,
                FontWeight = FontWeights.SemiBold
            };
            _verifyBtn.Click += OnVerifyClick;
            stack.Children.Add(_verifyBtn);

            _status = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 48,
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90))
            };
            stack.Children.Add(_status);

            root.Children.Add(stack);
            Content = root;
        }

        private static TextBlock Label(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            };
        }

        /// <summary>
        /// Toggles every input and button together, so while a request is pending nothing can be
        /// edited, started or closed.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            _emailBox.IsEnabled = !busy;
            _codeBox.IsEnabled = !busy;
            _requestBtn.IsEnabled = !busy;
            _verifyBtn.IsEnabled = !busy;
            _refreshBtn.IsEnabled = !busy;
            _closeBtn.IsEnabled = !busy;
        }

        /// <summary>
        /// Blank text becomes a generic failure line for errors and an empty status otherwise;
        /// other text is trimmed. Errors are drawn in red, normal status in grey.
        /// </summary>
        private void ShowStatus(string text, bool isError)
        {
            string t = string.IsNullOrWhiteSpace(text)
                ? (isError ? "Request failed. Please try again." : string.Empty)
                : text.Trim();
            _status.Text = t;
            _status.Foreground = new SolidColorBrush(
                isError
                    ? Color.FromRgb(160, 40, 40)
                    : Color.FromRgb(90, 90, 90));
        }

        /// <summary>
        /// Asks the authority to send a one-time code and records the returned challenge id for the
        /// verify step.
        /// </summary>
        private async void OnRequestCodeClick(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            string email = (_emailBox.Text ?? string.Empty).Trim();
            // Only checks that an '@' is present, so for example "a@" passes and is left to the
            // server to reject.
            if (string.IsNullOrEmpty(email) || email.IndexOf('@') < 0)
            {
                ShowStatus("Enter a valid email address.", true);
                return;
            }

            SetBusy(true);
            ShowStatus("Sending code…", false);

            try
            {
                // `ConfigureAwait(true)` resumes on the UI thread, which the control updates below
                // require.
                var result = await GalroLiaLicenseAuthority.RequestActivationCodeAsync(email).ConfigureAwait(true);
                if (result.Ok)
                {
                    // A reply marked Ok but carrying no challenge id is treated as a failure,
                    // because verify cannot proceed without one.
                    if (string.IsNullOrWhiteSpace(result.ChallengeId))
                    {
                        _challengeId = null;
                        ShowStatus("GalroLia could not start verification. Please request a new code.", true);
                    }
                    else
                    {
                        _challengeId = result.ChallengeId.Trim();
                        ShowStatus("Code sent. Check your email, then enter the one-time code below.", false);
                    }
                }
                else
                {
                    _challengeId = null;
                    ShowStatus(FormatError(result.Error, result.Raw, "Could not send code."), true);
                }
            }
            catch (Exception ex)
            {
                _challengeId = null;
                ShowStatus("Network error: " + SafeExceptionMessage(ex), true);
            }
            finally
            {
                // Re-enables all controls; the two lines after it set again what `SetBusy(false)`
                // already enabled.
                SetBusy(false);
                _verifyBtn.IsEnabled = true;
                _requestBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Submits email, challenge id and code; on success marks activation and closes with a true
        /// dialog result.
        /// </summary>
        private async void OnVerifyClick(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            string email = (_emailBox.Text ?? string.Empty).Trim();
            string code = (_codeBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(code))
            {
                ShowStatus("Enter email and one-time code.", true);
                return;
            }
            // Guards against verifying before a code was successfully requested, or after the last
            // request failed.
            if (string.IsNullOrWhiteSpace(_challengeId))
            {
                ShowStatus("GalroLia could not start verification. Please request a new code.", true);
                return;
            }

            SetBusy(true);
            ShowStatus("Activating…", false);

            try
            {
                LicenceGateResult result = await GalroLiaLicenseAuthority.CompleteActivationAsync(
                    email,
                    _challengeId,
                    code).ConfigureAwait(true);

                // On success `Close()` runs inside `try`, so the `finally` block below still
                // executes against the closed window.
                if (result.CanUse)
                {
                    ActivatedSuccessfully = true;
                    ShowStatus("Activated. GalroLia is ready.", false);
                    // Setting `DialogResult` is what tells a `ShowDialog` caller that activation
                    // succeeded.
                    DialogResult = true;
                    Close();
                    return;
                }

                // Prefers the authority's own message and uses a generic line only when that
                // message is blank.
                ShowStatus(string.IsNullOrWhiteSpace(result.Message)
                    ? "Activation failed. Please check the details and try again."
                    : result.Message, true);
            }
            catch (Exception ex)
            {
                ShowStatus("Activation error: " + SafeExceptionMessage(ex), true);
            }
            finally
            {
                SetBusy(false);
                _verifyBtn.IsEnabled = true;
                _requestBtn.IsEnabled = true;
                _emailBox.IsEnabled = true;
                _codeBox.IsEnabled = true;
                _refreshBtn.IsEnabled = true;
                _closeBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Asks the authority to re-check the licence without email or code. Success closes the
        /// window silently with no status text.
        /// </summary>
        private async void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            SetBusy(true);
            ShowStatus("Refreshing licence…", false);

            try
            {
                LicenceGateResult result = await GalroLiaLicenseAuthority.RefreshNowAsync().ConfigureAwait(true);
                if (result.CanUse)
                {
                    ActivatedSuccessfully = true;
                    DialogResult = true;
                    Close();
                    return;
                }

                ShowStatus(string.IsNullOrWhiteSpace(result.Message)
                    ? "Refresh failed. Please try again or re-activate."
                    : result.Message, true);
            }
            catch (Exception ex)
            {
                ShowStatus("Refresh error: " + SafeExceptionMessage(ex), true);
            }
            finally
            {
                SetBusy(false);
                _verifyBtn.IsEnabled = true;
                _refreshBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Picks the first non-empty text in this order: error Message, Error, Code, then a message
        /// parsed from the raw body, then the fallback. Example: a null error with a raw body whose
        /// Message is empty and Error is "x" yields "x".
        /// </summary>
        private static string FormatError(LicensingApiError error, string raw, string fallback)
        {
            if (error != null)
            {
                if (!string.IsNullOrEmpty(error.Message))
                {
                    return error.Message;
                }
                if (!string.IsNullOrEmpty(error.Error))
                {
                    return error.Error;
                }
                if (!string.IsNullOrEmpty(error.Code))
                {
                    return error.Code;
                }
            }

            // Used only when the structured error is null or all its fields are empty.
            string extracted = TryExtractSafeRawMessage(raw);
            if (!string.IsNullOrEmpty(extracted))
            {
                return extracted;
            }

            return fallback;
        }

        /// <summary>
        /// Returns null rather than the raw text when it is blank or does not parse, so unparsed
        /// response bodies never reach the status line.
        /// </summary>
        private static string TryExtractSafeRawMessage(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // Unlike `FormatError`, the Code field is not consulted here.
            var parsed = LicensingApiError.TryParse(raw);
            if (parsed == null)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(parsed.Message))
            {
                return parsed.Message;
            }
            if (!string.IsNullOrEmpty(parsed.Error))
            {
                return parsed.Error;
            }
            return null;
        }

        /// <summary>
        /// Caps exception text so a long message cannot overflow the status area.
        /// </summary>
        private static string SafeExceptionMessage(Exception ex)
        {
            if (ex == null)
            {
                return "Unexpected error.";
            }

            string m = ex.Message ?? "Unexpected error.";
            // For example, a 300-character message becomes its first 280 characters plus "…", 281
            // in all.
            if (m.Length > 280)
            {
                m = m.Substring(0, 280) + "…";
            }

            return m;
        }
    }
}
