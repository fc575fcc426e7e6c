using Oblatix.CyveTor.Server;
using Xunit;

namespace CyveTor.Tests.Host;

public class ServerStartupArgumentsTests
{
    [Fact]
    public void AddAdminReadsItsSwitchesAndSkipsAnUnknownOne()
    {
        var arguments = new ServerStartupArguments(["AddAdmin", "-x", "-U", "admin", "-p", "secret", "-u", "other"]);

        Assert.True(arguments.AddAdmin);
        Assert.True(arguments.ConsoleHost);
        Assert.Equal("admin", arguments.Username);
        Assert.Equal("secret", arguments.Password);
        Assert.False(arguments.InitDb);
    }

    [Fact]
    public void NoCommandRunsTheServerInTheConsole()
    {
        var arguments = new ServerStartupArguments([]);

        Assert.True(arguments.ConsoleHost);
        Assert.False(arguments.Service || arguments.Setup || arguments.InitDb || arguments.TestMode);
    }
}
