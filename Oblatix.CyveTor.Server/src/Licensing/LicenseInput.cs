/*
 * Holds the license type, name and key as supplied, with name and key trimmed, and converts them
 * to and from one text value. Format's output can be fed back through Parse.
 */
using System.Reflection;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Licensing;

[Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
internal record LicenseInput(LicenseType Type, string Name, string Key)
{
	public static readonly LicenseInput Trial = new(LicenseType.Trial, null, null);
	public string Name { get; } = Name?.Trim();
	public string Key { get; } = Key?.Trim();

	public static LicenseInput Professional(string name, string key) => new(LicenseType.Professional, name, key);

	public string Format() => Type switch {
		LicenseType.Trial => "trial",
		LicenseType.Professional when !String.IsNullOrEmpty(Name) && !String.IsNullOrEmpty(Key) => $"{Name}\n{Key}",
		_ => string.Empty
	};

	/// <summary>
	/// Only the exact text "trial" gives a trial. Otherwise the first two newline-separated parts
	/// become name and key, extra parts are ignored, and fewer than two parts give null.
	/// </summary>
	public static LicenseInput? Parse(string value) => value switch {
		"trial" => new LicenseInput(LicenseType.Trial, null, null),
		_ when String.IsNullOrWhiteSpace(value) => null,
		_ => value.Split("\n") switch {
			[var name, var key, ..] => new LicenseInput(LicenseType.Professional, name, key),
			_ => null
		},
	};
}
