/*
 * Answers an admin request for one assignment group. After an authorization check, it loads every
 * user, every team, the stored productivity assignments and the current translation. It keeps only
 * the assignments for the requested group. It returns those assignments sorted, along with
 * name-sorted team and user lists and the translated assignee type names.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public class GetProductivityAssignmentsForGroupRequestHandler : IRequestHandler<GetProductivityAssignmentsForGroupRequest, GetProductivityAssignmentsForGroupResponse>
{
    readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    readonly IUserDatabase _userDatabase;

    readonly TeamDatabase _teamDatabase;

    readonly TranslationCache _translationCache;

    readonly ProductivityAssignmentsReader _productivityAssignmentsReader;

    public GetProductivityAssignmentsForGroupRequestHandler(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserDatabase userDatabase,
        TeamDatabase teamDatabase,
        TranslationCache translationCache,
        ProductivityAssignmentsReader productivityAssignmentsReader)
        => (_authorizationTokenAccessor, _userDatabase, _teamDatabase, _translationCache, _productivityAssignmentsReader) = (authorizationTokenAccessor, userDatabase, teamDatabase, translationCache, productivityAssignmentsReader);

    public async Task<GetProductivityAssignmentsForGroupResponse> Handle(
        GetProductivityAssignmentsForGroupRequest request,
        CancellationToken cancellationToken)
    {
        // Runs first, so no user, team or assignment data is loaded unless the caller's token
        // allows EditProductivity.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);

        // All users and teams are loaded regardless of group, because the response lists every
        // team and user, not only those already assigned.
        ServerUser[] users = await _userDatabase.GetAllUsersAsync(cancellationToken);
        Team[] teams = await _teamDatabase.GetAllAsync(cancellationToken);

        // Converted from the request's group type so it can be compared with the group stored in
        // each assignment key below.
        AssignmentGroup requestAssignmentGroup = new(request.GroupType.ToAssignmentGroupType(), request.GroupKey);

        ProductivityAssignments assignments = await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);

        // Browser assignments are left out. Entries without an assignee come first, then assignees
        // of any type other than team, then teams, each ordered by Id. Example: null, team 2, user
        // 7, user 3 becomes null, user 3, user 7, team 2.
        Assignment[] r = assignments
                       .AllExcludingBrowsers
                       .Where(a => a.Key.Group == requestAssignmentGroup)
                       .OrderBy(a => a.Key.Assignee is null ? 0 : 1)
                       .ThenBy(a => a.Key.Assignee?.Type == AssigneeType.Team ? 1 : 0)
                       .ThenBy(a => a.Key.Assignee?.Id)
                       .ToArray();

        Translation translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

        // Teams and users are each sorted by name with the default string comparer, while the
        // assignments keep the order built above.
        return new GetProductivityAssignmentsForGroupResponse(
            AssigneeTypeNames.Get(translation).Select(AssigneeTypeNameModel.Create).ToArray(),
            teams.Select(AssigneeNameModel.Create).OrderBy(a => a.Name).ToArray(),
            users.Select(AssigneeNameModel.Create).OrderBy(a => a.Name).ToArray(),
            r.Select(GroupAssignmentModel.Create).ToArray()
        );
    }
}
