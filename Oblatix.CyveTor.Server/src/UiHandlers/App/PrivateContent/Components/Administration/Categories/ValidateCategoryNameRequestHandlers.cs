/*
 * Declares the name-check request, with an optional category id, and its response, whose Error is
 * null when the name is free.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Categories;

[UiRequest(UiRequestAccess.RequireAuthentication)]
public record ValidateCategoryNameRequest(int? CategoryId, string CategoryName) : IRequest<ValidateCategoryNameResponse>;

public record ValidateCategoryNameResponse(string? Error);
