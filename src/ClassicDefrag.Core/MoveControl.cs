/*
 * MoveControl lets another thread pause, resume or stop a worker that calls Check between moves;
 * the gate starts open.
 */
namespace ClassicDefrag.Core;

/// <summary>The prepared plan, exact map and inventory echoed from a native worker.</summary>
public sealed record NativePreparation(OptimizationPlan Volume, MapSnapshot Snapshot,
    FileLayout[] Files, long Excluded, ReportRow[] Exclusions);

/// <summary>Pause gate and cancellation checks for a native worker.</summary>
public sealed class MoveControl : IDisposable
{
    private readonly ManualResetEventSlim gate = new(true);

    /// <summary>Requests that the worker pause after its current bounded move.</summary>
    public void Pause() => gate.Reset();

    public void Resume() => gate.Set();

    /// <summary>Publishes state and waits while paused.</summary>
    public void Check(CancellationToken cancellation, Action<WorkerReply> report)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!gate.IsSet)
        {
            report(new("paused", "Paused between moves. Resume to continue, or Stop to finish."));
            // A Stop while paused ends the wait with OperationCanceledException, so no resumed
            // reply is sent.
            gate.Wait(cancellation);
            report(new("resumed", "Continuing defragmentation…"));
        }

        // A Stop that arrives together with Resume still ends the worker here.
        cancellation.ThrowIfCancellationRequested();
    }

    public void Dispose() => gate.Dispose();
}
