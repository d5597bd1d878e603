/*
 * Buffers worker replies under one lock and delivers them from a single background loop started in
 * the constructor. Publish keeps only the newest reply of each keyed kind, limits queued row
 * replies, and wakes the loop. The loop waits, pauses, then drains the whole queue as one batch. A
 * failure on either side is recorded, empties the queue, turns later Publish calls into no-ops and
 * invokes the failed callback once. DisposeAsync marks completion and waits for the last batch.
 */
namespace ClassicDefrag.Core;

using System.Diagnostics;

public sealed class WorkerReplyOutbox : IAsyncDisposable
{
  private readonly Func<WorkerReply, Task> deliver;
  private readonly Action failed;
  private readonly Task sender;
  private readonly object sync = new();
  private readonly LinkedList<Pending> pending = new();
  private readonly Dictionary<string, LinkedListNode<Pending>> latest = [];
  private readonly SemaphoreSlim available = new(0, 1);
  private bool completed;
  private Exception? failure;
  private int rows;
  private long replaced;
  private double deliveryMs;
  public WorkerReplyOutbox(Func<WorkerReply,Task> deliver,Action failed)
  {
    this.deliver=deliver;
    this.failed=failed;
    sender=Task.Run(SendLoopAsync);
  }
  internal int PendingCount{get{lock(sync)return pending.Count;}}
  internal Exception? Failure{get{lock(sync)return failure;}}
  public void Publish(WorkerReply reply)
  {
    // Move replies are keyed by their state, so two queued moves with the same State collapse to
    // the newer one; paused and resumed share one key, and unkeyed kinds are all kept.
    string? key=reply.Kind switch{"move"=>"move-" + reply.Move?.State,"paused" or "resumed"=>"movement-state","progress" or "hardware" or "analysis" or "engine-map" or "performance" or "move-sample"=>reply.Kind,_=>null};
    bool overflow=false;
    lock(sync)
    {
      if(completed || failure!=null)return;
      if(key!=null&&latest.Remove(key,out var prior)){pending.Remove(prior);replaced++;}
      // At 2000 queued rows, the oldest queued reply that carries a row is dropped before this one
      // is added.
      if(reply.Row!=null&&rows>=2000)
      {
        var old=pending.First;
        while(old!=null&&old.Value.Reply.Row==null)old=old.Next;
        if(old!=null){pending.Remove(old);rows--;}
      }
      if(pending.Count>=2048)
      {
        failure=new IOException("Too many undelivered control/results. The display connection stopped responding.");
        overflow=true;
      }
      else
      {
        var node=pending.AddLast(new Pending(reply,key));
        if(key!=null)latest[key]=node;
        if(reply.Row!=null)rows++;
      }
      Signal();
    }
    if(overflow)failed();
  }
  /// <summary>
  /// The semaphore's maximum is 1, so several signals before the loop wakes produce a single
  /// wake-up.
  /// </summary>
  private void Signal(){if(available.CurrentCount==0)available.Release();}
  private async Task SendLoopAsync()
  {
    Stopwatch watch=new();
    try
    {
      while(true)
      {
        await available.WaitAsync().ConfigureAwait(false);
        // The delay lets more replies arrive and replace older ones before the batch is taken.
        await Task.Delay(100).ConfigureAwait(false);
        List<WorkerReply> batch;
        long replacedCount;
        bool complete;
        lock(sync)
        {
          if(failure!=null)throw new IOException("The display delivery queue failed.",failure);
          batch=[.. pending.Select(item=>item.Reply)];
          pending.Clear();latest.Clear();rows=0;replacedCount=replaced;complete=completed;
        }
        foreach(WorkerReply item in batch)
        {
          // Performance replies get the total delivery time so far and the running count of
          // replaced replies.
          WorkerReply delivered=item.Performance==null?item:item with
          {
            Performance=item.Performance with
            {BackgroundDeliveryMs=deliveryMs,SupersededUpdates=replacedCount}
          };
          watch.Restart();
          await deliver(delivered).ConfigureAwait(false);
          deliveryMs+=watch.Elapsed.TotalMilliseconds;
        }
        if(complete)break;
      }
    }
    catch(Exception exception)
    {
      bool first;
      lock(sync)
      {
        // An overflow recorded by Publish has already invoked the failed callback.
        first=failure==null;
        failure=exception;
        pending.Clear();latest.Clear();rows=0;
      }
      if(first)failed();
    }
  }
  public async ValueTask DisposeAsync()
  {
    lock(sync){completed=true;Signal();}
    await sender.ConfigureAwait(false);
    available.Dispose();
  }
  private sealed record Pending(WorkerReply Reply,string? Key);
}
