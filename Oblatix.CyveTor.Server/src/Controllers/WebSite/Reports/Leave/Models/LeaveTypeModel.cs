/*
 * Builds the report form of a leave type, picking a translated or stored name and deriving whether
 * the type can be edited.
 */
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;

public record LeaveTypeModel(
    int Id,
    string Name,
    string Color,
    string? SpecialType,
    bool IsEditable)
{
    /// <summary>
    /// A null leave type gives null. Otherwise the translation key, when set, overrides the stored
    /// Name. IsEditable is true only when SpecialType is null, so any special type is reported as
    /// not editable.
    /// </summary>
    [Pure]
    [return: NotNullIfNotNull(nameof(leaveType))]
    public static LeaveTypeModel? Create(
        LeaveType? leaveType,
        ITranslation translation)
        => leaveType != null
            ? new(
                leaveType.Id,
                leaveType.NameTranslationKey is not null
                    ? translation.Translate(leaveType.NameTranslationKey)
                    : leaveType.Name,
                leaveType.Color,
                leaveType.SpecialType?.ToString(),
                leaveType.SpecialType is null)
            : null;
}
