/*
 * Sends each board command through the driver's SubmitCommand and compares the parsed result with
 * the state of the UcbBoard program on the port. Each test gets a new driver that connects in its
 * constructor and stops on Dispose, but the board process keeps its state across tests: sales and
 * escrow lower its credit, settings stay stored, and reading events empties them. So tests either
 * restore what they set, or pick values that hold whatever ran before.
 */
using System;
using System.Linq;
using DeviceService.Devices;
using Xunit;

namespace DeviceService.Tests
{
    /// <summary>
    /// Each board command through CYRILIA.SubmitCommand, checked against what the board holds.
    /// </summary>
    public class CommandTests : BoardTest
    {
        /// <summary>
        /// Waits for the runner's start message, so every command below goes to an open port.
        /// </summary>
        public CommandTests() => Connect();

        /// <summary>
        /// Cash credit in currency units; the board counts cents, so its 1000 reads as 10.00.
        /// </summary>
        private decimal Cash() => Result<FundsResult>(new FundsCommand()).Cash;

        /// <summary>
        /// The board stores any unrecognised name;value pair and answers stored;name;value, whose
        /// part after the header becomes the Response.
        /// </summary>
        private UCBResponse Setting(string name, object value) => Result<UCBResponse>(new UCBSettingCommand(new[] { name, value }));

        [Fact]
        public void Status_reports_the_ready_board()
        {
            // The board's status frame starts with the door flag and carries F5, read as
            // temperature 5 without the F.
            var status = Result<StatusResult>(new StatusCommand());

            Assert.Equal(UCBMachineStatus.READY, status.Status);
            Assert.False(status.DoorOpen);
            Assert.Equal("5", status.Temperature);
            Assert.Equal(UCBMachineStatus.READY, status.CashlessStatus);
        }

        [Fact]
        public void Funds_hold_the_credit_that_status_shows()
        {
            var funds = Result<FundsResult>(new FundsCommand());

            Assert.Equal(Result<StatusResult>(new StatusCommand()).Credit, funds.Cash);
            Assert.Equal(0M, funds.Cashless);
        }

        [Fact]
        public void Sell_takes_the_price_from_the_credit()
        {
            var cash = Cash();
            // Capped at the credit, since an escrow may already have left none: with 10.00 it
            // sells for 0.25, sending 25 cents, and the board's 1000 drops to 975.
            var price = Math.Min(cash, 0.25M);

            var sale = Result<SellResult>(new SellCommand("101", (int)(price * 100)));

            Assert.Equal(UCBMachineStatus.SELECTION_OK, sale.Status);
            Assert.Equal(cash - price, sale.Credit);
            Assert.Equal(cash - price, Cash());
        }

        [Fact]
        public void UCBSetting_stores_a_price()
        {
            var cents = new Random().Next(20, 40) * 5;

            Assert.Equal($"sel.102;{cents}", Setting("sel.102", cents).Response);
        }

        [Fact]
        public void Price_reads_back_the_price_set()
        {
            // Steps of 5 from 100 to 195 cents; 21 gives 105, read back below as 1.05.
            var cents = new Random().Next(20, 40) * 5;
            Setting("sel.103", cents);

            var price = Result<PriceResult>(new PriceCommand("103"));

            Assert.Equal(cents / 100M, price.Amount);
            Assert.Equal(UCBMachineStatus.READY, price.Status);
            Assert.Equal(Cash(), price.Credit);
        }

        [Fact]
        public void Sels_lists_the_selections_with_prices()
        {
            var settings = Result<UCBResponse>(new ReadCommand()).Response;

            // The board ends every selection with a semicolon, so the trailing empty entry is
            // dropped; each selection listed must also have a sel. setting in the Read dump.
            var sels = Result<UCBResponse>(new SelsCommand()).Response.Split(';', StringSplitOptions.RemoveEmptyEntries);

            Assert.Contains("101", sels);
            Assert.All(sels, sel => Assert.Contains($"sel.{sel};", settings));
        }

        [Fact]
        public void Escrow_pays_back_the_credit()
        {
            Assert.Equal("OK", Result<UCBResponse>(new EscrowCommand()).Response);
            // Escrow zeroes the board's credit for all later tests.
            Assert.Equal(0M, Cash());
        }

        [Fact]
        public void Key_presses_build_a_selection_on_the_display()
        {
            // Three keys clear the board's key buffer again, so it starts empty for each run of
            // this test; the third key shows the selection with its price in cents.
            var cents = (int)(Result<PriceResult>(new PriceCommand("103")).Amount * 100);

            var shown = "103".Select(key => Result<UCBResponse>(new KeyCommand(key)).Response).ToArray();

            Assert.Equal(new[] { "1", "10", $"103 {cents}" }, shown);
        }

        [Fact]
        public void Hex_is_written_unframed_and_times_out()
        {
            var started = DateTime.Now;

            // Hex bytes go out with no STX, so the board drops them and never answers; the command
            // fails only by timing out.
            var hex = new HexCommand("37");

            Assert.False(Send(hex));
            Assert.Null(hex.Result);
            Assert.True(DateTime.Now - started >= TimeSpan.FromMilliseconds(900));
            // The runner goes on with the next command.
            Assert.Equal(UCBMachineStatus.READY, Result<StatusResult>(new StatusCommand()).Status);
        }

        [Fact]
        public void Revision_splits_machine_and_firmware()
        {
            var revision = Result<RevisionResult>(new RevisionCommand());

            Assert.Equal("STUB1", revision.MachineId);
            Assert.Equal("1.05", revision.FirmwareRelease);
        }

        [Fact]
        public void Dex_reads_the_audit_up_to_ETX()
        {
            var audit = Result<UCBResponse>(new DexCommand()).Response;

            Assert.StartsWith("DXS*", audit);
            Assert.Contains("\r\nPA1*101*", audit);
            Assert.EndsWith("DXE*1*1\r\n", audit);
        }

        [Fact]
        public void Read_joins_every_setting_frame()
        {
            // The board sends one STX name;value CR LF frame per setting, then ETX; the joined
            // Response keeps the CR LF but no STX.
            var settings = Result<UCBResponse>(new ReadCommand()).Response;

            Assert.Contains("sel.101;", settings);
            Assert.Contains("\r\nslaves;", settings);
            Assert.DoesNotContain('\u0002', settings);
        }

        [Fact]
        public void Disabled_lists_the_disabled_selections()
        {
            // Restored in finally, since a disabled 105 would stay unavailable to later tests.
            Setting("disabled", "105");
            try
            {
                Assert.Equal("105", Result<UCBResponse>(new DisabledCommand()).Response);
            }
            finally
            {
                Setting("disabled", "");
            }
        }

        [Fact]
        public void Discount_reads_the_discount_set()
        {
            // A discount left behind would change the board's discounted price.
            Setting("discount", 10);
            try
            {
                Assert.Equal("10", Result<UCBResponse>(new DiscountCommand()).Response);
            }
            finally
            {
                Setting("discount", 0);
            }
        }

        [Fact]
        public void Events_report_a_sale_once()
        {
            // A price of 0 sells even with no credit left; reading events empties the board's
            // list, so the second read lacks the sale.
            Result<SellResult>(new SellCommand("102", 0));

            Assert.Contains("18;102", Result<EventsResult>(new EventsCommand()).Response);
            Assert.DoesNotContain("18;102", Result<EventsResult>(new EventsCommand()).Response);
        }

        [Fact]
        public void Slaves_flag_each_slave_machine()
        {
            var slaves = Result<SlaveResult>(new SlavesCommand());

            // Each character of 100 flags one slave machine, in order.
            Assert.Equal("100", slaves.Response);
            Assert.True(slaves.SlaveMachine1);
            Assert.False(slaves.SlaveMachine2);
            Assert.False(slaves.SlaveMachine3);
        }

        [Fact]
        public void Led_is_acknowledged()
        {
            Assert.Equal("OK", Result<UCBResponse>(new LedCommand(new object[] { "1;0;1" })).Response);
        }

        [Fact]
        public void MaxCredit_is_acknowledged()
        {
            Assert.Equal("OK", Result<UCBResponse>(new MaxCreditCommand(new object[] { 500, 1000 })).Response);
        }
    }
}
