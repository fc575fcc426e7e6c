using System.Diagnostics;

namespace Oblatix.CyveTor.Shared.Helpers;

public static class ThreadHelper
{
    /// <summary>Runs the action on the thread pool; an exception it throws is written to the trace.</summary>
    public static void QueueUserWorkItem(Action action) =>
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Trace.TraceError("A queued work item failed: " + e);
            }
        });
}
