using Oblatix.CyveTor.Shared.Workplaces.Settings;
using Xunit;

namespace CyveTor.Tests.Workplaces;

public class WorkplaceSettingsFormatterTests
{
    [Theory]
    [InlineData("192.168.1.10", "192.168.1.10", null)]
    [InlineData(" 10.0.0.0/8 ", "10.0.0.0", 8)]
    [InlineData("192.168.1.0/255.255.255.0", "192.168.1.0", 24)]
    [InlineData("fd00::/8", "fd00::", 8)]
    public void RuleAddressesWithTheirNetworkAreRead(string text, string address, int? prefix)
    {
        Assert.True(WorkplaceSettingsFormatter.TryParseIpAddress(text, out var ipAddress, out var subnetMask, null));
        Assert.Equal((address, prefix), (ipAddress.ToString(), subnetMask));
    }

    [Theory]
    [InlineData("")]
    [InlineData("10.1")]
    [InlineData("10.0.0.0/33")]
    [InlineData("10.0.0.0/255.0.255.0")]
    [InlineData("office")]
    public void OtherAddressesAreRefused(string text)
    {
        Assert.False(WorkplaceSettingsFormatter.TryParseIpAddress(text, out _, out _, null));
    }
}
