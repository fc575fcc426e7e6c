/*
 * Compares keys by value on user id plus environment id, so a newly built key finds the entry
 * stored under an equal one. For example, (5, "a") matches any other (5, "a").
 */
namespace Oblatix.CyveTor.Server.ClientStates;

public class ClientStateKey
{
    public int UserId { get; }
    public string EnvironmentId { get; }

    public ClientStateKey(int userId, string environmentId)
    {
        UserId = userId;
        EnvironmentId = environmentId;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as ClientStateKey);
    }

    public override int GetHashCode()
    {
        // Equal keys give equal hashes; a null environment id contributes 0.
        return UserId * 397 ^ (EnvironmentId?.GetHashCode() ?? 0);
    }

    protected bool Equals(ClientStateKey other)
    {
        return other != null && UserId == other.UserId && string.Equals(EnvironmentId, other.EnvironmentId);
    }
}
