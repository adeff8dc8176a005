using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using Wpf.Ui.Controls;

namespace obleTor;

/// <summary>
/// Interaction logic for AboutWindow.xaml
/// </summary>
public partial class AboutWindow : FluentWindow
{
    public AboutWindow(double top, double left, double height, double width)
    {
        InitializeComponent();

        AppIconImage.Source = Util.AppIcon.HighRes;

        var version = Assembly.GetExecutingAssembly().GetName().Version!;
        VersionTextBlock.Text = $"{Properties.Lang.AboutWindow_Version} {version.Major}.{version.Minor}.{version.Build}";
        LicenseTextBlock.Text = Properties.Lang.AboutWindow_LicensedUnderMIT;
        LicenseTextBlock.Cursor = System.Windows.Input.Cursors.Hand;
        LicenseTextBlock.MouseLeftButtonUp += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo("https://dockapp.example/license") { UseShellExecute = true }); } catch { }
        };
        CopyrightTextBlock.Text = string.Format(Properties.Lang.AboutWindow_CopyrightFormat, DateTime.Now.Year);

        WireOpenLink(WebsiteLink, "https://dockapp.example");
        WireOpenLink(ChangelogLink, "https://dockapp.example/changelog");
        WireOpenLink(FaqLink, "https://dockapp.example/faq");

        // Centring waits for Loaded because ActualWidth and ActualHeight are known only after
        // SizeToContent layout; for example, left 100, width 800 and a 300-wide window give Left =
        // 100 + (800 - 300) / 2 = 350.
        Loaded += (_, _) =>
        {
            Left = left + (width - ActualWidth) / 2;
            Top = top + (height - ActualHeight) / 2;
        };
    }

    /// <summary>
    /// UseShellExecute must be true for .NET to pass a URL to the default browser, and launch
    /// errors are swallowed so a click never throws.
    /// </summary>
    private static void WireOpenLink(System.Windows.Controls.TextBlock link, string url)
    {
        link.Cursor = System.Windows.Input.Cursors.Hand;
        link.MouseLeftButtonUp += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        };
    }

    private async void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        await Updater.CheckUpdateAsync("https://dockapp.example/version/version.json", true);
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
