/*
 * Creates a new leave type or updates an existing one from an admin request. Name and color must
 * both be non-empty. With no Id, a new leave type is built from them and saved. With an Id, the
 * stored type is loaded, special types are refused, and a copy with the new name and color is
 * saved.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using System.ComponentModel.DataAnnotations;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.LeaveType;

public class EditLeaveTypeRequestHandler : IRequestHandler<EditLeaveTypeRequest, Unit>
{
    private readonly LeaveTypeDatabase _leaveTypeDatabase;

    public EditLeaveTypeRequestHandler(LeaveTypeDatabase leaveTypeDatabase)
    {
        _leaveTypeDatabase = leaveTypeDatabase;
    }

    public async Task<Unit> Handle(EditLeaveTypeRequest request, CancellationToken cancellationToken)
    {
        // Only null or empty fails these checks, so a name or color made only of spaces is
        // accepted.
        if (string.IsNullOrEmpty(request.TypeName))
        {
            throw new ValidationException("Name cannot be empty");
        }

        if (string.IsNullOrEmpty(request.Color))
        {
            throw new ValidationException("Color cannot be empty");
        }

        if (!request.Id.HasValue)
        {
            await _leaveTypeDatabase.SaveAsync(
                LeaveOfAbsence.LeaveType.CreateNew(request.TypeName, request.Color),
                cancellationToken).ConfigureAwait(false);

            return Unit.Value;
        }

        // A null result from GetAsync throws NotFoundException; the pattern also binds the
        // non-null result to leaveType.
        if (await _leaveTypeDatabase
                .GetAsync(request.Id.Value, cancellationToken)
                .ConfigureAwait(false) is not { } leaveType)
        {
            throw new NotFoundException($"Leave type with ID {request.Id} was not found");
        }

        // Any non-null SpecialType blocks the edit, so neither name nor color can change for those
        // types.
        if (leaveType.SpecialType is not null)
        {
            throw new OperationValidationException($"Cannot update leave type {request.Id}");
        }

        // The with expression copies the loaded record, so Id, SpecialType and any other
        // properties carry over unchanged.
        leaveType = leaveType with
        {
            Name = request.TypeName,
            Color = request.Color,
        };

        await _leaveTypeDatabase.SaveAsync(leaveType, cancellationToken).ConfigureAwait(false);

        return Unit.Value;
    }
}
