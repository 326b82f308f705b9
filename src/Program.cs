/*
 * Entry point of a Windows service host. Main takes a system-wide named mutex so only one instance
 * runs, sets up the Serilog logger, starts a separate thread for the hidden form, then builds and
 * runs the generic host until it shuts down. CreateHostBuilder registers the components with
 * dependency injection, including Worker as the hosted service that drives the USB monitors and
 * the transfer manager, and it wires Serilog and the Windows service lifetime into the host.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using TransferAgentService.DeviceStatus;
using TransferAgentService.Network;
using TransferAgentService.State;
using TransferAgentService.TransferManagement;
using TransferAgentService.TransferManagement.V1;
using TransferAgentService.Windows;
using TransferAgentService.Windows.Network;
using TransferAgentService.Xml;

namespace TransferAgentService
{
    public class Program
    {
        private static string AppGuid = "3d28e829-1ec8-45af-b357-042c4a63e753";

        public static void Main(string[] args)
        {
            try
            {
                // The Global\ prefix puts the mutex in the global namespace, so instances in other
                // user sessions see it too. createdNew is false when the mutex already exists, and
                // the using block keeps ownership until the host has stopped.
                using (var mutex = new Mutex(true, @"Global\" + AppGuid, out var createdNew))
                {
                    if (!createdNew)
                    {
                        ShowWarning();
                        return;
                    }

                    // The logger is set up only after the mutex check, so a second instance exits
                    // without creating one.
                    Serilog.Log.Logger = new LoggerConfig().GetLogger();

                    try
                    {
                        Serilog.Log.Information("Starting host");

                        // HiddenForm.Create runs on its own thread because Run blocks this thread
                        // until the host stops.
                        var hiddenFormThread = new Thread(HiddenForm.Create);
                        hiddenFormThread.Start();

                        // Blocks until the host shuts down; an exception from here is logged as
                        // fatal rather than propagated.
                        CreateHostBuilder(args).Build().Run();
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Fatal(ex, "Host terminated unexpectedly");
                    }
                    finally
                    {
                        // Flushes buffered log events before the process exits, on both normal and
                        // failed shutdown.
                        Serilog.Log.CloseAndFlush();
                    }
                }
            }
            catch (Exception)
            {
                ShowWarning();
            }

        }

        private static void ShowWarning()
        {
            try
            {
                MessageBox.Show("Another instance of V300 USB Service is already running. This instance will exit now.", "Warning");
            } catch (Exception)
            {
                // Conceivably the warning dialog could fail to appear when invoked when another instance is running as a different user. 
                // We don't want the exception in the instance that failed because the first one is running. The user won't be helped by the error dialog.
            }
        }

        /// <summary>
        /// Singletons are shared for the life of the host, while transient types such as
        /// IDockProtocol and INetworkClient get a new instance each time they are resolved.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddSingleton<Subscribable<ServiceState>, ServiceStateChangeHandler>();
                    services.AddSingleton<Subscribable<RequestedServiceState>, RequestedServiceStatePipeListener>();
                    services.AddSingleton<ITransferDeviceConfig, TransferDeviceConfigV1>();
                    services.AddTransient<IDockProtocol, DockProtocol>();

                    services.AddSingleton<IResponseToObjectMapper, DefaultResponseToObjectMapper>();

                    services.AddSingleton<IExtraConfigProvider, DevConfigProvider>();
                    services.AddSingleton<IDeviceConfigProvider, XmlDeviceConfigProvider>();

                    services.AddTransient<INetworkClient, NetworkClient>();

                    services.AddSingleton<INetworkInterfaceMonitor, NetworkInterfaceMonitorWin>();
                    services.AddSingleton<IUsbCameraMonitor, UsbCameraMonitorWin>();
                    services.AddSingleton<IStatusReporter, StatusReporterPipes>();

                    services.AddSingleton<ITransferDeviceFactory, TransferDeviceFactoryV1>();

                    services.AddSingleton<INetworkInterfaceFactory, NetworkInterfaceFactoryWin>();

                    services.AddSingleton<TransferManager, TransferManagerImp>();

                    services.AddSingleton<Subscribable<PowerMode>, PowerModeHandler>();
                    services.AddSingleton<IPowerModeChangedEventProvider, DefaultPowerModeChangedEventProvider>();

                    services.AddSingleton<IClientVersionProvider, ClientVersionProvider>();
                    // Makes the running assembly injectable as a singleton.
                    services.AddSingleton(svc => System.Reflection.Assembly.GetExecutingAssembly());

                    services.AddTransient<INetworkClient, NetworkClient>();
                    // Every consumer of HttpClient shares one instance, built on first use from
                    // the HttpClientHandler the container resolves, which is a
                    // CustomSSLValidationHttpClientHandler here; requests time out after 10
                    // seconds.
                    services.AddSingleton(svc => new HttpClient(svc.GetRequiredService<HttpClientHandler>())
                    {
                        Timeout = TimeSpan.FromSeconds(10)
                    });
                    services.AddTransient<HttpClientHandler, CustomSSLValidationHttpClientHandler>();
                    services.AddSingleton<CustomSSLValidationHttpClientHandler>();
                    services.AddSingleton<IResourceLoader, FileResourceLoader>();
                    services.AddSingleton<ITrustedRootCertProvider, TrustedRootCertProvider>();

                    // The host starts and stops Worker; the other singletons are created only when
                    // Worker or another consumer first resolves them.
                    services.AddHostedService<Worker>();
                    services.AddSingleton<IAsyncDelayer, AsyncDelayer>();
                })
                .UseSerilog()
                .UseWindowsService();
    }
}
