/*
 * New password with its confirmation; only the confirmation is nullable.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;

public record SetPasswordModel(
    string Password,
    string? ConfirmPassword
);
