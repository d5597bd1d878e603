/*
 * Defragments an HDD. Prepare analyses the whole volume into a movement plan. Run joins each
 * fragmented file of the plan, keeping its leading run when the free space after it takes the
 * rest, then packs files toward the start in up to eight passes: rear files fill earlier gaps, then
 * each file shifts down into the gap before it, through temporary free space when the shift would
 * overlap its own clusters. A file is opened against its last known layout and skipped if that
 * changed; moves go in bounded requests with pause and stop checks between them, and each counts
 * only once a fresh read of the file's layout confirms it. A refused move skips the file and reads
 * the volume's free space again, since another program may have taken the clusters.
 */
using System.Diagnostics;

namespace ClassicDefrag.Core;

public static class NativeCompaction
{
    /// <summary>The largest move request in clusters; a multiple of every move unit.</summary>
    private const int Chunk = 4096;

    public static NativePreparation Prepare(string drive, Action<WorkerReply> send, CancellationToken cancellation) =>
        Prepare(drive, send, cancellation, new NativeDisk(), OptimizationPlanner.Prepare);

    internal static NativePreparation Prepare(string drive, Action<WorkerReply> send, CancellationToken cancellation,
        NativeDisk disk, Func<string, CancellationToken, OptimizationPlan> prepare)
    {
        var started = prepare(drive, cancellation);
        var builder = new AnalysisPlanBuilder(1000000);
        var snapshot = disk.Read(drive, "", send, cancellation, true, started.Media, builder.Collect);
        var volume = prepare(drive, cancellation);
        if (volume.VolumeName != started.VolumeName)
            throw new IOException("The selected volume changed during the planning scan. No moves started.");
        return builder.Build(volume, snapshot);
    }

    public static EngineReport Run(NativePreparation prepared, MoveControl control, Action<WorkerReply> send, CancellationToken cancellation)
    {
        using var volume = new Native.WindowsVolume(prepared.Volume.Drive);
        return Run(prepared, control, send, cancellation, volume);
    }

    internal static EngineReport Run(NativePreparation prepared, MoveControl control, Action<WorkerReply> send,
        CancellationToken cancellation, IMoveVolume volume) => new Mover(prepared, control, send, cancellation, volume).Run();

    private sealed class Mover(NativePreparation prepared, MoveControl control, Action<WorkerReply> send,
        CancellationToken cancellation, IMoveVolume volume)
    {
        private readonly FileLayout[] files = [.. prepared.Files];
        private readonly bool[] skipped = new bool[prepared.Files.Length];
        private readonly Dictionary<string, long> skips = [];
        private readonly HashSet<int> packed = [];
        private readonly MapCell[] cells = [.. prepared.Snapshot.Cells];
        private readonly MoveTimings timings = new();
        private PackingMeasure? start;
        private string phase = "Joining fragmented files";
        private long moved, moves, sampled;

        internal EngineReport Run()
        {
            var startedAt = DateTimeOffset.Now;
            int joined = 0, passes = 0;
            var stopped = false;
            start = Measure();
            try
            {
                for (var index = 0; index < files.Length; index++)
                    if (files[index].PhysicalRuns > 1 && Join(index)) joined++;
                send(new("engine-row", "", Row: new("Result", "Files joined", joined.ToString("N0"))));
                while (passes < 8)
                {
                    phase = $"Packing pass {++passes}";
                    var before = moved;
                    foreach (var index in Live().OrderByDescending(Start))
                    {
                        var destination = volume.FreeSpace.Find(files[index].AllocatedClusters, Start(index));
                        if (destination >= 0 && Relocate(index, destination)) packed.Add(index);
                    }
                    foreach (var index in Live().OrderBy(Start))
                    {
                        long first = Start(index), length = files[index].AllocatedClusters, gap = FreeRunEndingAt(first);
                        if (gap == first) continue;
                        var temporary = first - gap >= length ? gap : volume.FreeSpace.Find(length);
                        if (temporary >= 0 && Relocate(index, temporary) && (temporary + length <= first || Relocate(index, gap))) packed.Add(index);
                    }
                    send(new("engine-row", "", Row: new("Result", "Packing pass " + passes, $"{moved - before:N0} clusters moved")));
                    if (moved == before) break;
                }
            }
            catch (OperationCanceledException) { stopped = true; }
            phase = stopped ? "Stopped" : "Finished";
            Publish();
            ReportRow Row(string measurement, long value) => new("Result", measurement, value.ToString("N0"));
            return new(prepared.Volume.Drive, startedAt, DateTimeOffset.Now, stopped ? null : 0, false, false,
            [
                .. prepared.Exclusions,
                Row("Files joined", joined),
                Row("Files packed", packed.Count),
                new("Result", "Clusters moved", $"{moved:N0} ({PackingComparison.Size(moved * (double)volume.ClusterBytes)})"),
                Row("Packing passes", passes),
                Row("Skipped files", skips.Values.Sum()),
                .. skips.Select(pair => new ReportRow("Skipped", pair.Key, pair.Value.ToString("N0"))),
                new("Result", "Run outcome", moved == 0 ? "No changes made" : stopped ? "Stopped after verified moves" : "Completed"),
            ], Optimization: true, StopRequested: stopped);
        }

        /// <summary>Keeps the leading run when the free space after it takes the rest, otherwise moves
        /// the whole file into the lowest free run that holds it.</summary>
        private bool Join(int index)
        {
            var total = files[index].AllocatedClusters;
            var (lead, length) = Runs(files[index], 0, total)[0];
            if (volume.FreeSpace.FreeAfter(lead + length) >= total - length)
                return Relocate(index, lead + length, length) && files[index].PhysicalRuns == 1;
            var destination = volume.FreeSpace.Find(total);
            if (destination < 0) return Skip(index, "No free space large enough to join the file");
            return Relocate(index, destination) && files[index].PhysicalRuns == 1;
        }

        /// <summary>Moves the file's clusters from vcn on to destination in bounded requests; false once
        /// the file is skipped.</summary>
        private bool Relocate(int index, long destination, long vcn = 0)
        {
            var layout = files[index];
            var count = layout.AllocatedClusters - vcn;
            IMoveFile file;
            try
            {
                using (timings.Measure("Open file"))
                    file = volume.Open(layout);
            }
            catch (IOException) { return Skip(index, "In use or could not be opened"); }
            using (file)
            {
                using (timings.Measure("Read layout"))
                    if (!file.Read(cancellation).Extents.SequenceEqual(layout.Extents))
                        return Skip(index, "Changed since the analysis");
                for (long done = 0; done < count;)
                {
                    control.Check(cancellation, send);
                    if (Runs(layout, vcn + done, Math.Min(count - done, Chunk)) is not [var (source, length), ..])
                        return Skip(index, "Changed since the analysis");
                    var target = destination + done;
                    MoveEligibility.ValidateRequest(layout, vcn + done, length);
                    var sample = Stopwatch.GetElapsedTime(sampled).TotalMilliseconds >= 500;
                    MapCell[]? sourceBefore = sample ? Capture(source, length) : null, targetBefore = sample ? Capture(target, length) : null;
                    try
                    {
                        using (timings.Measure("Move request"))
                            volume.Move(file, vcn + done, target, (int)length);
                    }
                    catch (IOException)
                    {
                        volume.Refresh(cancellation);
                        return Skip(index, "Move refused");
                    }
                    var previous = layout;
                    using (timings.Measure("Read layout"))
                        files[index] = layout = file.Read(cancellation);
                    if (Runs(layout, vcn + done, length) is not [var run] || run != (target, length))
                        return Skip(index, "Move not confirmed by the file's layout");
                    moved += length;
                    moves++;
                    done += length;
                    Paint(previous, -1);
                    Paint(layout, 1);
                    var update = new MoveUpdate(layout.Path, source, target, length, "Verified");
                    send(new("move", "", Move: update));
                    if (!sample) continue;
                    sampled = Stopwatch.GetTimestamp();
                    send(new("move-sample", "", MoveSample: new(update, moves, DateTimeOffset.Now, sourceBefore!,
                        Capture(source, length, sourceBefore), targetBefore!, Capture(target, length, targetBefore))));
                    Publish();
                }
            }
            return true;
        }

        private bool Skip(int index, string reason)
        {
            skipped[index] = true;
            skips[reason] = skips.GetValueOrDefault(reason) + 1;
            return false;
        }

        private int[] Live() => [.. Enumerable.Range(0, files.Length).Where(index => !skipped[index] && files[index].PhysicalRuns == 1)];

        private long Start(int index) => files[index].Extents[0].LogicalCluster;

        /// <summary>The start of the free run that ends at cluster (cluster itself when none does),
        /// found by bisection: FreeAfter(c) reaches cluster exactly for the c inside that run.</summary>
        private long FreeRunEndingAt(long cluster)
        {
            long low = 0, high = cluster;
            while (low < high)
            {
                var middle = (low + high) / 2;
                if (volume.FreeSpace.FreeAfter(middle) == cluster - middle) high = middle;
                else low = middle + 1;
            }
            return low;
        }

        private PackingMeasure Measure()
        {
            var tail = volume.Clusters - FreeRunEndingAt(volume.Clusters);
            return new(cells.Sum(cell => cell.Contiguous), files.Count(file => file.PhysicalRuns > 1),
                volume.FreeSpace.FreeClusters - tail, tail);
        }

        private void Publish()
        {
            var current = Measure();
            send(new("engine-map", "", Snapshot: prepared.Snapshot with
                { CapturedAt = DateTimeOffset.Now, Cells = [.. cells], FreeTailClusters = current.FreeTailClusters }));
            send(new("packing", "", Packing: new(DateTimeOffset.Now, phase, moved, volume.ClusterBytes, start!, current)));
            send(new("performance", "", Performance: timings.Snapshot() with { Drive = prepared.Volume.Drive }));
        }

        private MapCell[] Capture(long from, long length, MapCell[]? before = null) =>
            MoveSampling.Capture(volume.Bitmap, from, length, before);

        /// <summary>Adds (sign 1) or removes (sign -1) the file's clusters from the contiguous or
        /// fragmented counts of the cells they fall in, and takes those cells' allocation from the
        /// bitmap.</summary>
        private void Paint(FileLayout layout, int sign)
        {
            var fragmented = layout.PhysicalRuns > 1;
            foreach (var (from, length) in Runs(layout, 0, layout.AllocatedClusters))
            {
                int low = 0, high = cells.Length - 1;
                while (low < high)
                {
                    var middle = (low + high + 1) / 2;
                    if (cells[middle].Start <= from) low = middle;
                    else high = middle - 1;
                }
                for (var index = low; index < cells.Length && cells[index].Start < from + length; index++)
                {
                    var cell = cells[index];
                    var overlap = sign * (Math.Min(from + length, cell.Start + cell.Length) - Math.Max(from, cell.Start));
                    var allocated = ClusterMap.CountBits(volume.Bitmap, cell.Start, cell.Length);
                    cells[index] = cell with
                    {
                        Allocated = allocated,
                        Changed = true,
                        Contiguous = Math.Clamp(cell.Contiguous + (fragmented ? 0 : overlap), 0, allocated),
                        Fragmented = Math.Clamp(cell.Fragmented + (fragmented ? overlap : 0), 0, allocated),
                    };
                }
            }
        }
    }

    /// <summary>The physical runs that hold the file's clusters [vcn, vcn + count), in order, with
    /// adjacent pieces merged.</summary>
    internal static List<(long Start, long Length)> Runs(FileLayout layout, long vcn, long count)
    {
        var runs = new List<(long Start, long Length)>();
        foreach (var extent in layout.Extents)
        {
            var from = Math.Max(vcn, extent.VirtualCluster);
            var to = Math.Min(vcn + count, extent.VirtualCluster + extent.Length);
            if (from >= to || extent.LogicalCluster < 0) continue;
            var logical = extent.LogicalCluster + from - extent.VirtualCluster;
            if (runs.Count > 0 && runs[^1].Start + runs[^1].Length == logical) runs[^1] = (runs[^1].Start, runs[^1].Length + to - from);
            else runs.Add((logical, to - from));
        }
        return runs;
    }
}
