/*
 * Shows a modal prompt for a license key and checks it through BetaLicenseService before the
 * caller may continue. The constructor can pre-fill a status message and key. Enter or the verify
 * button start VerifyAsync, while Escape or exit close the window with a false dialog result.
 * VerifyAsync locks the inputs during the check and uses the shared _verifying and _closed flags
 * so that a second request, or a window closed mid-check, leaves the controls alone.
 */
using System;
using System.CodeDom.Compiler;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using dorvonix.Services;

namespace dorvonix
{
    public partial class LicenseWindow : Window
    {
        /// <summary>
        /// True while a check is running; VerifyAsync returns at once when it is set, so pressing
        /// Enter twice starts only one request.
        /// </summary>
        private bool _verifying;
        /// <summary>
        /// Set by OnClosed so that code resuming after an await can skip touching a window that is
        /// already gone.
        /// </summary>
        private bool _closed;

        public LicenseWindow(string initialMessage, string? initialKey = null)
        {
            InitializeComponent();
            UiScaleService.AttachPopoutWindow(this);

            if (!string.IsNullOrWhiteSpace(initialMessage))
            {
                // The message is styled as an error when it contains EXPIRED, INVALID, FAILED or
                // CANNOT in any letter case; otherwise it gets the amber style.
                SetStatus(
                    initialMessage,
                    initialMessage.Contains("EXPIRED", StringComparison.OrdinalIgnoreCase) ||
                    initialMessage.Contains("INVALID", StringComparison.OrdinalIgnoreCase) ||
                    initialMessage.Contains("FAILED", StringComparison.OrdinalIgnoreCase) ||
                    initialMessage.Contains("CANNOT", StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(initialKey))
                LicenseKeyBox.Text = initialKey.Trim();

            Loaded += (_, _) =>
            {
                LicenseKeyBox.Focus();
                LicenseKeyBox.SelectAll();
            };
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void LicenseKeyBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // The returned task is discarded; VerifyAsync catches and logs exceptions from the
                // validation call itself.
                _ = VerifyAsync();
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
                Close();
            }
        }

        private void Verify_Click(object sender, RoutedEventArgs e)
        {
            _ = VerifyAsync();
        }

        protected override void OnClosed(EventArgs e)
        {
            _closed = true;
            base.OnClosed(e);
        }

        private async Task VerifyAsync()
        {
            if (_verifying || _closed)
                return;

            var key = (LicenseKeyBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                SetStatus("ENTER A LICENSE KEY.", true);
                LicenseKeyBox.Focus();
                return;
            }

            _verifying = true;
            VerifyButton.IsEnabled = false;
            LicenseKeyBox.IsEnabled = false;
            VerifyButton.Content = "VERIFYING...";
            SetStatus("CHECKING LICENSE WITH LICENSING.EXAMPLE...");

            try
            {
                var result = await BetaLicenseService.ValidateEnteredKeyAsync(key);
                // The user may have closed the window while the request was pending; returning
                // here avoids setting DialogResult on a closed window.
                if (_closed)
                    return;

                if (result.Allowed)
                {
                    // Setting DialogResult to true ends a ShowDialog call with a positive result
                    // for the caller.
                    DialogResult = true;
                    Close();
                    return;
                }

                SetStatus(result.Message, true);
            }
            catch (Exception ex)
            {
                App.Log("LICENSE VERIFY", ex);
                if (!_closed)
                    SetStatus("LICENSE VERIFICATION FAILED // RETRY.", true);
            }
            finally
            {
                // Runs after success, rejection and exceptions alike; once the window is closed,
                // the controls are left as they are.
                _verifying = false;
                if (!_closed)
                {
                    VerifyButton.IsEnabled = true;
                    LicenseKeyBox.IsEnabled = true;
                    VerifyButton.Content = "VERIFY & LAUNCH";
                    LicenseKeyBox.Focus();
                    LicenseKeyBox.SelectAll();
                }
            }
        }

        private void SetStatus(string message, bool isError = false)
        {
            StatusText.Text = message;
            StatusText.Foreground = isError ? UiBrushes.Red : UiBrushes.Amber;
            StatusBanner.BorderBrush = isError ? UiBrushes.Red : UiBrushes.Amber;
            // Error and non-error states get different dark backgrounds; a new brush is created on
            // every call.
            StatusBanner.Background = isError
                ? new SolidColorBrush(Color.FromRgb(0x1B, 0x09, 0x0B))
                : new SolidColorBrush(Color.FromRgb(0x14, 0x0D, 0x06));
        }
    }
}
