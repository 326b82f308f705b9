/*
 * Tests that drive the service through its pipes, power events and device file, and check the
 * results in its terminal output or logs. Some tests start the real executable through
 * ServiceProcess. Others build the host in-process with Program.CreateHostBuilder, register their
 * own services and read the device file's path from WMI_DEVICE_FILE. Requests are JSON lines with
 * a Value; the tests send 0 to pause the monitors and 1 to resume them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using Serilog.Events;
using TransferAgentService.Network;
using TransferAgentService.Windows;
using Xunit;

namespace TransferAgentService.Tests
{
    public class UiAndEventsTests
    {
        /// <summary>
        /// One tab-separated adapter configuration line as in the device file: the RNDIS adapter,
        /// with DHCP on and no address.
        /// </summary>
        const string NdisConfiguration = "Win32_NetworkAdapterConfiguration\tIndex=12\tSettingID={5B3A1C2E-7D4F-4A8B-9C0D-1E2F3A4B5C6D}\tDescription=Remote NDIS based Internet Sharing Device\tDHCPEnabled=True";
        /// <summary>
        /// An adapter that is not RNDIS; the NDIS test expects its change not to be reported.
        /// </summary>
        const string OtherConfiguration = "Win32_NetworkAdapterConfiguration\tIndex=1\tSettingID={0C1D2E3F-0000-4000-8000-000000000001}\tDescription=Intel(R) Ethernet Connection\tDHCPEnabled=True";

        [Fact]
        public void StatusPipeServesTwoClientsAtOnceAndTheNextAfterThemLeave()
        {
            using (var service = new ServiceProcess(new DeviceFile(), "--LocalIP=::1"))
            {
                using (var first = new StreamReader(Pipes.OpenStatus()))
                using (var second = new StreamReader(Pipes.OpenStatus()))
                {
                    // Both clients stay connected and each reads two lines. Elapsed time of at
                    // least 400 ms shows that the second round comes after a pause, not at once.
                    var clock = Stopwatch.StartNew();
                    Assert.Equal(Pipes.NoCamera, first.ReadLine());
                    Assert.Equal(Pipes.NoCamera, second.ReadLine());
                    Assert.Equal(Pipes.NoCamera, first.ReadLine());
                    Assert.Equal(Pipes.NoCamera, second.ReadLine());
                    Assert.InRange(clock.ElapsedMilliseconds, 400, 3000);
                }
                // After both clients leave, a third connection is still served.
                Assert.Equal(Pipes.NoCamera, Pipes.ReadStatus());
            }
        }

        [Fact]
        public void RequestPipePausesAndResumesTheMonitors()
        {
            var devices = new DeviceFile(NdisConfiguration);
            // The device address uses a port from FreePort.
            using (var service = new ServiceProcess(devices, "--LocalIP=::1", "--DeviceIp=127.0.0.1:" + Net.FreePort()))
            using (var requests = Pipes.OpenRequests())
            {
                foreach (var line in new[] { "{\"Value\":0}", "{\"Value\":0}", "not json", "{\"Value\":0}" })
                {
                    requests.WriteLine(line);
                }
                // All four lines arrive and only "not json" fails. Three pauses give one state
                // change and one cleanup, so a repeated pause changes nothing.
                service.WaitFor("Received message on request thread", 4);
                Assert.Equal(1, service.Count("Failed processing received message: not json"));
                Assert.Equal(1, service.Count("ServiceState changed"));
                Assert.Equal(1, service.Count("Cleaning up transfer manager"));

                // Paused, neither a camera nor an adapter change is seen.
                devices.Write(DeviceFile.Camera().Take(2).Concat(new[] { NdisConfiguration + "\tIPAddress=fe80::2" }).ToArray());
                // Three seconds give the paused monitors time in which they could have noticed the
                // change.
                Thread.Sleep(3000);
                Assert.Equal(0, service.Count("RNDIS device connected"));
                Assert.Equal(0, service.Count("Detected configuration change"));

                requests.WriteLine("{\"Value\":1}");
                // The second scan; the first one ran at start.
                service.WaitFor("Scanning for connected devices", 2);
                service.WaitFor("RNDIS device connected");
                // The camera has no network adapter in the file, so its activation fails.
                Pipes.WaitForStatus("{\"Name\":\"D01234567\",\"State\":4}");

                requests.WriteLine("{\"Value\":0}");
                // Pausing again clears the status back to no camera.
                Pipes.WaitForStatus(Pipes.NoCamera);
            }
        }

        class PowerEvents : IPowerModeChangedEventProvider
        {
            PowerModeChangedEventHandler handlers;
            public void Subscribe(PowerModeChangedEventHandler handler) => handlers += handler;
            public void Unsubscribe(PowerModeChangedEventHandler handler) => handlers -= handler;
            public void Raise(PowerModes mode) => handlers?.Invoke(null, new PowerModeChangedEventArgs(mode));
        }

        [Fact]
        public async Task SuspendPausesAndResumeResumesAfterTheDelayUnlessAPauseWasRequested()
        {
            var log = new LogCollector();
            var power = new PowerEvents();
            // The host runs in this process, so the variable is set here, before the host is
            // built.
            Environment.SetEnvironmentVariable("WMI_DEVICE_FILE", new DeviceFile().Path);
            using (var host = Program.CreateHostBuilder(new[] { "--LocalIP=::1" })
                .ConfigureServices(services => services.AddSingleton<IPowerModeChangedEventProvider>(power).AddSingleton<IClientVersionProvider, TestVersion>()).Build())
            {
                await host.StartAsync();
                log.WaitFor("Scanning for connected devices");

                power.Raise(PowerModes.Suspend);
                log.WaitFor("Cleaning up transfer manager");
                // No rescan within 8 seconds of Resume, but one within the next 6, so resume waits
                // about 8 to 14 seconds.
                power.Raise(PowerModes.Resume);
                Thread.Sleep(8000);
                Assert.Equal(1, log.Count("Scanning for connected devices"));
                log.WaitFor("Scanning for connected devices", 2, 6);

                // A pause from the UI, then suspend and resume. After 12 seconds there is still no
                // third scan, so the requested pause outlasts Resume.
                Pipes.Send("{\"Value\":0}");
                log.WaitFor("Cleaning up transfer manager", 2);
                power.Raise(PowerModes.Suspend);
                log.WaitFor("Cleaning up transfer manager", 3);
                power.Raise(PowerModes.Resume);
                Thread.Sleep(12000);
                Assert.Equal(2, log.Count("Scanning for connected devices"));

                await host.StopAsync();
            }
        }

        [Fact]
        public void CameraEventsHandOnlyTheCamerasRndisDeviceToTheTransferManager()
        {
            // Only the composite parent and the RNDIS child; the configuration lines are left out.
            var camera = DeviceFile.Camera().Take(2).ToArray();
            var child = DeviceFile.ChildId();
            var otherVendor = "Win32_PnPEntity\tDeviceID=USB\\VID_1234&PID_0001&MI_00\\6&9F8E7D6C&0&0000\tClassGuid={4d36e972-e325-11ce-bfc1-08002be10318}";
            var devices = new DeviceFile(camera);
            using (var service = new ServiceProcess(devices, "--LocalIP=::1", "--DeviceIp=127.0.0.1:" + Net.FreePort()))
            {
                // Found by the scan at start; the serial number is the end of the parent's id.
                Assert.Equal(1, service.Count("RNDIS device connected: " + child));
                Assert.Equal(1, service.Count($"Camera connected {child} D01234567: establishing tunnels"));
                Assert.Equal(1, service.Count("Registering device for transfer"));

                // An empty file makes the camera disappear.
                devices.Write();
                service.WaitFor("Unregistering device for transfer: " + child);
                Assert.Equal(1, service.Count("RNDIS device disconnected: " + child));

                // The other vendor's device and the camera's composite parent come first and are not handed on.
                devices.Write(new[] { otherVendor }.Concat(camera).ToArray());
                service.WaitFor($"Camera connected {child} D01234567", 2);
                // The counts are cumulative, so 2 means only the camera's child was handed on
                // again.
                Assert.Equal(2, service.Count("RNDIS device connected"));
                Assert.Equal(2, service.Count("Registering device for transfer"));
            }
        }

        [Fact]
        public void NdisAdapterConfigurationChangesAreLoggedWithTheirAddresses()
        {
            var log = new LogCollector(LogEventLevel.Debug);
            var devices = new DeviceFile(NdisConfiguration, OtherConfiguration);
            Environment.SetEnvironmentVariable("WMI_DEVICE_FILE", devices.Path);
            // No arguments; the monitor is taken from the container and started by itself, without
            // starting the host.
            using (var host = Program.CreateHostBuilder(new string[0]).Build())
            {
                var monitor = host.Services.GetRequiredService<INetworkInterfaceMonitor>();
                monitor.Start();
                // DHCPEnabled turns False and two addresses and subnets are added; the other
                // adapter gains an address too.
                devices.Write(NdisConfiguration.Replace("True", "False") + "\tIPAddress=fe80::2,::1\tIPSubnet=64,128", OtherConfiguration + "\tIPAddress=fe80::3");
                log.WaitFor("Detected configuration change for: Remote NDIS based Internet Sharing Device");
                log.WaitFor("IPSubnet");
                monitor.Stop();

                // Only one change is reported, for the NDIS adapter, and each new value appears
                // once.
                Assert.Equal(1, log.Count("Detected configuration change"));
                Assert.Equal(1, log.Count("DHCPEnabled"));
                Assert.Equal(1, log.Count("False"));
                Assert.Equal(1, log.Count(": fe80::2"));
                Assert.Equal(1, log.Count(": ::1"));
                Assert.Equal(1, log.Count(": 128"));
            }
        }
    }
}
