/*
 * Shown once the trial limit is reached. The Buy button opens the purchase page through the shell,
 * with failures ignored. The Activate button opens LicenseActivationWindow modally over the
 * enclosing window, and raises LicenseActivated only when that dialog reports success.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using DJMusicTagger.App.License;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.Views;

public partial class LicenseGateView : UserControl
{
    /// <summary>
    /// Raised without arguments, and only after a successful activation; subscribers decide what
    /// replaces the gate.
    /// </summary>
    public event Action? LicenseActivated;

    public LicenseGateView()
    {
        InitializeComponent();
        HeadingText.Text       = Translations.L("Trial-Limit erreicht", "Trial Limit Reached");
        BodyText.Text          = Translations.L(
            $"Du hast {150} Titel verarbeitet – das Maximum für die kostenlose Version. Aktiviere eine Lizenz um unbegrenzt weiterzumachen.",
            $"You have processed {150} tracks – the maximum for the free version. Activate a license to continue without limits.");
        BuyLicenseButton.Content = Translations.L("Lizenz kaufen", "Buy License");
        ActivateButton.Content   = Translations.L("Lizenzschlüssel eingeben", "Enter License Key");
    }

    private void BuyLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://shop.example?ref=app")
            {
                UseShellExecute = true
            });
        }
        catch { }
    }

    private void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new LicenseActivationWindow
        {
            Owner = Window.GetWindow(this)
        };

        var result = window.ShowDialog();
        // ShowDialog returns a nullable bool, so Cancel, closing the window or any other non-true
        // result leaves the event unraised.
        if (result == true)
            LicenseActivated?.Invoke();
    }
}
