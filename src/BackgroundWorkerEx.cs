using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Threading;

namespace WinFileSearch;

/// <summary>
/// Cancels a worker and waits for it from the thread that started it. The worker's completion is
/// posted to that thread, so its queue keeps running while it waits.
/// </summary>
internal static class BackgroundWorkerEx
{
    /// <summary>
    /// Returns true when the worker has stopped within the time given.
    /// </summary>
    public static bool CancelAndWait(BackgroundWorker worker, int milliseconds)
    {
        worker.CancelAsync();
        return WaitUntilCancelled(worker, milliseconds);
    }

    /// <summary>
    /// Returns true when the worker has stopped within the time given.
    /// </summary>
    public static bool WaitUntilCancelled(BackgroundWorker worker, int milliseconds)
    {
        var stopwatch = Stopwatch.StartNew();
        while (worker.IsBusy && stopwatch.ElapsedMilliseconds < milliseconds)
        {
            Dispatcher.CurrentDispatcher.Invoke(() => Thread.Sleep(10), DispatcherPriority.Background);
        }
        return !worker.IsBusy;
    }
}
