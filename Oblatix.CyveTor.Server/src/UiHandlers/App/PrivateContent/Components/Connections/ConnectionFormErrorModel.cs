/*
 * Pairs a form field id with the error text shown against that field.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Connections;

public record ConnectionFormErrorModel(
    string FieldId,
    string Error
);
