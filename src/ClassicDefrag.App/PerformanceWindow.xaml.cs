/*
 * A diagnostics window with two modes that share its heading, note and copy button. Update shows
 * cumulative move-worker stage timings, and UpdateSsd shows a one-row result for a TRIM task. Each
 * mode clears the other's stored data and swaps which grid is visible, so Copy report always
 * formats whichever kind is held. Report text is tab-separated, and the timing numbers use
 * invariant formatting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace ClassicDefrag.App;

/// <summary>Detached diagnostic report for move-worker timings and SSD optimization.</summary>
public partial class PerformanceWindow : Window
{
    private Core.PerformanceSnapshot? snapshot;
    private Core.EngineReport? ssdReport;
    /// <summary>
    /// The note as loaded from XAML, saved in the constructor so Update can put it back after
    /// UpdateSsd has replaced it.
    /// </summary>
    private readonly string hddNote;
    /// <summary>
    /// Only used to choose the empty-state message when Copy report has nothing to copy.
    /// </summary>
    private bool ssdView;

    public PerformanceWindow()
    {
        InitializeComponent();
        hddNote = TimingNote.Text;
    }

    public void Update(Core.PerformanceSnapshot? sample)
    {
        // Clearing the SSD report here is what makes Copy report fall through to the timing
        // snapshot.
        snapshot = sample;
        ssdReport = null;
        ssdView = false;
        Heading.Text = "Where the time goes";
        TimingNote.Text = hddNote;
        TimingGrid.Visibility = Visibility.Visible;
        SsdGrid.Visibility = Visibility.Collapsed;
        SsdGrid.ItemsSource = null;
        CopyStatus.Text = "";
        // A null sample empties the grid and shows the "appears after defragmentation starts"
        // message.
        TimingGrid.ItemsSource = sample?.Rows;
        SampleTime.Text = sample is null
            ? "Measurements appear after defragmentation starts."
            : $"{sample.Drive} · Latest sample: {sample.CapturedAt:G} · cumulative since the move worker started\n"
              + $"Background display delivery: {sample.BackgroundDeliveryMs:N1} ms · {sample.SupersededUpdates:N0} outdated visual updates replaced";
    }

    internal void UpdateSsd(Core.EngineReport? report, bool running, string drive)
    {
        snapshot = null;
        // Only reports whose operation is "retrim" are kept, and any other report is treated as no
        // report.
        ssdReport = report?.Operation == "retrim" ? report : null;
        ssdView = true;
        Heading.Text = "SSD optimization report";
        TimingGrid.Visibility = Visibility.Collapsed;
        TimingGrid.ItemsSource = null;
        SsdGrid.Visibility = Visibility.Visible;
        SampleTime.Text = ssdReport is not null ? "Recorded result of the SSD maintenance task."
            : running ? "SSD optimization is running. Its recorded duration will appear when the task ends."
            : "No SSD optimization report for this selection yet. Run Optimize SSD to create one.";
        TimingNote.Text = "Observed time covers the SSD maintenance command, excluding analysis and the map refresh. It is not a drive-speed test. Windows does not supply individual stage timings for this task.";
        // A single anonymous row feeds the grid's bound columns; with no report the drive comes
        // from the caller and the times show a dash.
        SsdGrid.ItemsSource = new[] {
            new
            {
                Drive = ssdReport?.Drive ?? drive,
                Outcome = ssdReport is null ? (running ? "Running" : "Not run") : SsdOutcome(ssdReport),
                Duration = ssdReport is null ? "—" : SsdDuration(ssdReport),
                Started = ssdReport?.StartedAt.ToLocalTime().ToString("G") ?? "—",
                Finished = ssdReport?.FinishedAt.ToLocalTime().ToString("G") ?? "—",
            }
        };
        CopyStatus.Text = "";
    }

    internal static string SsdOutcome(Core.EngineReport report)
        => report.StoppedWaiting ? "Completion not confirmed" : report.StopRequested ? "Stopped; completion not confirmed"
        : report.ExitCode == 0 ? "Completed" : "Did not complete successfully";

    internal static string SsdDuration(Core.EngineReport report)
    {
        // A finish earlier than the start can only come from a clock change, so no negative
        // duration is shown; otherwise 12.345 s reads "12.35 seconds" in the user's culture.
        var elapsed = report.FinishedAt - report.StartedAt;
        return elapsed < TimeSpan.Zero ? "Unavailable (clock changed)"
            : elapsed.TotalSeconds.ToString("N2", CultureInfo.CurrentCulture) + " seconds";
    }

    internal static string FormatSsdReport(Core.EngineReport report)
    {
        // Timestamps use the round-trip "O" format, and the exit code is eight hex digits, so 1
        // prints as 0x00000001.
        string[] lines = {
            "ClassicDefrag SSD optimization report · " + report.Drive,
            "Task\tSSD optimization (TRIM)",
            "Result\t" + SsdOutcome(report),
            "Observed time\t" + SsdDuration(report),
            "Started\t" + report.StartedAt.ToString("O"),
            "Finished observing\t" + report.FinishedAt.ToString("O"),
            "Exit code\t" + (report.ExitCode is { } code ? $"0x{code:X8}" : "Unavailable"),
            "Duration excludes analysis and map refresh. No individual stage timings or drive-speed measurement are available.",
        };
        return string.Join(Environment.NewLine, lines);
    }

    private void CopyClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // The SSD report is checked first, but each Update method clears the other field, so
            // at most one of the two is set.
            if (ssdReport is not null)
            {
                Clipboard.SetText(FormatSsdReport(ssdReport));
                CopyStatus.Text = "Report copied. Paste it into the conversation.";
            }
            else if (snapshot is not null)
            {
                Clipboard.SetText(FormatReport(snapshot));
                CopyStatus.Text = "Report copied. Paste it into the conversation.";
            }
            else CopyStatus.Text = ssdView ? "No completed SSD task report is available yet." : "No timing sample is available yet.";
        }
        catch (Exception error)
        {
            // Clipboard errors are shown in the status line rather than thrown out of the click
            // handler.
            CopyStatus.Text = "Could not copy the report: " + error.Message;
        }
    }

    internal static string FormatReport(Core.PerformanceSnapshot sample)
    {
        // The capacity is the four header lines plus one line per stage row.
        var lines = new List<string>(4 + sample.Rows.Length)
        {
            "ClassicDefrag move-worker performance · " + sample.Drive + " · " + sample.CapturedAt.ToString("O"),
            "Cumulative, exclusive timings. Pause/control wait is separate. Planning/final scans and UI drawing excluded.",
            $"Background display delivery: {sample.BackgroundDeliveryMs.ToString("F3", CultureInfo.InvariantCulture)} ms (overlaps worker); {sample.SupersededUpdates:N0} superseded visual updates.",
            "Stage\tCalls\tTotal ms\tAverage ms\tLongest ms",
        };
        // Every timing uses invariant "F3", so the pasted numbers read the same whatever the local
        // culture.
        foreach (var row in sample.Rows)
            lines.Add(string.Join('\t', row.Stage, row.Calls.ToString(CultureInfo.InvariantCulture),
                row.TotalMs.ToString("F3", CultureInfo.InvariantCulture),
                row.AverageMs.ToString("F3", CultureInfo.InvariantCulture),
                row.LongestMs.ToString("F3", CultureInfo.InvariantCulture)));
        return string.Join(Environment.NewLine, lines);
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
}
