/*
 * Tests the shared PdfWorkQueue instance: queued high-priority jobs run before queued low-priority
 * ones, and failures and cancellations reach their callers without stopping the worker.
 */
using PdfCentral.Core;
using Xunit;

namespace PdfCentral.Tests;

public class WorkQueueTests
{
    [Fact]
    public async Task HighPriorityWorkOvertakesQueuedLowPriorityWork()
    {
        var gate = new ManualResetEventSlim();
        var order = new List<string>();
        // The blocker keeps the queue busy, so the low and high jobs both wait. When it is
        // released, the high job should run first.
        var blocker = PdfWorkQueue.Instance.Run(() => gate.Wait(TimeSpan.FromSeconds(10)), true);
        var low = PdfWorkQueue.Instance.Run(() => { lock (order) order.Add("low"); return 0; }, false);
        var high = PdfWorkQueue.Instance.Run(() => { lock (order) order.Add("high"); return 0; }, true);
        gate.Set();
        await Task.WhenAll(blocker, low, high);
        Assert.Equal(new[] { "high", "low" }, order);
    }

    [Fact]
    public async Task AFailingJobReachesItsCallerAndTheWorkerGoesOn()
    {
        // The thrown exception is expected to surface through the returned task. The posted job
        // has no task, and the work after it must still run.
        var failing = PdfWorkQueue.Instance.Run<int>(() => throw new InvalidDataException("bad page"), true);
        PdfWorkQueue.Instance.Post(() => throw new InvalidOperationException("posted"), true);
        var after = PdfWorkQueue.Instance.Run(() => 42, false);
        // The token is cancelled before the job is queued, so the job is expected to end
        // cancelled.
        var cancelled = PdfWorkQueue.Instance.Run(() => 1, true, new CancellationToken(true));

        Assert.Equal("bad page", (await Assert.ThrowsAsync<InvalidDataException>(() => failing)).Message);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
        Assert.Equal(42, await after);
    }
}
