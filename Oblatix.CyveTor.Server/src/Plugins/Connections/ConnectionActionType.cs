namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// What the web app does with a connection action: the names the plugins use.
/// </summary>
public enum ConnectionActionType
{
    None,
    Action,
    Api,
    Back,
    Background,
    Call,
    Delete,
    DeletePlugin,
    Dialog,
    Disconnect,
    Error,
    ForegroundWindow,
    Form,
    Get,
    Javascript,
    Link,
    Navigate,
    NewWindow,
    OpenForm,
    OpenNewTab,
    OpenUrl,
    OpenUrlInNewWindow,
    POST,
    Post,
    Redirect,
    RedirectNewTab,
    Refresh,
    Reload,
    Remove,
    ReturnPostResponse,
    RunInBackground,
    RunInWindow,
    ShowForm,
    StandardPost,
    Submit,
    SubmitForm,
}
