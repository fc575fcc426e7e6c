using Oblatix.CyveTor.Shared;

namespace Shared.Storage.MsSql.Sequences
{
    public static class SequenceScripts
    {
        /// <summary>
        /// Read once from an embedded resource when the type is first used.
        /// </summary>
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Sequences.Scripts.V1_0_0_0.sql");
    }
}
