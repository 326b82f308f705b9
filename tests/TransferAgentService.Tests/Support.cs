using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Serilog.Core;
using Serilog.Events;
using Xunit;

// The service's pipes, its tunnel port and the device file's variable are the machine's or the
// process's own, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TransferAgentService.Tests
{
    static class Paths
    {
        /// <summary>
        /// Computed on first use of Paths, from the folder the test binaries run in.
        /// </summary>
        public static readonly string Root = FindRoot();
        static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        public static string Exe => Path.Combine(Root, "src", "bin", Configuration, "net48", "TransferAgentService.exe");
        public static string StandIn => Path.Combine(Root, "stubs", "CameraStandIn", "bin", Configuration, "net10.0", "CameraStandIn.dll");
        public static string Stubs => Path.Combine(Root, "stubs");

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up one folder at a time and stops at the first ancestor that holds the
            // solution file.
            while (!File.Exists(Path.Combine(dir.FullName, "TransferAgentService.slnx")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }

    /// <summary>The device file that the WMI and setupapi stand-ins read, in a temporary folder.</summary>
    class DeviceFile
    {
        /// <summary>
        /// Every instance gets a new GUID in its name, so each test has its own device file.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "devices-" + Guid.NewGuid() + ".txt");

        /// <summary>The sample camera's lines: composite parent, RNDIS child, adapter, configuration.</summary>
        public static string[] Camera(string serial = "D01234567", string instance = "1A2B3C4D", string guid = "5B3A1C2E-7D4F-4A8B-9C0D-1E2F3A4B5C6D")
        {
            // Drops lines starting with "#" and rewrites the sample serial, instance id and
            // adapter GUID, so a test can describe another camera. "DeviceID=12" and "Index=12"
            // are also set to the instance.
            return File.ReadAllLines(System.IO.Path.Combine(Paths.Stubs, "devices.txt"))
                .Where(l => !l.StartsWith("#"))
                .Select(l => l.Replace("D01234567", serial).Replace("1A2B3C4D", instance).Replace("5B3A1C2E-7D4F-4A8B-9C0D-1E2F3A4B5C6D", guid)
                    .Replace("DeviceID=12", "DeviceID=" + instance).Replace("Index=12", "Index=" + instance))
                .ToArray();
        }

        /// <summary>
        /// Builds the id of the RNDIS child from the same instance, so with the defaults it matches
        /// the id that Camera() puts in the file.
        /// </summary>
        public static string ChildId(string instance = "1A2B3C4D") => $@"USB\VID_2F44&PID_0101&MI_00\6&{instance}&0&0000";

        public DeviceFile(params string[] lines)
        {
            // The file exists from construction on, even with no lines, which Write's File.Replace
            // needs.
            File.WriteAllLines(Path, lines);
        }

        /// <summary>Replaces the file by rename, so that a poll never reads it half written.</summary>
        public void Write(params string[] lines)
        {
            // The new content goes to a side file first; File.Replace then swaps it in with no
            // backup kept.
            File.WriteAllLines(Path + ".new", lines);
            File.Replace(Path + ".new", Path, null);
        }

        public string[] Lines => File.ReadAllLines(Path);
    }

    /// <summary>Collects what the in-process host logs through Serilog.</summary>
    class LogCollector : ILogEventSink
    {
        readonly List<string> messages = new List<string>();

        public LogCollector(LogEventLevel level = LogEventLevel.Information)
        {
            // Replaces the global Serilog logger, so only the latest collector receives events,
            // and only those at or above the given level.
            Serilog.Log.Logger = new Serilog.LoggerConfiguration().MinimumLevel.Is(level).WriteTo.Sink(this).CreateLogger();
        }

        public void Emit(LogEvent logEvent)
        {
            // Events arrive on the host's threads while tests count on their own thread, so every
            // access to the list locks it.
            lock (messages) messages.Add(logEvent.RenderMessage());
        }

        public int Count(string text)
        {
            // Counts messages that contain the text, not the number of times it occurs.
            lock (messages) return messages.Count(m => m.Contains(text));
        }

        public void WaitFor(string text, int count = 1, int seconds = 20)
        {
            Wait.Until(() => Count(text) >= count, seconds, "log: " + text);
        }
    }

    /// <summary>The test host has no entry assembly under Mono, which ClientVersionProvider reads.</summary>
    class TestVersion : IClientVersionProvider
    {
        public string GetVersionName() => "test";
    }

    static class Wait
    {
        /// <summary>
        /// Checks the condition before the deadline, so a condition that is already true returns at
        /// once. Otherwise it polls every 100 ms and throws TimeoutException once the deadline has
        /// passed.
        /// </summary>
        public static void Until(Func<bool> condition, int seconds, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("Timed out waiting for " + what);
                }
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// The service as the README starts it: mono TransferAgentService.exe, on a terminal (script),
    /// so that Ctrl+C reaches it as it does from a shell.
    /// </summary>
    class ServiceProcess : IDisposable
    {
        /// <summary>
        /// Taken from the test process and handed on to the service unchanged.
        /// </summary>
        public static readonly string Display = Environment.GetEnvironmentVariable("DISPLAY");
        readonly Process process;
        readonly List<string> lines = new List<string>();

        public ServiceProcess(DeviceFile devices, params string[] args)
        {
            // exec makes mono take the place of the shell that script starts, so the terminal's
            // Ctrl+C goes to mono itself. script's -e passes on the child's exit code, -f flushes
            // output, -q hides script's own messages, and /dev/null discards the typescript.
            var command = $"exec mono '{Paths.Exe}' {string.Join(" ", args)}";
            var start = new ProcessStartInfo("script", $"-qfec \"{command}\" /dev/null")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = System.IO.Path.GetTempPath(),
            };
            start.EnvironmentVariables["WMI_DEVICE_FILE"] = devices.Path;
            start.EnvironmentVariables["DISPLAY"] = Display;
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) =>
            {
                // Strips terminal escape sequences and carriage returns, so "\x1b[32minfo\x1b[0m:
                // x\r" is stored as "info: x" and Contains matches plain text.
                if (e.Data != null) lock (lines) lines.Add(Regex.Replace(e.Data, @"\x1b\[[0-9;?]*[A-Za-z]|\r", ""));
            };
            process.BeginOutputReadLine();
            // The constructor blocks until the service prints its worker line, up to 30 seconds.
            WaitFor("Service Worker");
        }

        public int Count(string text)
        {
            lock (lines) return lines.Count(l => l.Contains(text));
        }

        public void WaitFor(string text, int count = 1, int seconds = 30)
        {
            // A timeout message carries the output collected so far, to show what the service did
            // print.
            Wait.Until(() => Count(text) >= count, seconds, "output: " + text + "\n" + Output);
        }

        public string Output
        {
            get { lock (lines) return string.Join("\n", lines); }
        }

        /// <summary>Ctrl+C on the terminal; returns the exit code.</summary>
        public int Stop()
        {
            // Byte 0x03 on the terminal's input is turned into SIGINT for the foreground process.
            process.StandardInput.Write("\x03");
            process.StandardInput.Flush();
            Assert.True(process.WaitForExit(20000), "no exit after Ctrl+C\n" + Output);
            // The call without a timeout also waits until the redirected output has been fully
            // read, so Output is complete after Stop.
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            // A test that already called Stop does not get a second Ctrl+C.
            if (!process.HasExited)
            {
                Stop();
            }
        }
    }

    /// <summary>The camera stand-in from stubs/, on free ports; its plain HTTP port is also the backend.</summary>
    class CameraStandIn : IDisposable
    {
        public readonly int HttpsPort = Net.FreePort();
        public readonly int HttpPort = Net.FreePort();
        readonly Process process;

        public CameraStandIn(string domain = "127.0.0.1", string dns = "127.0.0.1", string certificate = null)
        {
            // Every instance writes its own copy of SystemConfig.xml, with the backend port set to
            // HttpPort and the domain and DNS server replaced. Each Replace only matches the
            // literal default value in the template.
            var xml = Path.Combine(Path.GetTempPath(), "SystemConfig-" + Guid.NewGuid() + ".xml");
            File.WriteAllText(xml, File.ReadAllText(Path.Combine(Paths.Stubs, "CameraStandIn", "SystemConfig.xml"))
                .Replace("<BackendServerPort>8080<", $"<BackendServerPort>{HttpPort}<")
                .Replace("<BackendServerDomainName>127.0.0.1<", $"<BackendServerDomainName>{domain}<")
                .Replace("<DnsServer1>127.0.0.1<", $"<DnsServer1>{dns}<"));
            // Kestrel's endpoints and the config path are set through command-line configuration
            // keys.
            var args = $"\"{Paths.StandIn}\" --Kestrel:Endpoints:Https:Url=https://127.0.0.1:{HttpsPort} " +
                $"--Kestrel:Endpoints:Http:Url=http://127.0.0.1:{HttpPort} --SystemConfig=\"{xml}\"";
            if (certificate != null)
            {
                args += $" --Kestrel:Certificates:Default:Path=\"{certificate}\"";
            }
            process = Process.Start(new ProcessStartInfo("dotnet", args) { UseShellExecute = false, RedirectStandardOutput = true });
            string line;
            // Reads stdout until the startup line. If the process ends first, line is null and the
            // assertion fails.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("Application started"))
            {
            }
            Assert.NotNull(line);
            process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    static class Net
    {
        public static int FreePort()
        {
            // Port 0 makes the OS choose a free ephemeral port, which is read back and then
            // released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Sends an HTTP request through the tunnel's local end and returns the answer.</summary>
        public static string ThroughTunnel(string request)
        {
            using (var client = new System.Net.Sockets.TcpClient(AddressFamily.InterNetwork))
            {
                // The tunnel's local end on IPv4 loopback.
                client.Connect(IPAddress.Loopback, 43443);
                var stream = client.GetStream();
                var bytes = System.Text.Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                // ReadToEnd returns only once the far side closes the connection.
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public static bool TunnelListens()
        {
            try
            {
                // Probes the IPv6 loopback, the address the tests pass as --LocalIP=::1. A refused
                // connection returns false.
                using (var client = new System.Net.Sockets.TcpClient(AddressFamily.InterNetworkV6))
                {
                    client.Connect(IPAddress.IPv6Loopback, 43443);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    /// <summary>The UI's side of the two pipes.</summary>
    static class Pipes
    {
        /// <summary>
        /// The status line for no camera: an empty name and state 0.
        /// </summary>
        public const string NoCamera = "{\"Name\":\"\",\"State\":0}";

        public static NamedPipeClientStream OpenStatus()
        {
            var pipe = new NamedPipeClientStream(".", "wgTransferAgent_StatusPipe", PipeDirection.In);
            // Throws TimeoutException if the service does not accept within 5 seconds.
            pipe.Connect(5000);
            return pipe;
        }

        public static string ReadStatus()
        {
            using (var pipe = OpenStatus())
            {
                // Reads one status line, then disposing the reader closes this client's
                // connection.
                return new StreamReader(pipe).ReadLine();
            }
        }

        public static void WaitForStatus(string expected, int seconds = 40)
        {
            string last = null;
            // Every poll opens a new connection and compares one line.
            Wait.Until(() => (last = ReadStatus()) == expected, seconds, "status " + expected + ", last " + last);
        }

        /// <summary>A UI's request connection, kept open; each line written is one request.</summary>
        public static StreamWriter OpenRequests()
        {
            var pipe = new NamedPipeClientStream(".", "wgTransferAgent_RequestPipe", PipeDirection.Out);
            pipe.Connect(5000);
            // AutoFlush makes each WriteLine reach the service at once, as one request.
            return new StreamWriter(pipe) { AutoFlush = true };
        }

        public static void Send(params string[] lines)
        {
            // The connection closes after the last line is written.
            using (var requests = OpenRequests())
            {
                foreach (var line in lines)
                {
                    requests.WriteLine(line);
                }
            }
        }
    }
}
