/*
 * Collects FTP host, port, username and password, and accepts them only after a test listing of
 * the root directory succeeds through FtpService.TryListAsync. While an attempt runs, inputs are
 * disabled and a progress ring shows, and the shared cancellation source makes Cancel abort the
 * attempt instead of closing. On success the details go into Result and the dialog closes with a
 * true result. On failure a status message appears unless the user cancelled.
 */
using System;
using System.Windows;
using System.Windows.Input;
using obleTor.Core;
using Wpf.Ui.Controls;

// דיאלוג חיבור ושרת - כתובת FTP (שרת), פורט, שם משתמש, סיסמה.
namespace obleTor;

public partial class FtpLoginDialog : FluentWindow
{
    /// <summary>
    /// Non-null only while a connection attempt is in flight, which is how CancelButton_Click
    /// chooses between aborting and closing.
    /// </summary>
    private System.Threading.CancellationTokenSource? _connectCts;

    /// <summary>פרטי החיבור לאחר ניסיון חיבור מוצלח.</summary>
    public FtpConnectionInfo? Result { get; private set; }

    public FtpLoginDialog()
    {
        InitializeComponent();
        PortNumberBox.Value = 21;
        // Focus is deferred to Input priority after Loaded so the host box can take keyboard focus
        // once layout is done.
        Loaded += (_, _) =>
        {
            // פוקוס אחרי שכל ה-UI עלה – fluentui TextBox התיצב.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() =>
            {
                HostTextBox.Focus();
                Keyboard.Focus(HostTextBox);
            }));
        };
    }

    // לחיצה על "התחבר" - מנסה חיבור אמיתי לשרת ורשימת תיקיית השורש.
    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        var host = HostTextBox.Text.Trim();
        if (string.IsNullOrEmpty(host)) { ShowStatus(Properties.Lang.FtpLogin_HostRequired); return; }
        // An empty number box falls back to port 21, and the cast truncates fractions, so 21.7
        // becomes 21.
        var port = (int)(PortNumberBox.Value ?? 21d);
        // A blank username becomes "anonymous", while the password is used exactly as typed.
        var info = new FtpConnectionInfo
        {
            Host = host,
            Port = port,
            Username = string.IsNullOrWhiteSpace(UsernameTextBox.Text) ? "anonymous" : UsernameTextBox.Text.Trim(),
            Password = PasswordBox.Password,
        };
        StatusTextBlock.Visibility = Visibility.Collapsed;
        _connectCts = new System.Threading.CancellationTokenSource();
        SetBusy(true);
        var result = await FtpService.TryListAsync(info, "/", _connectCts.Token);
        // Read before disposal, so a cancelled attempt that reports failure ends silently.
        var cancelled = _connectCts.IsCancellationRequested;
        _connectCts.Dispose();
        _connectCts = null;
        SetBusy(false);
        if (!result.Success)
        {
            if (!cancelled) ShowStatus(string.Format(Properties.Lang.FtpLogin_ConnectFailed, result.ErrorMessage));
            return;
        }
        Result = info;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // לוגיקה: אם חיבור בתהליך - ביטול הבקשה; אחרת - סגירת הדיאלוג.
        if (_connectCts is not null) { _connectCts.Cancel(); return; }
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// The Cancel button is left enabled so a running attempt can still be aborted.
    /// </summary>
    private void SetBusy(bool busy)
    {
        ConnectingRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ConnectButton.IsEnabled = !busy;
        HostTextBox.IsEnabled = !busy;
        PortNumberBox.IsEnabled = !busy;
        UsernameTextBox.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;
    }

    private void ShowStatus(string message)
    {
        StatusTextBlock.Text = message;
        StatusTextBlock.Visibility = Visibility.Visible;
    }
}
