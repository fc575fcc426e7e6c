using Oblatix.CyveTor.Shared;
using Xunit;

namespace CyveTor.Tests.Settings;

public class DynamicSettingsTests
{
    [Fact]
    public void MergeJoinsObjectsKeyByKeyAndReplacesLeavesAndArrays()
    {
        var english = new DynamicSettings("""{ "setup": { "yes": "Yes", "no": "No" }, "days": ["Mon", "Tue"] }""");

        var merged = english.Merge("""{ "setup": { "yes": "Ja" }, "days": ["Mo"] }""");

        Assert.Equal(
            [("setup.yes", (object?)"Ja"), ("setup.no", "No")],
            merged.EnumerateLeaves(".").Where(l => l.Path.StartsWith("setup.")).ToArray());
        Assert.Equal(["Mo"], merged.Get<string[]>("days"));
        // The original is left as it was.
        Assert.Equal("Yes", english.Get("setup.yes"));
    }

    [Fact]
    public void UpdateCreatesThePathAndKeepsAnExplicitNullWhileUpdateOrNullSkipsNullsAndDefaults()
    {
        var defaults = DynamicSettings.Empty.Update("display.dateFormat", "yyyy-MM-dd");

        var settings = DynamicSettings.Empty
            .Update("scheduledBackup.dayOfWeek", null)
            .UpdateOrNull("email.hostName", null, defaults)
            .UpdateOrNull("display.dateFormat", "yyyy-MM-dd", defaults)
            .UpdateOrNull("display.decimalSeparator", ",", defaults);

        Assert.Equal("""{"scheduledBackup":{"dayOfWeek":null},"display":{"decimalSeparator":","}}""", settings.Serialize());
        Assert.Equal("""{"display":{"decimalSeparator":","}}""", settings.Delete("scheduledBackup").Serialize());
    }
}
