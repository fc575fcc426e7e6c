/*
 * Defines a mediator request, marked for authorized UI access, that carries an integer category Id
 * and returns Unit.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Categories;

[UiRequest(UiRequestAccess.Authorized)]
public record DeleteCategoryRequest(int Id) : IRequest<Unit>;
