/*
 * Reloads the tag combination list from a file while the service settings name a file source. Each
 * update checks the settings, then skips a missing file or one whose length and last write time
 * match the last saved read. Otherwise it reads and parses the file. It checks the settings again
 * before saving. The observer is notified after every attempt, whether it returned or threw.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Tags.TagsParser;

namespace Oblatix.CyveTor.Server.TagCombinationLists;

/// <summary>
/// Marker message with no data, sent once per update attempt.
/// </summary>
public class TagCombinationListFileUpdateCheckComplete;

public class TagCombinationListFileUpdater
{
    private readonly TagCombinationListService _tagCombinationListService;
    private readonly IObserver<TagCombinationListFileUpdateCheckComplete> _updateCheckCompleteObserver;
    /// <summary>
    /// Set only after a successful save, so a failed read or save makes the next call try the same
    /// file again.
    /// </summary>
    private FileInfo? _lastFileInfo;
    
    public TagCombinationListFileUpdater(
        TagCombinationListService tagCombinationListService,
        IObserver<TagCombinationListFileUpdateCheckComplete> updateCheckCompleteObserver)
    {
        _tagCombinationListService = tagCombinationListService;
        _updateCheckCompleteObserver = updateCheckCompleteObserver;
    }

    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        try
        {
            var sourceSettings = _tagCombinationListService.GetSourceSettings();
            
            AssertTagCombinationListSourceSettingsChanged(sourceSettings);
            
            await UpdateFromFileAsync(sourceSettings.SourceFilePath, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _updateCheckCompleteObserver.OnNext(new TagCombinationListFileUpdateCheckComplete());
        }
    }

    private async Task UpdateFromFileAsync(string filePath, CancellationToken cancellationToken)
    {
        // A missing file returns without error, so the scheduler counts it as success.
        if (!File.Exists(filePath))
        {
            return;
        }

        var fileInfo = new FileInfo(filePath);
        
        // Refresh makes the length and write time current before they are compared.
        fileInfo.Refresh();

        if (_lastFileInfo != null
            && fileInfo.Length == _lastFileInfo.Length
            && fileInfo.LastWriteTimeUtc == _lastFileInfo.LastWriteTimeUtc)
        {
            return;
        }
        
        var content = await File.ReadAllTextAsync(filePath, cancellationToken)
            .ConfigureAwait(false);
        
        var sourceSettings = _tagCombinationListService.GetSourceSettings();
        
        // The settings are checked again after the awaited read because they may change meanwhile;
        // a different path throws ConcurrencyException instead of saving the old file's content.
        AssertTagCombinationListSourceSettingsChanged(sourceSettings, filePath);
        
        await _tagCombinationListService.SaveAsync(
            LineParser.ParseTagCombinationLists(content),
            cancellationToken
        ).ConfigureAwait(false);
            
        _lastFileInfo = fileInfo;
    }
    
    private void AssertTagCombinationListSourceSettingsChanged(
        TagCombinationListSourceSettings settings,
        string? filePath = null)
    {
        if (settings.SourceType != TagCombinationListSourceType.File)
        {
            throw new ConcurrencyException("TagCombinationList source type is not a file!");
        }
            
        if (filePath != null && settings.SourceFilePath != filePath)
        {
            throw new ConcurrencyException("TagCombinationList file path changed!");
        }
    }
}
