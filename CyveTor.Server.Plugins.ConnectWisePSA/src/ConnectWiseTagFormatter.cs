using Connectwise.Model;
using Oblatix.CyveTor.Shared.Tags;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.ConnectWisePSA;

/// <summary>
/// A ticket's or charge code's tag ends in "#ChargeToType;id", e.g. "Printer jam #ServiceTicket;12"; parsing
/// reads after the last '#', so names may contain '#', but commas are replaced since commas separate tags.
/// </summary>
public static class ConnectWiseTagFormatter
{
    public static IReadOnlyList<string> CreateServiceTicketTag(Ticket ticket) =>
        [FormatTag(ticket.Summary, TimeEntry.ChargeToTypeEnum.ServiceTicket, ticket.Id)];

    public static IReadOnlyList<string> CreateProjectTicketTag(ProjectTicket ticket) =>
        [FormatTag(ticket.Summary, TimeEntry.ChargeToTypeEnum.ProjectTicket, ticket.Id)];

    public static IReadOnlyList<string> CreateChargeCodeTag(ChargeCode chargeCode) =>
        [FormatTag(chargeCode.Name, TimeEntry.ChargeToTypeEnum.ChargeCode, chargeCode.Id)];

    private static string FormatTag(string? name, TimeEntry.ChargeToTypeEnum type, int id) =>
        $"{name?.Replace(',', ' ')} #{type};{id}";

    /// <summary>
    /// True when the combination begins with the starting tags.
    /// </summary>
    public static bool IsConnectWiseTag(string tagCombination, string[] startingTags, ILogger logger) =>
        tagCombination != null && tagCombination.StartsWith(TagUtil.GetDisplayKey(startingTags), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// False when the combination's last tag has no "#ChargeToType;id".
    /// </summary>
    public static bool TryParseTagCombination(string tagCombination, out int chargeToId, out TimeEntry.ChargeToTypeEnum chargeToType)
    {
        chargeToId = 0;
        chargeToType = default;
        var tag = TagUtil.GetDisplayNameWithoutLabels(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination)).LastOrDefault();
        var values = tag == null || !tag.Contains('#') ? [] : tag[(tag.LastIndexOf('#') + 1)..].Split(';');
        return values.Length == 2 && Enum.TryParse(values[0], out chargeToType) && int.TryParse(values[1], out chargeToId);
    }
}
