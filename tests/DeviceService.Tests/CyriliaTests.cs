/*
 * Drives the CYRILIA driver's lifecycle through its public calls and the ConnectionChanged
 * messages it raises: connecting to a named port, scanning for the board, repeating a runner
 * command on an interval, and stopping. Polls counts successful STATUS completions, so timed
 * windows measure how often the runner sends.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceService.Devices;
using DeviceService.Helpers;
using Xunit;

namespace DeviceService.Tests
{
    /// <summary>
    /// Making, connecting, finding, repeating and stopping the board driver.
    /// </summary>
    public class CyriliaTests : BoardTest
    {
        /// <summary>
        /// Incremented from the completion handler on a pool thread, hence Interlocked, and read on
        /// the test thread.
        /// </summary>
        private int polls;

        private RunnerCommand Poll()
        {
            var status = new StatusCommand();
            status.CommandComplete += (sender, ok) => { if (ok) Interlocked.Increment(ref polls); };
            return new RunnerCommand { Name = "STATUS", Interval = TimeSpan.FromMilliseconds(300), SerialCommand = status };
        }

        private int PollsDuring(int milliseconds)
        {
            var before = polls;
            Thread.Sleep(milliseconds);
            return polls - before;
        }

        [Fact]
        public void Factory_makes_the_board_driver()
        {
            Assert.IsType<CYRILIA>(UCB.Factory());
        }

        [Fact]
        public void RunSerial_starts_the_runner_on_the_named_port()
        {
            Connect();

            Assert.Equal(UCBMachineStatus.READY, Result<StatusResult>(new StatusCommand()).Status);
        }

        [Fact]
        public void RunSerial_reports_a_missing_port()
        {
            // No such device exists here, so the driver reports it and a command submitted
            // afterwards does not succeed.
            ucb.RunSerial("/dev/ttyS8");

            Assert.Contains("Device not found on /dev/ttyS8", NextMessage());
            Assert.False(Send(new EscrowCommand()));
        }

        [Fact]
        public void FindUCB_finds_the_board_and_starts_the_runner()
        {
            ucb.FindUCB();

            Assert.Contains($"found 1 com ports: {Port}", NextMessage());
            Assert.Contains($"UCB FOUND ON PORT {Port}", NextMessage());
            Assert.True(ucb.Available);
            Assert.Equal(UCBMachineStatus.READY, Result<StatusResult>(new StatusCommand()).Status);
        }

        [Fact]
        public void FindUCB_finds_the_board_again_while_connected()
        {
            Connect();

            ucb.FindUCB();

            Assert.Contains($"UCB FOUND ON PORT {Port}", NextMessage("UCB "));
            Assert.Equal(UCBMachineStatus.READY, Result<StatusResult>(new StatusCommand()).Status);
        }

        [Fact]
        public void FindUCB_without_an_answering_port_reports_not_found()
        {
            // A board found by an earlier scan no longer counts.
            ucb.FindUCB();
            // Waits for the first scan to finish before starting the second.
            NextMessage($"UCB FOUND ON PORT {Port}");

            // With an empty tmpfs over /sys/class/tty the scan sees no serial ports at all.
            WithEmpty("/sys/class/tty", () =>
            {
                ucb.FindUCB();

                Assert.Contains("UCB NOT FOUND!", NextMessage("UCB NOT FOUND!"));
            });
            Assert.False(ucb.Available);
        }

        [Fact]
        public void A_runner_command_repeats_until_removed()
        {
            Connect();
            ucb.SubmitRunnerCommand(Poll());

            // At one poll per 300 ms, 1500 ms holds about five; the range allows for timer drift.
            Assert.InRange(PollsDuring(1500), 3, 6);

            ucb.RemoveRunnerCommand("STATUS");
            // Lets a poll already under way finish before counting.
            Thread.Sleep(400);
            Assert.Equal(0, PollsDuring(1000));
        }

        [Fact]
        public void Stop_ends_the_runner_and_closes_the_port()
        {
            // The port path is a link, so it is resolved to the device, and an open descriptor to
            // that device among this process's fds shows the port is open.
            var device = new FileInfo(Port).ResolveLinkTarget(true).FullName;
            bool PortOpen() => Directory.GetFiles("/proc/self/fd").Any(fd => new FileInfo(fd).LinkTarget == device);
            Connect();
            ucb.SubmitRunnerCommand(Poll());
            Assert.True(PollsDuring(1000) > 0);
            Assert.True(PortOpen());

            ucb.Stop();

            Thread.Sleep(400);
            Assert.Equal(0, PollsDuring(1000));
            Assert.False(PortOpen());
        }
    }
}
