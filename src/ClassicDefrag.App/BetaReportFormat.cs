/*
 * Turns a BetaReport into a tab-separated plain-text report and saves it as a zip archive,
 * together with optional before and after PNG screenshots. Text walks the header fields, media
 * disks, two map snapshots, result rows, packing sample and timings, passing free text through
 * Clean so drive and network paths are masked and each row stays on one line. ReportJournal lets
 * only one save run at a time and skips checkpoints older than the last one stored for a report
 * ID. Write builds the archive in a temporary file and then moves it over the destination.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.RegularExpressions;
using ClassicDefrag.Core;

namespace ClassicDefrag.App;

internal static class BetaReportFormat
{
    /// <summary>
    /// Packing and performance sections appear only when present, and a blank tester questionnaire
    /// always closes the report. Dates use "O" and milliseconds use "F3" with the invariant
    /// culture, so the report reads the same on any locale.
    /// </summary>
    internal static string Text(BetaReport report)
    {
        var text = new System.Text.StringBuilder();
        var perf = report.Performance;
        text.AppendLine("ClassicDefrag PRIVATE BETA — diagnostic report");
        text.AppendLine("Text file paths are omitted. Screenshots may show file names visible in the app; review images before sharing.");
        text.AppendLine("Screenshots contain only the app's visible content, not the desktop or the whole scrollable drive map.");
        text.AppendLine("Layout verification is not a file-content checksum check. This report does not certify disk health or complete packing.");
        text.AppendLine();
        text.AppendLine("MEASUREMENT\tVALUE");
        Row(text, "Report ID", report.Id);
        Row(text, "App version", report.Version);
        Row(text, "Windows", report.Windows);
        Row(text, "Process architecture", report.Architecture);
        Row(text, "Operation", report.Operation);
        Row(text, "Selected drive", report.Drive);
        Row(text, "Started", report.StartedAt.ToString("O"));
        Row(text, "Last checkpoint", report.CapturedAt.ToString("O"));
        Row(text, "Report state", report.Finished ? "Observation finished — see outcome" : "INCOMPLETE — running when captured, or interrupted afterward; not a completion report");
        Row(text, "Outcome", report.Outcome);
        Row(text, "Before image", report.BeforeImageNote);
        Row(text, "After image", report.AfterImageNote);
        if (report.Media is not null)
        {
            Row(text, "Media classification", MediaClassifier.Label(report.Media.Kind));
            foreach (var disk in report.Media.Disks)
            {
                Row(text, $"Disk {disk.Number} model / bus / type", $"{disk.Model} / {disk.Bus} / {disk.Kind}");
                Row(text, $"Disk {disk.Number} TRIM reported", disk.TrimEnabled?.ToString() ?? "Unknown");
                Row(text, $"Disk {disk.Number} seek penalty", disk.IncursSeekPenalty?.ToString() ?? "Unknown");
            }
        }
        Snapshot(text, "BEFORE", report.Before);
        Snapshot(text, "LATEST / AFTER", report.After);
        text.AppendLine();
        // The embedded newline puts the RESULTS heading and its column header on separate lines,
        // because only values passed through Clean have their newlines flattened.
        text.AppendLine("RESULTS\nSOURCE\tMEASUREMENT\tVALUE / MESSAGE");
        foreach (var row in report.Rows) text.AppendLine(string.Join('\t', Clean(row.Section), Clean(row.Measurement), Clean(row.Value)));
        if (report.Packing is not null)
        {
            text.AppendLine("\nPACKING — last measured sample; bytes transferred can include repeat moves");
            Row(text, "Sample time", report.Packing.CapturedAt.ToString("O"));
            Row(text, "Phase", report.Packing.Phase);
            // The product is computed in double, so a large cluster count times the cluster size
            // is not multiplied in integer arithmetic before Size formats it.
            Row(text, "Transferred", PackingComparison.Size(report.Packing.MovedClusters * (double)report.Packing.ClusterBytes));
            text.AppendLine("MEASUREMENT\tBEFORE\tCURRENT\tCHANGE");
            foreach (var row in PackingComparison.Rows(report.Packing)) text.AppendLine(string.Join('\t', Clean(row.Measurement), Clean(row.Before), Clean(row.Current), Clean(row.Change)));
        }
        if (perf is not null)
        {
            text.AppendLine("\nPERFORMANCE — exclusive worker timings; planning/final scans and UI drawing excluded");
            Row(text, "Timing sample", perf.CapturedAt.ToString("O"));
            Row(text, "Background display delivery ms (overlaps worker; do not add)", perf.BackgroundDeliveryMs.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
            Row(text, "Superseded visual updates", perf.SupersededUpdates);
            text.AppendLine("STAGE\tCALLS\tTOTAL MS\tAVERAGE MS\tLONGEST MS");
            foreach (var row in perf.Rows)
                text.AppendLine(string.Join('\t', Clean(row.Stage), row.Calls.ToString(System.Globalization.CultureInfo.InvariantCulture), row.TotalMs.ToString("F3", System.Globalization.CultureInfo.InvariantCulture), row.AverageMs.ToString("F3", System.Globalization.CultureInfo.InvariantCulture), row.LongestMs.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)));
        }
        text.AppendLine("\nTESTER NOTES (optional):\nDid the app remain responsive?\nDid Stop / Pause behave as expected?\nDid you notice any errors or problems opening files afterward?\nOther observations:");
        return text.ToString();
    }

    /// <summary>
    /// A null snapshot still gets its heading followed by "No snapshot received.", so the BEFORE
    /// and AFTER sections always appear.
    /// </summary>
    private static void Snapshot(System.Text.StringBuilder text, string heading, MapSnapshot? snapshot)
    {
        var analysis = snapshot?.Analysis;
        // Sums the allocated clusters of every cell, or gives 0 without a snapshot, and is reused
        // below as the denominator for identified clusters.
        var allocated = snapshot?.Cells.Sum(cell => cell.Allocated) ?? 0;
        text.AppendLine("\n" + heading + " SNAPSHOT");
        if (snapshot is null) { text.AppendLine("No snapshot received."); return; }
        Row(text, "Captured", snapshot.CapturedAt.ToString("O"));
        if (snapshot.Media?.Kind == MediaKind.Ssd)
        {
            Row(text, "SSD map interpretation", "Logical allocation, not physical flash locations. Colors show proportions within each block. File fragmentation is not a health or speed score.");
            Row(text, "SSD maintenance", "TRIM reports unused space without rearranging files. An unchanged map does not establish maintenance failure.");
        }
        Row(text, "Logical clusters / bytes per cluster", $"{snapshot.TotalClusters} / {snapshot.BytesPerCluster}");
        Row(text, "Allocated", PackingComparison.Size(allocated * (double)snapshot.BytesPerCluster));
        Row(text, "Free space at end", snapshot.FreeTailClusters is { } tail ? PackingComparison.Size(tail * (double)snapshot.BytesPerCluster) : "Not measured");
        // Cancelled is tested before Complete, so an analysis flagged both ways reads as
        // cancelled.
        Row(text, "File analysis", analysis == null ? "Allocation only" : analysis.Cancelled ? "Cancelled / partial" : analysis.Complete ? "Enumeration finished; coverage may be incomplete" : "Partial / in progress");
        if (analysis is not null)
        {
            Row(text, "Streams / fragmented", $"{analysis.Streams} / {analysis.FragmentedStreams}");
            Row(text, "Read or enumeration failures", analysis.Failures);
            Row(text, "Conflicting clusters", analysis.ConflictClusters);
            Row(text, "Identified allocated clusters", $"{analysis.IdentifiedClusters} / {allocated}");
            foreach (var error in analysis.ErrorSamples) Row(text, "Scan error", error);
            // A null FragmentedFiles list yields no rows, and each row gives only size, fragment
            // count and reason.
            foreach (var fragmented in analysis.FragmentedFiles ?? [])
                Row(text, "Fragmented stream (path omitted)", $"{PackingComparison.Size(fragmented.AllocatedBytes)}; {fragmented.Fragments} fragments; {fragmented.ExclusionReason}");
        }
    }

    /// <summary>
    /// Convert.ToString with the invariant culture keeps locale separators out of numbers and turns
    /// null into an empty cell. Cleaning both name and value stops either one from adding columns
    /// or lines.
    /// </summary>
    static void Row(System.Text.StringBuilder text, string name, object value) => text.AppendLine(Clean(name) + "\t" + Clean(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""));

    private static readonly Regex Paths = new(@"(?:[A-Za-z]:\\|\\\\)[^\r\n\t]+", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
    /// <summary>
    /// Paths are masked before tabs and breaks are flattened, so a match stops at the original
    /// break. The greedy match also drops the rest of that line, so "open failed C:\Data\a.txt
    /// (denied)\nretry" becomes "open failed [path omitted] retry".
    /// </summary>
    internal static string Clean(string value) => Paths.Replace(value, "[path omitted]").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
}

internal sealed class ReportJournal(string directory)
{
    public static string DefaultDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClassicDefrag", "Reports");
    private readonly string directory = directory;

    internal async Task SaveAsync(BetaReport report)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A report is written when its ID is new or its CapturedAt is not earlier than the
            // last saved one. A late older checkpoint never replaces a newer archive, but an equal
            // time rewrites it.
            if (!lastSaved.TryGetValue(report.Id, out var saved) || report.CapturedAt >= saved)
            {
                await WriteAsync(Path.Combine(directory, report.FileName), report).ConfigureAwait(false);
                // The time is recorded only after the write succeeds, so if WriteAsync throws, a
                // retry of the same checkpoint is still accepted.
                lastSaved[report.Id] = report.CapturedAt;
            }
        }
        finally { gate.Release(); }
    }
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Dictionary<Guid, DateTimeOffset> lastSaved = [];

    internal static async Task WriteAsync(string path, BetaReport report) =>
        await Task.Run(() => Write(path, report)).ConfigureAwait(false);

    private static void Write(string path, BetaReport report)
    {
        var destination = Path.GetFullPath(path);
        // The random suffix keeps temporary files from colliding, and CreateNew fails rather than
        // reusing an existing file.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // ZipArchive in Create mode allows only one open entry, so this writer is disposed
                // before the screenshot entries are created. The text is UTF-8 without a
                // byte-order mark.
                using (var writer = new StreamWriter(archive.CreateEntry("report.txt").Open(), new System.Text.UTF8Encoding(false)))
                    writer.Write(BetaReportFormat.Text(report));
                if (report.BeforeImage is not null)
                    using (var image = archive.CreateEntry("before.png").Open())
                        image.Write(report.BeforeImage);
                if (report.AfterImage is not null)
                    using (var image = archive.CreateEntry("after.png").Open())
                        image.Write(report.AfterImage);
            }
            // The archive and stream are already closed here, so the zip is complete before it
            // replaces any existing file at the destination.
            System.IO.File.Move(temporary, destination, true);
        }
        finally
        {
            // After a successful move the temporary name is gone, so this removes only a partial
            // file left by a failure.
            if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary);
        }
    }
}
