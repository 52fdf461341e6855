using System.Windows;
using System.Windows.Media;

namespace DJMusicTagger.App.Utilities;

/// <summary>
/// Brushes for text and surfaces that code builds by hand (popups, help and disclaimer cards).
/// Primary follows the window palette that App.ApplyTheme stores; the others are mid-tone greys
/// with transparency, readable on the light and the dark palette alike.
/// </summary>
public static class ThemeBrushes
{
    public static Brush Primary =>
        Application.Current?.TryFindResource("AppWindowForeground") as Brush ?? Brushes.Black;

    public static Brush Secondary { get; } = Frozen(Color.FromRgb(0x80, 0x80, 0x80));

    public static Brush Surface =>
        Application.Current?.TryFindResource("AppWindowBackground") as Brush ?? Brushes.White;

    public static Brush Stroke { get; } = Frozen(Color.FromArgb(0x66, 0x80, 0x80, 0x80));

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
