using Autofac;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Controllers.WebSite.Public;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Xunit;
using OwnRolesController = Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Settings.Roles.RolesController;

namespace CyveTor.Tests.Users;

/// <summary>
/// What the web app reads before and after sign-in: the sign-in kind (A6, ui-api/public) and the
/// signed-in user's own rights (W17, ui-api/roles/getLoggedUserRoles).
/// </summary>
[Collection(UsersTestDatabase.Collection)]
public sealed class PublicAndOwnRolesTests : IAsyncLifetime
{
    private readonly UsersTestDatabase _db = new();

    public Task InitializeAsync() => _db.InitializeAsync();

    public Task DisposeAsync() => _db.DisposeAsync();

    [Fact]
    public void TheSignInKindIsCyveTorHereUnlessTheSettingsSayOtherwise()
    {
        Assert.Equal("CyveTor", ((ContentResult)new PublicController(new GlobalAppSettings()).AuthenticationType()).Content);

        var windows = new GlobalAppSettings();
        windows.AddReadOnlySource(new MemorySettingsSource(DynamicSettings.Empty.Update("web.authentication.type", "windows")));
        Assert.Equal("Windows", ((ContentResult)new PublicController(windows).AuthenticationType()).Content);
    }

    [Fact]
    public async Task AUserSeesHisOwnRightsInCamelCase()
    {
        var ann = await _db.AddCyveTorUserAsync("ann@example.com");
        var admin = await _db.AddAdministratorAsync();
        var controller = new OwnRolesController(_db.Container.Resolve<IAuthorizationTokenAccessor>());

        using (_db.SignIn(ann))
            Assert.Equal(["apiAccess", "uiAccess", "uiReportsAccess"], controller.GetLoggedUserRoles().Order());

        using (_db.SignIn(admin))
            Assert.Contains("editServerRoles", controller.GetLoggedUserRoles());
    }
}
