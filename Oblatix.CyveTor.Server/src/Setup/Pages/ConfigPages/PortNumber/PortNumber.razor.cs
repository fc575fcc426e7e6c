/*
 * Setup page for the TCP port the web host listens on, stored under "web.host.portNumber" in the
 * settings file. On Windows it can also open that port in the firewall. Initialization loads the
 * translation and stored port only when the setup database provider is initialized, and every port
 * value passes through `PortInput`, which accepts only integer strings. The radio buttons set
 * `_setFirewall`. `OnOk` commits the port first, then optionally runs netsh through an elevated
 * cmd, and navigates to the index unless the firewall step left an `ErrorMessage`.
 */
using Microsoft.AspNetCore.Components;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.TranslationServices;
using System.Diagnostics;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.PortNumber;

[Route("/portNumber")]
public class PortNumber : ComponentBase
{
    [Inject]
    public NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;

    [Inject]
    public ILogger<PortNumber> Logger { get; set; } = null!;

    [Inject]
    public TranslationCache TranslationCache { get; set; } = null!;

    [Inject]
    public SettingsFileUpdater SettingsFileUpdater { get; set; } = null!;

    public Translation? Translation;

    public bool IsLoading;
    public string? ErrorMessage;

    /// <summary>
    /// Shown when the provider isn't initialized or the stored value isn't numeric.
    /// </summary>
    private string _portInput = "8080";
    private bool _setFirewall;

    /// <summary>
    /// The setter silently ignores anything `int.TryParse` rejects: "80a", "" or null leave the
    /// previous value. Range isn't checked, so "-1" or "99999" are accepted.
    /// </summary>
    private string PortInput
    {
        get => _portInput;
        set
        {
            if (int.TryParse(value, out _))
            {
                _portInput = value;
            }
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Without an initialized provider the page keeps port "8080" and a null `Translation`, so
        // its labels render empty.
        if (!SetupDatabaseServiceProvider.IsInitialized)
        {
            return;
        }

        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        Translation = await TranslationCache.GetTranslationAsync();
        // Goes through the `PortInput` setter, so a missing or non-numeric stored value leaves
        // "8080" in place.
        PortInput = SettingsFileUpdater.GetSnapshot().Get<string>("web.host.portNumber");
        IsLoading = false;
        await base.OnInitializedAsync();
    }

    private void OnChange(ChangeEventArgs args)
    {
        if (args.Value == null)
        {
            return;
        }

        // Only the "yes" radio value turns the firewall step on; "no" or any other value turns it
        // off.
        _setFirewall = string.Equals(args.Value.ToString(), "yes");
    }

    private void SetFirewall(string portNumber, string description = "CyveTorServer", string protocol = "TCP")
    {
        try
        {
            // Deletes any rule with the same name, then adds a fresh one. `&` runs the add even if
            // the delete finds nothing. With defaults and port 8080 the add part reads
            // `name=CyveTorServer protocol=TCP dir=in localport=8080 action=allow`.
            var command = @$"netsh advfirewall firewall delete rule name=""{description}"" & netsh advfirewall firewall add rule" +
                          $" name={description} protocol={protocol} dir=in localport={portNumber} action=allow";

            ExecuteCmdCommand(command);
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
            // A non-empty `ErrorMessage` is what stops `OnOk` from navigating and makes
            // `BuildContent` show the error.
            ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.errorSettingFirewall");
        }
    }

    public static void ExecuteCmdCommand(string command, string workingDir = "", Process? process = null)
    {
        // A caller-supplied process is started as given, ignoring `command` and `workingDir`. The
        // default runs hidden cmd with the "runas" verb, which asks Windows for elevation and
        // requires `UseShellExecute`. `/K` would keep cmd open, so "& exit" is appended to close
        // it.
        process ??= new Process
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
        process.Start();
        // Blocks the calling thread until cmd exits. The exit code isn't read, so only exceptions
        // from `Start` or `WaitForExit` reach the caller.
        process.WaitForExit();
    }

    private async Task OnOk()
    {
        // Cleared first so an error from an earlier attempt can't block navigation after this one
        // succeeds.
        ErrorMessage = null;
        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            using var updater = await SettingsFileUpdater.GetUpdaterAsync();

            updater.Update("web.host.portNumber", PortInput, UpdateOptions.ThrowIfUnsafeJsonPathsUsed);

            await updater.CommitAsync();

            // The port is already committed at this point, so a firewall failure leaves the new
            // port saved.
            if (_setFirewall)
            {
                SetFirewall(PortInput);
            }

            // After a firewall error the user stays on the page with the message shown.
            if (string.IsNullOrEmpty(ErrorMessage))
            {
                NavigationManager.NavigateTo(Urls.Index());
            }
        }
        finally
        {
            // Resets `IsLoading` on every exit path. Exceptions from the updater aren't caught
            // here and propagate to the caller.
            IsLoading = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddComponentParameter(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.portTitle"));
        // The two texts are joined with a space; a null lookup concatenates as an empty string.
        builder.AddComponentParameter(2, "Description",
            Translation?.Mapper.GetValueOrDefault("setup.portDescription") + " " +
            Translation?.Mapper.GetValueOrDefault("setup.firewallDescription"));
        builder.AddComponentParameter(3, "OnOk", new Func<Task>(OnOk));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "d-flex flex-column gap-12px");
        builder.OpenElement(7, "label");
        builder.AddContent(8, Translation?.Mapper.GetValueOrDefault("setup.portNumber"));
        builder.AddMarkupContent(9, ":\r\n            ");
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "type", "text");
        builder.AddAttribute(12, "placeholder", "8080");
        builder.AddAttribute(13, "value", BindConverter.FormatValue(PortInput));
        // Each change passes through the `PortInput` setter, so rejected input leaves the old
        // value, and the next render writes it back into the box.
        builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, value => PortInput = value!, PortInput));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The firewall choice is offered only on Windows, so elsewhere `_setFirewall` stays false
        // and netsh never runs.
        if (SystemInfo.Current.IsWindows())
        {
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "m-0");
            builder.AddContent(17, Translation?.Mapper.GetValueOrDefault("setup.windowsFirewallDescription"));
            builder.CloseElement();
            builder.AddMarkupContent(18, "\r\n            ");

            builder.OpenElement(19, "div");
            builder.OpenElement(20, "label");
            builder.OpenElement(21, "input");
            builder.AddAttribute(22, "type", "radio");
            builder.AddAttribute(23, "name", "configureFirewall");
            builder.AddAttribute(24, "value", "yes");
            builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n                    ");
            builder.AddContent(27, Translation?.Mapper.GetValueOrDefault("yes"));
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n                ");
            builder.OpenElement(29, "p");
            builder.AddAttribute(30, "class", "ps-32px radio-helper-text");
            builder.AddContent(31, Translation?.Mapper.GetValueOrDefault("setup.configureFirewallOption"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(32, "\r\n            ");

            builder.OpenElement(33, "div");
            builder.OpenElement(34, "label");
            builder.OpenElement(35, "input");
            builder.AddAttribute(36, "type", "radio");
            builder.AddAttribute(37, "id", "no");
            builder.AddAttribute(38, "name", "configureFirewall");
            builder.AddAttribute(39, "value", "no");
            builder.AddAttribute(40, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
            // "no" starts checked, matching the initial false `_setFirewall`.
            builder.AddAttribute(41, "checked");
            builder.CloseElement();
            builder.AddMarkupContent(42, "\r\n                    ");
            builder.AddContent(43, Translation?.Mapper.GetValueOrDefault("no"));
            builder.CloseElement();
            builder.AddMarkupContent(44, "\r\n                ");
            builder.OpenElement(45, "p");
            builder.AddAttribute(46, "class", "ps-32px radio-helper-text");
            builder.AddContent(47, Translation?.Mapper.GetValueOrDefault("setup.dontConfigureFirewallOption"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(48, "p");
        builder.AddAttribute(49, "class", "m-0");
        builder.AddContent(50, Translation?.Mapper.GetValueOrDefault("setup.assignedPortWarning"));
        builder.CloseElement();

        // Only the firewall step sets `ErrorMessage`, so this paragraph appears only after that
        // step fails.
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(51, "p");
            builder.AddAttribute(52, "class", "input-error-message");
            builder.AddContent(53, ErrorMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
