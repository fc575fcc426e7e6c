/*
 * Builds a trial key from the day of the earliest recorded environment update, signing the day
 * number with HMAC-SHA256 under _secretKey and returning Base64 data and Base64 signature joined
 * by a comma. The result, null included, is computed on the first call and reused afterwards, so
 * later database changes are not seen by this instance.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

[Obfuscation(Exclude = false)]
[Obfuscation(Exclude = false)]
internal class WebCatTrialLicenseKeyProvider
{
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

    private string? _licenseKeyHash;
    /// <summary>
    /// Tells a stored null key apart from one not yet computed, so a null result is not recomputed
    /// on every call.
    /// </summary>
    private bool _licenseKeyHashSet;
    /// <summary>
    /// Set once by Init from the constructor and used only as the HMAC key.
    /// </summary>
    private string? _secretKey;

    public WebCatTrialLicenseKeyProvider(TimelineEnvironmentDatabase timelineEnvironmentDatabase)
    {
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        Init();
    }

    private void Init()
    {
        _secretKey = "<webcat-secret-key>";
    }

    public async Task<string?> Get()
    {
        if (_licenseKeyHashSet)
        {
            return _licenseKeyHash;
        }

        // MinBy takes the earliest update of the devices' environments (kept in the timeline
        // database); with none it yields null, and the key stays null.
        var lastActivityDate = (await _timelineEnvironmentDatabase
                .GetAllAsync(CancellationToken.None)
                .ConfigureAwait(false))
            .MinBy(m => m.UpdatedUtcTime)?.UpdatedUtcTime;
        var day = lastActivityDate.HasValue ? DateOnly.FromDateTime(lastActivityDate.Value) : (DateOnly?)null;

        if (day is null)
        {
            _licenseKeyHash = null;
        }
        else
        {
            // DayNumber is an int, so this gives four bytes in the machine's byte order.
            var dataFrom7DaysAgo = BitConverter.GetBytes(day.Value.DayNumber);
            _licenseKeyHash = Hmac(dataFrom7DaysAgo);
        }

        _licenseKeyHashSet = true;
        return _licenseKeyHash;
    }

    private string Hmac(byte[] value)
    {
        using var hmac256 = new HMACSHA256(Encoding.UTF8.GetBytes(_secretKey!));
        var hash = hmac256.ComputeHash(value);
        // Four data bytes give 8 Base64 characters and the 32-byte hash gives 44, so with the
        // comma the key is 53 characters long.
        return Convert.ToBase64String(value) + "," + Convert.ToBase64String(hash);
    }
}
