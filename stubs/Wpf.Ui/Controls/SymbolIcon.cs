// Part of a small stand-in for the WPF-UI control library, which is not served here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>
/// Icon drawn as a glyph of the Windows icon font (Segoe Fluent Icons, else Segoe MDL2
/// Assets). That font has no filled variants, so <see cref="Filled"/> is stored only.
/// </summary>
public class SymbolIcon : IconElement
{
    private readonly TextBlock _glyph = new()
    {
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        VerticalAlignment = VerticalAlignment.Center,
    };

    private SymbolRegular _symbol;

    public SymbolIcon() : this(default, 14, false)
    {
    }

    public SymbolIcon(SymbolRegular symbol, double fontSize, bool filled)
    {
        Child = _glyph;
        Symbol = symbol;
        FontSize = fontSize;
        Filled = filled;
    }

    public SymbolRegular Symbol
    {
        get => _symbol;
        set
        {
            _symbol = value;
            _glyph.Text = value switch
            {
                SymbolRegular.AppGeneric24 => "\uECAA",
                SymbolRegular.CloudSync24 => "\uE753",
                SymbolRegular.Eye24 => "\uE890",
                SymbolRegular.EyeOff24 => "\uED1A",
                SymbolRegular.GlobeArrowLeft20 => "\uE774",
                SymbolRegular.Help24 => "\uE897",
                SymbolRegular.Mail24 => "\uE715",
                SymbolRegular.Terminal24 => "\uE756",
                _ => "?",
            };
        }
    }

    public double FontSize
    {
        get => _glyph.FontSize;
        set => _glyph.FontSize = value;
    }

    public bool Filled { get; set; }
}
