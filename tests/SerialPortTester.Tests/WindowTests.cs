/*
 * Checks the start-up window and the two ways of closing it. The first test reads TesterTest's
 * StartLog, taken once the board was found and its selections loaded, because later commands
 * change the live log. The second test puts fresh MainWindows into Program.MainWin and restores
 * the original in finally. Closing those windows therefore leaves the shared main window for the
 * other tests.
 */
using System.Linq;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using GalaSoft.MvvmLight.Ioc;
using SerialPortTester.ViewModels;
using SerialPortTester.Views;
using Xunit;

namespace SerialPortTester.Tests
{
    public class WindowTests : TesterTest
    {
        [AvaloniaFact]
        public void Start_opens_the_window_finds_the_board_and_loads_its_selections()
        {
            var window = Assert.IsType<MainWindow>(Program.MainWin);
            var windowModel = Assert.IsType<MainWindowViewModel>(window.DataContext);
            Assert.Same(vm, windowModel.MainView);
            window.Show();
            Until(() => window.GetVisualDescendants().OfType<MainMenuView>().Any());

            // AUTO is listed first, then the one port the board is on.
            Assert.Equal(new[] { "- AUTO -", Port }, vm.PortNames);
            Assert.Contains(StartLog, line => line.Contains($"UCB FOUND ON PORT {Port}"));
            Assert.Contains("SELECTION 101 Found!", StartLog);
            Assert.Equal(new[] { "RANDOM", "101", "102" }, vm.SelectionNames.Take(3));
            Assert.Matches(@"^Build: \d+\.\d+\.\d+\.\d+$", vm.AppVersion);
        }

        [AvaloniaFact]
        public void Exit_and_F8_close_the_window()
        {
            var main = Program.MainWin;
            try
            {
                var window = new MainWindow { DataContext = SimpleIoc.Default.GetInstance<MainWindowViewModel>() };
                var closed = false;
                window.Closed += (sender, e) => closed = true;
                window.Show();
                // ExitCommand then acts on this window, so the shared main window stays open.
                Program.MainWin = window;

                vm.ExitCommand.Execute(null);

                Until(() => closed);
                Assert.Contains("Exiting . . .", vm.StatusLogItems.Select(item => item.StatusTextItem));

                window = new MainWindow { DataContext = SimpleIoc.Default.GetInstance<MainWindowViewModel>() };
                closed = false;
                window.Closed += (sender, e) => closed = true;
                window.Show();
                // A single F8 key release closes the window during the call, so closed is checked
                // without waiting.
                window.KeyReleaseQwerty(PhysicalKey.F8, RawInputModifiers.None);
                Assert.True(closed);
            }
            finally
            {
                Program.MainWin = main;
            }
        }
    }
}
