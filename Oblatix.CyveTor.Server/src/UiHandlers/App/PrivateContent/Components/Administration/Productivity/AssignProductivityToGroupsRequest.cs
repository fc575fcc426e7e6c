using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UiRequest(UiRequestAccess.Authorized)]
public partial record AssignProductivityToGroupsRequest(
    AssignmentGroupModel[] Groups,
    ProductivityTypeModel? ProductivityType,
    int? CategoryId) : IRequest<Unit>;
