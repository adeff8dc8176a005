/*
 * Trimmed code and e-mail are checked to be non-empty, then CouponService.RedeemAsync is awaited
 * between SetBusy(true) and SetBusy(false). A success with a key stores it and closes the dialog;
 * any other result shows a status message and leaves the dialog open for another try.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using obleTor.Core;
using obleTor.Properties;

namespace obleTor
{
    /// <summary>
    /// Modal popup that asks the user for a coupon/promo code and their e-mail
    /// address, then exchanges them for an upgraded license key. On success the
    /// resulting key is exposed via RedeemedKey and the dialog closes with
    /// DialogResult = true.
    /// </summary>
    public partial class RedeemDialog : Wpf.Ui.Controls.FluentWindow
    {
        public string? RedeemedKey { get; private set; }

        public RedeemDialog()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                // Focus is queued at Loaded dispatcher priority so it runs after the current
                // Loaded work, and both logical and keyboard focus go to the code box.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                {
                    CodeTextBox.Focus();
                    Keyboard.Focus(CodeTextBox);
                });
            };
        }

        private async void RedeemSubmitButton_Click(object sender, RoutedEventArgs e)
        {
            string code = CodeTextBox.Text.Trim();
            string email = EmailTextBox.Text.Trim();

            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(email))
            {
                ShowStatus(Lang.Redeem_MissingFields);
                return;
            }

            // Both buttons and both text boxes stay disabled during the await, so the request
            // cannot be resubmitted or cancelled midway.
            SetBusy(true);
            CouponRedeemResult result = await CouponService.RedeemAsync(code, email);
            SetBusy(false);

            // A success flag with a null or empty key is treated as failure and falls through to
            // the status message.
            if (result.Success && !string.IsNullOrEmpty(result.Key))
            {
                RedeemedKey = result.Key;
                DialogResult = true;
                Close();
                return;
            }

            // The service's own message is preferred, with the localized text used only when it is
            // null or empty.
            ShowStatus(string.IsNullOrEmpty(result.Message)
                ? Lang.Redeem_Failed
                : result.Message);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SetBusy(bool busy)
        {
            RedeemingRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            RedeemSubmitButton.IsEnabled = !busy;
            CancelButton.IsEnabled = !busy;
            CodeTextBox.IsEnabled = !busy;
            EmailTextBox.IsEnabled = !busy;
        }

        private void ShowStatus(string message)
        {
            StatusTextBlock.Text = message;
            StatusTextBlock.Visibility = Visibility.Visible;
        }
    }
}
