/*
 * One selectable option, given by an id and its translation key.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Workplace;

public record WorkplaceOptionItem(string Id, string TranslationKey);
