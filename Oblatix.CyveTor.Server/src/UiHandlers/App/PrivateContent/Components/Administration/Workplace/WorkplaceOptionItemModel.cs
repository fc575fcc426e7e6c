/*
 * Carries an option's id and translation key in the settings response.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Workplace;

public record WorkplaceOptionItemModel(string Id, string TranslationKey);
