/*
 * Builds a notice dialog. The constructor sets the title, heading, button label and hint from
 * German and English string pairs, then fills the scrollable panel with four colored section cards
 * and a footer line that holds a hyperlink. SectionCard builds each card as its own visual tree,
 * and the hyperlink handler opens its address through the shell. The caller reads Accepted once
 * the window has closed. Accepted becomes true in the constructor when viewOnly is set, or when
 * the button is clicked. So in accept mode, closing the window any other way leaves it false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.Views
{
    public partial class DisclaimerWindow : Window
    {
        /// <summary>
        /// Only this class can set it, and only to true. It stays false unless the user clicks the
        /// button or the dialog was opened view-only.
        /// </summary>
        public bool Accepted { get; private set; }
        private readonly bool _viewOnly;

        public DisclaimerWindow(bool viewOnly = false)
        {
            // Must run before anything else here, because HeadingText, AcceptButton,
            // FooterHintText and SectionsPanel are created by it and are null until then.
            InitializeComponent();
            _viewOnly = viewOnly;
            Title = Translations.L("Haftungsausschluss & Nutzungshinweise", "Disclaimer & Usage Notice");
            HeadingText.Text = Translations.L("Haftungsausschluss & Nutzungshinweise", "Disclaimer & Usage Notice");
            // The same button either accepts or just closes, and only its label changes with the
            // mode.
            AcceptButton.Content = viewOnly ? Translations.L("Schließen", "Close") :
                                              Translations.L("Akzeptieren", "Accept");
            // In view-only mode the hint that refers to the Accept button is blanked, since the
            // button then reads Close.
            FooterHintText.Text = viewOnly ? "" :
                Translations.L("Mit \"Akzeptieren\" bestätigst du, dass du diese Hinweise gelesen und verstanden hast.",
                               "By clicking \"Accept\" you confirm that you have read and understood these notices.");

            // Fills SectionsPanel, so it also depends on InitializeComponent having run.
            BuildSections();
            // Setting Accepted here means a view-only dialog counts as accepted however it is
            // closed, including the title-bar close box.
            if (viewOnly) Accepted = true;
        }

        private void BuildSections()
        {
            SectionsPanel.Children.Add(SectionCard(Brushes.Red,
                Translations.L("Datensicherung – Pflichthinweis", "Data Backup – Important Notice"),
                Translations.L("Erstelle vor jeder Nutzung von DJ Music Tagger ein vollständiges Backup deiner Musikdateien. DJ Music Tagger schreibt Metadaten direkt in deine Audiodateien. Fehlerhafte, beschädigte oder unbeabsichtigt veränderte Dateien können nicht durch die App wiederhergestellt werden. Die Verantwortung für die Sicherung deiner Daten liegt ausschließlich bei dir als Nutzer.",
                               "Before using DJ Music Tagger, create a complete backup of all your music files. DJ Music Tagger writes metadata directly to your audio files. Files that are corrupted, damaged, or unintentionally altered cannot be restored by the application. The responsibility for safeguarding your data rests solely with you as the user.")));

            SectionsPanel.Children.Add(SectionCard(Brushes.DarkOrange,
                Translations.L("Haftungsbeschränkung", "Limitation of Liability"),
                Translations.L("Sample Sound Studio übernimmt keinerlei Haftung für Datenverlust, Datenbeschädigung, Dateikorruption oder sonstige Schäden, die durch die Nutzung von DJ Music Tagger entstehen, unabhängig davon, ob diese direkt, indirekt oder mittelbar verursacht wurden. Dies gilt auch für Schäden, die durch Fehler der Software, durch Verbindungsabbrüche zu externen Diensten (MusicBrainz, Last.fm, KI-Anbieter) oder durch systembedingte Fehler entstehen.",
                               "Sample Sound Studio assumes no liability whatsoever for data loss, data corruption, file damage, or any other harm resulting from the use of DJ Music Tagger, whether caused directly, indirectly, or consequentially. This includes damage caused by software errors, interruptions in connectivity to external services (MusicBrainz, Last.fm, AI providers), or system-related failures.")));

            SectionsPanel.Children.Add(SectionCard(Brushes.RoyalBlue,
                Translations.L("Drittanbieter-Dienste", "Third-Party Services"),
                Translations.L("DJ Music Tagger kommuniziert auf Wunsch des Nutzers mit externen Diensten (MusicBrainz, Last.fm, Discogs, Spotify, OpenAI, Anthropic, Google, OpenRouter, Ollama, LM Studio). Sample Sound Studio ist nicht verantwortlich für die Verfügbarkeit, Genauigkeit oder den Datenschutz dieser Dienste. Bei der Nutzung von Cloud-KI-Diensten über einen eigenen API-Key können beim jeweiligen Anbieter zusätzliche Kosten entstehen, für die der Nutzer allein verantwortlich ist. Es gelten die jeweiligen Nutzungsbedingungen und Datenschutzrichtlinien der Drittanbieter.",
                               "At the user's discretion, DJ Music Tagger communicates with external services (MusicBrainz, Last.fm, Discogs, Spotify, OpenAI, Anthropic, Google, OpenRouter, Ollama, LM Studio). Sample Sound Studio is not responsible for the availability, accuracy, or data privacy practices of these services. Using cloud AI services via your own API key may incur additional costs at the respective provider, for which the user is solely responsible. The respective terms of service and privacy policies of each third-party provider apply.")));

            SectionsPanel.Children.Add(SectionCard(ThemeBrushes.Secondary,
                Translations.L("Urheberrecht", "Copyright"),
                Translations.L("DJ Music Tagger ist urheberrechtlich geschützt. Eine Weitergabe, Dekompilierung, Modifikation oder kommerzielle Nutzung ohne ausdrückliche schriftliche Genehmigung von Sample Sound Studio ist untersagt.",
                               "DJ Music Tagger is protected by copyright law. Redistribution, decompilation, modification, or commercial use without the express written permission of Sample Sound Studio is prohibited.")));

            // This footer is placed inside the scrolled panel, so it moves with the cards.
            // FooterHintText, by contrast, sits in a fixed grid row.
            var footer = new TextBlock
            {
                TextAlignment = TextAlignment.Center,
                FontSize = 11,
                Foreground = ThemeBrushes.Secondary,
                Margin = new Thickness(0, 8, 0, 0)
            };
            // Adding a plain string to Inlines wraps it in a Run, so the separator text and the
            // hyperlink flow on one line.
            footer.Inlines.Add(Translations.L("© 2026 Sample Sound Studio. Alle Rechte vorbehalten. · ",
                                              "© 2026 Sample Sound Studio. All rights reserved. · "));
            // NavigateUri is what reaches the RequestNavigate handler as e.Uri. The visible Run
            // text is separate from it.
            var impressum = new Hyperlink(new Run("tagger.example"))
            {
                NavigateUri = new Uri("https://tagger.example?ref=app")
            };
            impressum.RequestNavigate += (_, e) =>
            {
                try
                {
                    // In .NET 8 UseShellExecute defaults to false. Without setting it true,
                    // Process.Start would try to run the address as an executable instead of
                    // handing it to the default browser.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                }
                catch { /* ignore */ }
                // Marks the request handled so the navigation event stops routing once the browser
                // has been asked to open the address.
                e.Handled = true;
            };
            footer.Inlines.Add(impressum);
            SectionsPanel.Children.Add(footer);
        }

        /// <summary>
        /// Static and stateless, so every call returns a fresh Border whose parts are not shared
        /// with other cards, except the passed-in brush. The layout nests a header row (colored bar
        /// plus bold heading) above wrapped body text.
        /// </summary>
        private static Border SectionCard(Brush iconColor, string heading, string text)
        {
            var stack = new StackPanel();
            var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            // A thin 4 by 14 rounded bar in the given color marks the section. The right margin of
            // 8 separates it from the heading.
            header.Children.Add(new Border
            {
                Width = 4, Height = 14, Background = iconColor,
                CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 1, 8, 0)
            });
            header.Children.Add(new TextBlock
            {
                Text = heading, FontWeight = FontWeights.Bold, FontSize = 13
            });
            stack.Children.Add(header);
            stack.Children.Add(new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            });

            // FromArgb(10, 128, 128, 128) is mid-gray at alpha 10 of 255, about 4 percent opacity.
            // The card therefore only slightly tints whatever background lies beneath it.
            return new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(10, 128, 128, 128)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 12),
                Child = stack
            };
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            // Set before Close so the value is already in place when the caller regains control
            // after the window closes.
            Accepted = true;
            Close();
        }
    }
}
