using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using DeviceService;
using DeviceService.Devices;
using DeviceService.Helpers;
using Xunit;

// Every test that opens a port uses the one board of stubs/board, so none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceService.Tests
{
    internal static class ThreadPoolSetup
    {
        /// <summary>
        /// The port's DataReceived and the commands' timers run on the thread pool. On a machine
        /// with two cores the test host's own waiting threads would hold them back long enough to
        /// join chunks that the tests send apart, or to end a command late.
        /// </summary>
        [ModuleInitializer]
        internal static void Widen() => ThreadPool.SetMinThreads(16, 16);
    }

    /// <summary>
    /// A board driver made as callers make it, on the port that stubs/board names in UCB_PORT.
    /// </summary>
    public abstract class BoardTest : IDisposable
    {
        protected static string Port =>
            Environment.GetEnvironmentVariable("UCB_PORT") ?? throw new InvalidOperationException("Run the tests through stubs/board, which sets UCB_PORT.");

        protected readonly CYRILIA ucb = Assert.IsType<CYRILIA>(UCB.Factory());
        private readonly BlockingCollection<string> messages = new BlockingCollection<string>();

        protected BoardTest()
        {
            ucb.ConnectionChanged += (sender, text) => messages.Add(text);
        }

        protected void Connect()
        {
            ucb.RunSerial(Port);
            Assert.Contains($"Serial started on port {Port}", NextMessage());
        }

        protected string NextMessage(string containing = "")
        {
            while (messages.TryTake(out var text, TimeSpan.FromSeconds(30)))
                if (text.Contains(containing))
                    return text;
            throw new TimeoutException($"no ConnectionChanged message with \"{containing}\"");
        }

        /// <summary>
        /// Submits the command as callers do and returns the success it completed with.
        /// </summary>
        protected bool Send(iSerialCommand command)
        {
            bool success = false;
            command.CommandComplete += (sender, ok) => success = ok;
            ucb.SubmitCommand(command);
            return success;
        }

        protected T Result<T>(iSerialCommand command) where T : iUCBResponse
        {
            Assert.True(Send(command), $"{command.Name} did not complete");
            return Assert.IsType<T>(command.Result);
        }

        /// <summary>
        /// Runs the action with an empty tmpfs over dir. Only inside the private mount namespace of
        /// stubs/board, where UCB_PORT is set.
        /// </summary>
        internal static void WithEmpty(string dir, Action action)
        {
            Assert.NotNull(Environment.GetEnvironmentVariable("UCB_PORT"));
            ShellHelper.Bash($"mount -t tmpfs tmpfs {dir}");
            try
            {
                action();
            }
            finally
            {
                ShellHelper.Bash($"umount {dir}");
            }
        }

        public void Dispose() => ucb.Stop();
    }
}
