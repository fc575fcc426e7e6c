/*
 * Runs the server as a Windows service. OnStart launches WebHostController.Start on a thread-pool
 * task, so the service callback returns at once while Start blocks on the shared token. OnStop
 * cancels that token to release the blocked task and then calls Stop to tear down the host.
 * Exceptions on either path go to LogError.
 */
using System.Runtime.Versioning;
using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Host.WindowsService;
using Oblatix.CyveTor.Shared.Logging;

namespace Server.Shell
{
    [SupportedOSPlatform("windows")]
    public class WebHostService : ServiceBase
    {
        private readonly WebHostController _webHostController;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public WebHostService(WebHostController webHostController)
        {
            _webHostController = webHostController;
            ServiceName = WindowsServiceHelper.ServiceName;
        }

        protected override void OnStart(string[] args)
        {
            Task.Run(() =>
            {
                try
                {
                    _webHostController.Start(_cancellationTokenSource.Token);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            });
        }

        protected override void OnStop()
        {
            try
            {
                _cancellationTokenSource.Cancel();
                _webHostController.Stop("Windows service stop command received");
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Swallowing logging failures keeps a broken log from throwing out of the service
        /// callbacks or the background task.
        /// </summary>
        private void LogError(Exception ex)
        {
            try
            {
                ApplicationLog.WriteError(ex);
            }
            catch (Exception)
            {
            }
        }
    }
}
