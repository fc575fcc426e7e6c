/*
 * A value-equality record pairing an ownership flag, an environment id and an optional sequence
 * number.
 */
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.Resources.V3
{
    public record SequenceWithEnvironment(bool IsOwner, string EnvironmentId, long? Sequence);
}
