/*
 * Finds application and website groups that have no group-wide productivity type or category, asks
 * the WebCat service to categorize them, and stores the results as automatic assignments.
 * StartAutomaticCategoriesAssignmentAsync drives the run. It collects unassigned groups, fetches
 * the category catalogue and merges it with stored categories that are still in use, and saves the
 * merged list and its ETag to app settings. It then looks up operating systems for application
 * groups and processes the groups in batches of 1000, committing each batch through its own
 * assignment updater. WebCatServiceStatus.Error is cleared on the completing paths and set to a
 * translated message when WebCat answers Unauthorized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroups;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;

public class CategoriesAutomaticAssignmentService
{
    private readonly GlobalAppSettings _appSettings;

    private readonly IMultitenancySettings _multitenancySettings;
    private readonly AdminTopGroupReport _adminTopGroupReport;

    private readonly WebCatClient _webCatClient;
    private readonly IActivityReportDatabase _activityReportDatabase;
    private readonly ILogger<CategoriesAutomaticAssignmentService> _logger;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly ProductivityAssignmentsReader _productivityAssignmentsReader;
    private readonly NotificationService _notificationService;
    private readonly TranslationCache _translationCache;
    /// <summary>
    /// Holds the error text of the latest run; set to null when a run is skipped or completes, and
    /// to a translated message on an Unauthorized response.
    /// </summary>
    private readonly WebCatServiceStatus _webCatServiceStatus;

    public CategoriesAutomaticAssignmentService(
        GlobalAppSettings appSettings,
        IMultitenancySettings multitenancySettings,
        AdminTopGroupReport adminTopGroupReport,
        WebCatClient webCatClient,
        IActivityReportDatabase activityReportDatabase,
        ILogger<CategoriesAutomaticAssignmentService> logger,
        AssignmentUpdaterFactory assignmentUpdaterFactory,
        ProductivityAssignmentsReader productivityAssignmentsReader,
        NotificationService notificationService,
        TranslationCache translationCache,
        WebCatServiceStatus webCatServiceStatus
    )
    {
        _appSettings = appSettings;
        _multitenancySettings = multitenancySettings;
        _adminTopGroupReport = adminTopGroupReport;
        _webCatClient = webCatClient;
        _activityReportDatabase = activityReportDatabase;
        _logger = logger;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _productivityAssignmentsReader = productivityAssignmentsReader;
        _notificationService = notificationService;
        _translationCache = translationCache;
        _webCatServiceStatus = webCatServiceStatus;
    }

    /// <exception cref="HttpRequestException">Thrown on request http error.</exception>
    public async Task StartAutomaticCategoriesAssignmentAsync(CancellationToken cancellationToken)
    {
        // With the feature switched off, the run ends at once, but any error left on the shared
        // status object from an earlier run is still cleared.
        if (!_appSettings.GetSnapshot().GetAutomaticCategoriesEnabled())
        {
            _webCatServiceStatus.Error = null;
            return;
        }

        try
        {
            _logger.LogInformation("Automatic categories assignment started");

            // The stream is materialized because the groups are used three times: for the count,
            // for the operating-system lookup and for batching.
            var unassignedGroups = await GetUnassignedGroups(cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
            if (unassignedGroups.Any())
            {
                _logger.LogInformation($"{unassignedGroups.Length} unassigned groups found.");
            }
            else
            {
                _logger.LogInformation("No unassigned groups found.");
                _webCatServiceStatus.Error = null;
                return;
            }

            // The response may be null; CategoriesToUse then keeps the stored categories, and the
            // settings update below is skipped.
            var getCategoriesResponse = await _webCatClient.GetCategoriesAsync(cancellationToken).ConfigureAwait(false);

            var categoryById = await CategoriesToUse(getCategoriesResponse, cancellationToken).ConfigureAwait(false);

            if (getCategoriesResponse != null)
            {
                // With multitenancy enabled the regular updater is used; otherwise the settings
                // are written to the global scope.
                var updater = _multitenancySettings.Enabled
                    ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
                    : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

                using (updater)
                {
                    // The ETag and the merged category list are set on the same updater, so one
                    // CommitAsync persists both.
                    updater.SetAutomaticCategoriesETag(getCategoriesResponse.ETag);
                    updater.SetAutomaticCategories(categoryById.Values.ToArray());

                    _logger.LogInformation($"Updated categories ({getCategoriesResponse.Content.Categories.Count})");
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            // Only application groups are sent for the operating-system lookup, so website groups
            // get no entry and GetOperatingSystem yields null for them.
            var groupsWithOs = await _activityReportDatabase.EntityReportDatabase.GetCommonGroupsOperatingSystemsAsync(unassignedGroups
                .Where(a => a.GroupType == ReportGroupType.Application)
                .Select(a => a.CommonGroupId)
                .ToArray(), cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
            // ToDictionary needs each CommonGroupId to appear once in the lookup result; a
            // repeated id would throw here.
            var osByCommonGroupId = groupsWithOs.ToDictionary(a => a.CommonGroupId, a => a.OperatingSystem);

            var newAssignmentCount = 0;

            // Batching keeps each WebCat request and commit bounded: 2500 groups run as 1000, 1000
            // and 500. Earlier batches stay committed if a later one throws.
            foreach (var unassignedGroupBatch in unassignedGroups.Batch(1000))
            {
                var newAssignments = await GetAssignments(unassignedGroupBatch, categoryById, osByCommonGroupId, cancellationToken).ConfigureAwait(false);
                using (var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken))
                {
                    foreach (var assignment in newAssignments)
                    {
                        assignmentUpdater.Update(assignment.Key, assignment.Value);
                    }

                    await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    // This counts assignments, not groups, so it can stay below the group total
                    // when WebCat returns no known category for some groups.
                    newAssignmentCount += newAssignments.Length;
                    _logger.LogInformation($"{newAssignmentCount}/{unassignedGroups.Length} new assignments commited.");
                }
            }

            _webCatServiceStatus.Error = null;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            var errorTranslation = translation.Mapper["administration.productivity.automaticCategoryAssignmentFailed"];

            _webCatServiceStatus.Error = errorTranslation;

            // The created notification is discarded; the failure is reported through the
            // notification and the status error only.
            _ = await _notificationService.CreateAsync(CreateNotification.System("webCatError",
                NotificationType.Error,
                Urls.Message(ex.ToString(), UrlMessageType.Error),
                errorTranslation), cancellationToken);
        }
        finally
        {
            _logger.LogInformation("Automatic categories assignment ended");
        }
    }

    /// <summary>
    /// Returns the categories keyed by Id. WebCat categories come first, followed by stored
    /// automatic categories that some assignment still references. UnionBy keeps the first item for
    /// each Id, so a WebCat entry replaces a stored one with the same Id. Example: WebCat returns 1
    /// and 2, stored are 2, 3 and 4, and only 3 is used; the result is 1, 2 (from WebCat) and 3,
    /// and 4 is dropped.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, AutomaticCategorySetting>> CategoriesToUse(GetCategoriesResponse? getCategoriesResponse, CancellationToken cancellationToken)
    {
        var appSettings = _appSettings.GetSnapshot();
        var existingAutomaticCategories = appSettings.GetAutomaticCategories() ?? [];

        if (getCategoriesResponse == null)
        {
            return existingAutomaticCategories.ToDictionary(a => a.Id);
        }

        var productivityAssignments = await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);
        // Every assignment counts here, including those with an assignee, so a category used only
        // by a per-assignee assignment is kept too.
        var usedCategoryIds = productivityAssignments.All.Select(a => a.Value.CategoryId).Distinct().ToHashSet();
        var existingAutomaticCategoriesUsed =
            existingAutomaticCategories.Where(a => usedCategoryIds.Contains(a.Id));

        return getCategoriesResponse.Content.Categories.Select(CreateAutomaticCategorySetting).UnionBy(existingAutomaticCategoriesUsed, a => a.Id).ToDictionary(a => a.Id);
    }

    #region GetUnassignedGroups

    /// <summary>
    /// Yields each report group that has no usable group-wide assignment. Browser apps are skipped.
    /// A group is unassigned when it has no entry, or when its entry has neither a productivity
    /// type nor a category id.
    /// </summary>
    private async IAsyncEnumerable<UnassignedGroup> GetUnassignedGroups([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var assignments = await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);
        // Only entries with a null Assignee apply to the whole group; if several share a group,
        // the first one's value is used.
        var assignmentValueByGroup = assignments.All.Where(a => a.Key.Assignee == null).GroupBy(a => a.Key.Group).ToDictionary(a => a.Key, a => a.First().Value);

        await foreach (var topGroup in _adminTopGroupReport.GetAsync(new AdminTopGroupQuery(GroupTypesExtensions.ReportGroupTypes, null), cancellationToken).ConfigureAwait(false))
        {
            if (topGroup.IsBrowserApp())
            {
                continue;
            }

            // Report group types are converted to assignment group types so the lookup matches the
            // keys built from the stored assignments.
            var assignmentValue = assignmentValueByGroup.GetValueOrDefault(new AssignmentGroup(topGroup.ReportGroupType.ToAssignmentGroupType(), topGroup.Key));
            var isUnassigned = assignmentValue is null
                || (assignmentValue.ProductivityType == null && assignmentValue.CategoryId == null);

            if (isUnassigned)
            {
                yield return new UnassignedGroup(topGroup.Key, topGroup.ReportGroupType, topGroup.CommonId);
            }
        }
    }

    #endregion

    #region CreateAssignments

    /// <summary>
    /// Builds one request model per distinct (name, type, operating system, process) and maps it to
    /// every group key that produced it, so WebCat is asked once per model. Each returned group is
    /// then rebuilt into a model and matched back. This lookup relies on the response repeating the
    /// requested name, type, OS and process exactly. Results whose category id is not among the
    /// known categories are skipped.
    /// </summary>
    private async Task<Assignment[]> GetAssignments(
        UnassignedGroup[] unassignedGroups,
        IReadOnlyDictionary<int, AutomaticCategorySetting> automaticCategories,
        Dictionary<int, string?> osByCommonGroupId,
        CancellationToken cancellationToken
    )
    {
        var unassignedGroupsToCheck = new Dictionary<GetGroupsRequestGroupModel, HashSet<string>>();

        foreach (var unassignedGroup in unassignedGroups)
        {
            var groupNameAndProcess = GetGroupNameAndProcess(unassignedGroup.GroupKey, unassignedGroup.GroupType);
            var groupModel = new GetGroupsRequestGroupModel(groupNameAndProcess.Name, unassignedGroup.GroupType.ToString(),
                GetOperatingSystem(unassignedGroup.CommonGroupId),
                groupNameAndProcess.ProcessName);
            if (!unassignedGroupsToCheck.TryGetValue(groupModel, out var unassignedGroupKeys))
            {
                unassignedGroupKeys = new HashSet<string>();
                unassignedGroupsToCheck.Add(groupModel, unassignedGroupKeys);
            }

            // Several keys can collapse into one model after trimming or OS selection; each key
            // still gets its own assignment below.
            _ = unassignedGroupKeys.Add(unassignedGroup.GroupKey);
        }

        var newAssignments = new List<Assignment>();

        await foreach (var group in _webCatClient.GetGroupsAsync(unassignedGroupsToCheck.Keys.ToArray(), cancellationToken).ConfigureAwait(false))
        {
            var groupModel = new GetGroupsRequestGroupModel(group.Name, group.Type, group.OperatingSystem,
                group.ProcessName);
            if (automaticCategories.TryGetValue(group.CategoryId, out var automaticCategory)
                && unassignedGroupsToCheck.TryGetValue(groupModel, out var unassignedGroupKeys))
            {
                foreach (var unassignedGroupKey in unassignedGroupKeys)
                {
                    // A null assignee makes the assignment apply to the group as a whole, which
                    // matches the entries GetUnassignedGroups treats as group-wide.
                    var assignmentKey = new AssignmentKey(null,
                        new AssignmentGroup(GetAssignmentGroupType(group.Type), unassignedGroupKey));
                    newAssignments.Add(new Assignment(assignmentKey,
                        AssignmentValue.CreateAutomatic(ProductivitySettingsFormatter.ParseProductivityType(automaticCategory.ProductivityType, true), automaticCategory.Id)));
                }
            }
        }

        return newAssignments.ToArray();

        // The request type comes from ReportGroupType.ToString(). Any returned type other than
        // Application or WebSite throws, which aborts the current batch and the run.
        static AssignmentGroupType GetAssignmentGroupType(string categorizedGroupType)
        {
            return categorizedGroupType switch
            {
                nameof(AssignmentGroupType.Application) => AssignmentGroupType.Application,
                nameof(AssignmentGroupType.WebSite) => AssignmentGroupType.WebSite,
                _ => throw new ArgumentOutOfRangeException(nameof(categorizedGroupType), categorizedGroupType, null)
            };
        }

        // Stored OS values can hold several ';'-separated names, and only the first is sent: "A;B"
        // becomes "A". Groups without a lookup entry get null.
        string? GetOperatingSystem(int commonGroupId)
        {
            if (!osByCommonGroupId.TryGetValue(commonGroupId, out var os)) return null;
            return os?.Split(';').FirstOrDefault();
        }
    }

    private record GroupNameAndProcess(string Name, string? ProcessName);

    /// <summary>
    /// Application keys carry the name and the process, separated by ';'. SplitFirst separates
    /// them, and both parts are trimmed. Website keys are only trimmed and have no process.
    /// </summary>
    private static GroupNameAndProcess GetGroupNameAndProcess(string groupKey, ReportGroupType groupType)
    {
        if (groupType == ReportGroupType.Application)
        {
            var (name, processName) = groupKey.SplitFirst(";");
            return new GroupNameAndProcess(name.Trim(), processName.Trim());
        }

        return new GroupNameAndProcess(groupKey.Trim(), null);
    }

    /// <summary>
    /// Copies the WebCat category fields one to one into the stored setting form.
    /// </summary>
    private static AutomaticCategorySetting CreateAutomaticCategorySetting(
        CategoryModel category)
    {
        return new AutomaticCategorySetting(category.Id, category.Name, category.TranslationKey, category.ProductivityType, category.Color);
    }

    #endregion
}
