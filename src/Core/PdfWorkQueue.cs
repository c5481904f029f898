using System;
using System.Collections.Generic;
using System.Threading;

namespace PdfCentral.Core;

/// <summary>
/// A single shared worker thread for PDF work. High-priority jobs run ahead of
/// low-priority ones. Jobs run one at a time on this thread, so a burst of requests
/// can't run many whole-document renders at once and starve everything else.
/// </summary>
public sealed class PdfWorkQueue
{
    public static readonly PdfWorkQueue Instance = new();

    private readonly object _gate = new();
    private readonly LinkedList<Action> _high = new();
    private readonly LinkedList<Action> _low = new();
    private readonly SemaphoreSlim _signal = new(0);

    private PdfWorkQueue()
    {
        var worker = new Thread(Pump) { IsBackground = true, Name = "PdfWorker" };
        worker.Start();
    }

    /// <summary>Queues work for the worker thread. High-priority work runs before any
    /// queued low-priority work.</summary>
    public void Post(Action work, bool highPriority = true)
    {
        lock (_gate) (highPriority ? _high : _low).AddLast(work);
        _signal.Release();
    }

    /// <summary>Queues work like <see cref="Post"/> and completes with its result. The work's
    /// exception, or its cancellation, reaches the awaiting caller; work whose token is already
    /// cancelled when its turn comes does not run.</summary>
    public Task<T> Run<T>(Func<T> work, bool highPriority, CancellationToken cancellationToken = default)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            if (cancellationToken.IsCancellationRequested) { done.TrySetCanceled(cancellationToken); return; }
            try { done.TrySetResult(work()); }
            catch (OperationCanceledException ex) { done.TrySetCanceled(ex.CancellationToken); }
            catch (Exception ex) { done.TrySetException(ex); }
        }, highPriority);
        return done.Task;
    }

    private void Pump()
    {
        while (true)
        {
            _signal.Wait();
            Action? work = null;
            lock (_gate)
            {
                if (_high.Count > 0) { work = _high.First!.Value; _high.RemoveFirst(); }
                else if (_low.Count > 0) { work = _low.First!.Value; _low.RemoveFirst(); }
            }
            try { work?.Invoke(); }
            // One bad job must not
            // kill the worker thread for the whole app.
            catch { }
        }
    }
}
