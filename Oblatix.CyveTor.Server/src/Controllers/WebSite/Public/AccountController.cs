/*
 * Serves the public account endpoints of the web UI: cookie login and logout, the
 * forgotten-password flow, setting a password from a secret, and live password-policy checks.
 * Login and the set-password paths find users in the user cache instead of asking the user
 * service. Stored secrets are compared in encrypted form, so a plain secret from the URL is
 * encrypted before matching. A reset starts at ResetPassword, which has the user service issue a
 * reset secret and mails it. The GET on setPassword then shows whose account a secret belongs to,
 * and the POST stores the new password, either unlocking a locked account or resetting the
 * password, depending on which stored secret matched.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;
using Oblatix.CyveTor.Server.Mailing.UserAccountMail;
using Oblatix.CyveTor.Server.PasswordPolicy;
using Oblatix.CyveTor.Server.Security;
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
        // Read before signing out and sent back as the body of the 200, so the caller learns which
        // authentication type is configured.
        var authenticationType = _appSettings.GetSnapshot().AuthenticationType();

        await HttpContext.SignOutAsync(ServerAuthenticationSchemes.Cookies);

        return StatusCode(200, authenticationType);
    }

    [Route("login")]
    [HttpPost]
    public async Task<IActionResult> Login([FromBody] LoginViewModel loginViewModel)
    {
        // Checked first, so a forbidden state answers 403 before any credentials are looked at.
        if (_accountControllerService.IsForbidden())
        {
            return new StatusCodeResult(403);
        }

        // An empty username or password, an unknown or locked user and a wrong password all give
        // the same 401.
        if (!TryAuthenticate(loginViewModel, out var authenticatedUser))
        {
            return new StatusCodeResult(401);
        }

        // UI access is asserted on the token built for this user before SignInAsync runs, so
        // sign-in only happens once that assertion returns.
        var authorizationToken = await _authorizationReader
            .CreateAuthorizationTokenAsync(AuthorizationUser.Create(authenticatedUser))
            .ConfigureAwait(false);
        authorizationToken.AssertAuthorized(Operation.UiAccess);

        // The cookie secret is kept encrypted on the user and is decrypted only when it is handed
        // to sign-in; RememberMe passes through unchanged.
        await _accountControllerService.SignInAsync(
            loginViewModel.RememberMe,
            authenticatedUser.UserKey,
            authenticatedUser.DisplayName,
            EncryptionHelper.Decrypt(authenticatedUser.CookieSecret));

        return new StatusCodeResult(200);
    }

    [HttpGet]
    [Route("setPassword/{secret}")]
    public IActionResult SetPassword(string secret)
    {
        // Here the forbidden state blocks the lookup only when the authentication type is not
        // OpenIdConnect; under OpenIdConnect it goes ahead even when IsForbidden is true.
        if (_accountControllerService.IsForbidden() && _appSettings.GetSnapshot().AuthenticationType() != "OpenIdConnect")
        {
            return new StatusCodeResult(403);
        }

        // A 404 means the secret matched neither a lock secret nor a reset secret; only name and
        // username are returned.
        var user = GetPasswordResetUser(secret);
        if (user == null)
        {
            return new StatusCodeResult(404);
        }

        return new ObjectResult(new SetPasswordUser { Name = user.Name, Username = user.Username });
    }

    [HttpPost]
    [Route("setPassword/{secret}")]
    public async Task<IActionResult> SetPassword([FromBody] SetPasswordModel setPasswordModel, string secret)
    {
        // Only Windows authentication blocks this path; IsForbidden is not consulted here.
        if (_appSettings.GetSnapshot().AuthenticationType() == "Windows")
        {
            return new StatusCodeResult(403);
        }

        if (string.IsNullOrEmpty(secret))
        {
            return new StatusCodeResult(400);
        }

        // The secret is resolved to a user first, because the password model is validated against
        // that user's username.
        var user = GetPasswordResetUser(secret);
        if (user == null)
        {
            return new StatusCodeResult(401);
        }

        if (!_accountControllerService.ValidateSetPasswordModelAsync(setPasswordModel, user.Username))
        {
            return new StatusCodeResult(400);
        }

        // The shared lookup matched on either secret, so this comparison picks the branch: a
        // LockSecret match unlocks, any other match resets the password, and both get the plain
        // secret.
        if (user.LockSecret == EncryptionHelper.Encrypt(secret))
        {
            await UnlockUserAsync(setPasswordModel.Password, user, secret, CancellationToken.None);
        }
        else
        {
            await ResetUserPasswordAsync(setPasswordModel.Password, user, secret, CancellationToken.None);
        }

        return new StatusCodeResult(200);
    }

    [HttpPost]
    [Route("resetPassword")]
    public async Task<IActionResult> ResetPassword([FromBody] ResetPasswordModel resetPasswordModel)
    {
        // Resetting also needs email settings, since the secret reaches the user only by mail;
        // without them the answer is 403.
        if (_accountControllerService.IsForbidden() ||
            _appSettings.GetSnapshot().GetEmail() == null)
        {
            return new StatusCodeResult(403);
        }

        if (string.IsNullOrEmpty(resetPasswordModel?.Email))
        {
            return new StatusCodeResult(400);
        }

        // The email is lowercased and paired with a freshly generated token and the current time;
        // a null result, caught by the is-not pattern, becomes 401.
        if (await _userService
                .ForgetPasswordAsync(
                    new CyveTorUser(
                        resetPasswordModel.Email.ToLower(),
                        _tokenGenerator.Generate(),
                        Clock.System.DateTimeNow()),
                    CancellationToken.None) is not
            { } user)
        {
            return new StatusCodeResult(401);
        }

        // The mail gets the plain secret by decrypting the PasswordResetSecret of the user the
        // service returned.
        await _userAccountMail.SendPasswordResetMailForForgottenPasswordAsync(
            user.Username,
            EncryptionHelper.Decrypt(user.PasswordResetSecret),
            CancellationToken.None);

        return new StatusCodeResult(200);
    }

    [HttpPost]
    [Route("validatePassword")]
    public IActionResult ValidatePassword([FromBody] ValidatePasswordModel validatePasswordModel)
    {
        if (_accountControllerService.IsForbidden() &&
            _appSettings.GetSnapshot().AuthenticationType() != "OpenIdConnect")
        {
            return new StatusCodeResult(403);
        }

        // The validator's message and success flag are returned as they are, so a rejected
        // password still comes back in a normal result body.
        var result = _passwordValidator.Validate(validatePasswordModel.Password,
            validatePasswordModel.Username);

        return new ObjectResult(new ValidatePasswordResponseModel
        {
            Message = result.Message,
            Success = result.Success
        });
    }

    /// <summary>
    /// UserKey is compared with the lowercased username, and users with a LockSecret are skipped;
    /// SingleOrDefault throws if two unlocked users share a key.
    /// </summary>
    private bool TryAuthenticate(LoginViewModel loginViewModel, [NotNullWhen(true)] out ServerUser user)
    {
        user = null;
        if (string.IsNullOrEmpty(loginViewModel?.Username) || string.IsNullOrEmpty(loginViewModel.Password))
        {
            return false;
        }

        user = _userCache.Users.SingleOrDefault(x => x.UserKey == loginViewModel.Username.ToLower() && x.LockSecret == null);

        return user != null && _passwordHasher.VerifyHashedPassword(user.Password, loginViewModel.Password);
    }

    /// <summary>
    /// One encrypted value is matched against both LockSecret and PasswordResetSecret, which works
    /// only if Encrypt gives the same output for the same input; more than one match makes
    /// SingleOrDefault throw.
    /// </summary>
    private ServerUser GetPasswordResetUser(string secret)
    {
        var encryptedSecret = EncryptionHelper.Encrypt(secret);

        return _userCache
            .Users
            .SingleOrDefault(x => x.LockSecret == encryptedSecret || x.PasswordResetSecret == encryptedSecret);
    }

    /// <summary>
    /// Builds the user source from the new password, two freshly generated tokens and the plain
    /// lock secret, then passes it to the user service's unlock.
    /// </summary>
    private async Task UnlockUserAsync(string password, ServerUser user, string lockSecret, CancellationToken cancellationToken)
    {
        await _userService.UnlockUserAsync(
            _userService.CreateUserSource(user.Username, user.DisplayName, password, _tokenGenerator.Generate(), _tokenGenerator.Generate(), lockSecret),
            cancellationToken);
    }

    /// <summary>
    /// Same shape as unlocking, but the reset secret goes in as PasswordResetSecret on a
    /// CyveTorUser and the call is ResetPasswordAsync.
    /// </summary>
    private async Task ResetUserPasswordAsync(string password, ServerUser user, string passwordResetSecret, CancellationToken cancellationToken)
    {
        await _userService.ResetPasswordAsync(
            new CyveTorUser(user.Username, user.DisplayName, password, _tokenGenerator.Generate(), _tokenGenerator.Generate(), PasswordResetSecret: passwordResetSecret),
            cancellationToken);
    }
}
