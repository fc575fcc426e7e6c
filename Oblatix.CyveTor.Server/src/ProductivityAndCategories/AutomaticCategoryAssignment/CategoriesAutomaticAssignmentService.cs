/*
 * Finds report groups with no global productivity or category assignment, asks the WebCat service
 * to categorize them, and stores the answers as automatic assignments.
 * StartAutomaticCategoriesAssignmentAsync drives one pass: it collects unassigned groups, fetches
 * WebCat categories, merges them with stored categories still in use, and saves the merged set and
 * the ETag to app settings. It then looks up operating systems for application groups and handles
 * groups in batches of 1000, each committed through its own AssignmentUpdater.
 * _webCatServiceStatus.Error is cleared when a pass ends normally, and set to a translated message
 * with a system notification when WebCat answers 401 Unauthorized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;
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

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment
{
    public class CategoriesAutomaticAssignmentService
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly AdminTopGroupReport _adminTopGroupReport;
        private readonly WebCatClient _webCatClient;
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly ILogger<CategoriesAutomaticAssignmentService> _logger;
        /// <summary>
        /// Each batch of groups gets a new updater from this factory, so every batch is a separate
        /// commit.
        /// </summary>
        private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
        private readonly ProductivityAssignmentsReader _productivityAssignmentsReader;
        private readonly NotificationService _notificationService;
        private readonly TranslationCache _translationCache;
        /// <summary>
        /// Error is written on every path through the pass: null when nothing failed, a translated
        /// message after a 401 from WebCat.
        /// </summary>
        private readonly WebCatServiceStatus _webCatServiceStatus;

        public CategoriesAutomaticAssignmentService(GlobalAppSettings appSettings, IMultitenancySettings multitenancySettings, AdminTopGroupReport adminTopGroupReport, WebCatClient webCatClient, IActivityReportDatabase activityReportDatabase, ILogger<CategoriesAutomaticAssignmentService> logger, AssignmentUpdaterFactory assignmentUpdaterFactory, ProductivityAssignmentsReader productivityAssignmentsReader, NotificationService notificationService, TranslationCache translationCache, WebCatServiceStatus webCatServiceStatus)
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

        /// <summary>
        /// Runs one full categorization pass. Only an HttpRequestException with status 401 is
        /// caught; any other exception leaves the method after the finally block logs.
        /// </summary>
        public async Task StartAutomaticCategoriesAssignmentAsync(CancellationToken cancellationToken)
        {
            // With the feature off, the error is cleared so the status shows no failure from an
            // earlier pass.
            if (!_appSettings.GetSnapshot().GetAutomaticCategoriesEnabled())
            {
                _webCatServiceStatus.Error = null;
                return;
            }

            try
            {
                _logger.LogInformation("Automatic categories assignment started");

                // Get unassigned groups
                UnassignedGroup[] unassignedGroups = await GetUnassignedGroups(cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
                // The groups are materialized once because they are counted, filtered for
                // application groups and batched later.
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

                // Get categories from WebCat
                GetCategoriesResponse? getCategoriesResponse = await _webCatClient.GetCategoriesAsync(cancellationToken).ConfigureAwait(false);

                // Get categories to use
                IReadOnlyDictionary<int, AutomaticCategorySetting> categoryById = await CategoriesToUse(getCategoriesResponse, cancellationToken).ConfigureAwait(false);

                // Update categories
                if (getCategoriesResponse is not null)
                {
                    // Get ETag from response and update it in app settings
                    if (_multitenancySettings.Enabled)
                    {
                        using IGlobalAppSettingsUpdater updater = (await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false));
                        // The ETag and the merged categories go through one updater and one
                        // commit. With multitenancy enabled the default updater is used, otherwise
                        // the global-scope updater; both branches write the same values.
                        updater.SetAutomaticCategoriesETag(getCategoriesResponse.ETag);
                        updater.SetAutomaticCategories(categoryById.Values.ToArray());
                        _logger.LogInformation($"Updated categories ({getCategoriesResponse.Content!.Categories.Count})");
                        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        using IGlobalAppSettingsUpdater updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
                        updater.SetAutomaticCategoriesETag(getCategoriesResponse.ETag);
                        updater.SetAutomaticCategories(categoryById.Values.ToArray());
                        _logger.LogInformation($"Updated categories ({getCategoriesResponse.Content!.Categories.Count})");
                        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }

                // Get common groups and their operating systems
                var commonGroupIdsWithOperatingSystems =
                    await _activityReportDatabase.EntityReportDatabase
                        .GetCommonGroupsOperatingSystemsAsync(
                            unassignedGroups
                                .Where(ug => ug.GroupType == ReportGroupType.Application)
                                .Select(x => x.CommonGroupId)
                                .ToArray(), cancellationToken)
                        .ToArrayAsync(cancellationToken).ConfigureAwait(false);

                // Create operating system dictionary keyed by common group id
                Dictionary<int, string> osByCommonGroupId =
                    commonGroupIdsWithOperatingSystems.ToDictionary(x => x.CommonGroupId, g => g.OperatingSystem);

                // Counts assignments, not groups: a group can get no assignment when its category
                // is not usable, so the logged total can stay below the group count.
                int newAssignmentCount = 0;
                // For example, 2500 groups give batches of 1000, 1000 and 500, and each batch has
                // its own WebCat request and database commit.
                foreach (UnassignedGroup[] unassignedGroupBatch in unassignedGroups.Batch(1000))
                {
                    // Get assignments and process them in batches to avoid large database transactions
                    Assignment[] newAssignments = await GetAssignments(unassignedGroupBatch, categoryById, osByCommonGroupId, cancellationToken).ConfigureAwait(false);
                    using AssignmentUpdater assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken);
                    foreach (Assignment groupAssignment in newAssignments)
                    {
                        assignmentUpdater.Update(groupAssignment.Key, groupAssignment.Value);
                    }

                    // Batches already committed stay saved if a later batch throws.
                    await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    newAssignmentCount += newAssignments.Length;
                    _logger.LogInformation($"{newAssignmentCount}/{unassignedGroups.Length} new assignments commited.");
                }
                // Reached only after every batch has committed.
                _webCatServiceStatus.Error = null;
            }
            catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // A 401 from either WebCat call ends the pass; batches committed before it stay in
                // place.
                Translation translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
                string error = translation.Mapper["administration.productivity.automaticCategoryAssignmentFailed"];
                _webCatServiceStatus.Error = error;
                // The full exception text is carried in the notification's message URL, with the
                // translated text as the visible message.
                await _notificationService.CreateAsync(CreateNotification.System(
                    "webCatError",
                    NotificationType.Error,
                    Urls.Message(ex.ToString(), UrlMessageType.Error),
                    error,
                    null), cancellationToken);
            }
            finally
            {
                // Logged on every exit once the try block is entered, including the early return
                // for no groups and exceptions that are not caught.
                _logger.LogInformation("Automatic categories assignment ended");
            }
        }

        /// <summary>
        /// Picks the category set for this pass. With no response, the stored categories are used
        /// unchanged. Otherwise it is WebCat's categories plus stored ones still referenced by an
        /// assignment. UnionBy keeps the first item per id, so WebCat's version wins. Example:
        /// stored {1,2,3}, assignments use 2 and 3, WebCat returns {1,3,4}; the result is 1, 3 and
        /// 4 from WebCat and 2 from storage, and 1 is dropped in its stored form because WebCat
        /// supplies it.
        /// </summary>
        private async Task<IReadOnlyDictionary<int, AutomaticCategorySetting>> CategoriesToUse(GetCategoriesResponse? getCategoriesResponse, CancellationToken cancellationToken)
        {
            IGlobalAppSettingsSnapshot appSettingsSnapshot = _appSettings.GetSnapshot();
            // A missing stored list is treated as empty, so the null-response path returns an
            // empty dictionary.
            AutomaticCategorySetting[] oldCategories = appSettingsSnapshot.GetAutomaticCategories() ?? Array.Empty<AutomaticCategorySetting>();

            if (getCategoriesResponse is null)
            {
                return oldCategories.ToDictionary(c => c.Id);
            }

            ProductivityAssignments productivityAssignments = await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);
            // The set can contain null for assignments without a category, but stored category ids
            // are never null, so null never matches.
            HashSet<int?> usedCategoryIds = productivityAssignments.All.Select(a => a.Value.CategoryId).Distinct().ToHashSet();
            IEnumerable<AutomaticCategorySetting> oldCategoriesToKeep = oldCategories.Where(c => usedCategoryIds.Contains(c.Id));

            return getCategoriesResponse.Content!.Categories.Select(CreateAutomaticCategorySetting).UnionBy(oldCategoriesToKeep, c => c.Id).ToDictionary(c => c.Id);
        }

        /// <summary>
        /// Streams report groups that still need a category. It reads current assignments once,
        /// then filters the admin top-group report over all report group types.
        /// </summary>
        private async IAsyncEnumerable<UnassignedGroup> GetUnassignedGroups([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            ProductivityAssignments productivityAssignments = await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);
            // Only global assignments (no assignee) count. When several share a group, the first
            // one's value is used.
            Dictionary<AssignmentGroup, AssignmentValue> assignmentValueByAssignmentGroup =
                productivityAssignments.All
                    .Where(x => x.Key.Assignee == null)
                    .GroupBy(a => a.Key.Group)
                    .ToDictionary(a => a.Key, a => a.First().Value);

            await foreach (TopGroup entityReport in _adminTopGroupReport.GetAsync(new AdminTopGroupQuery(GroupTypesExtensions.ReportGroupTypes, null), cancellationToken).ConfigureAwait(false))
            {
                // Ignore, these will automatically be unassigned
                if (entityReport.IsBrowserApp())
                {
                    continue;
                }

                // Check if assigned
                AssignmentValue? assignmentValue = assignmentValueByAssignmentGroup.GetValueOrDefault(
                    new AssignmentGroup(entityReport.ReportGroupType.ToAssignmentGroupType(), entityReport.Key));
                // A group whose assignment has neither a productivity type nor a category id still
                // counts as unassigned and is yielded.
                if (assignmentValue is { ProductivityType: not null } or { CategoryId: not null })
                {
                    continue;
                }

                yield return new UnassignedGroup(entityReport.Key, entityReport.ReportGroupType, entityReport.CommonId);
            }
        }

        /// <summary>
        /// Builds assignments for one batch. Groups that produce the same request model (name,
        /// type, operating system, process) are sent to WebCat once, and each answer fans out to
        /// every group key collected under that model. Answers are matched back by rebuilding the
        /// model from the echoed name, type, operating system and process name.
        /// </summary>
        private async Task<Assignment[]> GetAssignments(UnassignedGroup[] unassignedGroups, IReadOnlyDictionary<int, AutomaticCategorySetting> automaticCategories, Dictionary<int, string> osByCommonGroupId, CancellationToken cancellationToken)
        {
            // Prepare request for web cat:
            // Key    - Name, type, operating system and process name
            // Values - Group keys contained in that request
            var groupKeyByRequestGroupModel = new Dictionary<GetGroupsRequestGroupModel, HashSet<string>>();
            foreach (UnassignedGroup unassignedGroup in unassignedGroups)
            {
                (string groupName, string? processName) = GetGroupNameAndProcess(unassignedGroup.GroupKey, unassignedGroup.GroupType);
                // The type goes by the names the answer is read with (Application, WebSite).
                var requestGroupModel = new GetGroupsRequestGroupModel(
                    groupName,
                    unassignedGroup.GroupType.ToAssignmentGroupType().ToString(),
                    GetOperatingSystem(unassignedGroup.CommonGroupId, osByCommonGroupId),
                    processName);
                // The first group for a model creates its key set; later groups with the same
                // model join it.
                if (!groupKeyByRequestGroupModel.TryGetValue(requestGroupModel, out HashSet<string>? groupKeys))
                {
                    groupKeys = new HashSet<string>();
                    groupKeyByRequestGroupModel.Add(requestGroupModel, groupKeys);
                }
                // The HashSet makes a repeated group key produce only one assignment per answer.
                groupKeys.Add(unassignedGroup.GroupKey);
            }

            // Perform request
            var assignmentList = new List<Assignment>();
            // All distinct models of the batch go to WebCat in a single call.
            await foreach (CategorizedGroupModel categorizedGroup in _webCatClient.GetGroupsAsync(groupKeyByRequestGroupModel.Keys.ToArray(), cancellationToken).ConfigureAwait(false))
            {
                var requestGroupModel = new GetGroupsRequestGroupModel(categorizedGroup.Name, categorizedGroup.Type, categorizedGroup.OperatingSystem, categorizedGroup.ProcessName);
                // An answer is skipped when its category id is not in the categories chosen for
                // this pass, or when it matches no request model sent in this batch.
                if (!automaticCategories.TryGetValue(categorizedGroup.CategoryId, out AutomaticCategorySetting? category) || !groupKeyByRequestGroupModel.TryGetValue(requestGroupModel, out HashSet<string>? groupKeys))
                {
                    continue;
                }
                foreach (string groupKey in groupKeys)
                {
                    // A null assignee makes this a global assignment, the same kind
                    // GetUnassignedGroups checks.
                    var assignmentKey = new AssignmentKey(null, new AssignmentGroup(GetAssignmentGroupType(categorizedGroup.Type), groupKey));
                    // The category's productivity type string is parsed with built-in types
                    // allowed, and the category id is stored alongside it.
                    assignmentList.Add(new Assignment(assignmentKey, AssignmentValue.CreateAutomatic(category.ProductivityType.ParseProductivityType(includeBuiltIn: true), category.Id)));
                }
            }

            return assignmentList.ToArray();
        }

        /// <summary>
        /// Maps WebCat's type string back to the assignment group type. Any other string throws,
        /// and since it is not a 401 it ends the whole pass.
        /// </summary>
        private static AssignmentGroupType GetAssignmentGroupType(string categorizedGroupType)
        {
            return categorizedGroupType switch
            {
                "Application" => AssignmentGroupType.Application,
                "WebSite" => AssignmentGroupType.WebSite,
                _ => throw new ArgumentOutOfRangeException(nameof(categorizedGroupType), categorizedGroupType, null)
            };
        }

        /// <summary>
        /// Copies a WebCat category into the setting shape that is stored in app settings and used
        /// to build assignments.
        /// </summary>
        private static AutomaticCategorySetting CreateAutomaticCategorySetting(CategoryModel category) => new(
            Id: category.Id,
            Name: category.Name,
            TranslationKey: category.TranslationKey,
            ProductivityType: category.ProductivityType,
            Color: category.Color!);

        /// <summary>
        /// Returns the first ';'-separated entry, so "Windows;Linux" gives "Windows". A missing id
        /// gives null. The dictionary is filled only from application groups' common ids.
        /// </summary>
        private static string? GetOperatingSystem(int commonGroupId, Dictionary<int, string> osByCommonGroupId)
        {
            // Only the first operating system token is used.
            if (!osByCommonGroupId.TryGetValue(commonGroupId, out string? operatingSystems))
            {
                return null;
            }
            return operatingSystems?.Split(';').FirstOrDefault();
        }

        /// <summary>
        /// Application keys hold "name;process" and are split at the first ';', so "Notepad ;
        /// notepad.exe" gives ("Notepad", "notepad.exe"). Other group types use the whole trimmed
        /// key as the name with no process.
        /// </summary>
        private static GroupNameAndProcess GetGroupNameAndProcess(string groupKey, ReportGroupType groupType)
        {
            if (groupType != ReportGroupType.Application)
            {
                return new GroupNameAndProcess(groupKey.Trim(), null);
            }
            (string name, string processName) = groupKey.SplitFirst(";");
            return new GroupNameAndProcess(name.Trim(), processName.Trim());
        }

        /// <summary>
        /// Deconstructed in GetAssignments into the name and process sent to WebCat.
        /// </summary>
        private record GroupNameAndProcess(string Name, string? ProcessName);
    }
}
