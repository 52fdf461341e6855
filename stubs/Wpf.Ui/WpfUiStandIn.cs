/*
 * Stand-in for the WPF-UI library (XAML namespace http://schemas.lepo.co/wpfui/2022/xaml), which the
 * package registry here does not serve. It holds only the members DJ Music Tagger uses: a SymbolIcon
 * that shows its symbol as a plain glyph, the symbol names the help view names, and a theme manager
 * that loads no styles and reads the OS theme from the registry where there is one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Appearance")]

namespace Wpf.Ui.Controls
{
    public enum SymbolRegular
    {
        Empty,
        ArrowSync20,
        BookmarkMultiple20,
        CalendarQuestionMark24,
        Database20,
        ErrorCircle24,
        Info24,
        Key20,
        Lightbulb24,
        QuestionCircle24,
        Rocket20,
        Settings20,
        TableSimple20,
    }

    public enum WindowBackdropType
    {
        None,
    }

    /// <summary>Shows a symbol as one plain Segoe UI Symbol glyph.</summary>
    public class SymbolIcon : TextBlock
    {
        public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
            nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(SymbolRegular.Empty, (d, _) => ((SymbolIcon)d).Text = Glyph(((SymbolIcon)d).Symbol)));

        public SymbolIcon()
        {
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Symbol");
        }

        public SymbolRegular Symbol
        {
            get => (SymbolRegular)GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }

        private static string Glyph(SymbolRegular symbol) => symbol switch
        {
            SymbolRegular.ArrowSync20 => "\u21C4",
            SymbolRegular.BookmarkMultiple20 => "\u2691",
            SymbolRegular.CalendarQuestionMark24 => "?",
            SymbolRegular.Database20 => "\u2630",
            SymbolRegular.ErrorCircle24 => "\u26A0",
            SymbolRegular.Info24 => "\u2139",
            SymbolRegular.Key20 => "\u26BF",
            SymbolRegular.Lightbulb24 => "\u2605",
            SymbolRegular.QuestionCircle24 => "?",
            SymbolRegular.Rocket20 => "\u27A4",
            SymbolRegular.Settings20 => "\u2699",
            SymbolRegular.TableSimple20 => "\u25A6",
            _ => string.Empty,
        };
    }
}

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme
    {
        Unknown,
        Dark,
        Light,
        HighContrast,
    }

    public enum SystemTheme
    {
        Unknown,
        Light,
        Dark,
        Glow,
        CapturedMotion,
        Sunrise,
        Flow,
        HC1,
        HC2,
        HCBlack,
        HCWhite,
    }

    public static class ApplicationThemeManager
    {
        public static ApplicationTheme Current { get; private set; } = ApplicationTheme.Unknown;

        /// <summary>Records the theme; the stand-in has no styles of its own to swap.</summary>
        public static void Apply(ApplicationTheme theme, Controls.WindowBackdropType backdrop, bool updateAccent = true)
        {
            Current = theme;
        }

        /// <summary>High contrast first, then Windows' AppsUseLightTheme value; Light elsewhere.</summary>
        public static SystemTheme GetSystemTheme()
        {
            if (SystemParameters.HighContrast)
            {
                return SystemTheme.HCBlack;
            }

            if (!System.OperatingSystem.IsWindows())
            {
                return SystemTheme.Light;
            }

            var value = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme", 1);
            return value is int light && light == 0 ? SystemTheme.Dark : SystemTheme.Light;
        }
    }
}
