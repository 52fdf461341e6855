/*
 * Collects a license key in a modal dialog and reports the outcome through DialogResult. The
 * constructor fills every caption, then sets the trial box from LicenseManager.Shared: hidden when
 * licensed, a limit-reached note when the trial is exhausted, and otherwise the count of processed
 * tracks. Pressing Enter in the key box and clicking Activate both run ActivateAsync. It closes
 * the dialog with DialogResult true on success, or re-enables the button and shows the error.
 * Cancel closes the dialog with DialogResult false.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using DJMusicTagger.App.License;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.Views;

public partial class LicenseActivationWindow : Window
{
    public LicenseActivationWindow()
    {
        InitializeComponent();
        // The window sizes its height to its content, so this cap stops it growing past the screen
        // and the ScrollViewer takes over instead. For example, a 1040-pixel-high work area gives
        // a maximum of 988.
        MaxHeight = SystemParameters.WorkArea.Height * 0.95;
        Title = Translations.L("Lizenz aktivieren", "Activate License");
        HeadingText.Text       = Translations.L("Lizenz aktivieren", "Activate License");
        SubtitleText.Text      = Translations.L("DJ Music Tagger – Vollversion freischalten", "DJ Music Tagger – Unlock full version");
        LicenseKeyLabel.Text   = Translations.L("LIZENZSCHLÜSSEL", "LICENSE KEY");
        LicenseKeyTextBox.Text = "";
        BuyLicenseHintText.Text = Translations.L("Noch keine Lizenz?", "Don't have a license yet?");
        BuyLicenseLink.Inlines.Add(Translations.L("Lizenz erwerben auf shop.example →", "Purchase a license at shop.example →"));
        CancelButton.Content   = Translations.L("Abbrechen", "Cancel");
        ActivateButton.Content = Translations.L("Aktivieren", "Activate");

        // The order matters: a licensed state wins over an exhausted trial, and the box then stays
        // collapsed as the XAML declares it.
        if (LicenseManager.Shared.IsLicensed)
        {
            TrialInfoBox.Visibility = Visibility.Collapsed;
            return;
        }

        if (LicenseManager.Shared.TrialExhausted)
        {
            TrialInfoText.Text = Translations.L(
                $"Das Trial-Limit von {150} Titeln wurde erreicht. Bitte Lizenz aktivieren um fortzufahren.",
                $"The trial limit of {150} tracks has been reached. Please activate a license to continue.");
            TrialInfoBox.Visibility = Visibility.Visible;
            return;
        }

        TrialInfoText.Text = Translations.L(
            $"Trial: {LicenseManager.Shared.TrialFilesProcessed} von {150} Titeln verarbeitet. Nach {150} Titeln ist eine Lizenz erforderlich.",
            $"Trial: {LicenseManager.Shared.TrialFilesProcessed} of {150} tracks processed. A license is required after {150} tracks.");
        TrialInfoBox.Visibility = Visibility.Visible;
    }

    private void BuyLicenseLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Shell execution hands the URI to the system's default handler, usually the browser, and
        // any failure is swallowed so the dialog stays open.
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
        // Marking the event handled stops WPF from trying to navigate the hyperlink itself.
        e.Handled = true;
    }

    private async void LicenseKeyTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Return)
            await ActivateAsync();
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e) =>
        await ActivateAsync();

    /// <summary>
    /// Whitespace-only input counts as empty and never reaches the license manager.
    /// </summary>
    private async Task ActivateAsync()
    {
        var key = LicenseKeyTextBox.Text.Trim();
        if (key.Length == 0)
        {
            ShowError(Translations.L("Bitte einen Lizenzschlüssel eingeben.", "Please enter a license key."));
            return;
        }

        // The button stays disabled and relabelled while the activation call is pending, so it
        // cannot be clicked again mid-request.
        ActivateButton.IsEnabled = false;
        ActivateButton.Content   = Translations.L("Aktiviere…", "Activating…");
        ErrorText.Visibility     = Visibility.Collapsed;

        // Without ConfigureAwait(false), execution resumes on the UI thread, so the controls below
        // can be changed directly.
        var result = await LicenseManager.Shared.ActivateAsync(key);

        if (result.IsSuccess)
        {
            // ShowDialog returns this true value to the caller, and LicenseGateView relies on it
            // to detect success.
            DialogResult = true;
            Close();
        }
        else
        {
            ActivateButton.IsEnabled = true;
            ActivateButton.Content   = Translations.L("Aktivieren", "Activate");
            // The manager's own message is shown when it supplies one; a generic text is used only
            // when it is null.
            ShowError(result.ErrorMessage ?? Translations.L("Aktivierung fehlgeschlagen.", "Activation failed."));
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text       = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
