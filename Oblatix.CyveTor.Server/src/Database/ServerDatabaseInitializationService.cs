/*
 * A startup service that only reports a start result: WaitNext when the server was started with
 * InitDb set, and Initialized otherwise. Stopping does nothing and returns a task that has already
 * completed.
 */
using Oblatix.CyveTor.Shared.StartupServices;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Database
{
    public class ServerDatabaseInitializationService : IStartupService
    {
        private readonly ServerStartupArguments _startupArguments;

        public ServerDatabaseInitializationService(ServerStartupArguments startupArguments)
        {
            _startupArguments = startupArguments;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(_startupArguments.InitDb ? StartupServiceStartResult.WaitNext : StartupServiceStartResult.Initialized);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(true);
        }
    }
}
