using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;
using obleTor.Util;

namespace obleTor;

/// <summary>
/// Password prompt for unlocking an existing vault. Returns the recovered vault master key
/// (<see cref="UnwrappedVmk"/>) on success so the caller can decrypt that instance's
/// notes; on a wrong password or a missing password, the prompt stays open until
/// the user either enters the right one or cancels.
///
/// Failed attempts past a small free allowance (see
/// <see cref="Instance.VaultFailedUnlockAttempts"/>) impose an exponential delay
/// before the password box becomes usable again. The delay uses a
/// <see cref="System.Windows.Threading.DispatcherTimer"/>, so the dialog stays
/// responsive while waiting, instead of freezing the UI thread.
/// </summary>
public partial class VaultUnlockDialog : FluentWindow
{
    private readonly Instance _instance;
    private System.Windows.Threading.DispatcherTimer? _lockoutTimer;

    private const int FreeAttempts = 2;
    private const int BaseLockoutSeconds = 5;
    private const int MaxLockoutSeconds = 60;

    /// <summary>The recovered vault master key. Non-null only when <see cref="Window.DialogResult"/> is true.</summary>
    public byte[]? UnwrappedVmk { get; private set; }

    public VaultUnlockDialog(Instance instance)
    {
        InitializeComponent();
        _instance = instance;

        string dialogTitle = string.IsNullOrWhiteSpace(instance.TitleText)
            ? Properties.Lang.VaultUnlock_Title
            : $"{Properties.Lang.VaultUnlock_Title} — {instance.TitleText}";
        Title = dialogTitle;
        DialogTitleBar.Title = dialogTitle;

        Loaded += VaultUnlockDialog_Loaded;
        Closed += (_, _) => { _lockoutTimer?.Stop(); };
    }

    private void VaultUnlockDialog_Loaded(object sender, RoutedEventArgs e)
    {
        TimeSpan remaining = _instance.VaultLockoutUntil.HasValue
            ? _instance.VaultLockoutUntil.Value - DateTime.Now
            : TimeSpan.Zero;

        if (remaining > TimeSpan.Zero)
        {
            StartLockoutCountdown(remaining);
            return;
        }

        FocusPasswordBox();
    }

    private void FocusPasswordBox()
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            PasswordBox.Focus();
            Keyboard.Focus(PasswordBox);
        }));
    }

    private async void UnlockButton_Click(object sender, RoutedEventArgs e)
    {
        string password = PasswordBox.Password;
        if (string.IsNullOrEmpty(password))
        {
            ShowStatus(Properties.Lang.VaultUnlock_WrongPassword);
            return;
        }

        byte[] salt = Convert.FromBase64String(_instance.VaultSalt);
        byte[] wrappedKey = Convert.FromBase64String(_instance.VaultWrappedKey);
        int iterations = _instance.VaultIterations;

        SetBusy(true);

        byte[]? vmk = await System.Threading.Tasks.Task.Run(() => VaultCryptoService.UnlockVault(password, salt, wrappedKey, iterations));

        SetBusy(false);

        if (vmk is null)
        {
            RegisterFailedAttempt();
            return;
        }

        _instance.VaultFailedUnlockAttempts = 0;
        _instance.VaultLockoutUntil = null;
        UnwrappedVmk = vmk;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Records a wrong password and, once the free allowance is used up,
    /// imposes an exponential delay before the box accepts input again:
    /// 5s, 10s, 20s, 40s, capped at 60s.
    /// </summary>
    private void RegisterFailedAttempt()
    {
        _instance.VaultFailedUnlockAttempts++;
        int penaltyTier = _instance.VaultFailedUnlockAttempts - FreeAttempts;

        if (penaltyTier <= 0)
        {
            ShowStatus(Properties.Lang.VaultUnlock_WrongPassword);
            return;
        }

        int seconds = (int)Math.Min(MaxLockoutSeconds, BaseLockoutSeconds * Math.Pow(2, penaltyTier - 1));
        _instance.VaultLockoutUntil = DateTime.Now.AddSeconds(seconds);
        StartLockoutCountdown(TimeSpan.FromSeconds(seconds));
    }

    private void StartLockoutCountdown(TimeSpan remaining)
    {
        _lockoutTimer?.Stop();

        PasswordBox.Password = string.Empty;
        SetLockedUi(true);

        DateTime until = DateTime.Now + remaining;
        UpdateLockoutStatus(until);

        _lockoutTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _lockoutTimer.Tick += (_, _) =>
        {
            if (!UpdateLockoutStatus(until))
            {
                _lockoutTimer.Stop();
                _lockoutTimer = null;
                SetLockedUi(false);
                StatusTextBlock.Visibility = Visibility.Collapsed;
                FocusPasswordBox();
            }
        };
        _lockoutTimer.Start();
    }

    /// <returns><c>true</c> while still locked out.</returns>
    private bool UpdateLockoutStatus(DateTime until)
    {
        double secondsLeft = (until - DateTime.Now).TotalSeconds;
        if (secondsLeft <= 0)
            return false;

        ShowStatus(string.Format(Properties.Lang.VaultUnlock_Locked, (int)Math.Ceiling(secondsLeft)));
        return true;
    }

    private void SetLockedUi(bool locked)
    {
        PasswordBox.IsEnabled = !locked;
        UnlockButton.IsEnabled = !locked;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void SetBusy(bool busy)
    {
        UnlockingRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        UnlockButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;
    }

    private void ShowStatus(string message)
    {
        StatusTextBlock.Text = message;
        StatusTextBlock.Visibility = Visibility.Visible;
    }
}
