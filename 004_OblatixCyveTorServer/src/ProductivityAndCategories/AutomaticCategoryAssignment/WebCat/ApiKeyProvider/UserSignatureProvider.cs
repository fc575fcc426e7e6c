/*
 * Computes a signature from license document metadata once per instance. The earliest
 * UpdatedUtcTime is reduced to a date, and its day number is signed with HMAC-SHA256. The result
 * is cached for later calls, including a null result when there are no license documents.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

internal class UserSignatureProvider
{
    private readonly DocumentDatabase _documentDatabase;
    private string? _value;
    private bool _initialized;
    private string _key;

    public UserSignatureProvider(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
        UpdateKey();
    }

    private void UpdateKey()
    {
        _key = "<signature-key>";
    }

    public async Task<string?> SignatureAsync()
    {
        if (_initialized)
            return _value;

        // Metadata of every license document is read, and the earliest update time is chosen.
        // Later license updates therefore leave the signature unchanged.
        var metadatas = await _documentDatabase.GetMetadataAsync(
                LicenseManager.DocumentType,
                DocumentQuery.All)
            .ToArrayAsync();

        var firstToken = metadatas
            .MinBy(a => a.UpdatedUtcTime);

        var firstTokenDateOnly = firstToken?.UpdatedUtcTime is { } firstUpdated
            ? DateOnly.FromDateTime(firstUpdated)
            : (DateOnly?) null;

        if (firstTokenDateOnly is null)
        {
            _value = null;
        }
        else
        {
            var lastUpdated = firstTokenDateOnly.Value;
            // DayNumber is an int, so this yields 4 bytes in the machine's byte order.
            var bytes = BitConverter.GetBytes(lastUpdated.DayNumber);
            _value = ComputeHash(bytes);
        }

        _initialized = true;
        return _value;
    }

    private string ComputeHash(byte[] message)
    {
        using var hashFunc = new HMACSHA256(Encoding.UTF8.GetBytes(_key));
        var hash = hashFunc.ComputeHash(message);

        // The result is Base64 of the 4 day bytes, a dot, and Base64 of the 32-byte MAC. The
        // signed day stays readable from the first part.
        return Convert.ToBase64String(message) + "." + Convert.ToBase64String(hash);
    }
}
