/*
 * Lets the user require HTTPS and choose a certificate from the local machine's default
 * certificate store, then saves that choice and binds the certificate to the server port. On
 * initialization it loads the certificate list, the translation and the current protocol setting
 * into public fields, and the hand-built render tree binds the checkbox and the select to those
 * fields. OnOk runs when the layout's OK action fires: it commits the protocol setting first and
 * only then runs the netsh commands. IsLoading and ErrorMessage carry the busy and failure state
 * between the handlers and the markup.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Https;

/// <summary>
/// Pairs the text shown in the certificate drop-down with the certificate it stands for; OnOk looks
/// the certificate up again by serial number to get its thumbprint.
/// </summary>
public class CertificateOption
{
    public string Title { get; set; } = null!;
    public X509Certificate2 Certificate { get; set; } = null!;
}

[Route("/https")]
public class Https : ComponentBase
{
    [Inject] public NavigationManager NavigationManager { get; set; } = null!;
    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
    [Inject] public ILogger<Https> Logger { get; set; } = null!;
    [Inject] public TranslationCache TranslationCache { get; set; } = null!;
    [Inject] public SettingsFileUpdater SettingsFileUpdater { get; set; } = null!;

    /// <summary>
    /// Null until OnInitializedAsync loads it; every lookup in the markup uses ?. so the page can
    /// render before then.
    /// </summary>
    public Translation? Translation;
    public bool OnlyHttps = false;
    /// <summary>
    /// Filled by the select's binder with an option's serial number; it stays null or empty until
    /// the user picks one, and then OnOk binds no certificate.
    /// </summary>
    public string? CertificateSerialNumber;
    
    /// <summary>
    /// Stays null if initialization returns early or the store fails to open; the markup then lists
    /// no options.
    /// </summary>
    public CertificateOption[]? Certificates;
    public bool IsLoading = false;
    public string? ErrorMessage;

    protected override async Task OnInitializedAsync()
    {
        // When setup has no database yet, the method returns before touching the store, so
        // IsLoading stays false and Certificates stays null.
        if (!SetupDatabaseServiceProvider.IsInitialized)
        {
            // Sanity check
            return;
        }

        IsLoading = true;
        // Renders the loading state before the certificate store and translation are read.
        await InvokeAsync(StateHasChanged);

        try
        {
            // This constructor opens the LocalMachine "My" store, so only certificates from that
            // store are offered.
            var store = new X509Store(StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // A null Subject becomes an empty title, so every option still has a label.
            Certificates = store.Certificates.Select(c => new CertificateOption { Title = c.Subject ?? "", Certificate = c }).ToArray();
        
            Translation = await TranslationCache.GetTranslationAsync(false);
        
            // A missing setting counts as "http", so the box is ticked only when the stored value
            // is exactly "https".
            OnlyHttps = (SettingsFileUpdater.GetSnapshot().Get("web.host.protocol") ?? "http") == "https";
        
            await base.OnInitializedAsync();
        }
        catch (Exception exception)
        {
            // If the store fails before the translation loads, Translation is still null here, so
            // the helper gets no translation.
            ErrorMessage = ErrorMessageHelper.GetMessage(exception, Translation);
            Logger.LogError(exception, exception.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Runs when the user confirms. It saves the protocol setting, optionally rebinds the
    /// certificate, then navigates to the index page. IsLoading is reset only on failure, so the
    /// page stays busy while it navigates away.
    /// </summary>
    private async Task OnOk()
    {
        ErrorMessage = string.Empty;
        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            // When the box is unticked, null is written rather than "http".
            var protocol = OnlyHttps ? "https" : null;

            using var updater = await SettingsFileUpdater.GetUpdaterAsync(CancellationToken.None);
            updater.Update("web.host.protocol", protocol);
            // The setting is committed before any certificate work, so a failure in the binding
            // below still leaves the new protocol saved.
            await updater.CommitAsync();

            // The binding is changed only when HTTPS is on and a certificate was chosen; unticking
            // HTTPS leaves any existing binding in place.
            if (!string.IsNullOrEmpty(CertificateSerialNumber) && protocol != null)
            {
                var hexadecimalRegex = new Regex(@"[^0-9a-fA-F]");
                // Single throws unless exactly one certificate has the chosen serial number, and
                // the catch below turns that into the page error. Non-hex characters are stripped
                // from the thumbprint, so a value such as "AB CD 12" becomes "ABCD12".
                var certificateHash = hexadecimalRegex.Replace(Certificates?.Single(c => c.Certificate.SerialNumber == CertificateSerialNumber).Certificate.Thumbprint ?? string.Empty, string.Empty);
                var port = Regex.Replace(SettingsFileUpdater.GetSnapshot().Get("web.host.portNumber") ?? "8080", @"[^0-9]", string.Empty);
                var deletePreviousCertificateCommand = $@"netsh http delete sslcert ipport=0.0.0.0:{port}";
                var addNewCertificateCommand = $@"netsh http add sslcert appid=""{{4780cfe6-2b27-4089-901f-e7762c8ea68f}}"" " +
                                                $@"ipport={"0.0.0.0"}:{port} certhash={certificateHash}";
                var listCurrentCertificatesCommand = $@"netsh http show sslcert ipport=0.0.0.0:{port}";
                var certOutputBuilder = new StringBuilder();
                // Any binding on the same ipport is deleted first, so the add below replaces it
                // rather than meeting an existing one. Each command blocks until its cmd process
                // exits.
                ExecuteCmdCommand(deletePreviousCertificateCommand);
                ExecuteCmdCommand(addNewCertificateCommand);
                // Runs the show command with its output redirected, so each line is gathered
                // through OutputDataReceived instead of going to a window.
                var cmd = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "cmd.exe",
                        UseShellExecute = false,
                        Verb = "runas",
                        Arguments = $" /K " + listCurrentCertificatesCommand + " & exit"
                    }
                };
                cmd.OutputDataReceived += (_, e) =>
                {
                    // A null Data marks the end of the output stream, so nothing is appended for
                    // it.
                    if (e.Data == null)
                    {
                        return;
                    }

                    certOutputBuilder.AppendLine(e.Data);
                };
                cmd.Start();
                // Must follow Start; the asynchronous read only begins once the process exists.
                cmd.BeginOutputReadLine();
                await cmd.WaitForExitAsync(CancellationToken.None);
                cmd.Dispose();
            }

            NavigationManager.NavigateTo(Urls.Index(), replace: false, forceLoad: false);
        }
        catch (Exception exception)
        {
            ErrorMessage = ErrorMessageHelper.GetMessage(exception, Translation);
            Logger.LogError(exception, exception.Message);
            IsLoading = false;
        }
    }

    /// <summary>
    /// Runs one command through "cmd.exe /K … &amp; exit" with shell execute and the "runas" verb,
    /// then blocks the calling thread until it exits. If a caller passes a process, that process is
    /// started as it is, and command and workingDir are ignored.
    /// </summary>
    public static void ExecuteCmdCommand(string command, string workingDir = "", Process? process = null)
    {
        var cmd = process ?? new Process
        {
            StartInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "cmd.exe",
                UseShellExecute = true,
                Verb = "runas",
                Arguments = " /K " + command + " & exit",
                WorkingDirectory = workingDir
            }
        };
        cmd.Start();
        cmd.WaitForExit();
    }

    /// <summary>
    /// Keeps only the date part of each bound and formats it with the current culture, giving
    /// "(start - end)".
    /// </summary>
    private static string FormatCertificateDates(DateTime notBefore, DateTime notAfter)
    {
        return $"({DateOnly.FromDateTime(notBefore)} - {DateOnly.FromDateTime(notAfter)})";
    }

    /// <summary>
    /// Wraps the page in SettingsLayout, passing the translated description, OnOk as the confirm
    /// action and two-way IsLoading. AllowOnEnter is false, so the form is not submitted by
    /// pressing Enter. The sequence numbers are fixed constants, so the renderer can match elements
    /// between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddComponentParameter(1, "Title", "HTTPS");
        builder.AddComponentParameter(2, "Description", Translation?.Mapper.GetValueOrDefault("setup.httpsDescription"));
        builder.AddComponentParameter(3, "OnOk", new Func<Task>(OnOk));
        builder.AddComponentParameter(4, "AllowOnEnter", false);
        builder.AddComponentParameter(5, "IsLoading", IsLoading);
        builder.AddComponentParameter(6, "IsLoadingChanged", EventCallback.Factory.Create<bool>(this, (bool value) => IsLoading = value));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)BuildChildContent);
        builder.CloseComponent();
    }

    private void BuildChildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "d-flex flex-column gap-24px");

        builder.OpenElement(10, "div");
        builder.OpenElement(11, "label");
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "type", "checkbox");
        builder.AddAttribute(14, "checked", BindConverter.FormatValue(OnlyHttps));
        // The binder writes the checkbox state back to OnlyHttps. SetUpdatesAttributeName lets the
        // renderer treat "checked" as changed by the browser.
        builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => OnlyHttps = value, OnlyHttps));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n                ");
        builder.AddContent(17, Translation?.Mapper.GetValueOrDefault("setup.useOnlyHttpsCheckboxLabel"));
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n            ");
        builder.OpenElement(19, "p");
        builder.AddAttribute(20, "class", "ps-32px radio-helper-text");
        builder.AddContent(21, Translation?.Mapper.GetValueOrDefault("setup.domainCertificateDescription"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n        ");

        builder.OpenElement(23, "label");
        builder.AddContent(24, Translation?.Mapper.GetValueOrDefault("setup.certificateSelectLabel"));
        builder.AddMarkupContent(25, ":\r\n            ");
        builder.OpenElement(26, "select");
        builder.AddAttribute(27, "value", BindConverter.FormatValue(CertificateSerialNumber));
        builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => CertificateSerialNumber = value, CertificateSerialNumber));
        builder.SetUpdatesAttributeName("value");
        // An empty-valued, disabled and hidden option is selected by default, so the select shows
        // a prompt until a real certificate is picked.
        builder.OpenElement(29, "option");
        builder.AddAttribute(30, "value");
        builder.AddAttribute(31, "disabled", "disabled");
        builder.AddAttribute(32, "selected", "selected");
        builder.AddAttribute(33, "hidden", "hidden");
        builder.AddContent(34, Translation?.Mapper.GetValueOrDefault("setup.chooseCertificate"));
        builder.CloseElement();
        // The loop reuses sequence numbers 35–39 for each option, so repeated elements share
        // stable positions.
        foreach (var certificate in Certificates ?? Array.Empty<CertificateOption>())
        {
            builder.OpenElement(35, "option");
            // The serial number is the option value, and OnOk uses it to find the certificate
            // again.
            builder.AddAttribute(36, "value", certificate.Certificate.SerialNumber);
            builder.AddContent(37, certificate.Title);
            builder.AddContent(38, " ");
            builder.AddContent(39, FormatCertificateDates(certificate.Certificate.NotBefore, certificate.Certificate.NotAfter));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n            ");
        builder.OpenElement(41, "p");
        builder.AddAttribute(42, "class", "input-helper-text");
        builder.AddContent(43, Translation?.Mapper.GetValueOrDefault("setup.certificateLocation"));
        builder.CloseElement();
        builder.CloseElement();

        // The error paragraph is rendered only when there is a message; OnOk clears the message to
        // an empty string at the start of each attempt.
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(44, "p");
            builder.AddAttribute(45, "class", "input-error-message");
            builder.AddContent(46, ErrorMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
