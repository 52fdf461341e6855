using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.Views;

public partial class SplashScreenView : UserControl
{
    public SplashScreenView()
    {
        InitializeComponent();

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        var simple  = version?.ToString(3) ?? "0.0.0";
        var revision = version is null ? 0 : version.Revision;
        VersionText.Text   = Translations.L($"Version {simple} ({revision})", $"Version {simple} ({revision})");
        CopyrightText.Text = Translations.L("© 2026 DJ QUATAREX. Alle Rechte vorbehalten.", "© 2026 DJ QUATAREX. All rights reserved.");
    }
}
