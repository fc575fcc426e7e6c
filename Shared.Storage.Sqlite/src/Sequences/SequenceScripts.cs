using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Sqlite.Sequences;

public static class SequenceScripts
{
    public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Sequences.Scripts.V1_0_0_0.sql");
}
