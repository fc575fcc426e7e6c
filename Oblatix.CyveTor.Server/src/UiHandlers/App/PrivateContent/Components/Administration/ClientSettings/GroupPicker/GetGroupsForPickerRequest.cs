/*
 * Declares the group picker request, marked for authorized UI access, which takes a picker group
 * type and answers with an array of groups.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.ClientSettings.GroupPicker;

[UiRequest(UiRequestAccess.Authorized)]
public record GetGroupsForPickerRequest(PickerGroupType GroupType) : IRequest<GetGroupsForPickerResponse>;

public record GetGroupsForPickerResponse(GroupsPickerGroup[] Groups);

/// <summary>
/// Each group has a display name, key, total time in seconds and color.
/// </summary>
public record GroupsPickerGroup(string DisplayName, string Key, TimeSpanSeconds TotalTime, string Color);
