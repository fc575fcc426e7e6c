using System.Data;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Shared.Teams;

/// <summary>
/// The teams, one "Team" document each in the document database (the id is the team id, drawn from
/// the sequence on insert). Every save and delete is announced through IObserver&lt;TeamSaved&gt;.
/// LockForUpdateAsync keeps saves and deletes waiting for a while.
/// </summary>
public class TeamDatabase : IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;
    private readonly IObserver<TeamSaved> _teamSavedObserver;
    private readonly SemaphoreSlim _updateLock = new(1, 1);

    public TeamDatabase(DocumentDatabase documentDatabase, IObserver<TeamSaved> teamSavedObserver)
    {
        _documentDatabase = documentDatabase;
        _teamSavedObserver = teamSavedObserver;
    }

    public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var documents = await _documentDatabase.GetAsync<TeamDocument>(DocumentQuery.All, cancellationToken)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        return documents.Select(d => d.ToTeam()).OrderBy(t => t.TeamId).ToArray();
    }

    public async Task<Team?> GetAsync(int teamId, CancellationToken cancellationToken = default)
    {
        var documents = await _documentDatabase.GetAsync<TeamDocument>(DocumentQuery.All.WithIds(teamId.ToString()), cancellationToken)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        return documents.SingleOrDefault()?.ToTeam();
    }

    /// <summary>
    /// Inserts a new team (TeamId 0) or updates an existing one and gives back the stored copy. Throws
    /// DBConcurrencyException when the team changed since it was read.
    /// </summary>
    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(team);
        using (await LockForUpdateAsync(cancellationToken).ConfigureAwait(false))
        {
            Team? before = null;
            TeamDocument saved;
            if (team.TeamId == 0)
            {
                saved = await _documentDatabase.CreateAsync(TeamDocument.From(team), cancellationToken).ConfigureAwait(false);
            }
            else
            {
                before = await GetAsync(team.TeamId, cancellationToken).ConfigureAwait(false)
                         ?? throw new DBConcurrencyException($"Team {team.TeamId} not found");
                saved = await _documentDatabase.UpdateAsync(TeamDocument.From(team), cancellationToken).ConfigureAwait(false);
            }

            var savedTeam = saved.ToTeam();
            _teamSavedObserver.OnNext(new TeamSaved(before, savedTeam));
            return savedTeam;
        }
    }

    public async Task DeleteAsync(int teamId, CancellationToken cancellationToken = default)
    {
        using (await LockForUpdateAsync(cancellationToken).ConfigureAwait(false))
        {
            var before = await GetAsync(teamId, cancellationToken).ConfigureAwait(false);
            var count = await _documentDatabase.DeleteAsync<TeamDocument>(DocumentQuery.All.WithIds(teamId.ToString()), cancellationToken).ConfigureAwait(false);
            if (count > 0)
                _teamSavedObserver.OnNext(new TeamSaved(before, null));
        }
    }

    /// <summary>
    /// Until the result is disposed, saves and deletes wait (the holder must not save or delete teams
    /// itself).
    /// </summary>
    public async Task<IDisposable> LockForUpdateAsync(CancellationToken cancellationToken = default)
    {
        await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(() => _updateLock.Release());
    }

    void IDocumentDatabase.Configure()
    {
        _documentDatabase.Configure(DocumentConfiguration.Create<TeamDocument>()
            .SetDocumentType("Team")
            .SetId(d => d.TeamId, serialize: false)
            .SetComputedTimestamp(d => d.Timestamp, _ => Guid.NewGuid().ToString("N"))
            .DoNotSerialize(d => d.Timestamp)
            .SetUpdateDocumentMetadata((d, metadata) =>
            {
                d.TeamId = int.Parse(metadata.Id);
                d.Timestamp = metadata.Timestamp;
                return d;
            }));
    }

    private sealed class Releaser(Action release) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                release();
        }
    }

    /// <summary>
    /// The stored form of a Team.
    /// </summary>
    public sealed class TeamDocument
    {
        public int TeamId { get; set; }
        public string Name { get; set; } = "";
        public MemberDocument[] Members { get; set; } = [];
        public string? SourceName { get; set; }
        public string? SourceDetails { get; set; }
        public string? Timestamp { get; set; }

        public static TeamDocument From(Team team) => new()
        {
            TeamId = team.TeamId,
            Name = team.Name,
            Members = team.Members.Select(m => new MemberDocument { UserId = m.UserId, EnvironmentId = m.EnvironmentId }).ToArray(),
            SourceName = team.Source?.Name,
            SourceDetails = team.Source?.Details?.ToJson(),
            Timestamp = team.Timestamp,
        };

        public Team ToTeam() => new()
        {
            TeamId = TeamId,
            Name = Name,
            Members = (Members ?? []).Select(m => new TeamMember(m.UserId, m.EnvironmentId)).ToArray(),
            Source = SourceName == null ? null : new TeamSource(SourceName, ReadOnlyJsonObject.Parse(SourceDetails) ?? new ReadOnlyJsonObject()),
            Timestamp = Timestamp,
        };
    }

    public sealed class MemberDocument
    {
        public int UserId { get; set; }
        public string? EnvironmentId { get; set; }
    }
}
