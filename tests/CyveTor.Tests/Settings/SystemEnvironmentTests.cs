using System.Dynamic;
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Server.ClientEnvironmentHandling;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.SystemInformation;
using Xunit;

namespace CyveTor.Tests.Settings;

public class SystemEnvironmentTests
{
    [Fact]
    public void TheClientsEnvironmentHeadersBecomeItsEnvironment()
    {
        var context = new DefaultHttpContext();
        context.Request.Headers["CyveTor-Env-EnvironmentId"] = "env-1";
        context.Request.Headers["cyvetor-env-DeviceName"] = "Laptop%20A";
        context.Request.Headers["Other"] = "x";
        context.Connection.RemoteIpAddress = System.Net.IPAddress.Parse("10.0.0.7");

        var environment = context.GetClientEnvironment();

        Assert.Equal("env-1", environment.EnvironmentId);
        Assert.Equal("Laptop A", environment.DeviceName);
        Assert.Equal("10.0.0.7", environment.DeviceAddress);
        Assert.Equal(3, environment.Count);
    }

    [Fact]
    public void AnOlderClientsEnvironmentIdAndTheServersOwnEnvironment()
    {
        dynamic legacy = new ExpandoObject();
        legacy.databaseId = "legacy-1";
        legacy.deviceName = "PC";
        Assert.Equal("legacy-1", SystemEnvironment.CreateFromLegacy((ExpandoObject)legacy)!.EnvironmentId);
        Assert.Null(SystemEnvironment.CreateFromLegacy(null));

        var appSettings = new GlobalAppSettings();
        var server = appSettings.GetSnapshot().GetCurrentSystemEnvironment();
        Assert.Equal(GlobalAppSettingsSnapshotExtensions.DefaultEnvironmentId, server.EnvironmentId);
        Assert.Equal(Environment.MachineName, server.DeviceName);

        appSettings.AddReadOnlySource(new MemorySettingsSource(DynamicSettings.Empty.Update("environment.deviceName", "SERVER1")));
        Assert.Equal("SERVER1", appSettings.GetSnapshot().GetCurrentSystemEnvironment().DeviceName);
    }
}
