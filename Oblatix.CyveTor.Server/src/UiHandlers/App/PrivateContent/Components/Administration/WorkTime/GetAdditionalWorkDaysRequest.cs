using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.WorkTime;

/// <summary>
/// Request to fetch additional work days.
/// </summary>
[UiRequest(UiRequestAccess.Logged)]
public record GetAdditionalWorkDaysRequest() : IRequest<GetAdditionalWorkDaysResponse>;

/// <summary>
/// Response to fetch additional work days.
/// </summary>
/// <param name="Days">Days.</param>
public record GetAdditionalWorkDaysResponse(AdditionalDaysModel[] Days);
