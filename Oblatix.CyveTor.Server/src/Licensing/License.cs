/*
 * Pairs license input with its resolved data; Trial pairs trial input with unexpired data of
 * quantity 100.
 */
using System.Reflection;

namespace Oblatix.CyveTor.Server.Licensing;

[Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
internal record License(LicenseInput Input, LicenseData Data)
{
	public static readonly License Trial = new(LicenseInput.Trial, new LicenseData(false, null, 100, null));
}
