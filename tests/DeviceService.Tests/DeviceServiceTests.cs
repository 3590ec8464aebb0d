/*
 * Checks that DeviceService keeps its devices in a list it can search by type and start or stop
 * together, and that the host details it reports match what the system itself shows.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DeviceService.Devices;
using Xunit;

namespace DeviceService.Tests
{
    public class DeviceServiceTests
    {
        /// <summary>
        /// Records Start and Stop calls so the group calls can be checked.
        /// </summary>
        private class RecordingDevice : iDevice
        {
            public bool Started, Stopped;
            public void Start() => Started = true;
            public void Stop() => Stopped = true;
            public bool Status() => Started && !Stopped;
        }

        private readonly DeviceService service = new DeviceService();

        [Fact]
        public void Devices_are_kept_started_and_stopped_as_a_group()
        {
            var ucb = UCB.Factory();
            var first = new RecordingDevice();
            var second = new RecordingDevice();
            service.AddDevice(first);
            service.AddDevice(ucb);
            service.AddDevice(second);

            // Lookup by type returns the instance added, matching an interface too; a type with no
            // added instance gives null.
            Assert.Same(ucb, service.GetDevice<iUCB>());
            Assert.Same(first, service.GetDevice<RecordingDevice>());
            Assert.Null(service.GetDevice<MockUCB>());

            service.StartAll();
            Assert.True(first.Started && second.Started);
            service.StopAll();
            Assert.True(first.Stopped && second.Stopped);
        }

        [Fact]
        public void Host_details_are_read_from_the_host()
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString());

            // The MAC is twelve uppercase hex digits with no separators.
            Assert.Matches("^[0-9A-F]{12}$", service.GetMacAddress());
            // The address must be one of this host's IPv4 unicast addresses.
            Assert.Contains(service.GetIPAddress(), addresses);
            Assert.Matches(@"^(\d+ )?\d{3} \d{3} \d{3}$", service.GetTeamViewerId());
            Assert.Matches(@"^\d+\.\d+\.\d+", service.GetRuntimeVersion());
            Assert.Matches(@"^\d+ MB$", service.GetFreeMemory());
            Assert.Matches(@"^\d+$", service.GetFreeMemory(valueOnly: true));
        }

        [Fact]
        public void Host_details_fall_back_when_the_shell_gives_nothing()
        {
            // Empties /usr/local/sbin so the shell lookups give nothing; the IP then reads NOT
            // AVAILABLE and the TeamViewer id is empty.
            BoardTest.WithEmpty("/usr/local/sbin", () =>
            {
                Assert.Equal("NOT AVAILABLE", service.GetIPAddress());
                Assert.Equal(string.Empty, service.GetTeamViewerId());
            });
        }
    }
}
