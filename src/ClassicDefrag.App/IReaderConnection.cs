/*
 * Declares the connection contract for reading a drive or file, running requests, pausing and
 * cancelling, with replies passed to a callback. ReaderConnection fulfils it with the elevated
 * helper (ReaderHost): it serves the pipe the helper connects to, keeps one helper for the window's
 * lifetime and starts a new one once that has ended.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using ClassicDefrag.Core;

namespace ClassicDefrag.App;

internal interface IReaderConnection : IDisposable
{
    Task ReadAsync(string drive, string file, Action<WorkerReply> report, bool analyzeWholeDrive = false);
    Task ExecuteAsync(WorkerRequest request, Action<WorkerReply> report);
    Task PauseAsync(bool pause);
    Task CancelAsync();
}

internal sealed class ReaderConnection : IReaderConnection
{
    private NamedPipeServerStream? pipe;
    private StreamReader? reader;
    private StreamWriter? writer;
    private Process? helper;
    /// <summary>True while a request waits for its ending reply; only then do controls go out.</summary>
    private bool running;

    public Task ReadAsync(string drive, string file, Action<WorkerReply> report, bool analyzeWholeDrive = false) =>
        ExecuteAsync(new WorkerRequest(analyzeWholeDrive ? "analyze" : "read", drive, file), report);

    /// <summary>
    /// Each await resumes on the caller's context, so report runs there. A request that ends
    /// without its ending reply drops the helper, so no stale reply reaches the next request.
    /// </summary>
    public async Task ExecuteAsync(WorkerRequest request, Action<WorkerReply> report)
    {
        try
        {
            await StartAsync();
            await writer!.WriteLineAsync(JsonSerializer.Serialize(request));
            running = true;
            while (await reader!.ReadLineAsync() is { } line)
            {
                var reply = JsonSerializer.Deserialize<WorkerReply>(line)!;
                report(reply);
                if (reply.Kind is "result" or "plan" or "engine-result" or "cancelled" or "error") return;
            }
            throw new IOException("The helper ended before the request finished.");
        }
        catch
        {
            Dispose();
            throw;
        }
        finally
        {
            running = false;
        }
    }

    public Task PauseAsync(bool pause) => ControlAsync(pause ? "pause" : "resume");

    public Task CancelAsync() => ControlAsync("cancel");

    private async Task ControlAsync(string operation)
    {
        if (running) await writer!.WriteLineAsync(JsonSerializer.Serialize(new WorkerRequest(operation)));
    }

    /// <summary>
    /// Starts the helper elevated and waits for it to connect; a declined prompt throws
    /// Win32Exception 1223 from Process.Start.
    /// </summary>
    private async Task StartAsync()
    {
        if (helper is { HasExited: false } && pipe is { IsConnected: true }) return;
        Dispose();
        var id = Guid.NewGuid().ToString("N");
        pipe = new NamedPipeServerStream("ClassicDefrag-" + id, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly | PipeOptions.FirstPipeInstance);
        var start = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
        };
        start.ArgumentList.Add("--reader");
        start.ArgumentList.Add(id);
        helper = Process.Start(start) ?? throw new IOException("Could not start the helper.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try { await pipe.WaitForConnectionAsync(timeout.Token); }
        catch (OperationCanceledException) { throw new IOException("The helper did not connect."); }
        reader = new StreamReader(pipe, leaveOpen: true);
        writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
    }

    /// <summary>Closing the pipe ends the helper's session, and with it the helper.</summary>
    public void Dispose()
    {
        pipe?.Dispose();
        helper?.Dispose();
        pipe = null;
        helper = null;
    }
}
