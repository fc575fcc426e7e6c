/*
 * Answers the UI request for one leave type by id, for its edit view. The handler loads a
 * translation from TranslationCache and reads the leave type from LeaveTypeDatabase. It builds a
 * LeaveTypeModel from both and copies its id, name, color, special type and editable flag into the
 * response record.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.LeaveType.EditLeaveType;

[UiRequest(UiRequestAccess.Private)]
public record GetLeaveTypeRequest(int Id) : IRequest<GetLeaveTypeResponse>;

/// <summary>
/// Type is null whenever LeaveTypeModel.Create returns null, so callers must check it before use.
/// </summary>
public record GetLeaveTypeResponse(GetLeaveTypeModel? Type);

public record GetLeaveTypeModel(int Id, string Name, string Color, string? SpecialType, bool IsEditable);

public class GetLeaveTypeRequestHandler : IRequestHandler<GetLeaveTypeRequest, GetLeaveTypeResponse>
{
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly TranslationCache _translationCache;

    public GetLeaveTypeRequestHandler(
        LeaveTypeDatabase leaveTypeDatabase,
        TranslationCache translationCache)
    {
        _leaveTypeDatabase = leaveTypeDatabase;
        _translationCache = translationCache;
    }

    public async Task<GetLeaveTypeResponse> Handle(GetLeaveTypeRequest request, CancellationToken cancellationToken)
    {
        // The translation is fetched first because LeaveTypeModel.Create takes it together with
        // the leave type.
        var translation = await _translationCache.GetTranslationAsync(
                false,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        var leaveType = await _leaveTypeDatabase.GetAsync(request.Id, cancellationToken).ConfigureAwait(false);
        
        var leaveTypeModel = LeaveTypeModel.Create(leaveType, translation);
        return new GetLeaveTypeResponse(leaveTypeModel is null
            ? null
            : new GetLeaveTypeModel(leaveTypeModel.Id, leaveTypeModel.Name, leaveTypeModel.Color,
                leaveTypeModel.SpecialType, leaveTypeModel.IsEditable));
    }
}
