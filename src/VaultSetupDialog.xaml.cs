using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;
using obleTor.Util;

namespace obleTor;

/// <summary>
/// Create-vault dialog. Asks for a new master password (twice),
/// generates the vault master key (VMK) at random, derives a key from the password, wraps
/// the vault key, and hands the VMK, the salt, the iteration count and the
/// wrapped key back to the caller.
/// </summary>
public partial class VaultSetupDialog : FluentWindow
{
    private const int MinPasswordLength = 8;

    /// <summary>The generated vault master key (VMK). Present only when <see cref="Window.DialogResult"/> is true.</summary>
    public byte[] Vmk { get; private set; }
    /// <summary>Salt used for KEK derivation, to persist alongside the wrapped key.</summary>
    public byte[] Salt { get; private set; }
    public int Iterations { get; private set; }
    /// <summary>The VMK hidden behind the password.</summary>
    public byte[] WrappedKey { get; private set; }

    public VaultSetupDialog()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                NewPasswordBox.Focus();
                Keyboard.Focus(NewPasswordBox);
            }));
        };
    }

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        string password = NewPasswordBox.Password;
        string passwordConfirm = ConfirmPasswordBox.Password;

        if (password.Length < MinPasswordLength)
        {
            ShowStatus(Properties.Lang.VaultSetup_PasswordTooShort);
            return;
        }
        if (password != passwordConfirm)
        {
            ShowStatus(Properties.Lang.VaultSetup_PasswordsDontMatch);
            return;
        }

        SetBusy(true);

        // Key derivation is deliberately slow (300k iterations), so run it off
        // the UI thread.
        var result = await System.Threading.Tasks.Task.Run(() => VaultCryptoService.CreateVault(password, VaultCryptoService.DefaultIterations));

        SetBusy(false);

        Vmk = result.vmk;
        Salt = result.salt;
        Iterations = result.iterations;
        WrappedKey = result.wrappedKey;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        string password = NewPasswordBox.Password;

        if (string.IsNullOrEmpty(password))
        {
            PasswordStrengthPanel.Visibility = Visibility.Collapsed;
            return;
        }

        var (text, colorRgb) = PasswordStrengthEvaluator.Evaluate(password) switch
        {
            PasswordStrength.Strong => (Properties.Lang.VaultSetup_PasswordStrength_Strong, (R: (byte)111, G: (byte)207, B: (byte)111)),
            PasswordStrength.Medium => (Properties.Lang.VaultSetup_PasswordStrength_Medium, (R: (byte)232, G: (byte)196, B: (byte)104)),
            _ => (Properties.Lang.VaultSetup_PasswordStrength_Weak, (R: (byte)232, G: (byte)104, B: (byte)104))
        };

        PasswordStrengthText.Text = text;
        PasswordStrengthText.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(colorRgb.R, colorRgb.G, colorRgb.B));
        PasswordStrengthPanel.Visibility = Visibility.Visible;
    }

    private void SetBusy(bool busy)
    {
        WorkingRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        CreateButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
        NewPasswordBox.IsEnabled = !busy;
        ConfirmPasswordBox.IsEnabled = !busy;
    }

    private void ShowStatus(string message)
    {
        StatusTextBlock.Text = message;
        StatusTextBlock.Visibility = Visibility.Visible;
    }
}
