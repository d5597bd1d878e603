/*
 * Keeps one window per user and session. The process that creates the named mutex is primary and
 * answers activation requests on a pipe with the same name, while later processes call
 * ActivateAsync to pass along an optional schedule ID. A request is 33 bytes: the command byte 1,
 * then a 32-character "N" GUID or zero padding, answered by a single byte 1.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;

namespace ClassicDefrag.App;

internal sealed class DesktopInstance : IDisposable
{
    private readonly Mutex gate;
    private readonly string name;
    private readonly CancellationTokenSource lifetime = new();
    private Task? listener;

    internal bool IsPrimary { get; }

    internal DesktopInstance(string? testKey = null)
    {
        var user = WindowsIdentity.GetCurrent().User!.Value;
        // The user SID and session ID give each user and session its own mutex and pipe, and
        // testKey keeps parallel test instances apart.
        name = "ClassicDefrag-Desktop-" + user + "-" + Process.GetCurrentProcess().SessionId + (testKey is null ? "" : "-" + testKey);
        gate = new Mutex(false, @"Local\" + name, out var primary);
        IsPrimary = primary;
    }

    internal void Listen(Func<string, Task> activate) => listener = Task.Run(async () =>
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                // Each connection gets a fresh single-instance pipe that only the current user can
                // open.
                using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(lifetime.Token);
                try
                {
                    using var work = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    // A client has five seconds to send its request, and a timeout or I/O error
                    // drops only that connection.
                    work.CancelAfter(TimeSpan.FromSeconds(5));
                    var request = new byte[33];
                    await pipe.ReadExactlyAsync(request, work.Token);
                    var identifier = System.Text.Encoding.ASCII.GetString(request, 1, 32).TrimEnd('\0');
                    if (request[0] == 1 && (identifier.Length == 0 || Guid.TryParseExact(identifier, "N", out _)))
                    {
                        await activate(identifier);
                        // The reply is sent only after activate completes, and a request that
                        // fails the check gets no reply.
                        await pipe.WriteAsync(new byte[] { 1 }.AsMemory(), work.Token);
                    }
                }
                catch (IOException) { }
                catch (OperationCanceledException) { }
            }
        }
        catch (OperationCanceledException) { }
    });

    internal async Task ActivateAsync(string id)
    {
        var request = new byte[33];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        if (id.Length > 0 && !Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid schedule identifier.");
        request[0] = 1; System.Text.Encoding.ASCII.GetBytes(id).CopyTo(request, 1);
        await pipe.ConnectAsync(timeout.Token);
        await pipe.WriteAsync(request, timeout.Token);
        // The request buffer is reused for the one-byte reply, and the whole exchange shares the
        // 15-second timeout.
        await pipe.ReadExactlyAsync(request.AsMemory(0, 1), timeout.Token);
        if (request[0] != 1) throw new IOException("The existing window did not accept activation.");
    }

    public void Dispose()
    {
        lifetime.Cancel();
        gate.Dispose();
    }
}
