/*
 * Runs the server as a console process or as a Windows service. Main turns Ctrl+C and SIGTERM into
 * one event and passes its wait handle to Run. Run sets up the cipher key and IV, the console
 * output format, the settings, and the file log, in that order. It then builds the web host
 * controller. Under the service manager it hands control to ServiceBase. Otherwise it starts the
 * host, blocks on the handle, and then stops and shuts the host down. The tests call Run directly
 * with their own handle.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Server.Shell;

public static class Program
{
    public static int Main(string[] args)
    {
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the default handling keeps the process alive, so Run can stop the host
            // and return 0 instead of the process being ended.
            e.Cancel = true;
            stop.Set();
        };
        // The registration stays active until Main returns; setting Cancel stops the runtime's
        // default termination on SIGTERM.
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            stop.Set();
        });
        return Run(args, stop.WaitHandle);
    }

    /// <summary>
    /// Starts the server, runs it until the stop handle is set, then stops it.
    /// As a Windows service, the service manager starts and stops it through WebHostService.
    /// </summary>
    internal static int Run(string[] args, WaitHandle stop)
    {
        // The key and IV are set up before settings or logs are created; the data protection test
        // does the same before protecting anything.
        CipherSetup.InitializeKey();
        CipherSetup.InitializeIv();
        var startupArguments = new ServerStartupArguments(args);
        if (startupArguments.JsonConsoleOutput)
        {
            ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
        }

        var appSettings = new GlobalAppSettings(args);
        var fileLoggerWriter = new FileLoggerWriter(appSettings.GetSnapshot().LogsDir());
        ApplicationLog.Initialize(fileLoggerWriter);
        // The controller reads uptime through a delegate, so each call sees the current elapsed
        // time since this point.
        var appTime = Stopwatch.StartNew();
        var webHostController = new WebHostController(appSettings, fileLoggerWriter, () => appTime.Elapsed);
        // In the service branch the stop handle is not used; ServiceBase.Run blocks until the
        // service manager stops the service.
        if (OperatingSystem.IsWindows() && HostEnvironment.Type == "WindowsService")
        {
            WindowsServiceHelper.Initialize(appSettings);
            ServiceBase.Run(new WebHostService(webHostController));
            webHostController.Shutdown();
            return 0;
        }

        // Passing start: true starts listening at once; the returned URL is printed for the
        // console user.
        var url = webHostController.Initialize<Startup>(startupArguments, [], start: true);
        ConsoleWriter.Info("Listening on " + url + " (Ctrl+C to stop)");
        // This blocks until Ctrl+C, SIGTERM or the caller's handle sets the event. Stop runs
        // before Shutdown.
        stop.WaitOne();
        webHostController.Stop("Stop requested");
        webHostController.Shutdown();
        return 0;
    }
}
