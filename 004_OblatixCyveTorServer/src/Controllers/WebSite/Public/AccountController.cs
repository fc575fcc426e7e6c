/*
 * Serves the account endpoints under ui-api/account: cookie sign-out, password login, and the
 * set-password and forgotten-password flows. Login matches the lowercased username against cached
 * users that have no lock secret and verifies the password hash. It then asserts UI access and
 * signs in with the user's decrypted cookie secret. The set-password endpoints find the user whose
 * stored lock secret or reset secret equals the encrypted URL secret. The POST variant unlocks or
 * resets depending on which secret matched. Reset-password asks the user service to record a
 * freshly generated reset secret and mails its decrypted form to the user.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;
using Oblatix.CyveTor.Server.Mailing.UserAccountMail;
using Oblatix.CyveTor.Server.PasswordPolicy;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Tracking;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Public;

[Route("ui-api/account")]
public class AccountController : Controller
{
    private readonly AccountControllerService _accountControllerService;
    private readonly GlobalAppSettings _appSettings;
    private readonly IUserService _userService;
    private readonly UserCache _userCache;
    private readonly TokenGenerator _tokenGenerator;
    private readonly PasswordValidator _passwordValidator;
    private readonly UserAccountMail _userAccountMail;
    private readonly PasswordHasher _passwordHasher;
    private readonly AuthorizationReader _authorizationReader;

    public AccountController(
        AccountControllerService accountControllerService,
        GlobalAppSettings appSettings,
        IUserService userService,
        UserCache userCache,
        TokenGenerator tokenGenerator,
        PasswordValidator passwordValidator,
        UserAccountMail userAccountMail,
        PasswordHasher passwordHasher,
        AuthorizationReader authorizationReader)
    {
        _accountControllerService = accountControllerService;
        _appSettings = appSettings;
        _userService = userService;
        _userCache = userCache;
        _tokenGenerator = tokenGenerator;
        _passwordValidator = passwordValidator;
        _userAccountMail = userAccountMail;
        _passwordHasher = passwordHasher;
        _authorizationReader = authorizationReader;
    }

    [Route("logout")]
    public async Task<IActionResult> Logout()
    {
        // Read from a fresh settings snapshot and sent back as the body of the 200 response.
        var authenticationType = _appSettings.GetSnapshot().AuthenticationType();

        await HttpContext.SignOutAsync(ServerAuthenticationSchemes.Cookies);

        return StatusCode(200, authenticationType);
    }

    [Route("login")]
    [HttpPost]
    public async Task<IActionResult> Login([FromBody] LoginViewModel? loginViewModel)
    {
        if (_accountControllerService.IsForbidden())
            return new StatusCodeResult(StatusCodes.Status403Forbidden);

        // Missing credentials, an unknown or locked user and a wrong password all produce the same
        // 401, so the response does not reveal which check failed.
        if (!TryAuthenticate(loginViewModel, out var authenticatedUser))
            return new StatusCodeResult(StatusCodes.Status401Unauthorized);

        var authorizationToken = await _authorizationReader
            .CreateAuthorizationTokenAsync(AuthorizationUser.Create(authenticatedUser))
            .ConfigureAwait(false);

        // Runs after authentication and before SignInAsync, so no cookie is issued unless this
        // call returns normally.
        authorizationToken.AssertAuthorized(Operation.UiAccess);

        // loginViewModel is non-null here because TryAuthenticate returns true only when Username
        // and Password are non-empty; the stored cookie secret is decrypted before use.
        await _accountControllerService.SignInAsync(
            loginViewModel.RememberMe,
            authenticatedUser.UserKey,
            authenticatedUser.DisplayName,
            _tokenGenerator.Decrypt(authenticatedUser.CookieSecret));

        return new StatusCodeResult(StatusCodes.Status200OK);
    }

    [HttpGet]
    [Route("setPassword/{secret}")]
    public IActionResult SetPassword(string secret)
    {
        // Forbidden blocks this lookup unless the type is "OpenIdConnect": forbidden with
        // "Windows" gives 403, while forbidden with "OpenIdConnect" continues.
        if (_accountControllerService.IsForbidden() && _appSettings.GetSnapshot().AuthenticationType() != "OpenIdConnect")
            return new StatusCodeResult(StatusCodes.Status403Forbidden);

        // An unmatched secret gives 404 here, but 401 in the POST variant.
        var passwordResetUser = GetPasswordResetUser(secret);

        if (passwordResetUser == null)
            return new StatusCodeResult(StatusCodes.Status404NotFound);

        // Only the name and username are returned, never the stored secrets.
        return new ObjectResult(new SetPasswordUser
        {
            Name = passwordResetUser.Name,
            Username = passwordResetUser.Username
        });
    }

    [HttpPost]
    [Route( "setPassword/{secret}")]
    public async Task<IActionResult> SetPassword([FromBody] SetPasswordModel? setPasswordModel, string? secret)
    {
        // Unlike the GET variant, this ignores IsForbidden and rejects only the "Windows"
        // authentication type.
        if (_appSettings.GetSnapshot().AuthenticationType() == "Windows")
            return new StatusCodeResult(StatusCodes.Status403Forbidden);

        if (string.IsNullOrEmpty(secret))
            return new StatusCodeResult(StatusCodes.Status400BadRequest);

        var user = GetPasswordResetUser(secret);

        if (user == null)
            return new StatusCodeResult(StatusCodes.Status401Unauthorized);

        if (!_accountControllerService.ValidateSetPasswordModelAsync(setPasswordModel, user.Username))
            return new StatusCodeResult(StatusCodes.Status400BadRequest);

        // The URL secret is encrypted again to see whether it matched the lock secret; a match on
        // the reset secret takes the reset path, and the plain secret is passed on in both cases.
        if (user.LockSecret == _tokenGenerator.Encrypt(secret))
            await UnlockUserAsync(setPasswordModel.Password, user, secret, CancellationToken.None);
        else
            await ResetUserPasswordAsync(setPasswordModel.Password, user, secret, CancellationToken.None);

        return new StatusCodeResult(StatusCodes.Status200OK);
    }

    [HttpPost]
    [Route("resetPassword")]
    public async Task<IActionResult> ResetPassword([FromBody] ResetPasswordModel? resetPasswordModel)
    {
        // Also refused when no email settings exist, since the reset link could not be mailed.
        if (_accountControllerService.IsForbidden() || _appSettings.GetSnapshot().GetEmail() == null)
            return new StatusCodeResult(StatusCodes.Status403Forbidden);

        var email = resetPasswordModel?.Email;

        if (string.IsNullOrEmpty(email))
            return new StatusCodeResult(StatusCodes.Status400BadRequest);

        // The username is lowercased to match the lowercase comparison in TryAuthenticate; a new
        // secret is generated on every request, and a null result gives 401.
        var user = await _userService.ForgetPasswordAsync(
            new CyveTorUser(
                username: email.ToLower(),
                passwordResetSecret: _tokenGenerator.Generate(),
                clientTime: Clock.System.DateTimeNow()));

        if (user == null)
            return new StatusCodeResult(StatusCodes.Status401Unauthorized);

        // The mailed value is the decrypted reset secret held on the returned user; SetPassword
        // encrypts the URL secret again to find that user.
        await _userAccountMail.SendPasswordResetMailForForgottenPasswordAsync(user.Username, _tokenGenerator.Decrypt(user.PasswordResetSecret));

        return new StatusCodeResult(StatusCodes.Status200OK);
    }

    [HttpPost]
    [Route("validatePassword")]
    public IActionResult ValidatePassword([FromBody] ValidatePasswordModel validatePasswordModel)
    {
        if (_accountControllerService.IsForbidden() && _appSettings.GetSnapshot().AuthenticationType() != "OpenIdConnect")
            return new StatusCodeResult(StatusCodes.Status403Forbidden);

        // The username is passed in a one-element array next to the password, and the validator's
        // message and success flag are copied into the response.
        var result = _passwordValidator.Validate(validatePasswordModel.Password, new[] {validatePasswordModel.Username});

        return new ObjectResult(new ValidatePasswordResponseModel
        {
            Message = result.Message,
            Success = result.Success
        });
    }

    private bool TryAuthenticate(LoginViewModel? loginViewModel, [NotNullWhen(true)] out ServerUser? authenticatedUser)
    {
        // Set first so that every false return leaves the out value null.
        authenticatedUser = null;

        if (string.IsNullOrEmpty(loginViewModel?.Username) || string.IsNullOrEmpty(loginViewModel.Password))
            return false;

        // UserKey is compared with the lowercased username, and users with a lock secret are
        // excluded so locked accounts cannot log in; SingleOrDefault throws if more than one
        // cached user matches.
        authenticatedUser = _userCache.Users.SingleOrDefault(user => user.UserKey == loginViewModel.Username.ToLower() && user.LockSecret == null);

        // The hash is checked only once a user has been found.
        return authenticatedUser != null && _passwordHasher.VerifyHashedPassword(authenticatedUser.Password, loginViewModel.Password);
    }

    private ServerUser? GetPasswordResetUser(string? secret)
    {
        // Secrets are compared in encrypted form, and one query matches either the lock secret or
        // the reset secret; SingleOrDefault throws on more than one match.
        var encryptedSecret = _tokenGenerator.Encrypt(secret);

        return _userCache.Users
            .SingleOrDefault(u => u.LockSecret == encryptedSecret || u.PasswordResetSecret == encryptedSecret);
    }

    private async Task UnlockUserAsync(string password, ServerUser user, string lockSecret, CancellationToken cancellationToken)
    {
        // Builds a new user source with newly generated cookie and authentication token secrets,
        // carrying the plain lock secret.
        await _userService.UnlockUserAsync(
            _userService.CreateUserSource(
                username: user.Username,
                displayName: user.DisplayName,
                password: password,
                cookieSecret: _tokenGenerator.Generate(),
                authenticationTokenSecret: _tokenGenerator.Generate(),
                lockSecret: lockSecret),
            cancellationToken);
    }

    private async Task ResetUserPasswordAsync(string? password, ServerUser user, string? passwordResetSecret, CancellationToken cancellationToken)
    {
        // Like the unlock path, this also replaces the cookie and authentication token secrets.
        await _userService.ResetPasswordAsync(
            new CyveTorUser(
                username: user.Username,
                displayName: user.DisplayName,
                password: password,
                cookieSecret: _tokenGenerator.Generate(),
                authenticationTokenSecret: _tokenGenerator.Generate(),
                passwordResetSecret: passwordResetSecret),
            cancellationToken);
    }
}
