/*
 * Checks the outbox that queues worker replies for delivery, and the parsing of Windows tool
 * output into report rows and lines. The outbox tests publish through a delivery delegate and a
 * failure callback, then dispose to drain the queue. The parsing tests feed fixed text straight to
 * static helpers.
 */
namespace ClassicDefrag.Core.Tests;

public class WorkerOutputTests
{
    [Fact]
    public async Task OutboxKeepsTheNewestKeyedReplyAndEveryRowInOrder()
    {
        var delivered = new List<WorkerReply>();
        // A later progress or performance reply replaces an earlier one of the same kind, while
        // every row is kept. The expected delivery puts the row first, and the kept performance
        // reply reports 2 superseded updates.
        var outbox = new WorkerReplyOutbox(reply => { delivered.Add(reply); return Task.CompletedTask; }, () => Assert.Fail("failed"));
        outbox.Publish(new("progress", "first"));
        outbox.Publish(new("engine-row", "", Row: new("Run", "A", "1")));
        outbox.Publish(new("progress", "second"));
        outbox.Publish(new("performance", "", Performance: new(DateTimeOffset.Now, [])));
        outbox.Publish(new("performance", "", Performance: new(DateTimeOffset.Now, [])));
        await outbox.DisposeAsync();
        Assert.Equal(["engine-row", "progress", "performance"], delivered.Select(reply => reply.Kind));
        Assert.Equal("second", delivered[1].Message);
        Assert.Equal(2, delivered[2].Performance!.SupersededUpdates);
        // Publishing after disposal delivers nothing.
        outbox.Publish(new("progress", "late"));
        Assert.Equal(3, delivered.Count);
    }

    [Fact]
    public async Task OutboxFailsOnDeliveryErrorAndOnOverflow()
    {
        var failed = new TaskCompletionSource();
        // A throwing delivery records the exception in Failure and raises the callback. Later
        // publishes are dropped, leaving nothing pending.
        var broken = new WorkerReplyOutbox(_ => throw new IOException("pipe closed"), () => failed.TrySetResult());
        broken.Publish(new("result"));
        await failed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.IsType<IOException>(broken.Failure);
        broken.Publish(new("result"));
        Assert.Equal(0, broken.PendingCount);

        var release = new TaskCompletionSource();
        var overflowed = 0;
        // Delivery cannot complete until release is set, so 5000 queued moves overflow. The
        // callback fires once and stays at one through disposal.
        var stuck = new WorkerReplyOutbox(_ => release.Task, () => overflowed++);
        for (var index = 0; index < 5000; index++) stuck.Publish(new("move", "", Move: new("f", index, 0, 1, "moved" + index)));
        Assert.Equal(1, overflowed);
        Assert.Contains("Too many", stuck.Failure!.Message);
        release.SetResult();
        await stuck.DisposeAsync();
        Assert.Equal(1, overflowed);
    }

    [Fact]
    public void ParseLineSplitsMeasurementsOnly()
    {
        // Text on both sides of " = " becomes a measurement. An empty value leaves the line as
        // plain output, and the error flag overrides both.
        Assert.Equal(new ReportRow("Windows measurement", "Volume size", "100 GB"), WindowsAnalysis.ParseLine("Volume size = 100 GB"));
        Assert.Equal(new ReportRow("Windows output", "Message", "a = "), WindowsAnalysis.ParseLine("a = "));
        Assert.Equal(new ReportRow("Windows error", "Message", "x = 1"), WindowsAnalysis.ParseLine("x = 1", true));
    }

    [Fact]
    public async Task ReadOutputSplitsLinesAppliesBackspacesAndTruncates()
    {
        var lines = new List<(string Text, bool Error, bool Truncated)>();
        // Blank and whitespace-only lines are dropped, and backspaces erase preceding characters
        // so "10%" becomes "50%". The bell is removed but the tab is kept. The 9000-character line
        // is cut to 8192 and flagged as truncated.
        var text = "one\r\n\r\n  \n10%\b\b\b50%\u0007\ttab\n" + new string('x', 9000) + "\nlast";
        await WindowsAnalysis.ReadOutputAsync(new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text))), true,
            (line, error, truncated) => lines.Add((line, error, truncated)), CancellationToken.None);
        Assert.Equal(4, lines.Count);
        Assert.Equal(("one", true, false), lines[0]);
        Assert.Equal("50%\ttab", lines[1].Text);
        Assert.Equal((8192, true), (lines[2].Text.Length, lines[2].Truncated));
        // The final line is delivered even without a trailing newline.
        Assert.Equal(("last", false), (lines[3].Text, lines[3].Truncated));
    }
}
