/*
 * User-level UI query for one report group's detail rows, filtered by dates, team, users, weekdays
 * and hours, paged, and answered with GetSingleGroupDetailsResponse.
 */
using System;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.Details;

[UiRequest(UiRequestAccess.User)]
public record GetSingleGroupDetailsRequest(
    int Type, 
    string GroupKeys, 
    DateOnly From, 
    DateOnly To, 
    int? TeamId, 
    string[] UserIds,
    int Page,
    int PageSize,
    string DaysOfWeek,
    string HoursOfDay) : IRequest<GetSingleGroupDetailsResponse>;
