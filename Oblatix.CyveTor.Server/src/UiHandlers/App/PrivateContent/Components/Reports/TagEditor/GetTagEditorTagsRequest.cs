/*
 * Declares the user-access request for tag editor data, scoped by optional user or team, and its
 * response wrapper.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.User)]
public record GetTagEditorTagsRequest(int? UserId, int? TeamId) : IRequest<GetTagEditorTagsResponse>;

public record GetTagEditorTagsResponse(TagEditorDataModel Data);
