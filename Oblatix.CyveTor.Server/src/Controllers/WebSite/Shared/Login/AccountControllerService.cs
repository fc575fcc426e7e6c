/*
 * Signs a user in with a cookie and checks passwords for the account screens. SignInAsync builds a
 * claims principal from the user key, display name and cookie secret, then issues it through the
 * cookie scheme of the current HTTP context. Its expiry depends on the remember-me flag. The
 * validation methods first require a non-empty, matching password pair and only then consult the
 * injected password policy.
 */
using System.Security.Claims;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;
using Oblatix.CyveTor.Server.PasswordPolicy;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TimeProviders;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

#pragma warning disable CA1031

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;

public class AccountControllerService(
    IGlobalAppSettingsSnapshot appSettingsSnapshot,
    IHttpContextAccessor httpContextAccessor,
    PasswordValidator passwordValidator)
{
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot = appSettingsSnapshot;
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    private readonly PasswordValidator _passwordValidator = passwordValidator;

    public async Task SignInAsync(
        bool rememberMe,
        string userKey,
        string displayName,
        string cookieSecret,
        bool isDemoAdmin = false
    )
    {
        // Needs an active request; without one the method throws before any claims are built.
        if (_httpContextAccessor.HttpContext == null)
        {
            throw new InvalidOperationException("HttpContext is null");
        }
        var httpContext = _httpContextAccessor.HttpContext;

        var cookieAuthenticationScheme = ServerAuthenticationSchemes.Cookies;
        var principal = CreateClaimsPrincipal(userKey, displayName, cookieSecret, isDemoAdmin);
        var authenticationProperties =
            new AuthenticationProperties { IsPersistent = rememberMe };
        // Without remember-me, the lifetime is web.authentication.cookieDuration seconds, or 86400
        // seconds (24 hours) when that setting is absent. With remember-me it is a fixed 30 days.
        // Example: a cookieDuration of 3600 sets the expiry one hour after Clock.Now().
        authenticationProperties.ExpiresUtc =
            rememberMe == false
                ? Clock.Now().AddSeconds(
                    _appSettingsSnapshot.Get<int?>("web.authentication.cookieDuration") ??
                    TimeSpan.FromHours(24).TotalSeconds
                )
                : Clock.Now().AddDays(30);

        await httpContext.SignInAsync(cookieAuthenticationScheme, principal, authenticationProperties);
    }

    /// <summary>
    /// Only the built-in "CyveTor" authentication type allows these screens; any other configured
    /// type forbids them.
    /// </summary>
    public bool IsForbidden()
    {
        return _appSettingsSnapshot.AuthenticationType() != "CyveTor";
    }

    public bool ValidateSetPasswordModelAsync(SetPasswordModel setPasswordModel, string username)
    {
        // The && short-circuits, so the policy validator runs only when both fields are present
        // and equal. It receives the username in a one-item collection.
        return ValidatePasswordAndPasswordConfirm(setPasswordModel.Password, setPasswordModel.ConfirmPassword) &&
               _passwordValidator.Validate(setPasswordModel.Password, [username]).Success;
    }

    public bool ValidatePasswordAndPasswordConfirm(string password, string confirmPassword)
    {
        // The == comparison is ordinal and case-sensitive, so "Abc" and "abc" fail; two empty
        // strings also fail.
        return !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(confirmPassword) && password == confirmPassword;
    }

    private ClaimsPrincipal CreateClaimsPrincipal(string username, string displayName, string cookieHash,
        bool isDemoAdmin)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, username),
            new(ClaimTypes.Name, displayName),
            new(ClaimTypes.Hash, cookieHash)
        };

        if (isDemoAdmin)
        {
            claims.Add(new Claim("isDemoAdmin", "1"));
        }

        // A non-empty authentication type is what makes the identity report IsAuthenticated as
        // true.
        return new ClaimsPrincipal(new ClaimsIdentity(claims, "Cookie"));
    }
}
