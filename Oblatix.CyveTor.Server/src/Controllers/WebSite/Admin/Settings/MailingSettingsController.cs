/*
 * Serves the admin API for the mailing settings, and also defines the settings model for email
 * reports and a helper that builds role display names. Every action first asserts the EditSettings
 * operation on the current authorization token. Saving and test sending both pass the posted
 * values through ValidateMailingParams. When a predefined SMTP provider is chosen, its port, host,
 * SSL and auth values then replace the posted ones. Saving writes through a global-scope updater,
 * and nothing is persisted until CommitAsync runs. The test mail is built from the request values
 * and is not stored.
 */
using Autofac.Core;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings;
using Oblatix.CyveTor.Server.Controllers.WebSite.Settings;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings;

using System.Net.Mail;
using Oblatix.CyveTor.Server.Mailing.EmailReport;
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Server.Mailing.TestMail;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

/// <summary>
/// This class represents mailing settings model.
/// </summary>
public class EmailReportsSettings
{
    public bool MailingEnabled { get; set; }

    public List<EmailReport> MailReports { get; set; }

    /// <summary>
    /// Fills the model from one settings snapshot. Each configured report is mapped through
    /// MailReportSettingsHelper, so the list has one entry per report in the snapshot.
    /// </summary>
    public EmailReportsSettings(IGlobalAppSettingsSnapshot settingsSnapshot)
    {
        MailingEnabled = settingsSnapshot.GetMailingEnabled();
        var settingsReports = settingsSnapshot.GetEmailReportingReports();
        MailReports = settingsReports.Select(MailReportSettingsHelper.ToServerMailReportSettings).ToList();
    }
}

/// <summary>
/// Mailing admin UI API.
/// </summary>
[Route("ui-api/mailingSettings")]
public class MailingSettingsController : Controller
{
    /// <summary>
    /// Source of the selectable SMTP providers, including the Custom entry that the validation
    /// compares against.
    /// </summary>
    private readonly PredefinedSmtpProviderDic _predefinedSmtpProviderDic;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    /// <summary>
    /// Holds the stored settings. Reads use a snapshot, and writes use an updater that must be
    /// committed.
    /// </summary>
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TestMail _testMail;
    private readonly ILogger<MailingSettingsController> _logger;

    public MailingSettingsController(PredefinedSmtpProviderDic predefinedSmtpProviderDic,
        IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings, TestMail testMail, ILogger<MailingSettingsController> logger)
    {
        _predefinedSmtpProviderDic = predefinedSmtpProviderDic;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _testMail = testMail;
        _logger = logger;
    }

    [Authorize(Policy = "IsNotCloud")]
    [HttpGet]
    [Route("getPredefinedSmtpProviders")]
    public object GetPredefinedSmtpProviders()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        // Returns the full provider list, which the client needs in order to post a valid
        // predefined provider id.
        return _predefinedSmtpProviderDic.GetAll();
    }

    [Authorize(Policy = "IsNotCloud")]
    [HttpGet]
    [Route("getMailingSettings")]
    public EmailModel GetMailingSettings()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        var model = new EmailModel(_globalAppSettings.GetSnapshot());
        return model;
    }

    [Authorize(Policy = "IsNotCloud")]
    [HttpPost]
    [Route("removeEmailAccount")]
    public async Task RemoveEmailAccount()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        // The updater is disposed at the end of the method, and the deletion takes effect only
        // once CommitAsync completes.
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
        updater.DeleteEmailSettings();

        await updater.CommitAsync();
    }

    [Authorize(Policy = "IsNotCloud")]
    [HttpPost]
    [Route("postMailingSettings")]
    public async Task PostMailingSettings(string fromMail,
        string fromMailAddress, int predefinedSmtpProviderId, int? port, string hostName, bool sslEnabled, bool authEnabled,
        string username, string password, bool passwordChanged)
    {
        // Validation runs on the values as posted. For a predefined provider, those values are
        // then overwritten below.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        var allPredefinedSmtpProviders = _predefinedSmtpProviderDic.GetAll();
        if (!ValidateMailingParams(predefinedSmtpProviderId, allPredefinedSmtpProviders,
            port, hostName, authEnabled, username, password, passwordChanged, sslEnabled))
        {
            throw new Exception("Mailing settings validation failed.");
        }

        // Provider settings win over posted values. For example, posting port 25 with a predefined
        // provider stores that provider's port instead.
        if (predefinedSmtpProviderId != PredefinedSmtpProviderDic.Custom)
        {
            var predefinedSmtpProvider = _predefinedSmtpProviderDic.Get(predefinedSmtpProviderId);
            port = predefinedSmtpProvider.Port;
            hostName = predefinedSmtpProvider.HostName;
            sslEnabled = predefinedSmtpProvider.SslEnabled;
            authEnabled = predefinedSmtpProvider.AuthEnabled;
        }

        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();

        // A blank display name, or one equal to "CyveTor Report", deletes the stored key instead
        // of saving that text.
        if (string.IsNullOrWhiteSpace(fromMail) || fromMail == "CyveTor Report")
        {
            updater.Delete("email.fromDisplayName");
        }
        else
        {
            updater.SetEmailFromDisplayName(fromMail);
        }

        // Blank strings are stored as null rather than as empty text. The same applies to the host
        // name and username below.
        updater.SetEmailFromAddress(string.IsNullOrWhiteSpace(fromMailAddress) ? null : fromMailAddress);
        // A provider id of 0 is stored as null.
        updater.SetEmailSmtpProviderId(predefinedSmtpProviderId == 0 ? null : predefinedSmtpProviderId);
        updater.SetEmailPort(port);
        updater.SetEmailHostName(string.IsNullOrWhiteSpace(hostName) ? null : hostName);
        updater.SetEmailAuthEnabled(authEnabled);
        updater.SetEmailSslEnabled(sslEnabled);
        updater.SetEmailUsername(string.IsNullOrWhiteSpace(username) ? null : username);

        // When passwordChanged is false, the stored password is left untouched. When it is true, a
        // null password clears it; any other value is encrypted before it is stored.
        if (passwordChanged)
        {
            updater.SetEmailPassword(password == null ? null : EncryptionHelper.Encrypt(password));
        }

        await updater.CommitAsync();
    }

    [Authorize]
    [HttpPost]
    [Route("sendTestMail")]
    public async Task<ObjectResult> SendTestMail(int predefinedSmtpProviderId, int? port, string hostName, bool sslEnabled, bool authEnabled,
        string username, string password, string senderEmailAddress,
        string senderFriendlyName, string recipients)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        var allPredefinedSmtpProviders = _predefinedSmtpProviderDic.GetAll();

        // If the client sends the fixed string compared here, the already stored encrypted
        // password from the current snapshot is used. Any other value is encrypted, so both paths
        // hand an encrypted password to the settings object.
        if (password == "xxxxxxxxx")
        {
            password = _globalAppSettings.GetSnapshot().GetEmailSettings().EmailPassword;
        }
        else
        {
            password = EncryptionHelper.Encrypt(password);
        }

        // Passes true for passwordChanged, so with auth enabled an empty password always fails
        // validation here.
        if (!ValidateMailingParams(predefinedSmtpProviderId, allPredefinedSmtpProviders,
            port, hostName, authEnabled, username, password, true, sslEnabled))
        {
            // This throw happens before the try block, so a validation failure is not turned into
            // the 500 response below.
            throw new Exception("Mailing settings validation failed.");
        }

        try
        {
            if (predefinedSmtpProviderId != PredefinedSmtpProviderDic.Custom)
            {
                var predefinedSmtpProvider = _predefinedSmtpProviderDic.Get(predefinedSmtpProviderId);
                port = predefinedSmtpProvider.Port;
                hostName = predefinedSmtpProvider.HostName;
                sslEnabled = predefinedSmtpProvider.SslEnabled;
                authEnabled = predefinedSmtpProvider.AuthEnabled;
            }

            // If no port is known, it falls back to 587. Recipients are split on newline
            // characters, one address per line.
            var emailSettings = new Mailing.EmailSettings(predefinedSmtpProviderId, hostName, port ?? 587,
                new MailAddress(senderEmailAddress, senderFriendlyName), sslEnabled, authEnabled,
                username, password, recipients.Split("\n"));

            // Uses the request's abort token, so the send is cancelled if the client disconnects.
            await _testMail.SendAsync(emailSettings, HttpContext.RequestAborted);

            return Ok(new { Status = "Mail sent successfully." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return StatusCode(StatusCodes.Status500InternalServerError, new { Error = ex.Message });
        }
    }

    /// <summary>
    /// Returns false at the first failing rule. The provider id must match one of the listed
    /// providers. A custom provider needs a port and a non-empty host, and SSL on port 465 is
    /// rejected. A predefined provider needs a username that parses as a mail address, even when
    /// auth is off. With auth on, the username must be non-empty, and the password too when
    /// passwordChanged is set.
    /// </summary>
    private bool ValidateMailingParams(int predefinedSmtpProviderId, List<PredefinedSmtpProvider> allPredifinedProviders, int? port, string hostName,
        bool authEnabled,
        string username, string password, bool passwordChanged, bool sslEnabled)
    {
        // one of the known providers needs to be selected
        if (allPredifinedProviders.All(p => p.Id != predefinedSmtpProviderId))
        {
            return false;
        }

        if (predefinedSmtpProviderId == PredefinedSmtpProviderDic.Custom)
        {
            // if custom email provider is selected, also custom port and host name should be provided
            if (!port.HasValue || (sslEnabled && port == 465))
            {
                return false;
            }

            if (string.IsNullOrEmpty(hostName))
            {
                return false;
            }
        }
        else
        {
            // if predefined email provider is selected, username needs to be email
            if (!MailAddress.TryCreate(username, out _))
            {
                return false;
            }
        }

        // auth enabled and username is required
        if (authEnabled)
        {
            if (string.IsNullOrEmpty(username))
            {
                return false;
            }

            // if password is marked to be changed, password should be provided
            if (passwordChanged && string.IsNullOrEmpty(password))
            {
                return false;
            }
        }

        return true;
    }
}

public static class ResourceRoleHelper
{
    /// <summary>
    /// Looks up the role's translation key under the administration.permissions prefix. With no
    /// resource name, the result is just the role text. Otherwise a team label is appended, giving
    /// "Role - [Team name]".
    /// </summary>
    public static string GetResourceRoleName(string resourceName, int roleId, Translation translation)
    {
        if (string.IsNullOrEmpty(resourceName))
        {
            return translation.Mapper["administration.permissions." + ServerRole.Get(roleId).TranslationKey];
        }

        return $"{translation.Mapper["administration.permissions." + ServerRole.Get(roleId).TranslationKey]} - " +
               $"[{translation.Mapper["administration.teams.team"]} {resourceName}]";
    }
}
