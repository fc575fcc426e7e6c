/*
 * Holds one shared report's data and builds it either fresh or from stored values. CreateNew
 * leaves Timestamp null and Id at 0, and SharedReportsDatabase.SaveSharedReportAsync reads a null
 * Timestamp as a request to create. CreateFromValues restores a saved report with its timestamp,
 * so later saves of it update instead.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.SharedReports;

public class SharedReport
{
    /// <summary>
    /// Makes a new report with a fresh Hash and the current UTC time. Nothing is persisted until it
    /// is saved.
    /// </summary>
    public static SharedReport CreateNew(string ownerId, string name, string[] tagCombinations, int billableFilterType)
    {
        return new SharedReport
        {
            Name = name,
            OwnerId = ownerId,
            Hash = GenerateHashCode(),
            TagCombinations = tagCombinations,
            BillableFilterType = billableFilterType,
            Timestamp = null,
            UpdatedUtcTime = DateTime.UtcNow
        };
    }

    public static SharedReport CreateFromValues(int id, string hash, string ownerId, string name,
        string[] tagCombinations, int billableFilterType, RandomSequence timestamp, DateTime updatedUtcTime)
    {
        return new SharedReport
        {
            Id = id,
            Name = name,
            OwnerId = ownerId,
            Hash = hash,
            TagCombinations = tagCombinations,
            BillableFilterType = billableFilterType,
            Timestamp = timestamp,
            UpdatedUtcTime = updatedUtcTime
        };
    }

    /// <summary>
    /// Replaces Hash with a new random value in memory only; the store sees it on the next save.
    /// </summary>
    public void ResetHash()
    {
        Hash = GenerateHashCode();
    }

    private static string GenerateHashCode()
    {
        // The "N" format gives 32 hexadecimal digits without hyphens.
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Changes only the editable fields. Id, Hash, OwnerId, Timestamp and UpdatedUtcTime stay as
    /// they are.
    /// </summary>
    public void Update(string name, string[] tagCombinations, int billableFilterType)
    {
        Name = name;
        TagCombinations = tagCombinations;
        BillableFilterType = billableFilterType;
    }

    public int Id { get; set; }

    public string? Hash { get; set; }
    public string? OwnerId { get; set; }
    public string Name { get; set; }
    public string?[] TagCombinations { get; set; }
    public int BillableFilterType { get; set; }
    public RandomSequence? Timestamp { get; set; }

    public DateTime UpdatedUtcTime { get; set; }
}
