/*
 * Starts the app in a fixed order: crash logging, settings and language, splash, a disclaimer gate
 * that can end the app, then the main window with its theme, and licence and update checks in the
 * background. Theming has two halves that share the application resources. ApplyTheme picks a
 * WPF-UI theme and stores matching brushes under two resource keys, and LinkWindowToPalette binds
 * each window's Background and Foreground to those keys. A class-wide Loaded handler links each
 * new window, and an idle-time pass relinks open ones, so a later ApplyTheme call recolours them
 * without a restart.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DJMusicTagger.App.Models;
using DJMusicTagger.App.License;
using DJMusicTagger.App.Utilities;
using DJMusicTagger.App.Views;
using Wpf.Ui.Appearance;

namespace DJMusicTagger.App;

public partial class App : Application
{
    /// <summary>
    /// Starts as a default instance, so code that reads it before loading finishes gets defaults
    /// instead of null.
    /// </summary>
    public static AppSettings Settings { get; private set; } = new();

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Every window takes the app's own theme colors by linking the
        // standard WPF background properties to the live palette.
        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is Window window)
                {
                    LinkWindowToPalette(window);
                }
            }));

        // Global crash net: log unhandled exceptions. WPF dispatcher
        // thread first...
        DispatcherUnhandledException += (_, args) =>
        {
            DebugLogger.Shared.Log($"ABSTURZ (UI-Thread): {args.Exception}", DebugLogger.Level.Error);
        };
        // ...then background threads.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            DebugLogger.Shared.Log($"ABSTURZ (AppDomain): {args.ExceptionObject}", DebugLogger.Level.Error);
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            DebugLogger.Shared.Log($"UNBEOBACHTETE TASK-AUSNAHME: {args.Exception}", DebugLogger.Level.Error);
        };

        // Peek at the flag before the settings are loaded, then load
        // the full settings and let them win.
        DebugLogger.Shared.SetEnabled(AppSettings.PeekDebugLoggingFlag());
        Settings = AppSettings.Load();
        // The language is configured before any window is built, so the splash and disclaimer are
        // created with it in place.
        Translations.Configure(Settings.AppLanguage);
        DebugLogger.Shared.SetEnabled(Settings.DebugLogging);

        var splash = new SplashWindow();
        // Startup continues only after the splash has finished.
        await splash.ShowAndWaitAsync();

        if (!Settings.HasAcceptedDisclaimer)
        {
            var disclaimer = new DisclaimerWindow(viewOnly: false);
            // ShowDialog blocks until the disclaimer closes, and Accepted then decides whether
            // startup goes on.
            disclaimer.ShowDialog();

            if (!disclaimer.Accepted)
            {
                // Declining ends the app before any main window exists; the flag is never saved,
                // so the disclaimer appears again on the next launch.
                Shutdown();
                return;
            }

            Settings.HasAcceptedDisclaimer = true;
            // Saved at once, so the acceptance is kept even if a later startup step fails.
            Settings.Save();
        }

        var mainWindow = new MainWindow();
        // Closing the main window ends the app even while other windows are still open.
        mainWindow.Closed += (_, _) => Shutdown();
        MainWindow = mainWindow;

        // Applied before Show, so the palette resources already exist when the Loaded handler
        // links this window.
        ApplyTheme(Settings.Appearance);
        mainWindow.Show();

        // Neither check is awaited, so the window can be used while they run; the licence gate is
        // refreshed only after validation completes.
        _ = ValidateLicenseOnLaunchAsync(mainWindow);
        _ = mainWindow.CheckForUpdatesOnLaunchAsync();
    }

    private static async Task ValidateLicenseOnLaunchAsync(MainWindow mainWindow)
    {
        await LicenseManager.Shared.ValidateOnLaunchAsync();
        mainWindow.RefreshLicenseGate();
    }

    public static void ApplyTheme(string appearance)
    {
        // Any other value, including null, falls through to the OS theme.
        var target = appearance switch
        {
            "light" => ApplicationTheme.Light,
            "dark" => ApplicationTheme.Dark,
            _ => ResolveSystemTheme(),
        };

        ApplicationThemeManager.Apply(target, Wpf.Ui.Controls.WindowBackdropType.None, updateAccent: true);

        ApplyWindowPalette(target);
    }

    private static void ApplyWindowPalette(ApplicationTheme theme)
    {
        Brush background;
        Brush foreground;

        switch (theme)
        {
            case ApplicationTheme.Dark:
                background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x20, 0x20, 0x20));
                foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF));
                break;
            case ApplicationTheme.HighContrast:
                background = SystemColors.WindowBrush;
                foreground = SystemColors.WindowTextBrush;
                break;
            default: // Light and Unknown
                background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xF3, 0xF3, 0xF3));
                foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x1A, 0x1A, 0x1A));
                break;
        }

        // Freezing makes the new brushes read-only and shareable by every window; CanFreeze is
        // checked so Freeze is only called where it is allowed.
        if (background.CanFreeze)
        {
            background.Freeze();
        }

        if (foreground.CanFreeze)
        {
            foreground.Freeze();
        }

        // Because windows hold dynamic references to these keys, replacing the values here
        // recolours every linked window.
        Current.Resources["AppWindowBackground"] = background;
        Current.Resources["AppWindowForeground"] = foreground;

        // Also push onto already open windows so switching appearance
        // mode takes effect on them too.
        Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            foreach (Window window in Current.Windows)
            {
                LinkWindowToPalette(window);
            }
        }));
    }

    private static void LinkWindowToPalette(Window window)
    {
        // Windows that allow transparency keep their own background.
        if (!window.AllowsTransparency)
        {
            // The reference is dynamic and replaces any Background set locally on the window, so
            // linking once is enough for later brush swaps to reach it.
            window.SetResourceReference(
                Control.BackgroundProperty,
                "AppWindowBackground");
        }
        window.SetResourceReference(
            Control.ForegroundProperty,
            "AppWindowForeground");
    }

    private static ApplicationTheme ResolveSystemTheme()
    {
        // Detect the OS theme explicitly so auto-mode flips with the OS.
        var systemTheme = ApplicationThemeManager.GetSystemTheme();
        // For example, an OS in HCBlack gives HighContrast, and ApplyWindowPalette then uses the
        // OS window brushes instead of fixed colours.
        return systemTheme switch
        {
            SystemTheme.Dark or SystemTheme.CapturedMotion or SystemTheme.Glow
                => ApplicationTheme.Dark,
            SystemTheme.HC1 or SystemTheme.HC2
                or SystemTheme.HCBlack or SystemTheme.HCWhite
                => ApplicationTheme.HighContrast,
            _ => ApplicationTheme.Light,
        };
    }
}
