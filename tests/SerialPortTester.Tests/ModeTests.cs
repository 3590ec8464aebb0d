/*
 * Exercises the main menu controls that are not single commands: port choice, selection lists,
 * repeat mode, logging mode, test-mode text and reset. Each test restores in finally the shared
 * state it changes, because all of them run on one view model and one board, one at a time. The
 * selection test also opens the real SELL picker in the headless main window. It checks that the
 * items shown follow the list each time the list is replaced.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using SerialPortTester.Views;
using Xunit;

namespace SerialPortTester.Tests
{
    /// <summary>
    /// The port, selections, repeat, log, mode and reset controls of the main menu.
    /// </summary>
    public class ModeTests : TesterTest
    {
        [AvaloniaFact]
        public void Picking_a_port_connects_to_it_and_AUTO_finds_the_board()
        {
            try
            {
                // Index 1 is the board's own port, since PortNames is AUTO followed by that port,
                // while index 0 is AUTO.
                vm.ComPortIndex = 1;

                Until(() => Logged($"Serial started on port {Port}"));
                Assert.True(Logged($"Changing to port {Port}"));
            }
            finally
            {
                vm.ComPortIndex = 0;
            }
            // Returning to AUTO starts a new search. Waiting for it here keeps the next test from
            // starting before the board is found again.
            Until(() => Logged($"UCB FOUND ON PORT {Port}"));
        }

        [AvaloniaFact]
        public void Selections_are_generated_or_read_from_the_board()
        {
            var window = Program.MainWin;
            window.Show();
            Until(() => window.GetVisualDescendants().OfType<MainMenuView>().Any());
            // The SELL picker, opened once before the list changes, as a user would.
            var picker = window.GetVisualDescendants().OfType<ComboBox>().First(box => box.ItemsSource == vm.SelectionNames);
            picker.IsDropDownOpen = true;
            Until(() => picker.GetRealizedContainers().Any());
            picker.IsDropDownOpen = false;

            vm.GenerateSelectionsCommand.Execute(null);
            // 701 entries: RANDOM plus 700 generated names beginning at 100.
            Until(() => vm.SelectionNames.Count == 701);
            Assert.Equal(new[] { "RANDOM", "100", "101" }, vm.SelectionNames.Take(3));
            ShowsTheList(picker);

            vm.GetSelectionsCommand.Execute(null);

            // Reading from the board gives a shorter list starting at 101, and Done marks the end
            // of that search.
            Until(() => vm.SelectionNames.Count < 701 && Logged("Done"));
            Assert.Equal(new[] { "RANDOM", "101", "102" }, vm.SelectionNames.Take(3));
            Assert.True(Logged("SELECTION 105 Found!"));
            ShowsTheList(picker);
        }

        /// <summary>
        /// Opens the picker and lets it lay out for 200 ms. It then checks that each realized item
        /// shows the entry at its own index and that the selection stayed on RANDOM at index 0.
        /// </summary>
        private void ShowsTheList(ComboBox picker)
        {
            picker.IsDropDownOpen = true;
            During(200);
            var shown = picker.GetRealizedContainers().ToList();
            Assert.NotEmpty(shown);
            Assert.All(shown, item => Assert.Equal(vm.SelectionNames[picker.IndexFromContainer(item)], ((ComboBoxItem)item).Content));
            Assert.Equal(0, vm.SelectionsIndex);
            Assert.Equal("RANDOM", picker.SelectionBoxItem);
            picker.IsDropDownOpen = false;
        }

        [AvaloniaFact]
        public void A_repeated_command_runs_until_stopped()
        {
            // A 400 ms period makes three status replies arrive quickly; finally puts back 3000.
            vm.RepeatFrequency = 400;
            vm.ToggleCommandModeCommand.Execute("ENABLE");
            try
            {
                vm.SendStatusCommand.Execute("STATUS");

                Until(() => Log.Count(line => line.Contains("Status: READY")) >= 3);
                Assert.True(Logged("Repeating STXstatus;"));
                Assert.Equal(2, vm.UCBStatusButtonState);

                vm.StopCommand.Execute("STATUS");
                Assert.Equal(0, vm.UCBStatusButtonState);
                // 600 ms lets a reply already under way land. Then 1200 ms, three repeat periods,
                // with no new lines shows the repeat has ended.
                During(600);
                var count = Log.Count();
                During(1200);
                Assert.Equal(count, Log.Count());

                // A repeated command that the board does not answer stops repeating too.
                vm.SettingString = "slaves;100";
                vm.SendSettingCommand.Execute("SETTING");
                Until(() => Logged("Repeating STXslaves;100"));
                // A repeat that gets no reply hits the response error, and the same quiet window
                // shows it stopped as well.
                WhileTheBoardIsStopped(() => Until(() => Logged("UCB Response Error, Stopping All Commands")));
                During(600);
                count = Log.Count();
                During(1200);
                Assert.Equal(count, Log.Count());
            }
            finally
            {
                vm.ToggleCommandModeCommand.Execute("DISABLE");
                vm.RepeatFrequency = 3000;
            }
        }

        [AvaloniaFact]
        public void The_log_is_cleared_per_call_or_kept()
        {
            // In CONTINUOUS mode the second escrow's lines join the first's, so the start line is
            // counted twice.
            vm.ToggleLoggingMode.Execute("CONTINUOUS");
            try
            {
                vm.SendEscrowCommand.Execute("ESCROW");
                Until(() => vm.UCBEscrowButtonState == 0 && Logged("OK"));
                vm.SendEscrowCommand.Execute("ESCROW");
                Until(() => Log.Count(line => line == "Starting escrow request") == 2 && vm.UCBEscrowButtonState == 0);
            }
            finally
            {
                vm.ToggleLoggingMode.Execute("SINGLE");
            }

            // Back in SINGLE mode a new command clears the log first, so no escrow line is left.
            vm.GetFundsCommand.Execute("FUNDS");
            Until(() => vm.UCBFundsButtonState == 0 && vm.UCBFundsResultState == 2);
            Assert.False(Logged("Starting escrow request"));

            vm.ResetLogCommand.Execute(null);
            // The log is empty straight after the call, with no UI jobs run in between.
            Assert.Empty(vm.StatusLogItems);
        }

        [AvaloniaFact]
        public void The_mode_buttons_name_the_test_mode()
        {
            // Each mode button sets TestModeText at once, so no wait is needed before comparing.
            vm.CompatabilityTestCommand.Execute(null);
            Assert.Equal("UCB COMPATBILITY TEST", vm.TestModeText);

            vm.SingleCommand.Execute(null);
            Assert.Equal("SINGLE COMMANDS", vm.TestModeText);
        }

        [AvaloniaFact]
        public void Reset_tests_clears_the_results_and_turns_repeat_off()
        {
            vm.SendEscrowCommand.Execute("ESCROW");
            Until(() => vm.UCBEscrowResultState == 2);
            vm.ToggleCommandModeCommand.Execute("ENABLE");

            // Reset clears the escrow result and undoes the ENABLE above in the same call.
            vm.ResetTestsCommand.Execute(null);

            Assert.Equal(0, vm.UCBEscrowResultState);
            Assert.Equal(0, vm.RepeatEnabled);
        }
    }
}
