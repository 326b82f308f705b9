using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TransferAgentService.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// The status the pipe reports for camera D01234567 once it is connected; ConnectCamera and
        /// later asserts compare it as an exact string.
        /// </summary>
        const string Connected = "{\"Name\":\"D01234567\",\"State\":2}";

        static ServiceProcess Service(DeviceFile devices, string deviceIp, params string[] args) =>
            new ServiceProcess(devices, new[] { "--LocalIP=::1", "--DeviceIp=" + deviceIp }.Concat(args).ToArray());

        /// <summary>
        /// Single throws unless the device file holds exactly one adapter configuration line, so
        /// these tests rely on there being just one.
        /// </summary>
        static string Configuration(DeviceFile devices) => devices.Lines.Single(l => l.StartsWith("Win32_NetworkAdapterConfiguration"));

        static void WaitForAdapterReset(DeviceFile devices) =>
            Wait.Until(() => Configuration(devices).EndsWith("DHCPEnabled=True"), 10, "the adapter reset");

        /// <summary>
        /// Plugs the camera in by rewriting the device file, then blocks until the service
        /// publishes the connected status.
        /// </summary>
        static void ConnectCamera(DeviceFile devices)
        {
            devices.Write(DeviceFile.Camera());
            Pipes.WaitForStatus(Connected);
        }

        [Fact]
        public void PluggedInCameraConnectsAndTheTunnelCarriesBytesToTheBackend()
        {
            var devices = new DeviceFile();
            using (var camera = new CameraStandIn())
            using (var service = Service(devices, "127.0.0.1:" + camera.HttpsPort, "--LocalIP=127.0.0.1"))
            {
                ConnectCamera(devices);
                Assert.Contains("\tIPAddress=127.0.0.1\tIPSubnet=255.255.255.0\tDHCPEnabled=False", Configuration(devices));
                service.WaitFor("Detected configuration change for: Remote NDIS based Internet Sharing Device");

                var answer = Net.ThroughTunnel("GET /Dock/SystemConfig.xml HTTP/1.1\r\nHost: backend\r\nConnection: close\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 200 OK", answer);
                Assert.Contains("<SystemConfig>", answer);
            }
        }

        [Fact]
        public void IncompleteCameraConfigurationIsNotConfiguredAndResetsTheAdapter()
        {
            var devices = new DeviceFile();
            using (var camera = new CameraStandIn(domain: ""))
            using (var service = Service(devices, "127.0.0.1:" + camera.HttpsPort))
            {
                devices.Write(DeviceFile.Camera());
                Pipes.WaitForStatus("{\"Name\":\"D01234567\",\"State\":3}");
                WaitForAdapterReset(devices);
                Assert.Equal(1, service.Count("Primary Domain Name is not configured!"));
                Assert.False(Net.TunnelListens());
            }
        }

        [Fact]
        public void UnreachableCameraIsAConnectionIssueAfterThreeTries()
        {
            var devices = new DeviceFile();
            // Nothing listens on the free port, so every say_hello fails; the log must show three
            // PUT attempts and no fourth.
            using (var service = Service(devices, "127.0.0.1:" + Net.FreePort()))
            {
                devices.Write(DeviceFile.Camera());
                Pipes.WaitForStatus("{\"Name\":\"D01234567\",\"State\":4}");
                WaitForAdapterReset(devices);
                Assert.Equal(3, service.Count("PUT #"));
                Assert.Equal(0, service.Count("PUT #4"));
            }
        }

        [Fact]
        public void SelfSignedCameraCertificateIsRefused()
        {
            var devices = new DeviceFile();
            var selfSigned = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selfsigned.pfx");
            // This certificate does not chain to the bundled root, so the handshake fails and the
            // SSL failure is logged once.
            using (var camera = new CameraStandIn(certificate: selfSigned))
            using (var service = Service(devices, "127.0.0.1:" + camera.HttpsPort))
            {
                devices.Write(DeviceFile.Camera());
                Pipes.WaitForStatus("{\"Name\":\"D01234567\",\"State\":4}");
                Assert.Equal(1, service.Count("Failed to establish tunnel: System.Net.Http.HttpRequestException - The SSL connection could not be established"));
            }
        }

        [Fact]
        public void UseHttpsFalseTalksPlainHttp()
        {
            var devices = new DeviceFile();
            using (var camera = new CameraStandIn())
            using (var service = Service(devices, "127.0.0.1:" + camera.HttpPort, "--UseHTTPS=false"))
            {
                ConnectCamera(devices);
                Assert.Equal(1, service.Count("Ignoring SSL - will use clear http."));
            }
        }

        [Fact]
        public void UnplugClosesTheTunnelAndClearsTheStatus()
        {
            var devices = new DeviceFile();
            using (var camera = new CameraStandIn())
            using (var service = Service(devices, "127.0.0.1:" + camera.HttpsPort))
            {
                ConnectCamera(devices);
                // Write with no lines empties the device file, which the watcher reports as the
                // camera's deletion.
                devices.Write();
                Pipes.WaitForStatus(Pipes.NoCamera);
                Assert.False(Net.TunnelListens());
                // The accept loop ends: no error is logged after the listener closes.
                Thread.Sleep(3000);
                Assert.Equal(0, service.Count("Exception occured"));
                Assert.Equal(0, service.Count("ERR]"));
            }
        }

        [Fact]
        public void SecondCameraWaitsAndIsActivatedWhenTheFirstIsUnplugged()
        {
            var devices = new DeviceFile();
            var second = DeviceFile.Camera("D07654321", "5E6F7A8B", "9A8B7C6D-5E4F-4A3B-8C2D-1E0F9A8B7C6D");
            using (var camera = new CameraStandIn())
            using (var service = Service(devices, "127.0.0.1:" + camera.HttpsPort))
            {
                ConnectCamera(devices);
                // The first camera's line stays, so only the second is new; the manager queues it
                // and the status still names the first.
                devices.Write(DeviceFile.Camera().Concat(second).ToArray());
                service.WaitFor("Adding device to waiting list");
                Assert.Equal(Connected, Pipes.ReadStatus());

                // Leaving only the second line removes the first camera, and the waiting one is
                // then activated.
                devices.Write(second);
                Pipes.WaitForStatus("{\"Name\":\"D07654321\",\"State\":2}");
            }
        }

        [Fact]
        public void PauseWhileConnectedClosesTheTunnelAndResumeReconnects()
        {
            var devices = new DeviceFile();
            using (var camera = new CameraStandIn())
            using (var service = Service(devices, "127.0.0.1:" + camera.HttpsPort))
            using (var requests = Pipes.OpenRequests())
            {
                ConnectCamera(devices);
                // Requests are JSON lines on a separate pipe; this one must drop the status and
                // close the tunnel while the camera stays plugged in.
                requests.WriteLine("{\"Value\":0}");
                Pipes.WaitForStatus(Pipes.NoCamera);
                Assert.False(Net.TunnelListens());

                // The next request reconnects the camera, which is still in the device file.
                requests.WriteLine("{\"Value\":1}");
                Pipes.WaitForStatus(Connected);
                Assert.True(Net.TunnelListens());
            }
        }
    }
}
