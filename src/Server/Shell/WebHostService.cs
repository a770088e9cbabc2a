/*
 * Runs the server as a Windows service by forwarding service start and stop commands to a
 * WebHostController. OnStart hands startup to the thread pool. OnStop cancels a shared token
 * before calling Stop. That ordering lets a startup that has not yet begun initialize without
 * starting the host. Errors from either path are logged and swallowed, and logging failures
 * themselves are ignored.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Server.Host.WindowsService;

namespace Server.Shell
{
    using System.Runtime.Versioning;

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
            // Startup runs on the thread pool, so OnStart returns without waiting for
            // initialization. Exceptions there would otherwise go unobserved, so they are caught
            // and logged.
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
                // Cancelling first makes a Start that checks the token afterwards skip starting
                // the host. The Stop call then tears down whatever was already built.
                _cancellationTokenSource.Cancel();
                _webHostController.Stop("Windows service stop command received");
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        private void LogError(Exception ex)
        {
            try
            {
                ApplicationLog.WriteError(ex);
            }
            catch (Exception)
            {
                // Ignore. We do not want to crash for some logging error.
            }
        }

        
    }
}
