/*
 * Runs the system defrag tool in one of two modes and turns its console output into report rows.
 * Analysis checks that the drive letter is a ready, local, fixed NTFS drive and then runs the tool
 * directly. Retrim first builds its arguments from the volume GUID path and takes a per-volume
 * global mutex. Still holding the mutex, it re-prepares the plan and validates it, then runs the
 * tool. Both modes share RunProcessAsync, which reads stdout and stderr at the same time, keeps at
 * most 2000 rows and either kills the tool on cancellation or asks it to stop gracefully.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ClassicDefrag.Core;

public static class WindowsAnalysis
{
    private const int MaximumRows = 2000, MaximumLineLength = 8192;
    [DllImport("kernel32.dll")] private static extern uint GetOEMCP();

    public static async Task<EngineReport> RetrimAsync(OptimizationPlan approved, Action<ReportRow> report, CancellationToken cancellation)
    {
        // Runs the blocking retrim work on a pool thread, because RunRetrim waits synchronously on
        // the mutex and on the process.
        return await Task.Run(() => RunRetrim(approved, report, cancellation), cancellation).ConfigureAwait(false);
    }

    private static EngineReport RunRetrim(OptimizationPlan approved, Action<ReportRow> report, CancellationToken cancellation)
    {
        // Start info is built and validated before the mutex name is sliced from VolumeName.
        // Validation guarantees the value is 49 characters long, so the [11..47] range is the GUID
        // part.
        ProcessStartInfo start = CreateRetrimStartInfo(approved);
        using Mutex operation = new(false, @"Global\ClassicDefrag-" + approved.VolumeName[11..47]);
        bool acquired = false;
        // An abandoned mutex means the previous holder died without releasing it. WaitOne still
        // grants ownership in that case, so it counts as acquired.
        try { acquired = operation.WaitOne(0); } catch (AbandonedMutexException) { acquired = true; }
        if (!acquired) throw new InvalidOperationException("Another ClassicDefrag operation is already using this volume.");
        try
        {
            // Rebuilding and validating the plan while holding the mutex means the checks apply to
            // the state the tool will actually run against.
            OptimizationPlan current = OptimizationPlanner.Prepare(approved.Drive, cancellation);
            OptimizationPlanner.Validate(approved, current, DateTimeOffset.Now);
            if (MaintenancePolicy.For(current.Media) != MaintenanceKind.Retrim)
                throw new InvalidOperationException(MaintenancePolicy.UnavailableReason(current.Media));
            cancellation.ThrowIfCancellationRequested();
            using EngineConsole console = new();
            // Blocks this pool thread until the tool ends. The graceful-stop callback means
            // cancellation asks the tool to stop instead of killing it.
            EngineReport result = RunProcessAsync(start, approved.Drive, report, cancellation, console.RequestStop).GetAwaiter().GetResult();
            // Three explanatory rows are placed ahead of the tool's rows. They only appear in the
            // returned report and are never passed to the report callback.
            return result with { Operation = "retrim", Rows = [new("Operation", "Maintenance", "SSD retrim"), new("Operation", "File placement", "Retrim does not move files or consolidate free space."), new("Operation", "Result scope", "The reported completion is the maintenance command's result, not a flash-health check or measured speed improvement."), .. result.Rows] };
        }
        finally { if (acquired) operation.ReleaseMutex(); }
    }

    internal static ProcessStartInfo CreateRetrimStartInfo(OptimizationPlan plan)
    {
        // Starts from the analysis arguments (drive, /A, /U, /V) and replaces the first two,
        // giving volume path, /L, /U, /V.
        ProcessStartInfo start = CreateStartInfo(plan.Drive);
        if (MaintenancePolicy.For(plan.Media) != MaintenanceKind.Retrim)
            throw new InvalidOperationException("Retrim requires an identified SSD with reported TRIM support. " + MaintenancePolicy.UnavailableReason(plan.Media));
        // Expects exactly \\?\Volume{ (11 chars), a 36-char hyphenated GUID and }\ (2 chars),
        // which totals 49.
        if (plan.VolumeName.Length != 49 || !plan.VolumeName.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase) || !plan.VolumeName.EndsWith(@"}\", StringComparison.Ordinal) || !Guid.TryParseExact(plan.VolumeName[11..47], "D", out _))
            throw new ArgumentException("Invalid confirmed volume identity.", nameof(plan));
        start.ArgumentList[0] = plan.VolumeName;
        start.ArgumentList[1] = "/L";
        // Unlike analysis, retrim gets a hidden window rather than no window at all.
        start.CreateNoWindow = false;
        start.WindowStyle = ProcessWindowStyle.Hidden;
        return start;
    }

    public static async Task<EngineReport> AnalyzeAsync(string drive, Action<ReportRow> report, CancellationToken cancellation)
    {
        // start.ArgumentList[0] is the normalized "D:" form, so the metadata path becomes "D:\".
        ProcessStartInfo start = CreateStartInfo(drive); DriveInfo metadata = new(start.ArgumentList[0] + @"\");
        cancellation.ThrowIfCancellationRequested();
        // Rejects removable, network and non-NTFS drives before any process is started.
        if (!metadata.IsReady || metadata.DriveType != DriveType.Fixed || metadata.DriveFormat != "NTFS") throw new IOException("Windows analysis requires a ready, local fixed NTFS drive.");
        return await RunProcessAsync(start, metadata.Name, report, cancellation).ConfigureAwait(false);
    }

    internal static ProcessStartInfo CreateStartInfo(string drive)
    {
        string executable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"System32\defrag.exe");
        // Accepts "d:" or "D:\" in either case. Anything else, such as "D:\x" or "1:", fails the
        // check below.
        string normalized = drive.ToUpperInvariant();
        if (normalized.Length is not (2 or 3) || normalized[0] is < 'A' or > 'Z' || normalized[1] != ':' || (normalized.Length == 3 && normalized[2] != '\\')) throw new ArgumentException("Select one drive letter, such as D:\\.", nameof(drive));
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Console output is decoded with the system OEM code page, which .NET can only supply
        // after the code-pages provider is registered.
        ProcessStartInfo start = new(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.GetEncoding((int)GetOEMCP()) };
        start.StandardErrorEncoding = start.StandardOutputEncoding;
        start.WorkingDirectory = Path.GetDirectoryName(executable)!;
        // Only the two-character "D:" form is passed, whatever length the input had.
        start.ArgumentList.Add(normalized[..2]); start.ArgumentList.Add("/A"); start.ArgumentList.Add("/U"); start.ArgumentList.Add("/V");
        return start;
    }

    internal static async Task<EngineReport> RunProcessAsync(ProcessStartInfo start, string drive, Action<ReportRow> report, CancellationToken cancellation, Func<bool>? requestGracefulStop = null)
    {
        using Process process = new() { StartInfo = start };
        // gate serializes rows between the stdout and stderr readers, which call receive
        // concurrently.
        DateTimeOffset startedAt = DateTimeOffset.Now; List<ReportRow> rows = []; object gate = new(); Task outputTask = Task.CompletedTask, errorTask = Task.CompletedTask;
        int? exitCode = null; bool started = false, stoppedWaiting = false, truncated = false, stopRequested = false;
        // With graceful stop, the readers ignore cancellation so they can capture output the tool
        // writes while winding down.
        CancellationToken waitCancellation = requestGracefulStop is null ? cancellation : CancellationToken.None;
        Action<string, bool, bool> receive = (line, error, lineTruncated) =>
        {
            ReportRow row = ParseLine(line, error);
            // Keeps a rolling window: the 2001st row evicts the oldest and marks the report
            // truncated. report runs inside the lock, so callbacks never overlap.
            lock (gate) { truncated |= lineTruncated; if (rows.Count == MaximumRows) { rows.RemoveAt(0); truncated = true; } rows.Add(row); report(row); }
        };
        try
        {
            cancellation.ThrowIfCancellationRequested();
            started = process.Start();
            if (!started) throw new IOException("Windows analysis could not start.");
            outputTask = ReadOutputAsync(process.StandardOutput, false, receive, waitCancellation);
            errorTask = ReadOutputAsync(process.StandardError, true, receive, waitCancellation);
            try { await process.WaitForExitAsync(cancellation).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested && requestGracefulStop is not null)
            {
                stopRequested = true;
                // The notice goes through receive so it appears both in the live stream and in the
                // stored rows.
                receive(requestGracefulStop() ? "Stop requested. Waiting for the operation to end; cancellation is not yet confirmed." : "The stop request was not accepted. Waiting for the operation to finish.", false, false);
                // Waits without a token, so this call returns only once the tool has exited.
                await process.WaitForExitAsync().ConfigureAwait(false);
            }
            await Task.WhenAll(outputTask, errorTask).ConfigureAwait(false); exitCode = process.ExitCode;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { stoppedWaiting = true; }
        finally
        {
            // Only the non-graceful path kills the process tree. The graceful path just waits for
            // a natural exit.
            if (started) try { if (!process.HasExited && requestGracefulStop is null) process.Kill(true); await process.WaitForExitAsync().ConfigureAwait(false); } catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { stoppedWaiting = true; }
            try { await Task.WhenAll(outputTask, errorTask).ConfigureAwait(false); } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { stoppedWaiting = true; }
        }
        // The two trailing flags record whether stopping was graceful-capable and whether a stop
        // was actually requested.
        return new(drive, startedAt, DateTimeOffset.Now, exitCode, stoppedWaiting, truncated, [.. rows], requestGracefulStop is not null, stopRequested);
    }

    internal static async Task ReadOutputAsync(StreamReader reader, bool error, Action<string, bool, bool> receive, CancellationToken cancellation)
    {
        char[] buffer = new char[1024]; StringBuilder line = new();
        bool truncated = false;
        int read;
        // Reads in chunks of at most 1024 characters until end of stream, which happens when the
        // tool closes its output.
        while ((read = await reader.ReadAsync(buffer.AsMemory(), cancellation).ConfigureAwait(false)) != 0)
        {
            Span<char> chunk = buffer.AsSpan(0, read);
            for (int index = 0; index < chunk.Length; index++)
            {
                char character = chunk[index];
                // Both CR and LF end a line, so "\r\n" yields one empty line that the length check
                // drops. Whitespace-only lines are dropped the same way.
                if (character is '\n' or '\r') { string text = line.ToString().Trim(); if (text.Length > 0) receive(text, error, truncated); line.Clear(); truncated = false; continue; }
                // A backspace erases the last kept character, so progress text that redraws itself
                // collapses to its final form.
                if (character == '\b') { if (line.Length > 0) line.Length--; continue; }
                if (char.IsControl(character) && character != '\t') continue;
                // After 8192 characters the rest of the line is discarded, but the line is still
                // emitted with its truncated flag.
                if (line.Length >= MaximumLineLength) { truncated = true; continue; }
                line.Append(character);
            }
        }
        // Flushes a last line that had no terminator.
        string finalText = line.ToString().Trim(); if (finalText.Length > 0) receive(finalText, error, truncated);
    }

    public static ReportRow ParseLine(string text, bool error = false)
    {
        int equals = text.IndexOf(" = ", StringComparison.Ordinal);
        ReportRow row = new(error ? "Windows error" : "Windows output", "Message", text);
        // "Volume size = 100 GB" becomes a measurement keyed "Volume size" with value "100 GB". A
        // line with an empty key or value, or any stderr line, stays a plain message.
        if (!error && equals > 0 && equals + 3 < text.Length) row = new("Windows measurement", text[..equals].Trim(), text[(equals + 3)..].Trim());
        return row;
    }
}
