namespace Oblatix.CyveTor.Server.TagCombinationLists;

using Shared;
using Shared.StartupServices;
using Web.ScopedTasks;

/// <summary>
/// A startup service that ensures that the tag combination list is up-to-date w.r.t. the data in the file it might be reading the data from.
/// </summary>
public class TagCombinationListStartupService : IStartupService
{
    private readonly IScopedTaskRunner _scopedTaskRunner;
    private readonly TagCombinationListFileUpdateScheduler _updateScheduler;
    private readonly TagCombinationListFileWatcher _fileWatcher;
    private readonly IObservable<TagCombinationListSourceSettingsChanged> _tagCombinationListSourceSettingsChangedObservable;

    /// <summary>
    /// Initializes a new instance of the <see cref="TagCombinationListStartupService"/> class.
    /// </summary>
    /// <param name="scopedTaskRunner">Runner for a tasks that run in some kind scope of resources.</param>
    /// <param name="updateScheduler">Scheduler for updating tag combinations from file.</param>
    /// <param name="fileWatcher">The file watcher that watches for change of tag combination lists and triggers an update.</param>
    /// <param name="tagCombinationListSourceSettingsChangedObservable">An observable for tag combinations settings change event.</param>
    public TagCombinationListStartupService(
        IScopedTaskRunner scopedTaskRunner,
        TagCombinationListFileUpdateScheduler updateScheduler,
        TagCombinationListFileWatcher fileWatcher,
        IObservable<TagCombinationListSourceSettingsChanged> tagCombinationListSourceSettingsChangedObservable)
    {
        _scopedTaskRunner = scopedTaskRunner;
        _updateScheduler = updateScheduler;
        _fileWatcher = fileWatcher;
        _tagCombinationListSourceSettingsChangedObservable = tagCombinationListSourceSettingsChangedObservable;
    }

    /// <inheritdoc />
    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        /*
         * Get the data source now, but use the event only to listen to further changes.
         * Meanwhile the user may change the settings somewhere else. We receive the latest source now.
         */

        TagCombinationListSourceSettings? sourceSettings = null;

        // Subscribing before reading the current settings means a change made between the two
        // steps still reaches UpdateFileServices instead of being lost.
        _tagCombinationListSourceSettingsChangedObservable.SafeSubscribe(OnTagCombinationListSourceSettingsChanged);

        // The settings are read synchronously inside a scope, so sourceSettings is assigned before
        // UpdateFileServices runs below; if nothing is assigned it stays null and the file
        // services are stopped.
        _scopedTaskRunner.Execute<TagCombinationListService>(service =>
        {
            // Should be fast. We expect to run this before loading is completed.
            sourceSettings = service.GetSourceSettings();
        });

        UpdateFileServices(sourceSettings);

        return Task.FromResult(StartupServiceStartResult.Completed);
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Only the scheduler is stopped here; the file watcher and the settings subscription are
        // left as they are.
        await _updateScheduler.StopAsync().ConfigureAwait(false);
    }

    private void OnTagCombinationListSourceSettingsChanged(TagCombinationListSourceSettingsChanged @event)
    {
        UpdateFileServices(@event.NewSettings);
    }

    private void UpdateFileServices(TagCombinationListSourceSettings? settings)
    {
        // Watching needs both a file source type and a path; a file source without a path is
        // treated like a non-file source and stops everything.
        if (settings is { SourceType: TagCombinationListSourceType.File, SourceFilePath: not null })
        {
            _fileWatcher.EnsureObservingFile(settings.SourceFilePath);
            // A zero delay asks for an immediate update, so the list catches up with changes made
            // to the file while it was not watched.
            _updateScheduler.Schedule(TimeSpan.Zero);
        }
        else
        {
            _fileWatcher.EnsureStopped();
            // The scheduler is paused rather than stopped, so a later change back to a file source
            // can schedule it again.
            _updateScheduler.Pause();
        }
    }
}
