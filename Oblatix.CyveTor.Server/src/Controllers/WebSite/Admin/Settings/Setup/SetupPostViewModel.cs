/*
 * Form values for a setup request: the server URL, the data folder choice, the client account and
 * password with flags for updating them, and MtAuth account options.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

public class SetupPostViewModel
{
    public string ServerUrl { get; set; }

    public string DataFolderOption { get; set; }

    public string DataFolder { get; set; }

    public string LogOnAs { get; set; }

    public string ClientUsername { get; set; }

    public string ClientPassword { get; set; }

    public bool UpdateClientPassword { get; set; }

    public bool UpdatePassword { get; set; }

    public bool LogOnAsFollowingMtAuth { get; set; }

    public string ClientUsernameMtAuth { get; set; }

    public bool SendAsFollowingUser { get; set; }
}
