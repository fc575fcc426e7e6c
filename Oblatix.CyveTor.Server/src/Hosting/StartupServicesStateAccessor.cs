/*
 * State keeps its default enum value until SetStarted changes it to Started.
 */
namespace Oblatix.CyveTor.Server.Hosting;

public class StartupServicesStateAccessor
{
    public StartupServicesState State { get; private set; }

    public void SetStarted()
    {
        State = StartupServicesState.Started;
    }
}
