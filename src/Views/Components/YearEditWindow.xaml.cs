/*
 * Dialog that turns either an exact year or a chosen decade into a decade label and previews the
 * file's genre with that label added. Every input change (mode radio, year text, decade selection)
 * runs UpdatePreview. UpdatePreview validates the input, computes the label through
 * DecadeCalculator, shows or hides the error and preview, and enables Save through CanSave. Skip
 * and Cancel both end the dialog with Confirmed and DialogResult false.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.Views.Components;

/// <summary>
/// Dialog for entering a numeric year to calculate and assign a decade genre.
/// Two input modes: exact year or decade selection.
/// </summary>
public partial class YearEditWindow : Window
{
    /// <summary>
    /// Read here only for its Genre, which is the base for the preview.
    /// </summary>
    private readonly MusicFile _file;

    public int? SelectedYear { get; private set; }
    public bool Confirmed { get; private set; }

    /// <summary>
    /// Hides a label and its value together, using Collapsed, so an Auto-height grid row takes no
    /// space.
    /// </summary>
    private static void SetRowVisible(FrameworkElement label, FrameworkElement value, bool visible)
    {
        var v = visible ? Visibility.Visible : Visibility.Collapsed;
        label.Visibility = v;
        value.Visibility = v;
    }

    /// <summary>
    /// True when the user selected "Exact year", false for "By decade".
    /// </summary>
    private bool IsYearMode => YearModeRadio.IsChecked == true;

    /// <summary>
    /// Returns the parsed year for year mode, or null if the input is invalid/empty.
    /// </summary>
    private int? ParsedYear
    {
        get
        {
            var trimmed = YearTextBox.Text.Trim();
            // " 1985 " yields 1985 and "19a5" yields null. Signed input such as "-99" also parses
            // and is left to IsPlausibleYear.
            return int.TryParse(trimmed, out var y) ? y : null;
        }
    }

    /// <summary>
    /// Returns the selected decade label in decade mode, or null if nothing is selected.
    /// </summary>
    private string? SelectedDecadeLabel =>
        (DecadeComboBox.SelectedItem as ComboBoxItem)?.Tag as string is { Length: > 0 } s ? s : null;

    // MARK: - Init

    private void InputMode_Changed(object sender, RoutedEventArgs e)
    {
        // Checked fires while InitializeComponent applies IsChecked="True", before the panels
        // declared later in the XAML are assigned; this guard skips that first call.
        if (YearInputPanel == null || DecadeInputPanel == null) return;
        YearInputPanel.Visibility   = IsYearMode ? Visibility.Visible : Visibility.Collapsed;
        DecadeInputPanel.Visibility = IsYearMode ? Visibility.Collapsed : Visibility.Visible;
        UpdatePreview();
    }

    /// <summary>
    /// Shows the file's tags; a given year is entered in year mode, so the preview starts from it.
    /// </summary>
    public YearEditWindow(MusicFile file, int? initialYear)
    {
        InitializeComponent();
        _file = file;
        HeaderFileText.Text = file.FileName;
        TitleFieldValue.Text = file.Title;
        ArtistFieldValue.Text = file.Artist;
        AlbumFieldValue.Text = file.Album;
        GenreFieldValue.Text = file.Genre;
        YearTagFieldValue.Text = file.Year?.ToString() ?? "–";
        YearTextBox.Text = initialYear?.ToString() ?? "";
        UpdatePreview();
    }

    // MARK: - Preview

    private void YearTextBox_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();
    private void DecadeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        // Same guard: the first Checked event arrives before YearErrorText exists.
        if (YearErrorText == null) return;

        string? decade = null;

        if (IsYearMode)
        {
            var trimmed = YearTextBox.Text.Trim();
            // Empty input shows no error, yields no decade, hides the preview and leaves Save
            // disabled.
            if (trimmed.Length == 0)
            {
                YearErrorText.Visibility = Visibility.Collapsed;
            }
            else if (ParsedYear is not { } year)
            {
                YearErrorText.Text = Translations.L("Bitte eine gültige Jahreszahl eingeben.", "Please enter a valid year.");
                YearErrorText.Visibility = Visibility.Visible;
            }
            else
            {
                // Only the error message uses the current year; the actual range check is inside
                // IsPlausibleYear.
                var yearNow = DateTime.Now.Year;
                if (!DecadeCalculator.IsPlausibleYear(year))
                {
                    YearErrorText.Text = Translations.L(
                        $"Jahr muss zwischen {DecadeCalculator.EarliestYear} und {yearNow + 1} liegen.",
                        $"Year must be between {DecadeCalculator.EarliestYear} and {yearNow + 1}.");
                    YearErrorText.Visibility = Visibility.Visible;
                }
                else
                {
                    YearErrorText.Visibility = Visibility.Collapsed;
                    decade = DecadeCalculator.Decade(year, App.Settings.DecadeRules);
                }
            }
        }
        else
        {
            // Decade mode
            YearErrorText.Visibility = Visibility.Collapsed;
            // Decade mode uses the item's Tag directly, such as "80er", without consulting the
            // year rules.
            decade = SelectedDecadeLabel;
        }

        YearPreviewArrowText.Text = decade != null ? "→ " + decade : "";

        if (decade != null)
        {
            var newGenre = DecadeCalculator.GenreWithDecade(_file.Genre, decade);
            // A null or empty genre shows as "–".
            PreviewCurrentValue.Text = string.IsNullOrEmpty(_file.Genre) ? "–" : _file.Genre;
            PreviewNewValue.Text = newGenre;
            PreviewPanel.Visibility = Visibility.Visible;
        }
        else
        {
            PreviewPanel.Visibility = Visibility.Collapsed;
        }

        // CanSave repeats the same checks. In year mode it is true exactly when a decade was
        // computed above, and in decade mode when a non-empty Tag is selected.
        SaveButton.IsEnabled = CanSave();
    }

    private bool CanSave()
    {
        if (IsYearMode)
            return ParsedYear is { } y && DecadeCalculator.IsPlausibleYear(y);
        else
            return SelectedDecadeLabel != null;
    }

    // MARK: - Actions

    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        // Setting DialogResult closes the window, and ShowDialog returns false.
        DialogResult = false;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedYear = IsYearMode ? ParsedYear : RepresentativeYear(SelectedDecadeLabel ?? "");
        Confirmed = true;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        DialogResult = false;
    }

    /// <summary>Maps a decade label to a representative year (uses configured decade rules).</summary>
    private static int? RepresentativeYear(string decadeLabel)
    {
        // Try to find the matching rule for representative year
        var rule = App.Settings.DecadeRules.FirstOrDefault(r => r.Label == decadeLabel);
        // A configured rule whose Label matches exactly takes precedence over parsing.
        if (rule != null) return rule.RepresentativeYear;

        // Fallback: legacy parsing
        if (!int.TryParse(decadeLabel.Replace("er", ""), out var n)) return null;
        // Every "er" is removed before parsing. "80er" becomes 80, giving 1900 + 80 + 5 = 1985,
        // and "2010er" becomes 2010 (at least 100), giving 2015. Labels that don't parse give
        // null.
        return n >= 100 ? n + 5 : 1900 + n + 5;
    }
}
