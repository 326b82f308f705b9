/*
 * Unit tests that build the service's parts in process, with scripted fakes in place of the
 * network and devices. They cover the config checks on the camera's XML, the retry rule of the
 * dock's say_hello, the server-certificate callback, the transfer manager's one-at-a-time
 * activation and the tunnel's accept loop. Each fake counts its calls, so a test checks how often
 * something was tried as well as what came out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using TransferAgentService.DeviceStatus;
using TransferAgentService.TransferManagement;
using TransferAgentService.TransferManagement.V1;
using TransferAgentService.Tunnel;
using TransferAgentService.Xml;
using Xunit;

namespace TransferAgentService.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// The third case cuts the XML off inside an element, so a parse failure must surface as
        /// the same DeviceConfigException as a missing value.
        /// </summary>
        [Theory]
        [InlineData("<BackendServerDomainName></BackendServerDomainName><BackendServerPort>443</BackendServerPort><DnsServer1>127.0.0.1</DnsServer1>", "Primary Domain Name is not configured!")]
        [InlineData("<BackendServerDomainName>backend</BackendServerDomainName><BackendServerPort>443</BackendServerPort><DnsServer1></DnsServer1>", "DNS Server is not configured!")]
        [InlineData("<BackendServerDomainName>backend", "Failed to parse device's config")]
        public void IncompleteOrMalformedCameraConfigurationIsADeviceConfigException(string network, string message)
        {
            var xml = "<SystemConfig><NetworkConfiguration>" + network + "</NetworkConfiguration></SystemConfig>";
            var error = Assert.Throws<DeviceConfigException>(() => new XmlDeviceConfigProvider().Get(xml));
            Assert.StartsWith(message, error.Message);
        }

        /// <summary>
        /// Plays back one scripted reply per Send, in order; a reply may throw instead of
        /// returning.
        /// </summary>
        class ScriptedClient : INetworkClient
        {
            readonly Queue<Func<HttpResponseMessage>> replies;
            public int Calls;

            public ScriptedClient(params Func<HttpResponseMessage>[] replies)
            {
                this.replies = new Queue<Func<HttpResponseMessage>>(replies);
            }

            public async Task<HttpResponseMessage> Send(HttpRequestMessage request, bool logDetails = true)
            {
                // Counted before Dequeue, so a reply that throws still counts, and an extra call
                // past the script throws InvalidOperationException from the empty queue.
                Calls++;
                // Makes every call hand back an unfinished task first, so the caller's await
                // really suspends before the reply or exception arrives.
                await Task.Yield();
                return replies.Dequeue()();
            }
        }

        /// <summary>
        /// Builds the real DockProtocol on the scripted client; the DeviceIp is never contacted
        /// because every send goes to the script.
        /// </summary>
        static DockProtocol Dock(INetworkClient client)
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["DeviceIp"] = "127.0.0.1:1" }).Build();
            return new DockProtocol(client, new TransferDeviceConfigV1(configuration), new DefaultResponseToObjectMapper(new XmlDeviceConfigProvider()),
                new TestVersion(), new DevConfigProvider(configuration, NullLogger<DevConfigProvider>.Instance));
        }

        [Fact]
        public async Task SayHelloTriesThreeTimesOnTimeoutsAndRequestFailuresOnly()
        {
            // A request failure, then a timeout, then success: the third call's version 2.1 must
            // be returned after exactly three calls.
            var hello = new ScriptedClient(() => throw new HttpRequestException(), () => throw new TaskCanceledException(),
                () => new HttpResponseMessage { Content = new StringContent("{\"version\":\"2.1\",\"api_version\":\"1.0\"}") });
            Assert.Equal("2.1", (await Dock(hello).SendSayHello()).clientVersion);
            Assert.Equal(3, hello.Calls);

            // Three timeouts exhaust the tries, and the last TaskCanceledException reaches the
            // caller.
            var timeouts = new ScriptedClient(() => throw new TaskCanceledException(), () => throw new TaskCanceledException(), () => throw new TaskCanceledException());
            await Assert.ThrowsAsync<TaskCanceledException>(() => Dock(timeouts).SendSayHello());
            Assert.Equal(3, timeouts.Calls);

            // Any other exception is not retried; Calls equal to 1 also rules out a retry hitting
            // the empty queue, which would throw the same exception type.
            var other = new ScriptedClient(() => throw new InvalidOperationException());
            await Assert.ThrowsAsync<InvalidOperationException>(() => Dock(other).SendSayHello());
            Assert.Equal(1, other.Calls);
        }

        [Fact]
        public void CertificateCheckAcceptsOnlyChainsEndingAtTheBundledRoot()
        {
            var roots = new TrustedRootCertProvider(NullLogger<TrustedRootCertProvider>.Instance,
                new FileResourceLoader(NullLogger<FileResourceLoader>.Instance, typeof(Program).Assembly));
            // The callback takes sender, certificate, chain and errors; the chain is passed as
            // null throughout.
            var check = new CustomSSLValidationHttpClientHandler(roots).ServerCertificateCustomValidationCallback;
            var cameraChain = new X509Certificate2Collection();
            cameraChain.Import(Path.Combine(Paths.Stubs, "CameraStandIn", "camera.pfx"), "", X509KeyStorageFlags.DefaultKeySet);
            // The pfx also holds the issuing chain, so the leaf is picked by its subject.
            var camera = cameraChain.Cast<X509Certificate2>().Single(c => c.Subject == "CN=127.0.0.1");
            var selfSigned = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selfsigned.pfx"), "");

            // Chain errors alone are accepted for a certificate under the bundled root, but a name
            // mismatch on top is refused; a self-signed certificate is refused unless the platform
            // reported no errors at all.
            Assert.True(check(null, camera, null, SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.False(check(null, camera, null, SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.False(check(null, selfSigned, null, SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.True(check(null, selfSigned, null, SslPolicyErrors.None));
        }

        /// <summary>
        /// Activation completes at once, publishing Connected or ConnectionIssue and returning
        /// whether it succeeded.
        /// </summary>
        class FakeDevice : TransferDevice
        {
            readonly bool succeeds;
            public int Activations, Deactivations;

            public FakeDevice(string id, bool succeeds)
            {
                Info = new UsbCameraInfo(id, "S" + id);
                this.succeeds = succeeds;
            }

            public override Task<bool> ActivateAsync()
            {
                Activations++;
                PublishUpdate(succeeds ? DeviceState.Connected : DeviceState.ConnectionIssue);
                return Task.FromResult(succeeds);
            }

            public override void Deactivate() => Deactivations++;
        }

        [Fact]
        public void ManagerActivatesOneDeviceAtATimeAndRetriesFailedOnesWhenOneIsRemoved()
        {
            var manager = new TransferManagerImp(NullLogger<TransferManager>.Instance);
            var state = "";
            // State reads as the active device's serial and state, or disconnected when the
            // manager publishes no connected device.
            manager.RegisterForUpdates(s => state = (s as TransferManagerStateConnected)?.ToString() ?? "disconnected");
            FakeDevice failing = new FakeDevice("A", false), first = new FakeDevice("B", true), waiting = new FakeDevice("C", true);

            // A failure leaves no device connected, so the next device added is activated in turn;
            // once B connects, C only waits.
            manager.AddDevice(failing);
            Assert.Equal("SA : ConnectionIssue", state);
            manager.AddDevice(first);
            manager.AddDevice(waiting);
            Assert.Equal("SB : Connected", state);
            Assert.Equal(0, waiting.Activations);

            // Removing the active device deactivates it and activates the next waiting one, C.
            manager.RemoveDevice("B");
            Assert.Equal(1, first.Deactivations);
            Assert.Equal("SC : Connected", state);

            // With no one waiting, the failed device A is tried again, its second activation.
            manager.RemoveDevice("C");
            Assert.Equal(2, failing.Activations);
            Assert.Equal("SA : ConnectionIssue", state);

            manager.RemoveDevice("A");
            Assert.Equal("disconnected", state);
        }

        /// <summary>A listener whose first accept fails with an aborted connection and whose second finds it no longer listening.</summary>
        class FailingListener : TcpServerFactory, ITcpServer
        {
            /// <summary>
            /// Raised from accept calls that may run on other threads, hence Interlocked.
            /// </summary>
            public int Accepts;
            public EndPoint LocalEndpoint => new IPEndPoint(IPAddress.Loopback, 43443);
            public override ITcpServer GetTcpServer(string localIp, ushort localPort) => this;
            public void Start() { }
            public void Stop() { }

            public async Task<ITcpClient> AcceptTcpClientAsync()
            {
                await Task.Yield();
                // First call: aborted connection; second: not listening; later calls never
                // complete, so a loop that kept going would stall here instead of spinning.
                switch (Interlocked.Increment(ref Accepts))
                {
                    case 1: throw new SocketException((int)SocketError.ConnectionAborted);
                    case 2: throw new InvalidOperationException("Not listening");
                    default: await Task.Delay(Timeout.Infinite); return null;
                }
            }
        }

        [Fact]
        public void TunnelPostsAcceptErrorsAndStopsAcceptingOnlyWhenItsListenerIsGone()
        {
            var listener = new FailingListener();
            var tunnel = new TcpTunnel("127.0.0.1", 43443, "127.0.0.1", 1, NullLogger.Instance, null, listener);
            var statuses = new List<string>();
            // Registered before Start so the status from the first accept is not missed.
            tunnel.RegisterForUpdates(s => { lock (statuses) statuses.Add(s.Status.ToString()); });
            tunnel.Start();

            // The extra half second gives a loop that wrongly went on time to make a third accept;
            // exactly one Error shows the aborted connection is reported and the not-listening
            // failure ends the loop quietly.
            Wait.Until(() => listener.Accepts == 2, 5, "a second accept");
            Thread.Sleep(500);
            Assert.Equal(2, listener.Accepts);
            lock (statuses) Assert.Equal(new[] { "Error" }, statuses);
        }
    }
}
