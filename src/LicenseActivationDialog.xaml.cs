/*
 * Runs a license window that either shows the license already activated on this machine, with an
 * optional deactivation, or takes a key and activates it through LicenseService while showing
 * trial days left. Typing a key and redeeming a code both lead into ActivateKeyAsync, which wraps
 * the service call in SetBusy and, on success, sets DialogResult to true and closes. Deactivation
 * and cancel set DialogResult to false. The Closing handler turns any other close into false, so
 * the caller sees true only after a successful activation in this window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Microsoft.Toolkit.Uwp.Notifications;
using obleTor.Core;
using obleTor.Properties;
using obleTor.Util;
using Wpf.Ui.Controls;

namespace obleTor
{
    public partial class LicenseActivationDialog : FluentWindow
    {
        private readonly bool _blocking;
        /// <summary>
        /// Set only just before DialogResult becomes true, so the Closing handler leaves that
        /// result alone.
        /// </summary>
        private bool _activated;

        /// <summary>
        /// When no license is activated, trialDaysLeft picks the status text: 3 fills the days-left
        /// format with 3, while 0 or less shows the expired text.
        /// </summary>
        public LicenseActivationDialog(bool blocking, int trialDaysLeft)
        {
            InitializeComponent();
            _blocking = blocking;

            HwidTextBox.Text = HardwareId.Get();
            // Set before the activated branch so that branch can replace it with the Close label.
            CancelButton.Content = blocking ? Lang.License_ExitApp : Lang.License_Cancel;

            if (LicenseService.HasActivatedLicense())
            {
                TrialStatusTextBlock.Text = Lang.License_AlreadyActivated;
                ActivateButton.Visibility = Visibility.Collapsed;
                BuyButton.Content = Lang.License_BuyAnotherButton;
                CancelButton.Content = Lang.License_Close;

                // Show the stored license key in read-only mode so activated users
                // can see their key and copy it. Hide the editable field if no key is stored.
                string? storedKey = LicenseService.GetDecryptedLicenseKeyOrNull();
                // Deactivation is offered only when a stored key can be shown, so the Deactivate
                // button never appears without a visible key.
                if (!string.IsNullOrEmpty(storedKey))
                {
                    KeyTextBox.Text = storedKey;
                    KeyTextBox.IsReadOnly = true;
                    DeactivateButton.Visibility = Visibility.Visible;
                }
                else
                {
                    KeyLabelTextBlock.Visibility = Visibility.Collapsed;
                    KeyTextBox.Visibility = Visibility.Collapsed;
                }

                // Returning early skips both the trial text and the focus handler, so activated
                // users keep the already-activated message.
                return;
            }

            TrialStatusTextBlock.Text = trialDaysLeft > 0
                ? string.Format(Lang.License_TrialDaysLeft, trialDaysLeft)
                : Lang.License_TrialExpired;

            // Focus is requested once the window has loaded, so the user can start typing the key
            // straight away.
            Loaded += (_, _) => KeyTextBox.Focus();
        }

        private void CopyHwidButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(HwidTextBox.Text);
            }
            catch
            {
                // Best-effort; clipboard might be locked by another app.
            }
        }

        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://store.example/#pricing") { UseShellExecute = true });
            }
            catch
            {
                // Best-effort.
            }
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            string key = KeyTextBox.Text.Trim();
            // Trimming first makes whitespace-only input count as empty, so it gets the
            // invalid-key message without a service call.
            if (string.IsNullOrEmpty(key))
            {
                ShowStatus(Lang.License_InvalidKey);
                return;
            }

            await ActivateKeyAsync(key);
        }

        private async System.Threading.Tasks.Task ActivateKeyAsync(string key)
        {
            // While the await runs, the key box and the activate, redeem and cancel buttons are
            // disabled, so a second activation cannot start.
            SetBusy(true);
            LicenseActivationResult result = await LicenseService.ActivateAsync(key);
            SetBusy(false);

            if (result.Success)
            {
                _activated = true;
                ShowStatus(Lang.License_Activated);
                try
                {
                    new ToastContentBuilder()
                        .AddText(Lang.License_ActivatedToastTitle, hintStyle: Microsoft.Toolkit.Uwp.Notifications.AdaptiveTextStyle.Header)
                        .AddText(Lang.License_ActivatedToastBody)
                        .Show();
                }
                catch
                {
                    // Toast best-effort.
                }
                // The only place DialogResult becomes true.
                DialogResult = true;
                Close();
                return;
            }

            // An empty service message falls back to the generic invalid-key text.
            ShowStatus(string.IsNullOrEmpty(result.Message) ? Lang.License_InvalidKey : result.Message);
        }

        /// <summary>
        /// Shows the redeem-a-code dialog. On success it drops the redeemed key into the
        /// input box and runs the same activation path as typing it manually.
        /// </summary>
        private async void RedeemButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new RedeemDialog();
            bool? submitted = dialog.ShowDialog();
            // A cancelled redeem dialog or an empty redeemed key leaves the window unchanged.
            if (submitted != true || string.IsNullOrEmpty(dialog.RedeemedKey))
            {
                return;
            }

            // Replacing an existing activation needs confirmation, and any answer other than the
            // primary button aborts before the key box is touched.
            if (LicenseService.HasActivatedLicense())
            {
                var confirm = new Wpf.Ui.Controls.MessageBox
                {
                    Title = Lang.License_Title,
                    Content = Lang.License_RedeemReplaceConfirmMessage,
                    PrimaryButtonText = Lang.License_RedeemReplaceConfirmButton,
                    CloseButtonText = Lang.License_Cancel,
                };
                var result = await confirm.ShowDialogAsync();
                if (result != Wpf.Ui.Controls.MessageBoxResult.Primary)
                {
                    return;
                }
            }

            // Make the field editable so the user can see what the redeem produced,
            // then run the usual activation path.
            KeyTextBox.IsReadOnly = false;
            // IsReadOnly is cleared first because the activated branch of the constructor may have
            // locked the box.
            KeyTextBox.Text = dialog.RedeemedKey;
            await ActivateKeyAsync(dialog.RedeemedKey);
        }

        private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
        {
            var confirm = new Wpf.Ui.Controls.MessageBox
            {
                Title = Lang.License_Title,
                Content = Lang.License_DeactivateConfirmMessage,
                PrimaryButtonText = Lang.License_DeactivateConfirmButton,
                CloseButtonText = Lang.License_Cancel,
            };

            var confirmResult = await confirm.ShowDialogAsync();
            if (confirmResult != Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                return;
            }

            SetBusy(true);
            // SetBusy does not cover this button, so it is disabled here and enabled again only
            // when deactivation fails.
            DeactivateButton.IsEnabled = false;
            LicenseActivationResult result = await LicenseService.DeactivateThisDeviceAsync();
            SetBusy(false);

            if (result.Success)
            {
                ShowStatus(Lang.License_Deactivated);
                try
                {
                    new ToastContentBuilder()
                        .AddText(Lang.License_DeactivatedToastTitle, hintStyle: Microsoft.Toolkit.Uwp.Notifications.AdaptiveTextStyle.Header)
                        .AddText(Lang.License_DeactivatedToastBody)
                        .Show();
                }
                catch
                {
                    // Toast best-effort.
                }
                // False tells the caller that no license is active after this window.
                DialogResult = false;
                Close();
                return;
            }

            DeactivateButton.IsEnabled = true;
            // Failures use the same fallback message as activation.
            ShowStatus(string.IsNullOrEmpty(result.Message) ? Lang.License_InvalidKey : result.Message);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void LicenseActivationDialog_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // If the user closes via titlebar X or Alt-F4 without activating, treat as cancel.
            if (!_activated && DialogResult == null)
            {
                // Buttons that set DialogResult themselves are not overwritten, because it is only
                // filled in while still null.
                DialogResult = false;
            }
        }

        /// <summary>
        /// Only the key box, the activate, cancel and redeem buttons and the progress ring change
        /// here; the buy, copy and deactivate buttons keep their state.
        /// </summary>
        private void SetBusy(bool busy)
        {
            ActivatingRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            ActivateButton.IsEnabled = !busy;
            CancelButton.IsEnabled = !busy;
            KeyTextBox.IsEnabled = !busy;
            RedeemButton.IsEnabled = !busy;
        }

        private void ShowStatus(string message)
        {
            // Each call replaces the previous message, and the block stays visible once it has
            // been shown.
            StatusTextBlock.Text = message;
            StatusTextBlock.Visibility = Visibility.Visible;
        }
    }
}
