/*
 * Wraps a stored business as a settings option; CreateFromBusiness copies it in unchecked.
 */
namespace CyveTor.Server.Plugins.FreshBooks.Settings;

public record SettingsBusiness(int Id, string Name, string AccuntId, bool IsChecked)
{
    public static SettingsBusiness CreateFromBusiness(DataAccess.Models.Business business)
    {
        return new SettingsBusiness(business.Id, business.Name, business.AccountId, false);
    }
}
