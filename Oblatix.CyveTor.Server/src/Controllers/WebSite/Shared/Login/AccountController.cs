/*
 * Handles a signed-in user's request to change their password. The request first passes a
 * forbidden check and a check that the password matches its confirmation. The new password is then
 * validated against the policy, with the username as extra input, and the old password is verified
 * against the stored hash. If either fails, a model reporting both results is returned. On success
 * the current cookie's persistence is read, the password is replaced with a new cookie secret and
 * token, and the user is signed in again with the same persistence.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;
using Oblatix.CyveTor.Server.PasswordPolicy;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;

[Route("ui-api/account")]
public class AccountController : Controller
{
    private readonly AccountControllerService _accountControllerService;
    
    private readonly IUserService _userService;
    private readonly TokenGenerator _tokenGenerator;
    private readonly PasswordHasher _passwordHasher;
    private readonly PasswordValidator _passwordValidator;

    private readonly IUserAccessor _userAccessor;

    public AccountController(AccountControllerService accountControllerService, IUserService userService, TokenGenerator tokenGenerator,
        PasswordHasher passwordHasher, PasswordValidator passwordValidator, IUserAccessor userAccessor)
    {
        _accountControllerService = accountControllerService;
        
        _userService = userService;
        _tokenGenerator = tokenGenerator;
        _passwordHasher = passwordHasher;
        _passwordValidator = passwordValidator;

        _userAccessor = userAccessor;
    }
    
    [HttpPost]
    [Authorize]
    [Route("changePassword")]
    public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordModel changePasswordModel)
    {
        // The forbidden check runs before any password is read or hashed, so a forbidden caller
        // gets a bare 403 status code.
        if (_accountControllerService.IsForbidden())
        {
            return new StatusCodeResult(403);
        }
        
        if (!_accountControllerService.ValidatePasswordAndPasswordConfirm(changePasswordModel.Password, changePasswordModel.ConfirmPassword))
        {
            return new StatusCodeResult(400);
        }
        
        // Policy validation and old-password verification both run before either is checked, so
        // the response can report each result on its own.
        var validationResult = _passwordValidator.Validate(changePasswordModel.Password, new[] { _userAccessor.User.Username });
        var oldPasswordSuccess = _passwordHasher.VerifyHashedPassword(_userAccessor.User.Password, changePasswordModel.OldPassword);

        if (!validationResult.Success || !oldPasswordSuccess)
        {
            var responseModel = new ChangePasswordResponseModel
            {
                OldPasswordSuccess = oldPasswordSuccess,
                PasswordSuccess = validationResult.Success,
                PasswordValidationMessage = validationResult.Message
            };
            
            // A failure comes back as a normal object result, not an error status, so the client
            // reads the success flags and the policy message from the body.
            return new ObjectResult(responseModel);
        }

        // Persistence is read from the current cookie before the reset, so the new sign-in keeps
        // the same "remember me" choice.
        var authenticateResult = await HttpContext.AuthenticateAsync(ServerAuthenticationSchemes.Cookies);
        var isCurrentCookiePersistent = authenticateResult.Properties.IsPersistent;

        // The cookie secret and the token both get new values from the generator along with the
        // new password, and display name and username are carried over from the current user.
        var user = await _userService.ResetPasswordHardAsync(new CyveTorUser(
            _userAccessor.User.Username,
            DisplayName: _userAccessor.User.DisplayName,
            Password: changePasswordModel.Password,
            CookieSecret: _tokenGenerator.Generate(),
            Token: _tokenGenerator.Generate()));

        if (user != null)
        {
            // The returned user's cookie secret is decrypted before sign-in. If the reset returns
            // null, no sign-in happens and the same empty result is still returned.
            await _accountControllerService.SignInAsync(isCurrentCookiePersistent, user.UserKey, user.DisplayName, EncryptionHelper.Decrypt(user.CookieSecret));
        }
        
        return new ObjectResult(null);
    }
}
