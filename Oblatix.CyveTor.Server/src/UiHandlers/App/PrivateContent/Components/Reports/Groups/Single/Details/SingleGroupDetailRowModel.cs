/*
 * One detail row: owner and device, group name and key, activity title, start, end and duration.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.Details;


public record SingleGroupDetailRowModel(
    string DisplayName,
    string ClientName,
    string Group,
    string GroupKey,
    SingleGroupDetailsGroupType GroupType,
    string Title,
    DateTimeSeconds Start,
    DateTimeSeconds End,
    TimeSpanSeconds Duration);
