/*
 * Serves the admin tag-combination settings under ui-api/tags: a summary read, a read of the edit
 * form, and a save, each first asserting the caller holds EditTagCombinationLists. The save
 * switches the list source to file or manual, stores parsed text for manual, then commits the
 * AllowAppendTags flag to global settings. For a file source it briefly listens for the file
 * update check to finish.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TagCombinationLists;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Tags.TagsParser;
using Oblatix.CyveTor.Shared.TimeProviders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Tags;

[Route ("ui-api/tags")]
public class TagsController : Controller {
	private readonly TagCombinationListService                                 _tagCombinationListService;
	private readonly IAuthorizationTokenAccessor                               _authorizationTokenAccessor;
	private readonly IUris                                                     _uris;
	private readonly IAuthorizationService                                     _authorizationService;
	private readonly GlobalAppSettings                                         _appSettings;
	/// <summary>
	/// Signals that a check of the tag combination list file has finished; the save subscribes only
	/// around a switch to a file source.
	/// </summary>
	private readonly IObservable<TagCombinationListFileUpdateCheckComplete> _tagCombinationListFileUpdateCheckCompleteObservable;

	public TagsController (
		TagCombinationListService                                 tagCombinationListService,
		IAuthorizationTokenAccessor                               authorizationTokenAccessor,
		IUris                                                     uris,
		IAuthorizationService                                     authorizationService,
		IObservable<TagCombinationListFileUpdateCheckComplete> tagCombinationListFileUpdateCheckCompleteObservable,
		GlobalAppSettings                                         appSettings
		) {
		_tagCombinationListService                      = tagCombinationListService;
		_authorizationTokenAccessor                     = authorizationTokenAccessor;
		_uris                                           = uris;
		_authorizationService                           = authorizationService;
		_tagCombinationListFileUpdateCheckCompleteObservable = tagCombinationListFileUpdateCheckCompleteObservable;
		_appSettings                                    = appSettings;
	}

	/// <summary>
	/// When no document is stored, the result keeps its defaults. AreTagsDefined is true only when
	/// TagCombinations is non-null and has at least one entry. The stored UTC time is converted
	/// with ToClockLocalTime.
	/// </summary>
	[Authorize]
	[HttpGet ("")]
	public async Task<object> Get (CancellationToken cancellationToken) {
		_authorizationTokenAccessor.Token.AssertAuthorized (Operation.EditTagCombinationLists);

		var tagCombinationListDocument = await _tagCombinationListService.GetAsync (cancellationToken);

		var tagsData = new TagsHandler_Tags ();
		if (tagCombinationListDocument != null) {
			tagsData.ManualTags     = tagCombinationListDocument.TagCombinations;
			tagsData.LastUpdate     = tagCombinationListDocument.UpdatedUtcTime.ToClockLocalTime ();
			tagsData.AreTagsDefined = tagsData.ManualTags?.Any () == true;
		}

		return tagsData;
	}

	/// <summary>
	/// Source type, file path, list URI and append flag are always filled. ManualTags is filled
	/// only for a manual source: the unparsed text is preferred over the parsed combinations, and
	/// it is an empty array when nothing is stored.
	/// </summary>
	[Authorize]
	[HttpGet ("editTags")]
	public async Task<object> EditTags (CancellationToken cancellationToken) {
		_authorizationTokenAccessor.Token.AssertAuthorized (Operation.EditTagCombinationLists);

		var settings          = _tagCombinationListService.GetSourceSettings ();
		var saveTagGetModel = new TagsHandler_EditTags {
			SourceType          = settings.SourceType,
			FileLocation        = settings.SourceFilePath,
			TagCombinationListUrl = _uris.TagCombinationList (),
			AllowAppendTags     = _appSettings.GetSnapshot ().GetAllowAppendTags (),
		};

		if (settings.SourceType == TagCombinationListSourceType.Manual) {
			var tags = await _tagCombinationListService.GetAsync (cancellationToken);
			if (tags == null) {
				saveTagGetModel.ManualTags = Array.Empty<string> ();
			}
			else {
				saveTagGetModel.ManualTags = tags.UnparsedTagCombinations ?? tags.TagCombinations;
			}
		}

		return saveTagGetModel;
	}

	[Authorize]
	[HttpPost ("editTags")]
	public async Task EditTags (string inputType, string fileLocation, string manualTags, bool allowAppendTags) {
		_authorizationTokenAccessor.Token.AssertAuthorized (Operation.EditTagCombinationLists);

		// Enum.TryParse is case-sensitive here, so a null, unknown or differently cased inputType
		// falls back to Manual.
		if (!Enum.TryParse (inputType, out TagCombinationListSourceType type)) {
			type = TagCombinationListSourceType.Manual;
		}

		// A non-manual source needs the IsNotCloud policy to succeed, otherwise the request fails
		// before any setting changes.
		if (
			type != TagCombinationListSourceType.Manual &&
			(await _authorizationService.AuthorizeAsync (User, "IsNotCloud")).Succeeded != true
		) {
			throw new InvalidOperationException ("Only manual tag type is supported.");
		}

		// Subscribing before the source change lets a check that completes during
		// SetSourceSettingsAsync still set the event. The wait is capped at three seconds, then
		// the subscription is disposed.
		if (type == TagCombinationListSourceType.File) {
			var fileUpdateCheckWaiter = new ManualResetEvent (false);

			using (_tagCombinationListFileUpdateCheckCompleteObservable.SafeSubscribe (_ => fileUpdateCheckWaiter.SafeSet ())) {
				await _tagCombinationListService.SetSourceSettingsAsync (
					TagCombinationListSourceSettings.File (fileLocation),
					CancellationToken.None);

				await fileUpdateCheckWaiter.WaitOneAsync (
					TimeSpan.FromSeconds (3),
					CancellationToken.None);
			}

		}
		else {

			// Every type other than File ends up here and is stored as a manual source, with
			// manualTags parsed and saved after the switch.
			await _tagCombinationListService.SetSourceSettingsAsync (
				TagCombinationListSourceSettings.Manual,
				CancellationToken.None);

			await _tagCombinationListService.SaveAsync (
				LineParser.ParseTagCombinationLists (manualTags),
				CancellationToken.None);
		}

		// Runs on every path past the checks, so the flag is committed last. The updater is
		// disposed after CommitAsync.
		using (var updater = await _appSettings.GetUpdaterForGlobalScopeAsync (CancellationToken.None)) {
			updater.SetAllowAppendTags (allowAppendTags);
			await updater.CommitAsync (CancellationToken.None);
		}
	}
}
