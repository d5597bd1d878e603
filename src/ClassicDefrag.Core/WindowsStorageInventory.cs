/*
 * Reads disk and physical-disk records from the Windows storage CIM provider by running a fixed
 * PowerShell script and deserializing its JSON. Every failure is reported as an empty inventory
 * with a message rather than an exception: a non-zero exit, malformed JSON, a missing list, a
 * start error or the 15-second timeout. Only cancellation by the caller propagates. A process that
 * is still running is killed in the finally block, and both reader tasks are drained before
 * returning.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace ClassicDefrag.Core;

public static class WindowsStorageInventory
{
    /// <summary>
    /// With Stop, any CIM error lands in catch, which writes the message to stderr and exits 1. @()
    /// keeps single results as JSON arrays, and the output is UTF-8 without a BOM to match the
    /// decoding below.
    /// </summary>
    private const string Query =
        "$ErrorActionPreference = 'Stop'\n" +
        "[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false)\n" +
        "try {\n" +
        "    $disks = @(Get-CimInstance -Namespace root/Microsoft/Windows/Storage -ClassName MSFT_Disk -OperationTimeoutSec 5 |\n" +
        "        Select-Object Number,FriendlyName,UniqueId,UniqueIdFormat,SerialNumber,Size,BusType)\n" +
        "    $physical = @(Get-CimInstance -Namespace root/Microsoft/Windows/Storage -ClassName MSFT_PhysicalDisk -OperationTimeoutSec 5 |\n" +
        "        Select-Object FriendlyName,UniqueId,UniqueIdFormat,SerialNumber,Size,BusType,MediaType)\n" +
        "    @{ Disks = $disks; PhysicalDisks = $physical } | ConvertTo-Json -Compress -Depth 4\n" +
        "} catch {\n" +
        "    [Console]::Error.WriteLine($_.Exception.Message)\n" +
        "    exit 1\n" +
        "}";

    public static async Task<StorageInventory> ReadAsync(CancellationToken cancellation)
    {
        // Stays in place if the process fails to start without throwing.
        StorageInventory result = new([], [], "Windows storage query did not complete.");
        ProcessStartInfo start = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe"))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        using Process process = new() { StartInfo = start }; using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        Task<string>? outputTask = null, errorTask = null;
        bool started = false;
        start.ArgumentList.Add("-NoProfile");
        // Pins module lookup to the system PowerShell folder, so modules from the caller's
        // environment are not loaded.
        start.Environment["PSModulePath"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "Modules");
        start.ArgumentList.Add("-NonInteractive");
        start.ArgumentList.Add("-EncodedCommand");
        // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode produces.
        start.ArgumentList.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(Query)));
        // A single 15-second limit covers reading both streams and waiting for exit. The linked
        // source also trips if the caller cancels.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            cancellation.ThrowIfCancellationRequested();
            started = process.Start();
            if (started)
        {
            outputTask = process.StandardOutput.ReadToEndAsync(timeout.Token); errorTask = process.StandardError.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false); string output = await outputTask.ConfigureAwait(false); string error = await errorTask.ConfigureAwait(false);
            if (process.ExitCode == 0)
            {
                // A literal JSON null deserializes to null and is reported as an empty response.
                result = JsonSerializer.Deserialize<StorageInventory>(output) ?? new([], [], "Empty Windows storage response.");
                if (result.Disks is null || result.PhysicalDisks is null)
                    result = new([], [], "Incomplete Windows storage response.");
            }
            else result = new([], [], string.IsNullOrWhiteSpace(error) ? "Windows storage provider returned an error." : error.Trim());
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            result = new([], [], "The Windows storage query exceeded 15 seconds.");
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException or JsonException)
        {
            result = new([], [], error.Message);
        }
        finally
        {
            // Reached after a timeout or error while the script still runs. The whole process tree
            // is killed and awaited.
            if (started && !process.HasExited)
            {
                try { process.Kill(true); await process.WaitForExitAsync().ConfigureAwait(false); }
                catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
                { result = new([], [], "Could not finish stopping the storage query: " + error.Message); }
            }
            if (outputTask is not null && errorTask is not null)
            {
                // Observes the reader tasks so their cancellation or IO faults are not left
                // unobserved.
                try { await Task.WhenAll(outputTask, errorTask).ConfigureAwait(false); }
                catch (Exception error) when (error is OperationCanceledException or IOException) { }
            }
        }
        return result;
    }
}
