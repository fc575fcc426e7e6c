namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// What a user may do, granted through server roles (ServerRole.Permissions) on a resource (the server
/// or a team). The numbers are not stored; roles are.
/// </summary>
public enum Operation
{
    UiAccess,
    UiReportsAccess,
    ApiAccess,
    ViewTimelines,
    EditTimelines,
    RenameEnvironment,
    EditContent,
    EditProductivity,
    EditServerRoles,
    EditTeams,
    ViewTeams,
    ViewUsers,
    EditTagCombinationLists,
    CreateSetup,
    EditSettings,
    EditWorktimeSettings,
    EditGeneralSettings,
    EditScreenshotsSettings,
    EditEmailReportsSettings,
    EditServerFolders,
    EditSharedReportsSettings,
    EditClientSettings,
    EditLeave,
    EditLeaveApprovalSettings,
    ViewInvoices,
    ManagePlugins,
    ViewSystemNotifications,

    /// <summary>
    /// Granted by no role: only a context without a user (AuthorizationToken.NotSet) passes it, e.g.
    /// the clean-up of a deleted user.
    /// </summary>
    Everything,
}
