/*
 * Tests of the service process as a whole: that it starts and stops through its normal path with
 * no devices, and that a second instance leaves at once without building a host or setting up
 * logging.
 */
using System;
using System.Threading;
using Xunit;

namespace TransferAgentService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartsWithAnEmptyDeviceFileAndStopsCleanlyOnCtrlC()
        {
            using (var service = new ServiceProcess(new DeviceFile(), "--LocalIP=::1"))
            {
                Assert.Equal(1, service.Count("Scanning for connected devices"));
                Assert.Equal(Pipes.NoCamera, Pipes.ReadStatus());
                Pipes.Send();
                service.WaitFor("Service Worker", 2);

                // Stop must give exit code 0; in the pattern . never crosses a newline, so the
                // four messages must appear in this order on consecutive lines.
                Assert.Equal(0, service.Stop());
                Assert.Matches("Stopping V300 USB Service\n.*Cleaning up transfer manager\n.*Cleaning up done\n.*Stop finished", service.Output);
            }
        }

        [Fact]
        public void SecondInstanceReturnsAtOnceWithoutStartingAHost()
        {
            var logger = Serilog.Log.Logger;
            // Holding this named mutex makes Main see another instance, so it must return within
            // ten seconds instead of running a host.
            using (var held = new Mutex(true, @"Global\3d28e829-1ec8-45af-b357-042c4a63e753", out var createdNew))
            {
                Assert.True(createdNew);
                // Without a display the warning box fails, and ShowWarning catches that.
                Environment.SetEnvironmentVariable("DISPLAY", null);
                try
                {
                    var main = new Thread(() => Program.Main(new string[0]));
                    main.Start();
                    Assert.True(main.Join(10000));
                }
                finally
                {
                    // In finally so the display and the mutex are restored even when Main hangs or
                    // an assert fails.
                    Environment.SetEnvironmentVariable("DISPLAY", ServiceProcess.Display);
                    held.ReleaseMutex();
                }
            }
            // Logging is set up only after the instance check, right before the host.
            Assert.Same(logger, Serilog.Log.Logger);
        }
    }
}
