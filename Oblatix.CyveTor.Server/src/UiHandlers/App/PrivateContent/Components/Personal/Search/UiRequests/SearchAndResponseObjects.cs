/*
 * Declares the search request, open to guests, whose handler streams its results as an async
 * sequence of polymorphic response items.
 */
using System.Text.Json.Serialization;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests;

[UiRequest(UiRequestAccess.Guest)]
public record SearchRequest(SearchParams Params) : 
  IRequest<IAsyncEnumerable<SearchResponseItem>>;

/// <summary>
/// When serialized as the base type, each item carries a "date", "activity" or "loadMore"
/// discriminator, so one stream can mix these kinds.
/// </summary>
[JsonDerivedType(typeof(SearchResponseDateItem), "date")]
[JsonDerivedType(typeof(SearchResponseActivityItem), "activity")]
[JsonDerivedType(typeof(SearchResponseLoadMoreItem), "loadMore")]
public abstract record SearchResponseItem;

public record SearchResponseDateItem(DateOnly Date): SearchResponseItem;
