namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public partial record AssignmentGroupModel(
    int GroupType,
    string GroupKey);
