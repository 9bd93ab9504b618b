/*
 * Shows a startup status card with a two-circle mark, a localized heading and stage line, optional
 * detail text, a thin indeterminate bar and an elapsed-time line. Callers drive it through
 * Present, which swaps the texts and times the current phase with a stopwatch, and EndAttempt,
 * which clears that timing. A one-second timer refreshes the elapsed line from the same stopwatch
 * and runs only while the panel is visible.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Lorrolor.Desktop;

internal sealed class StartupPanel : StackPanel
{
    private readonly TextBlock heading = new() { FontSize = 18, FontWeight = FontWeights.Medium, TextAlignment = TextAlignment.Center, Margin = new(0, 20, 0, 16) };
    private readonly TextBlock stage = new() { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock explanation = new() { FontSize = 12, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new(0, 14, 0, 10) };
    private readonly TextBlock elapsed = new() { FontSize = 12, TextAlignment = TextAlignment.Center, Margin = new(0, 12, 0, 0) };
    private readonly ProgressBar activity = new() { IsIndeterminate = true, Height = 3, Width = 72, Margin = new(0, 14, 0, 0) };
    /// <summary>
    /// Ticks only redraw the elapsed line; the constructor starts and stops this timer with the
    /// panel's visibility.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Stopwatch clock = new();
    private string? phase;
    private Localization? text;

    public StartupPanel()
    {
        MaxWidth = 440; Margin = new(28); VerticalAlignment = VerticalAlignment.Center; HorizontalAlignment = HorizontalAlignment.Center;
        var mark = new Canvas { Width = 88, Height = 64, HorizontalAlignment = HorizontalAlignment.Center };
        var brush = new SolidColorBrush(Color.FromRgb(167, 139, 250));
        var left = new Ellipse { Width = 40, Height = 40, Fill = brush };
        var right = new Ellipse { Width = 40, Height = 40, Stroke = brush, StrokeThickness = 5 };
        Canvas.SetLeft(left, 4); Canvas.SetTop(left, 12); Canvas.SetLeft(right, 44); Canvas.SetTop(right, 12);
        mark.Children.Add(left); mark.Children.Add(right); Children.Add(mark);
        foreach (UIElement child in new UIElement[] { heading, stage, explanation, activity, elapsed })
            Children.Add(child);
        foreach (TextBlock block in new[] { stage, explanation, elapsed })
            block.Foreground = (Brush)FindResource("MutedForeground");
        AutomationProperties.SetAutomationId(this, "StartupPresentation");
        // The polite live setting lets screen readers announce stage changes without interrupting.
        AutomationProperties.SetLiveSetting(stage, AutomationLiveSetting.Polite);
        timer.Tick += (_, _) => UpdateElapsed();
        IsVisibleChanged += (_, _) => { if (IsVisible) timer.Start(); else timer.Stop(); };
        Unloaded += (_, _) => timer.Stop();
    }

    public void Present(Localization t, string title, string nextPhase, string? detail = null, bool busy = true)
    {
        text = t;
        heading.Text = t[title];
        // This reads as preparing && (title is either heading), so Present(t, "remoteHeading",
        // "preparing") shows the checking key, while any other phase uses stage-<phase>.
        stage.Text = t[nextPhase == "preparing" && title is "startupHeading" or "remoteHeading" ? "checking" : "stage-" + nextPhase];
        stage.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        explanation.Text = detail ?? "";
        activity.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Repeat calls for the same phase keep counting; a new phase, or going busy again after a
        // stop, restarts from zero.
        if (phase != nextPhase || (busy && !clock.IsRunning)) { phase = nextPhase; clock.Restart(); }
        // A stopped clock blanks the elapsed line.
        if (!busy) clock.Stop();
        UpdateElapsed();
    }

    public void EndAttempt()
    {
        // Clearing phase as well makes the next Present start fresh timing, even for the same
        // phase.
        clock.Reset();
        phase = null;
        UpdateElapsed();
    }

    /// <summary>
    /// The text appears only after 15 running seconds; at 23.7 s, {seconds} becomes 23 by
    /// truncation.
    /// </summary>
    private void UpdateElapsed() =>
        elapsed.Text = clock.IsRunning && clock.Elapsed.TotalSeconds >= 15 && text is not null
            ? text["startupElapsed"].Replace("{seconds}", ((int)clock.Elapsed.TotalSeconds).ToString())
            : "";
}
