/*
 * A license object that stores a key, a maximum user count and a third string, and exposes each of
 * them through read-only properties.
 */
using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

class WriteLicense : System.ComponentModel.License
{
    private string key;
    private int maxUsers;
    private string publicKey;

    public WriteLicense(string key, int maxUsers, string publicKey)
    {
        this.key = key;
        this.maxUsers = maxUsers;
        this.publicKey = publicKey;
    }

    public override string LicenseKey
    {
        get { return key; }
    }

    /// <summary>
    /// Returns the value passed to the constructor as publicKey.
    /// </summary>
    public string FreeUpgradeString
    {
        get { return publicKey; }
    }

    public int MaxUsers
    {
        get { return maxUsers; }
    }

    public override void Dispose()
    {
    }
}
