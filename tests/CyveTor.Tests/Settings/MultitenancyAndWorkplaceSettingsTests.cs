using System.Net;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Workplaces.Settings;
using Xunit;

namespace CyveTor.Tests.Settings;

public class MultitenancyAndWorkplaceSettingsTests
{
    [Fact]
    public void AUserScopeMakesTheUserTheTenantOnlyWithMultitenancy()
    {
        var appSettings = new GlobalAppSettings();
        var multitenancy = new MemorySettingsSource();
        appSettings.AddReadOnlySource(multitenancy);
        var tenants = new TenantScopeFactory(new MultitenancySettings(appSettings));

        using (tenants.Create(5))
            Assert.Null(tenants.Tenant.UserId);

        appSettings.AddReadOnlySource(new MemorySettingsSource(DynamicSettings.Empty.Update("multitenancy.enabled", true)));
        using (tenants.Create(5))
        {
            Assert.Equal(5, tenants.Tenant.UserId);
            using (tenants.CreateAll())
                Assert.Null(tenants.Tenant.UserId);
            Assert.Equal(5, tenants.Tenant.UserId);
        }

        Assert.Equal(Tenant.None, tenants.Tenant);
    }

    [Fact]
    public async Task WorkplaceRulesAreStoredAsTextAndMatchTheirAddressOrNetwork()
    {
        Assert.True(WorkplaceSettingsFormatter.TryParseIpAddress("10.1.0.0/16", out var network, out var prefixLength, null));
        Assert.False(WorkplaceSettingsFormatter.TryParseIpAddress("10.1.0.0/33", out _, out _, null));
        Assert.False(WorkplaceSettingsFormatter.TryParseIpAddress("office", out _, out _, null));
        Assert.Equal(WorkplaceRuleType.LocalIp, WorkplaceSettingsFormatter.ParseWorkplaceRuleType("LOCALIP"));
        Assert.Null(WorkplaceSettingsFormatter.ParseWorkplaceRuleType("wifi"));

        var appSettings = new GlobalAppSettings();
        appSettings.SetSourceUpdater(new MemorySettingsSource());
        Assert.Null(appSettings.GetSnapshot().GetAllWorkplaceSettings());
        using (var updater = await appSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.SetWorkplaceEnabled(true);
            updater.SetWorkplaceRules([new WorkplaceRule(WorkplaceRuleType.ExternalIp, network, prefixLength, "Office")]);
            await updater.CommitAsync();
        }

        var rule = Assert.Single(appSettings.GetSnapshot().GetWorkplaceRules());
        Assert.Equal(("externalIp", "10.1.0.0/16", "Office"), (rule.RuleType, rule.IpAddress, rule.Workplace));
        Assert.True(rule.Matches(IPAddress.Parse("10.1.200.3")));
        Assert.False(rule.Matches(IPAddress.Parse("10.2.0.1")));
        Assert.True(appSettings.GetSnapshot().GetAllWorkplaceSettings()!.Enabled);
    }
}
