// Part of a small stand-in for the WPF-UI control library, which is not served here.
namespace Wpf.Ui.Controls;

/// <summary>Which <see cref="MessageBox"/> button closed the dialog (None: closed another way).</summary>
public enum MessageBoxResult
{
    None,
    Primary,
    Secondary,
    Close,
}
