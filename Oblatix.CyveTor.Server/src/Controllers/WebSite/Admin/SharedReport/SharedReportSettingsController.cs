/*
 * Serves the admin API that lists, reads, creates, edits, deletes and resets shared reports. Every
 * action asserts the EditSharedReportsSettings operation. When multitenancy is enabled, reports
 * are scoped to the current user's id as owner, and GetSharedReportForUserAsync is the single
 * lookup that applies that scoping for get, edit, delete and reset. Edits normalize the posted tag
 * combinations before saving.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.SharedReport;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.SharedReport;

using Shared = Oblatix.CyveTor.Shared;
using System.Linq;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.SharedReports;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Tags;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

/// <summary>
/// Shared reports admin UI API.
/// </summary>
[Route("ui-api/sharedReportSettings")]
public class SharedReportSettingsController : Controller
{
    private readonly SharedReportsDatabase _sharedReportsDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IUserAccessor _userAccessor;

    public SharedReportSettingsController(SharedReportsDatabase sharedReportsDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor,
        IMultitenancySettings multitenancySettings, IUserAccessor userAccessor)
    {
        _sharedReportsDatabase = sharedReportsDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _multitenancySettings = multitenancySettings;
        _userAccessor = userAccessor;
    }

    [Authorize]
    [HttpGet]
    [Route("getAll")]
    public async Task<SharedReportSettingsViewModel[]> GetAll(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSharedReportsSettings);

        // With multitenancy on, only reports owned by the current user are listed. Otherwise all
        // reports are listed.
        var sharedReports = _multitenancySettings.Enabled ?
            await _sharedReportsDatabase.GetSharedReportByOwnerAsync(_userAccessor.User.UserId.ToString(), cancellationToken) :
            await _sharedReportsDatabase.GetSharedReportsAsync(cancellationToken);

        // The stored filter type is cast directly to the shared enum, so its numeric values must
        // line up.
        return sharedReports.Select(sp => new SharedReportSettingsViewModel(sp.Id, sp.Name, sp.Hash, sp.TagCombinations,
            (Shared.Reporting.ReportQueries.TagLabelFilterType)sp.BillableFilterType)).ToArray();
    }

    [Authorize]
    [HttpGet]
    [Route("get")]
    public async Task<SharedReportSettingsViewModel> Get(int id, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSharedReportsSettings);

        // The lookup runs before the id check, so it also happens for id 0.
        var sharedReport = await GetSharedReportForUserAsync(id, cancellationToken);

        // Id 0 means a new report, and the client gets an empty model to fill in.
        if (id == 0)
        {
            return new SharedReportSettingsViewModel();
        }

        if (sharedReport == null)
        {
            // An unknown or unowned id answers 404 with a null body.
            Response.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
            return null;
        }

        return new SharedReportSettingsViewModel(sharedReport.Id, sharedReport.Name, sharedReport.Hash, sharedReport.TagCombinations,
            (Shared.Reporting.ReportQueries.TagLabelFilterType)sharedReport.BillableFilterType);
    }

    [Authorize]
    [HttpPost]
    [Route("edit")]
    public async Task Edit(int? id, string name, string tagCombinations, int billableFilterType)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSharedReportsSettings);

        // An empty name or empty tag text makes the request return without saving and without
        // reporting an error.
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        if (string.IsNullOrEmpty(tagCombinations))
        {
            return;
        }

        // Each line is split into single tags. Lines with any invalid tag are dropped, and the
        // rest are rejoined with ", ". Lines that yield the same rejoined text are kept once, so
        // two lines listing the same tags in the same order collapse into one entry.
        var parsedTagCombinations = tagCombinations.SplitIntoLines(StringSplitOptions.None)
            .Where(tc => TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tc).All(TagUtil.IsValidTag))
            .Select(tc => string.Join(", ", TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tc))).Distinct().ToArray();

        // A null or 0 id creates a report. Its owner is the current user under multitenancy and
        // null otherwise.
        if (id == null || id == 0)
        {
            await _sharedReportsDatabase.SaveSharedReportAsync(SharedReport.CreateNew(_multitenancySettings.Enabled ? _userAccessor.User.UserId.ToString() : null,
                name, parsedTagCombinations, billableFilterType), CancellationToken.None);

            return;
        }

        var sharedReport = await GetSharedReportForUserAsync((int)id, CancellationToken.None);

        // Ids not found, or not owned by the user under multitenancy, are ignored without any
        // error.
        if (sharedReport == null)
        {
            return;
        }

        sharedReport.Update(name, parsedTagCombinations, billableFilterType);

        await _sharedReportsDatabase.SaveSharedReportAsync(sharedReport, CancellationToken.None);
    }

    [Authorize]
    [HttpPost]
    [Route("delete")]
    public async Task Delete(int id)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSharedReportsSettings);

        // The ownership check runs only under multitenancy. Without it, any id is passed straight
        // to the delete.
        if (_multitenancySettings.Enabled && await GetSharedReportForUserAsync(id, CancellationToken.None) == null)
        {
            return;
        }

        await _sharedReportsDatabase.DeleteSharedReportAsync(id, CancellationToken.None);
    }

    [Authorize]
    [HttpPost]
    [Route("reset")]
    public async Task Reset(int id)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSharedReportsSettings);

        var sharedReport = await GetSharedReportForUserAsync(id, CancellationToken.None);

        if (sharedReport == null)
        {
            return;
        }

        // Only the hash changes. The name, tags and filter type are saved unchanged.
        sharedReport.ResetHash();

        await _sharedReportsDatabase.SaveSharedReportAsync(sharedReport, CancellationToken.None);
    }

    /// <summary>
    /// Without multitenancy, this fetches by id directly. With multitenancy, it loads the user's
    /// owned reports and picks the matching id, returning null when the user does not own that
    /// report.
    /// </summary>
    private async Task<SharedReport> GetSharedReportForUserAsync(int id, CancellationToken cancellationToken)
    {
        if (!_multitenancySettings.Enabled)
        {
            return await _sharedReportsDatabase.GetSharedReportAsync(id, cancellationToken);
        }

        var ownedReports = await _sharedReportsDatabase.GetSharedReportByOwnerAsync(_userAccessor.User.UserId.ToString(), cancellationToken);
        return ownedReports.FirstOrDefault(sp => sp.Id == id);
    }
}

public class SharedReportSettingsViewModel
{
    /// <summary>
    /// Used for the empty model returned for a new report.
    /// </summary>
    public SharedReportSettingsViewModel() { }

    public SharedReportSettingsViewModel(int id, string name, string hash, string[] tagCombinations, Shared.Reporting.ReportQueries.TagLabelFilterType billableFilterType)
    {
        Id = id;
        Name = name;
        Hash = hash;
        TagCombinations = tagCombinations;
        BillableFilterType = billableFilterType;
    }

    public int Id { get; set; }
    public string Name { get; set; }
    public string Hash { get; set; }
    public string[] TagCombinations { get; set; }
    public Shared.Reporting.ReportQueries.TagLabelFilterType BillableFilterType { get; set; }
}
