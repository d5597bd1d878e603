/*
 * Shows one sampled cluster move as four small maps: source before and after, and destination
 * before and after. Every pane is given the same volume metadata, stamped with the sample time,
 * and differs only in its cells. Captions give the sample number, time, moved size and the
 * inclusive cluster ranges. Clear blanks all four maps, and RefreshTheme repaints them from the
 * data they already hold.
 */
using System.Windows;

namespace ClassicDefrag.App;

public partial class MoveCloseup
{
    public MoveCloseup()
    {
        InitializeComponent();
        foreach (var map in new[] { SourceBefore, SourceAfter, DestinationBefore, DestinationAfter })
        {
            // All four panes get the same fixed width, and FlashAllocationChanges is set to false
            // on each.
            map.SetViewportWidth(335);
            map.FlashAllocationChanges = false;
        }
    }

    /// <summary>Show one verified Move-worker sample at its source and destination.</summary>
    public void ShowSample(Core.MoveSample sample, Core.MapSnapshot volume)
    {
        var move = sample.Move;
        // The record copy keeps the volume's geometry but takes the sample's time and drops File
        // and Analysis, so the close-ups carry only layout data.
        var frame = volume with
        {
            CapturedAt = sample.CapturedAt,
            File = null,
            Analysis = null,
        };

        double bytes = move.Clusters * (double)volume.BytesPerCluster;
        // Below 1 MiB the size is shown in KiB: 16 clusters × 4,096 bytes = 65,536 bytes gives
        // "64.0 KiB", while 256 such clusters reach 1,048,576 bytes and show "1.00 MiB".
        string amount = bytes < 1048576 ? $"{bytes / 1024:N1} KiB" : $"{bytes / 1048576:N2} MiB";
        SampleCaption.Text = $"Verified #{sample.Number:N0} · {sample.CapturedAt:HH:mm:ss} · {amount} · sampled up to twice/second";
        FileCaption.Text = move.Path;
        FileCaption.ToolTip = move.Path;
        // The range is inclusive: Source 1,000 with 16 clusters reads "1,000–1,015".
        SourceCaption.Text = $"SOURCE · clusters {move.Source:N0}–{move.Source + move.Clusters - 1:N0}";
        DestinationCaption.Text = $"DESTINATION · clusters {move.Destination:N0}–{move.Destination + move.Clusters - 1:N0}";
        SourceBefore.Snapshot = frame with { Cells = sample.SourceBefore };
        SourceAfter.Snapshot = frame with { Cells = sample.SourceAfter };
        DestinationBefore.Snapshot = frame with { Cells = sample.DestinationBefore };
        DestinationAfter.Snapshot = frame with { Cells = sample.DestinationAfter };
    }

    public void Clear()
    {
        // A null snapshot empties each map until the next sample arrives.
        foreach (var map in new[] { SourceBefore, SourceAfter, DestinationBefore, DestinationAfter })
            map.Snapshot = null;
    }

    /// <summary>Repaint after a live theme toggle (sample data is kept).</summary>
    public void RefreshTheme()
    {
        foreach (var map in new[] { SourceBefore, SourceAfter, DestinationBefore, DestinationAfter })
            map.InvalidateVisual();
    }
}
