using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia.Threading;
using DeviceService;
using GalaSoft.MvvmLight.Ioc;
using SerialPortTester.ViewModels;
using Xunit;

namespace SerialPortTester.Tests
{
    /// <summary>
    /// Drives the MainMenuViewModel that SimpleIoc hands out, on the UI thread, as the buttons do.
    /// </summary>
    public abstract class TesterTest
    {
        protected static string Port =>
            Environment.GetEnvironmentVariable("UCB_PORT") ?? throw new InvalidOperationException("Run the tests through stubs/board, which sets UCB_PORT.");

        /// <summary>
        /// The log as it stood once the start had found the board and loaded its selections.
        /// </summary>
        protected static List<string> StartLog;

        protected readonly MainMenuViewModel vm = SimpleIoc.Default.GetInstance<MainMenuViewModel>();

        protected TesterTest()
        {
            if (StartLog == null)
            {
                Until(() => Logged($"UCB FOUND ON PORT {Port}") && Logged("Done") && vm.RepeatModeVisible);
                StartLog = Log.ToList();
            }
        }

        protected IEnumerable<string> Log => vm.StatusLogItems.Select(item => item.StatusTextItem);

        protected bool Logged(string text) => Log.Any(line => line.Contains(text));

        /// <summary>
        /// Runs the UI thread's jobs until the condition holds.
        /// </summary>
        protected void Until(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting; the log ends: " + string.Join(" | ", Log.TakeLast(8)));
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Runs the UI thread's jobs for a while, for things that must not happen.
        /// </summary>
        protected void During(int milliseconds)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            Until(() => DateTime.Now >= end);
        }

        /// <summary>
        /// Runs the action while the stand-in board is stopped, so that it answers nothing; its late
        /// replies, once it goes on, find no command waiting and are dropped.
        /// </summary>
        protected void WhileTheBoardIsStopped(Action action)
        {
            ShellHelper.Bash("pkill -STOP -f UcbBoard.dll");
            try
            {
                action();
            }
            finally
            {
                ShellHelper.Bash("pkill -CONT -f UcbBoard.dll");
                During(500);
            }
        }

        protected static int Index(List<string> list, string item)
        {
            var index = list.IndexOf(item);
            Assert.True(index > 0, $"{item} is not listed");
            return index;
        }
    }
}
