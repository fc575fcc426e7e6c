/*
 * Declares the request for one year's personal leave chart, limited to the current user, and its
 * response of header items and chart items.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;



namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;



[ UiRequest( UiRequestAccess.CurrentUserOnly ) ]
public record GetPersonalLeaveChartRequest( int Year ) : IRequest<GetPersonalLeaveChartResponse>;

public record GetPersonalLeaveChartResponse( LeaveChartHeaderItem[] HeaderItems, LeaveChartModelItem[] Items );
