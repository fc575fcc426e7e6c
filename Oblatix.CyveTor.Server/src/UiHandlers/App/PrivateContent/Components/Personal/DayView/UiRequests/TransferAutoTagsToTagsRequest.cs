/*
 * Declares the single-day auto-tag transfer request for non-public readers; the handler parses
 * TagMode case-insensitively.
 */
using System;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.NonPublicReader)]
public record TransferAutoTagsToTagsRequest(
    DateOnly Date,
    int? UserId,
    string TagMode,
    string TimelineKey
) : IRequest<TransferAutoTagsToTagsResponse>;
