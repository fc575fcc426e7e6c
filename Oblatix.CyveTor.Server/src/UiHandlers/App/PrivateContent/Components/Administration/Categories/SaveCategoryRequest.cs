/*
 * Carries the name and color to save for a category; a null Id creates a new category, otherwise
 * the category with that id is replaced.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Categories;

[UiRequest(UiRequestAccess.RequireAuthentication)]
public record SaveCategoryRequest(int? Id, string CategoryName, string Color) : IRequest<Unit>;
