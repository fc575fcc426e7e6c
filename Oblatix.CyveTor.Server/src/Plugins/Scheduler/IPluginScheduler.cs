namespace Oblatix.CyveTor.Server.Plugins.Scheduler;

/// <summary>
/// A plugin's background job: started with the server's startup services, stopped at shutdown or
/// when the plugin is unregistered.
/// </summary>
public interface IPluginScheduler
{
    void Start();

    Task Stop();
}
