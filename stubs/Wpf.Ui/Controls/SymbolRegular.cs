// Part of a small stand-in for the WPF-UI control library, which is not served here.
namespace Wpf.Ui.Controls;

/// <summary>The icon symbols the application uses (name, then design size in pixels).</summary>
public enum SymbolRegular
{
    AppGeneric24,
    CloudSync24,
    Eye24,
    EyeOff24,
    GlobeArrowLeft20,
    Help24,
    Mail24,
    Terminal24,
}
