/*
 * Defines the fixed set of server roles, each with an id, translation key, display order and two
 * permission lists. Every static role field is built through CreateServerRole, which registers the
 * role in a dictionary by id and refreshes All. Once the type is initialized, Get and All see all
 * five roles.
 */
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Server.Security.ServerRoles;

public class ServerRole
{
    public static ServerRole[] All { get; private set; }

    public int ServerRoleId { get; }

    public string TranslationKey { get; }

    /// <summary>
    /// Sort position, separate from the id: ContentEditor has id 7 but order 2, ahead of
    /// ContentReader at 3.
    /// </summary>
    public int? DisplayOrder { get; }

    public Operation[] Permissions { get; }

    /// <summary>
    /// Second permission list. For Administrator it is the first list without UiReportsAccess,
    /// ApiAccess and ViewInvoices; every other role has it empty.
    /// </summary>
    public Operation[] PermissionsWhenMemberArchived { get; }

    /// <summary>
    /// Private, so the role fields below are the only instances.
    /// </summary>
    private ServerRole(int serverRoleId, string translationKey, int? displayOrder, Operation[] permissions, Operation[] permissionsWhenMemberArchived)
    {
        ServerRoleId = serverRoleId;
        TranslationKey = translationKey;
        DisplayOrder = displayOrder;
        Permissions = permissions;
        PermissionsWhenMemberArchived = permissionsWhenMemberArchived;
    }

    /// <summary>
    /// Must stay above the role fields. Static initializers run in textual order, and each role
    /// field adds itself here, which would fail if the dictionary were still null.
    /// </summary>
    private static readonly Dictionary<int, ServerRole> _serverRoles = [];

    /// <summary>
    /// Id 1, shown first. It is the only role with a non-empty archived list and the only one with
    /// settings, server-role and team editing rights.
    /// </summary>
    public static readonly ServerRole Administrator = CreateServerRole(1, "administrator", 1,
        [
            Operation.UiAccess,
            Operation.UiReportsAccess,
            Operation.ApiAccess,
            Operation.ViewTimelines,
            Operation.EditProductivity,
            Operation.EditServerRoles,
            Operation.EditTeams,
            Operation.ViewTeams,
            Operation.EditTimelines,
            Operation.RenameEnvironment,
            Operation.EditTagCombinationLists,
            Operation.CreateSetup,
            Operation.EditSettings,
            Operation.EditWorktimeSettings,
            Operation.EditGeneralSettings,
            Operation.EditScreenshotsSettings,
            Operation.EditEmailReportsSettings,
            Operation.EditServerFolders,
            Operation.EditSharedReportsSettings,
            Operation.ViewInvoices,
            Operation.ManagePlugins,
            Operation.ViewSystemNotifications,
            Operation.ViewUsers,
            Operation.EditClientSettings
        ],
        [
            Operation.UiAccess,
            Operation.ViewTimelines,
            Operation.EditProductivity,
            Operation.EditServerRoles,
            Operation.EditTeams,
            Operation.ViewTeams,
            Operation.EditTimelines,
            Operation.RenameEnvironment,
            Operation.EditTagCombinationLists,
            Operation.CreateSetup,
            Operation.EditSettings,
            Operation.EditWorktimeSettings,
            Operation.EditGeneralSettings,
            Operation.EditScreenshotsSettings,
            Operation.EditEmailReportsSettings,
            Operation.EditServerFolders,
            Operation.EditSharedReportsSettings,
            Operation.ManagePlugins,
            Operation.ViewUsers,
            Operation.ViewSystemNotifications,
            Operation.EditClientSettings
        ]);

    public static readonly ServerRole ContentReader = CreateServerRole(2, "contentReader", 3,
        [
            Operation.UiAccess,
            Operation.UiReportsAccess,
            Operation.ApiAccess,
            Operation.ViewTimelines,
            Operation.ViewUsers
        ],
        []);

    public static readonly ServerRole ContentEditor = CreateServerRole(7, "contentEditor", 2,
        [
            Operation.UiAccess,
            Operation.UiReportsAccess,
            Operation.ApiAccess,
            Operation.ViewTimelines,
            Operation.EditContent,
            Operation.EditTagCombinationLists,
            Operation.EditLeave,
            Operation.EditLeaveApprovalSettings,
            Operation.ViewUsers,
            Operation.EditProductivity,
            Operation.ViewTeams
        ],
        []);

    public static readonly ServerRole RegularUser = CreateServerRole(4, "regularUser", 4,
        [
            Operation.UiAccess,
            Operation.UiReportsAccess,
            Operation.ApiAccess
        ],
        []);

    /// <summary>
    /// Grants only ApiAccess, without UiAccess. AddAdministratorAsync removes a user from this role
    /// when promoting them.
    /// </summary>
    public static readonly ServerRole NoUiPermissions = CreateServerRole(5, "noUIPermissions", 5,
        [
            Operation.ApiAccess
        ],
        []);

    /// <summary>
    /// Ids are not contiguous (1, 2, 4, 5, 7), so an unknown id such as 3 throws
    /// KeyNotFoundException from the dictionary indexer.
    /// </summary>
    public static ServerRole Get(int serverRoleId)
    {
        return _serverRoles[serverRoleId];
    }

    /// <summary>
    /// Dictionary.Add throws on a repeated id, so two roles can never share one.
    /// </summary>
    private static ServerRole CreateServerRole(int serverRoleId, string name, int? displayOrder, Operation[] permissions, Operation[] permissionsWhenArchived)
    {
        var serverRole = new ServerRole(serverRoleId, name, displayOrder, permissions, permissionsWhenArchived);
        _serverRoles.Add(serverRoleId, serverRole);
        // Rebuilt after every add, so All is complete once the last role field has been
        // initialized.
        All = _serverRoles.Values.ToArray();
        return serverRole;
    }

    /// <summary>
    /// Returns the translation key, for example "contentReader".
    /// </summary>
    public override string ToString()
    {
        return TranslationKey;
    }
}
