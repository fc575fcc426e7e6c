/*
 * Holds a license's resolved state: an expiry flag, an optional free-upgrade end date, an optional
 * quantity and a key hash.
 */
using System.Reflection;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Licensing;

[Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
internal record LicenseData(
    bool IsExpired,
    DateOnly? FreeUpgradeExpirationDate,
    int? Quantity,
    string LicenseKeyHash
);
