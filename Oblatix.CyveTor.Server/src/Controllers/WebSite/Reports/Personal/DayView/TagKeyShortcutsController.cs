/*
 * HTTP endpoints under ui-api/personal/tagKeyShortcuts read, add or replace, and delete tag key
 * shortcuts stored in global app settings. Reads come from a settings snapshot. Each write takes
 * an updater, sets the complete shortcut list and commits it, so every change rewrites the whole
 * list.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;

[Route("ui-api/personal/tagKeyShortcuts")]
public class TagKeyShortcutsController : Controller
{
    private readonly GlobalAppSettings _globalAppSettings;

    public TagKeyShortcutsController(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    [Authorize]
    [HttpGet]
    [Route("get")]
    public TagKeyShortcut[] Get()
    {
        // Stored TagShortcut values are converted to TagKeyShortcut for the client.
        return _globalAppSettings.GetSnapshot().GetTaggingKeyShortcuts().Select(TagShortcut.ToTagKeyShortcut)
            .ToArray();
    }

    [Authorize]
    [HttpPost]
    [Route("save")]
    public async Task<TagKeyShortcut?> SaveTagKeyShortcut([FromBody] TagKeyShortcut tagKeyShortcut)
    {
        if (!tagKeyShortcut.IsValid())
        {
            // An invalid shortcut returns null and leaves settings untouched.
            return null;
        }

        var existingTagKeyShortcuts = _globalAppSettings.GetSnapshot().GetTaggingKeyShortcuts()
            .Select(TagShortcut.ToTagKeyShortcut).ToArray();

        // Shortcuts are keyed by Key: a match is replaced at its existing position, keeping list
        // order, while a new key is appended at the end.
        var alreadyExistingElement = existingTagKeyShortcuts.FirstOrDefault(x => x.Key == tagKeyShortcut.Key);

        if (alreadyExistingElement is not null)
        {
            existingTagKeyShortcuts[Array.IndexOf(existingTagKeyShortcuts, alreadyExistingElement)] = tagKeyShortcut;
        }
        else
        {
            var list = existingTagKeyShortcuts.ToList();
            list.Add(tagKeyShortcut);
            existingTagKeyShortcuts = list.ToArray();
        }

        // CancellationToken.None keeps the update and commit from being cancelled once the list
        // has been built.
        using var updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
        // The list is converted back to TagShortcut before storing.
        updater.SetTaggingKeyShortcuts(existingTagKeyShortcuts.Select(TagShortcut.FromTagKeyShortcut).ToArray());
        await updater.CommitAsync(CancellationToken.None);
        return tagKeyShortcut;
    }

    [Authorize]
    [HttpPost]
    [Route("delete")]
    public async Task<bool> DeleteTagShortcut(char key)
    {
        // Deletion works on the stored TagShortcut values directly, with no conversion.
        var existingTagKeyShortcuts = _globalAppSettings.GetSnapshot().GetTaggingKeyShortcuts();

        var tagKeyShortcut = existingTagKeyShortcuts.FirstOrDefault(x => x.Key == key);
        if (tagKeyShortcut is not null)
        {
            var list = existingTagKeyShortcuts.ToList();
            // Removing the found instance drops only the first shortcut with that key.
            list.Remove(tagKeyShortcut);
            existingTagKeyShortcuts = list.ToArray();

            using var updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
            updater.SetTaggingKeyShortcuts(existingTagKeyShortcuts);
            await updater.CommitAsync(CancellationToken.None);

            return true;
        }

        // False means no shortcut used that key, and nothing was written.
        return false;
    }
}
