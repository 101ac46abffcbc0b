/*
 * Polls every 100 ms while the named mutex exists and returns once it is gone or the timeout has
 * passed, without reporting which; each probed handle is disposed at once.
 */
using System.Diagnostics;

namespace CysaTia.Windows;

internal static class StartupMaintenance
{
    internal static async Task WaitAsync(TimeSpan timeout, string markerName = "Global\\CysaTia.Maintenance")
    {
        var stopwatch = Stopwatch.StartNew();
        while (Mutex.TryOpenExisting(markerName, out var marker))
        {
            marker.Dispose();
            if (stopwatch.Elapsed >= timeout)
            {
                break;
            }
            await Task.Delay(100);
        }
    }
}
