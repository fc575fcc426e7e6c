/*
 * Records for the search choices offered, the parameters sent from the UI, and the server-side
 * query built from them; the delete-all handler passes Device from SearchParams as the query's
 * EnvironmentId.
 */
using System.Text.Json.Serialization;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests;

public record SearchEnvironment(string EnvironmentId, string Name);

public record SearchOptions(string[] TimelineTypes, SearchEnvironment[] Environments, bool ServerTagTimelineExists);

/// <summary>
/// MaxCount defaults to 100 here, while SearchQuery defaults it to null.
/// </summary>
public record SearchParams(string TimelineType, string Device, string Filter, DateOnly From, DateOnly To,
  DateTime? MaxEndTime, bool WaitForReport, bool OnlyUntagged, int? MaxCount = 100);

public record SearchQuery(int UserId, string? EnvironmentId, string TimelineType, DateOnly From, DateOnly To,
  DateTime? MaxEndTime, string? Filter, int? MaxCount = null, bool OnlyUntagged = false);
