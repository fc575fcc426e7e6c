/*
 * Gives the user settings migration access to every stored UserSettings document and a way to save
 * one back, and registers how those documents are mapped. The owner id serves as both the document
 * id and the owner. The timestamp lives in document metadata rather than in the serialized body.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Settings;

public class MigrateLegacyUserSettingsDatabase : IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;

    public MigrateLegacyUserSettingsDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public async Task<UserSettings[]> GetSettingsForAllUsers(CancellationToken cancellationToken)
    {
        return await _documentDatabase.GetAsync<UserSettings>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<UserSettings> SaveSettings(UserSettings userSettings, CancellationToken cancellationToken)
    {
        return await _documentDatabase.UpdateAsync(userSettings, cancellationToken).ConfigureAwait(false);
    }

    void IDocumentDatabase.Configure()
    {
        // The second timestamp function parses a stored timestamp and takes its Next value.
        // SetUpdateDocumentMetadata restores what DoNotSerialize drops: the owner id is parsed
        // from the document id, so that id must be an integer string or int.Parse throws, and the
        // timestamp is parsed from the metadata.
        _documentDatabase.Configure<UserSettings>(DocumentConfiguration.Create<UserSettings>()
            .SetDocumentType("UserSettings")
            .SetId(x => x.OwnerId, false)
            .DisableSequence()
            .SetComputedOwner(x => x.OwnerId.ToString())
            .SetComputedTimestamp(x => x.Timestamp?.Format(), x => RandomSequence.Parse(x).Next().Format())
            .DoNotSerialize(x => x.Timestamp)
            .SetUpdateDocumentMetadata((x, dm) =>
            {
                x.OwnerId = int.Parse(dm.Id);
                x.Timestamp = RandomSequence.Parse(dm.Timestamp);
                return x;
            })
        );
    }
}
