using Autofac;
using CyveTor.Tests.Users;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.TagCombinationLists;
using Oblatix.CyveTor.Shared.DocumentDb;
using Xunit;

namespace CyveTor.Tests.Timelines;

/// <summary>
/// The allowed tag list can come from a file: once the source is set to the file, the list is
/// read from it, and a change of the file is read again.
/// </summary>
[Collection(UsersTestDatabase.Collection)]
public sealed class AllowedTagListFileTests : IAsyncLifetime
{
    private readonly UsersTestDatabase _db = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("cyvetor-tags-").FullName;

    public async Task InitializeAsync()
    {
        await _db.InitializeAsync();
        ((IDocumentDatabase)_db.Container.Resolve<TagCombinationListDatabase>()).Configure();
    }

    private async Task<string[]?> WaitForListAsync(Func<string[]?, bool> done)
    {
        string[]? combinations = null;
        for (var i = 0; i < 150 && !done(combinations); i++)
        {
            await Task.Delay(100);
            combinations = (await _db.Container.Resolve<TagCombinationListService>().GetAsync(CancellationToken.None))?.TagCombinations;
        }
        return combinations;
    }

    [Fact]
    public async Task TheListIsReadFromTheFileAndAgainWhenTheFileChanges()
    {
        var file = Path.Combine(_dir, "allowed-tags.txt");
        await File.WriteAllTextAsync(file, "Project A\nProject B, Design\n");

        var startup = _db.Container.Resolve<TagCombinationListStartupService>();
        await startup.StartAsync(CancellationToken.None);
        try
        {
            await _db.Container.Resolve<TagCombinationListService>()
                .SetSourceSettingsAsync(TagCombinationListSourceSettings.File(file), CancellationToken.None);

            var first = await WaitForListAsync(c => c is { Length: 2 });
            Assert.Equal(2, first!.Length);
            Assert.Contains(first, c => c.Contains("Design"));

            await File.WriteAllTextAsync(file, "Project A\nProject B, Design\nProject C\n");
            var second = await WaitForListAsync(c => c is { Length: 3 });
            Assert.Contains(second!, c => c == "Project C");
        }
        finally
        {
            await startup.StopAsync(CancellationToken.None);
        }
    }

    public async Task DisposeAsync()
    {
        await _db.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }
}
