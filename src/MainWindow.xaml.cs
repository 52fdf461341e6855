/*
 * The main window that App opens after the splash and the disclaimer: one tab each for Manual
 * mode, Auto mode, Settings and Help, the trial banner above them while the program is unlicensed,
 * and the licence gate in place of the tabs once the trial is used up. On launch it asks the
 * update service for a newer version and tells the user if there is one.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using DJMusicTagger.App.License;
using DJMusicTagger.App.Services;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        ApplyTranslations();
        Translations.LanguageChanged += ApplyTranslations;
        // The state can change from any thread (validation, a processed file), so the refresh is
        // posted to the UI thread.
        LicenseManager.LicenseStateChanged += () => Dispatcher.BeginInvoke(new Action(RefreshLicenseGate));
        RefreshLicenseGate();
    }

    private void ApplyTranslations()
    {
        ManualModeTab.Header = Translations.L("Manueller Modus", "Manual Mode");
        AutoModeTab.Header = Translations.L("Auto-Modus", "Auto Mode");
        SettingsTab.Header = Translations.L("Einstellungen", "Settings");
        HelpTab.Header = Translations.L("Hilfe", "Help");
    }

    private void OnLicenseActivated() => RefreshLicenseGate();

    /// <summary>
    /// Shows the gate instead of the tabs once an unlicensed trial is exhausted, and the banner
    /// only while unlicensed.
    /// </summary>
    public void RefreshLicenseGate()
    {
        var licensed = LicenseManager.Shared.IsLicensed;
        var gated = LicenseManager.Shared.TrialExhausted;
        LicenseGate.Visibility = gated ? Visibility.Visible : Visibility.Collapsed;
        MainTabControl.Visibility = gated ? Visibility.Collapsed : Visibility.Visible;
        TrialBanner.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        TrialBanner.Refresh();
    }

    /// <summary>A newer version is announced in a message box; a failed check is only logged (by the service).</summary>
    public async Task CheckForUpdatesOnLaunchAsync()
    {
        var result = await new UpdateCheckService().CheckForUpdatesAsync();
        // The service has already logged the outcome, failures included.
        if (result.Kind != UpdateCheckResultKind.UpdateAvailable) return;
        MessageBox.Show(this,
            Translations.L($"Version {result.LatestVersion} ist verfügbar.\n\n{result.Notes}\n\nDownload: {UpdateCheckService.DownloadUrl}",
                           $"Version {result.LatestVersion} is available.\n\n{result.Notes}\n\nDownload: {UpdateCheckService.DownloadUrl}"),
            Translations.L("Update verfügbar", "Update available"), MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
