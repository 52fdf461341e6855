/*
 * Shows the splash window for a fixed time, fades its opacity from 1 to 0, then closes it. Callers
 * await ShowAndWaitAsync to hold back until the window is gone.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;

namespace DJMusicTagger.App.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }

    private static readonly TimeSpan DisplayDuration = TimeSpan.FromSeconds(2.0);
    private static readonly TimeSpan FadeOutDuration  = TimeSpan.FromSeconds(0.6);

    /// <summary>
    /// Takes about 2.6 seconds in all: 2.0 s on screen plus 0.6 s of fade.
    /// </summary>
    public async Task ShowAndWaitAsync()
    {
        Show();
        await Task.Delay(DisplayDuration);
        await FadeOutAsync();
        Close();
    }

    private Task FadeOutAsync()
    {
        var tcs = new TaskCompletionSource();
        var animation = new DoubleAnimation(1, 0, FadeOutDuration);
        // The task completes only from the animation's Completed event, so Close runs after
        // opacity has reached 0.
        animation.Completed += (_, _) => tcs.TrySetResult();
        BeginAnimation(UIElement.OpacityProperty, animation);
        return tcs.Task;
    }
}
