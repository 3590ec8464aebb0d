/*
 * Presses each command of the shared MainMenuViewModel through its ICommand, as a button would,
 * against the running board process, then uses Until to wait for the log line or result state that
 * ends the exchange. A result state of 2 follows a reply, and a button state of 0 means the button
 * is free again. Tests that move a picker index put it back to 0 in finally, because every test
 * shares the one view model and expects the defaults. The last test pauses the board so that a
 * command gets no reply.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using Xunit;

namespace SerialPortTester.Tests
{
    /// <summary>
    /// Each command button of the main menu, with the board's reply in the log.
    /// </summary>
    public class CommandTests : TesterTest
    {
        [AvaloniaFact]
        public void Status_logs_the_status_breakdown()
        {
            vm.SendStatusCommand.Execute("STATUS");

            // Waiting for the status line first means the breakdown has been logged before the
            // states are checked.
            Until(() => Logged("Status: READY"));
            Assert.Contains(Log, line => line.Contains("Door Open: False") && line.Contains("Temperature: 5"));
            Assert.Equal(2, vm.UCBStatusResultState);
            Assert.Equal(0, vm.UCBStatusButtonState);
        }

        [AvaloniaFact]
        public void Escrow_logs_OK()
        {
            vm.SendEscrowCommand.Execute("ESCROW");

            Until(() => vm.UCBEscrowResultState == 2);
            // Lines are trimmed before comparing, so padding around OK does not matter.
            Assert.Contains("OK", Log.Select(line => line.Trim()));
            Assert.Equal(0, vm.UCBEscrowButtonState);
        }

        [AvaloniaFact]
        public void Funds_logs_the_cash_and_cashless_credit()
        {
            vm.GetFundsCommand.Execute("FUNDS");

            Until(() => vm.UCBFundsResultState == 2);
            // The pattern expects a whole-number cash amount and a cashless amount of 0 from this
            // board.
            Assert.Contains(Log, line => Regex.IsMatch(line, @"^\d+;0\s*$"));
        }

        [AvaloniaFact]
        public void Sell_logs_the_vend_status()
        {
            // Index asserts the item sits past position 0, which is RANDOM, so the sale really
            // targets 101.
            vm.SelectionsIndex = Index(vm.SelectionNames, "101");
            vm.VendPriceIndex = Index(vm.Prices, "0");
            try
            {
                vm.SendUCBVendCommand.Execute("SELL");

                Until(() => vm.UCBVendResultState == 2);
                // The log writes STX as the letters STX, so this matches the request that went out
                // with the chosen selection and price.
                Assert.True(Logged("Sending STXsell;101;0;"));
                Assert.True(Logged("SELECTION_OK"));
            }
            finally
            {
                vm.SelectionsIndex = 0;
                vm.VendPriceIndex = 0;
            }
        }

        [AvaloniaFact]
        public void Price_logs_the_price_as_currency()
        {
            vm.PriceSelectionsIndex = Index(vm.SelectionNames, "104");
            try
            {
                vm.GetPriceCommand.Execute("PRICE");

                Until(() => vm.GetPriceResultState == 2);
                // Formatting with "c" ties the expected text to the current culture, as the
                // tester's own output is.
                Assert.True(Logged(1.75M.ToString("c")));
            }
            finally
            {
                vm.PriceSelectionsIndex = 0;
            }
        }

        [AvaloniaFact]
        public void Set_price_stores_the_price_and_refuses_NO_PRICE()
        {
            vm.SetSelectionIndex = Index(vm.SelectionNames, "105");
            try
            {
                // With no price picked the command is refused with a log line and never takes the
                // button.
                vm.SetPriceCommand.Execute(null);
                Until(() => Logged("Select A Price Dude, geez"));
                Assert.Equal(0, vm.SetPriceButtonState);

                vm.SetPriceIndex = Index(vm.Prices, "150");
                vm.SetPriceCommand.Execute(null);

                Until(() => vm.SetPriceResultState == 2);
                // The setting goes out as the selection's name followed by the price in cents.
                Assert.True(Logged("sel.105;150"));
                Assert.Equal(0, vm.SetPriceButtonState);
            }
            finally
            {
                vm.SetSelectionIndex = 0;
                vm.SetPriceIndex = 0;
            }
        }

        [AvaloniaFact]
        public void Key_sends_each_key_and_refuses_an_empty_string()
        {
            vm.KeyString = "";
            vm.SendKeyCommand.Execute("KEY");
            // An empty key string is refused before anything is sent.
            Until(() => Logged("Invalid String!  Try something like '110'"));

            vm.KeyString = "104";
            vm.SendKeyCommand.Execute("KEY");

            Until(() => Logged("104 175"));
            // Dropping the lines that start with S leaves exactly these three replies to the keys
            // of 104.
            Assert.Equal(new[] { "1", "10", "104 175" }, Log.Where(line => !line.StartsWith("S")).Select(line => line.Trim()));
            Assert.Equal(2, vm.KeyResultState);
        }

        [AvaloniaFact]
        public void Setting_sends_name_and_value_and_refuses_a_string_without_semicolon()
        {
            vm.SettingString = "slaves";
            vm.SendSettingCommand.Execute("SETTING");
            // Without a semicolon there is no value to send, so the request is refused.
            Until(() => Logged("Not enough parameters in string.  Enter something like 'sel.110;100'"));

            vm.SettingString = "slaves;100";
            vm.SendSettingCommand.Execute("SETTING");

            Until(() => vm.SettingResultState == 2);
            // The logged request spells STX and the escaped CR LF out as text, and the trimmed
            // reply echoes the setting back.
            Assert.True(Logged("Sending STXslaves;100\\r\\n to serial port . . ."));
            Assert.Contains("slaves;100", Log.Select(line => line.Trim()));
        }

        [AvaloniaFact]
        public void Hex_writes_the_number_in_hex_and_refuses_what_is_not_a_number()
        {
            vm.HexNumber = "zz";
            vm.SendHexCommand.Execute("HEX");
            Until(() => Logged("Please enter a valid decimal value for the HEX command"));

            vm.HexNumber = "55";
            vm.SendHexCommand.Execute("HEX");

            // Decimal 55 goes out as hex 37. Waiting for the button to be freed as well ensures
            // the command has ended before the failure check.
            Until(() => Logged("Sending HEX 37 to serial port . . .") && vm.HexButtonState == 0);
            // The board does not answer raw bytes, and the tester does not count that as a failure.
            Assert.False(Logged("NO RESPONSE / FAILED"));
        }

        [AvaloniaFact]
        public void A_command_the_board_does_not_answer_fails_and_frees_every_button()
        {
            // With the board paused, the escrow request gets no reply, which stops every command
            // and must leave all nine buttons at 0.
            WhileTheBoardIsStopped(() =>
            {
                vm.SendEscrowCommand.Execute("ESCROW");

                Until(() => Logged("UCB Response Error, Stopping All Commands"));
                Assert.True(Logged("NO RESPONSE / FAILED"));
                Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 }, new[] {
                    vm.UCBStatusButtonState, vm.UCBEscrowButtonState, vm.UCBFundsButtonState, vm.UCBVendButtonState,
                    vm.GetPriceButtonState, vm.SetPriceButtonState, vm.KeyButtonState, vm.SettingButtonState, vm.HexButtonState });
            });
        }
    }
}
