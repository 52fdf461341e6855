/*
 * Shows trial usage as a text and a progress bar out of 150 titles, with counts read from
 * LicenseManager.Shared, plus links to buy and to activate a license. ApplyTranslations rebuilds
 * the link texts and then calls Refresh, and it runs again on every LanguageChanged while the
 * banner is loaded. After an activation dialog confirms, the banner refreshes and raises
 * LicenseActivated for subscribers.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DJMusicTagger.App.License;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.Views.Components;

public partial class TrialBannerView : UserControl
{
    /// <summary>
    /// Static, so every banner instance shares the same two brushes.
    /// </summary>
    private static readonly SolidColorBrush NormalBrush  = new(Color.FromRgb(0x33, 0x33, 0x33));
    private static readonly SolidColorBrush WarningBrush = new(Color.FromRgb(0xE6, 0x8A, 0x00));  // DJ-Amber

    public event Action? LicenseActivated;

    public TrialBannerView()
    {
        InitializeComponent();
        ApplyTranslations();
        // The static event is held only while the banner is loaded, so a removed banner is not
        // kept alive by it; removing first keeps a repeated Loaded from subscribing twice.
        Loaded += (_, _) => { Translations.LanguageChanged -= ApplyTranslations; Translations.LanguageChanged += ApplyTranslations; };
        Unloaded += (_, _) => Translations.LanguageChanged -= ApplyTranslations;
    }

    private void ApplyTranslations()
    {
        // Clearing first makes repeated language changes replace the link text instead of
        // appending to it.
        BuyLicenseLink.Inlines.Clear();
        BuyLicenseLink.Inlines.Add(Translations.L("Lizenz kaufen", "Buy License"));
        ActivateLicenseLink.Inlines.Clear();
        ActivateLicenseLink.Inlines.Add(Translations.L("Lizenz aktivieren", "Activate License"));
        Refresh();
    }

    /// <summary>
    /// The text shows the remaining count and the bar shows the processed count, both read fresh
    /// from the license manager on each call.
    /// </summary>
    public void Refresh()
    {
        int remaining = LicenseManager.Shared.TrialRemaining;
        int used      = LicenseManager.Shared.TrialFilesProcessed;

        StatusText.Text = Translations.L($"Trial: noch {remaining} von 150 Titeln verfügbar",
                                         $"Trial: {remaining} of 150 titles remaining");
        TrialProgressBar.Maximum = 150;
        TrialProgressBar.Value  = used;

        // With 30 remaining, the text and bar turn amber; with 31 they use the normal dark brush.
        var brush = remaining <= 30 ? WarningBrush : NormalBrush;
        StatusText.Foreground   = brush;
        TrialProgressBar.Foreground = brush;
    }

    private void BuyLicenseLink_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://license-shop.example?ref=app");
    }

    private void ActivateLicenseLink_Click(object sender, RoutedEventArgs e)
    {
        var window = new LicenseActivationWindow();
        window.Owner = Window.GetWindow(this);
        // ShowDialog returns bool?, and only true counts. A false or null result leaves the banner
        // unchanged and raises no event.
        if (window.ShowDialog() == true)
        {
            Refresh();
            LicenseActivated?.Invoke();
        }
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute lets the shell open the address in the default handler. Any exception is
        // swallowed, so a failed click does nothing.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* browser not available */ }
    }
}
