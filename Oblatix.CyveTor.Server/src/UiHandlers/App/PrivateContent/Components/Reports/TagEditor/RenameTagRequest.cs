/*
 * Request to rename the tag with the given CommonId for the users resolved from the optional
 * UserId or TeamId.
 */
using System.Reactive;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.TeamManagement)]
public record RenameTagRequest(int CommonId, string NewName, int? UserId, int? TeamId) : IRequest<Unit>, ITagEditorUpdateRequest;
