/*
 * Declares the connection contract for reading a drive or file, running requests, pausing and
 * cancelling, with replies passed to a callback.
 */
using System.IO.Pipes;
using ClassicDefrag.Core;

namespace ClassicDefrag.App;

internal interface IReaderConnection : IDisposable
{
    Task ReadAsync(string drive, string file, Action<WorkerReply> report, bool analyzeWholeDrive = false);
    Task ExecuteAsync(WorkerRequest request, Action<WorkerReply> report);
    Task PauseAsync(bool pause);
    Task CancelAsync();
}
