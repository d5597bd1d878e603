/*
 * Shows ReportRow items in a read-only table, either as an information dialog or as a Start/Cancel
 * confirmation, and builds those rows from volume media details or an optimization plan. PlanRows
 * ends with the MediaRows output, so a plan confirmation also lists the disk details the media
 * dialog shows.
 */
using System.Windows;
using ClassicDefrag.Core;

namespace ClassicDefrag.App;

public partial class DetailsWindow : Window
{
    public DetailsWindow(string title, IEnumerable<ReportRow> rows, bool confirmation = false)
    {
        InitializeComponent();
        Title = "ClassicDefrag — " + title;
        Heading.Text = title;
        DetailsGrid.ItemsSource = rows;
        // Confirmation mode shows Start and relabels Close as Cancel, and the note text below is
        // picked the same way.
        ConfirmButton.Visibility = confirmation ? Visibility.Visible : Visibility.Collapsed;
        CloseButton.Content = confirmation ? "Cancel" : "Close";
        Note.Text = confirmation
            ? "Starting allows ClassicDefrag to move ordinary files on this HDD. Pause and Stop take effect between move requests. Excluded or busy files may leave gaps; the final scan verifies the result."
            : "Hardware types are reported by the system. Controllers and virtual storage can hide physical details. Select rows and press Ctrl+C to copy.";
    }

    /// <summary>
    /// DialogResult closes a window opened with ShowDialog and hands the value back: true for
    /// Start, false for Close or Cancel.
    /// </summary>
    private void ConfirmClicked(object sender, RoutedEventArgs e) => DialogResult = true;
    private void CloseClicked(object sender, RoutedEventArgs e) => DialogResult = false;

    public static List<ReportRow> MediaRows(VolumeMediaInfo media)
    {
        // Two volume rows come first, then six rows per disk in a section named by its number. The
        // check time uses the current culture's general format, unlike the report's "O" dates.
        var rows = new List<ReportRow>(2)
        {
            new("Volume", "Reported media type", MediaClassifier.Label(media.Kind)),
            new("Volume", "Checked", media.QueriedAt.ToString("G"))
        };
        foreach (var disk in media.Disks)
        {
            var section = "Disk " + disk.Number;
            rows.Add(new(section, "Model", disk.Model));
            rows.Add(new(section, "Media type", MediaClassifier.Label(disk.Kind)));
            rows.Add(new(section, "Connection", disk.Bus));
            // The nullable flag maps to three labels, and null means the system gave no answer.
            rows.Add(new(section, "Seek penalty", disk.IncursSeekPenalty is true ? "Reported" : disk.IncursSeekPenalty is false ? "Not reported" : "Unavailable"));
            rows.Add(new(section, "TRIM", disk.TrimEnabled is true ? "Supported" : disk.TrimEnabled is false ? "Not reported" : "Unavailable"));
            rows.Add(new(section, "Identification evidence", disk.Reason));
        }
        // The provider row is added only for a non-blank error.
        if (!string.IsNullOrWhiteSpace(media.ProviderError)) rows.Add(new("Storage information", "Unavailable information", media.ProviderError));
        return rows;
    }

    public static List<ReportRow> PlanRows(OptimizationPlan plan)
    {
        // Dividing by 1073741824 (2^30) gives GiB, so a Capacity of 2147483648 shows "2.00 GiB"
        // and FreeBytes of 536870912 shows "0.50 GiB (25.0%)".
        var rows = new List<ReportRow>
        {
            new("Selected volume", "Drive", plan.Drive),
            new("Selected volume", "Label", plan.Label),
            new("Selected volume", "Capacity", $"{plan.Capacity/1073741824.0:N2} GiB"),
            new("Selected volume", "Available space", $"{plan.FreeBytes/1073741824.0:N2} GiB ({100.0*plan.FreeBytes/plan.Capacity:N1}%)"),
            new("Operation", "Defragment & consolidate", "Join ordinary file fragments and pack files toward the beginning of this HDD"),
            new("Operation", "Placement", "Preserve correctly placed extents when joining fragments. Fill earlier gaps from rear files before shifting dense front files. Remaining shifts may use temporary space and two transfers; Stop may leave a file there."),
            new("Development build", "Validation status", "Native moves have passed model checks. Real-volume integration testing is still required; use a disposable test drive for initial validation."),
            new("Operation", "Limits", "System, paging, compressed, encrypted, read-only, redirected and busy files are excluded; only fully allocated sparse files with supported move units are eligible. Packing is best effort, up to eight passes."),
            new("Operation", "Map updates", "Keep analyzed colors and update verified moves. Compare contiguous data, fragmented files in the plan, internal gaps and free space at the end against the starting sample. Full analysis follows.")
        };
        if (MaintenancePolicy.For(plan.Media) == MaintenanceKind.Retrim)
        {
            // For SSD maintenance only the four "Selected volume" rows remain, and the HDD
            // operation rows give way to retrim rows. Media rows follow in both cases.
            rows.RemoveAll(row => row.Section != "Selected volume");
            rows.Add(new("Operation", "SSD optimization", "Retrim unused space; no file movement or free-space packing."));
            rows.Add(new("Operation", "Progress", "Reported maintenance messages. The allocation map does not animate file moves during retrim."));
            rows.Add(new("Operation", "Stop", "Request cancellation and wait for the maintenance command to exit. Pause is unavailable."));
        }
        rows.AddRange(MediaRows(plan.Media));
        return rows;
    }
}
