using Oblatix.CyveTor.Shared;

namespace Shared.Storage.MsSql.DocumentDb
{
    /// <summary>
    /// Schema scripts loaded from embedded resources once, when the class is first used.
    /// </summary>
    public static class DocumentDbScripts
    {
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("DocumentDb.Scripts.V1_0_0_0.sql");

        public static readonly string V1_0_2_0 = ResourceHelper.GetStringResource("DocumentDb.Scripts.V1_0_2_0.sql");

        public static readonly string V1_0_4_0 = ResourceHelper.GetStringResource("DocumentDb.Scripts.V1_0_4_0.sql");
    }
}
