/*
 * Watches a single file and turns every create, change, delete or rename into a delayed update
 * request on the shared scheduler. EnsureObservingFile creates the watcher lazily, and it lives
 * until EnsureStopped or a watcher error disposes it; a later EnsureObservingFile call then builds
 * a new one. A watcher error is logged, drops the watcher and still schedules an update.
 */
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Server.TagCombinationLists;

public class TagCombinationListFileWatcher
{
    private readonly TagCombinationListFileUpdateScheduler _updateScheduler;
    private FileSystemWatcher? _watcher;

    public TagCombinationListFileWatcher(TagCombinationListFileUpdateScheduler updateScheduler)
    {
        _updateScheduler = updateScheduler;
    }

    public void EnsureStopped()
    {
        DisposeWatcher();
    }

    public void EnsureObservingFile(string filePath)
    {
        try
        {
            // While a watcher exists, further calls do nothing, even with a different path, so
            // only the first path given is watched.
            if (_watcher == null)
            {
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(filePath) ?? "", Path.GetFileName(filePath));

                _watcher.Changed += Watcher_Changed;
                _watcher.Created += Watcher_Changed;
                _watcher.Deleted += Watcher_Changed;
                _watcher.Renamed += Watcher_Changed;
                _watcher.Error += Watcher_Error;

                // Events are enabled only after every handler is attached, so no event reaches a
                // partly wired watcher.
                _watcher.EnableRaisingEvents = true;
            }
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);

            // A failed setup leaves _watcher null, so the next EnsureObservingFile call tries
            // again from scratch.
            DisposeWatcher();
        }
    }

    private void Watcher_Changed(object sender, FileSystemEventArgs fileSystemEventArgs)
    {
        ScheduleDelayed();
    }

    private void Watcher_Error(object sender, ErrorEventArgs e)
    {
        ApplicationLog.WriteError(e.GetException());

        DisposeWatcher();
        ScheduleDelayed();
    }

    private void DisposeWatcher()
    {
        if (_watcher != null)
        {
            _watcher.Dispose();
            _watcher = null;
        }
    }

    private void ScheduleDelayed()
    {
        // Every event requests the same 3-second delay; how repeated requests combine is left to
        // the scheduler.
        _updateScheduler.Schedule(TimeSpan.FromSeconds(3.0));
    }
}
