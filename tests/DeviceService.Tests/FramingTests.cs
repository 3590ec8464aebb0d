/*
 * Feeds SerialCommandRunner hand-written replies over a pseudo-terminal: the test writes the
 * master end while the runner's SerialPort reads the slave end. Each test submits a command,
 * checks that its exact request bytes arrive, writes the reply in timed chunks, then waits on
 * GetResponse and checks the parsed Result. Each test gets its own port and runner; Dispose stops
 * the runner before closing the port and both descriptors.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DeviceService.Devices;
using DeviceService.Helpers;
using Xunit;

namespace DeviceService.Tests
{
    /// <summary>
    /// How SerialCommandRunner joins the chunks that reach the port into replies. The port is a
    /// pseudo-terminal of the test's own, so each chunk arrives on its own.
    /// </summary>
    public class FramingTests : IDisposable
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

        [DllImport("libc", SetLastError = true)]
        private static extern nint read(int fd, byte[] buffer, nint count);

        [DllImport("libc", SetLastError = true)]
        private static extern nint write(int fd, byte[] buffer, nint count);

        [DllImport("libc")]
        private static extern int close(int fd);

        [DllImport("libc")]
        private static extern int poll(ref PollFd fd, nuint count, int timeout);

        /// <summary>
        /// Mirrors struct pollfd; Events 1 is POLLIN, data ready to read.
        /// </summary>
        private struct PollFd
        {
            public int Fd;
            public short Events, Returned;
        }

        private readonly int master, slave;
        private readonly SerialPort port;
        private readonly SerialCommandRunner runner;

        public FramingTests()
        {
            Assert.Equal(0, openpty(out master, out slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
            // The slave descriptor stays open here as well, so the pseudo-terminal outlives the
            // port being closed and reopened.
            port = new SerialPort(new FileInfo($"/proc/self/fd/{slave}").LinkTarget);
            port.Open();
            runner = new SerialCommandRunner(port);
            runner.Start();
        }

        /// <summary>
        /// Submits the command and waits until its request reaches the far end.
        /// </summary>
        private T Submit<T>(T command) where T : iSerialCommand
        {
            runner.SubmitCommand(command);
            var expected = Encoding.ASCII.GetString(command.GetCommand());
            var received = new StringBuilder();
            var buffer = new byte[256];
            var readable = new PollFd { Fd = master, Events = 1 };
            // Reads until as many characters as the request holds have arrived, or until 5 s pass
            // with nothing readable; a short read then fails the equality check.
            while (received.Length < expected.Length && poll(ref readable, 1, 5000) == 1)
                received.Append(Encoding.ASCII.GetString(buffer, 0, (int)read(master, buffer, buffer.Length)));
            Assert.Equal(expected, received.ToString());
            return command;
        }

        /// <summary>
        /// Writes each chunk, with a pause after it so the port reads it on its own.
        /// </summary>
        private void Reply(params string[] chunks)
        {
            foreach (var chunk in chunks)
            {
                var bytes = Encoding.ASCII.GetBytes(chunk);
                write(master, bytes, bytes.Length);
                // Without the pause the port could read neighbouring chunks in one DataReceived,
                // hiding the joins under test.
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Waits for the reply; every command times out, so the wait ends.
        /// </summary>
        private static T Completed<T>(iSerialCommand command)
        {
            // GetResponse blocks until the command completes or times out; only then is Result
            // checked.
            command.GetResponse();
            return Assert.IsType<T>(command.Result);
        }

        [Fact]
        public void A_CR_LF_reply_split_over_chunks_is_joined()
        {
            var status = Submit(new StatusCommand());

            // The credit 150 is split across two chunks and the CR LF across two more; the joined
            // frame parses to 1.50.
            Reply("\u0002status;00;1", "50;F5;H0;S0;R0\r", "\n");

            Assert.Equal(1.50M, Completed<StatusResult>(status).Credit);
        }

        [Fact]
        public void An_ETX_reply_ends_only_at_ETX()
        {
            var dex = Submit(new DexCommand());

            // A CR LF inside the DEX text does not end the reply, only ETX does, and neither STX
            // nor ETX stays in the Response.
            Reply("\u0002DXS*1\r\n", "DXE\r\n\u0003");

            Assert.Equal("DXS*1\r\nDXE\r\n", Completed<UCBResponse>(dex).Response);
        }

        [Fact]
        public void A_second_reply_in_a_chunk_begins_the_next_reply()
        {
            var status = Submit(new StatusCommand());
            // The STX and se after the first CR LF are kept as the start of the next reply, which
            // ls;101;102; then completes.
            Reply("\u0002status;00;1", "00;F5;H0;S0;R0\r\n\u0002se");
            Assert.Equal(1M, Completed<StatusResult>(status).Credit);

            var sels = Submit(new SelsCommand());
            Reply("ls;101;102;\r\n");

            Assert.Equal("101;102;", Completed<UCBResponse>(sels).Response);
        }

        [Fact]
        public void A_reply_after_one_left_unfinished_is_read_on_its_own()
        {
            var unfinished = Submit(new SelsCommand());
            // This reply never ends, so GetResponse returns on timeout; its leftover bytes must
            // not join the next reply.
            Reply("\u0002sels;1");
            unfinished.GetResponse();

            var sels = Submit(new SelsCommand());
            Reply("\u0002sels;101;", "\r\n");

            Assert.Equal("101;", Completed<UCBResponse>(sels).Response);
        }

        [Fact]
        public void A_chunk_with_no_STX_is_dropped()
        {
            var completed = false;
            var sels = Submit(new SelsCommand());
            sels.CommandComplete += (sender, ok) => completed = true;

            // Bytes without STX are dropped and do not complete the command.
            Reply("noise\r\n");
            Assert.False(completed);

            Reply("\u0002sels;101;\r\n");
            Assert.Equal("101;", Completed<UCBResponse>(sels).Response);
        }

        [Fact]
        public void A_runner_started_again_after_Stop_sends_again()
        {
            Submit(new SelsCommand());
            // The first command gets no reply; after the restart a new command still goes out and
            // is answered.
            runner.Stop();
            runner.Start();

            var sels = Submit(new SelsCommand());
            Reply("\u0002sels;101;\r\n");

            Assert.Equal("101;", Completed<UCBResponse>(sels).Response);
        }

        [Fact]
        public void A_failed_write_fails_the_command_and_the_runner_goes_on()
        {
            // Closing the port makes the runner's write fail; GetResponse then gives null, and
            // after reopening, the same runner sends the next command.
            port.Close();
            var unsent = new SelsCommand();
            runner.SubmitCommand(unsent);
            Assert.Null(unsent.GetResponse());
            port.Open();

            var sels = Submit(new SelsCommand());
            Reply("\u0002sels;101;\r\n");

            Assert.Equal("101;", Completed<UCBResponse>(sels).Response);
        }

        public void Dispose()
        {
            // Stops the runner before closing the port it reads, then releases both
            // pseudo-terminal ends.
            runner.Stop();
            port.Close();
            close(master);
            close(slave);
        }
    }
}
