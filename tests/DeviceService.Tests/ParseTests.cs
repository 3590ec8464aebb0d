/*
 * Checks the DeviceService serial commands against fixed ASCII frames. Each command's GetCommand
 * bytes must equal an expected request, and each reply fed through SetResponse must raise
 * CommandComplete with the expected flag and leave the expected Result. Parsed is the one path
 * every reply test takes. Failed parses must leave Result null, while acknowledgements complete
 * either way and report OK or Error. The static helpers for status digits, LRC and hex printing
 * are checked on their own.
 */
using System;
using System.Text;
using DeviceService.Devices;
using DeviceService.Helpers;
using Xunit;

namespace DeviceService.Tests
{
    /// <summary>
    /// The rules of the requests the commands write and of the replies they parse.
    /// </summary>
    public class ParseTests
    {
        /// <summary>
        /// The handler is attached before SetResponse, so completed is only set if the event fires
        /// during that call. If the event never fires, completed stays null and the assert fails,
        /// just as it does for a wrong flag.
        /// </summary>
        private static iSerialCommand Parsed(iSerialCommand command, string reply, bool success = true)
        {
            bool? completed = null;
            command.CommandComplete += (sender, ok) => completed = ok;
            command.SetResponse(Encoding.ASCII.GetBytes(reply));
            Assert.Equal(success, completed);
            return command;
        }

        /// <summary>
        /// Most frames are STX, text, then CR LF, but HexCommand writes its text bare. The
        /// MaxCreditCommand rows show missing arguments filled with 0: one argument gives 5;0 and
        /// none gives 0;0.
        /// </summary>
        public static TheoryData<iSerialCommand, string> Requests => new TheoryData<iSerialCommand, string>
        {
            { new StatusCommand(), "\u0002status?\r\n" },
            { new FundsCommand(), "\u0002Funds?\r\n" },
            { new SelsCommand(), "\u0002sels?\r\n" },
            { new PriceCommand("101"), "\u0002price?101\r\n" },
            { new SellCommand("101"), "\u0002sell;101\r\n" },
            { new SellCommand("101", 150), "\u0002sell;101;150\r\n" },
            { new EscrowCommand(), "\u0002escrow\r\n" },
            { new KeyCommand('7'), "\u0002key;7\r\n" },
            { new UCBSettingCommand(new object[] { "sel.101", 150 }), "\u0002sel.101;150\r\n" },
            { new HexCommand("37"), "37" },
            { new RevisionCommand(), "\u0002REV?\r\n" },
            { new DexCommand(), "\u0002DEX?\r\n" },
            { new ReadCommand(), "\u0002read?\r\n" },
            { new DisabledCommand(), "\u0002disabled?\r\n" },
            { new DiscountCommand(), "\u0002discount?\r\n" },
            { new EventsCommand(), "\u0002events?\r\n" },
            { new SlavesCommand(), "\u0002slaves?\r\n" },
            { new LedCommand(new object[] { "1" }), "\u0002LED;1\r\n" },
            { new MaxCreditCommand(new object[] { 5, 6 }), "\u0002MAXCREDIT;5;6\r\n" },
            { new MaxCreditCommand(new object[] { 5 }), "\u0002MAXCREDIT;5;0\r\n" },
            { new MaxCreditCommand(new object[0]), "\u0002MAXCREDIT;0;0\r\n" },
        };

        [Theory]
        [MemberData(nameof(Requests))]
        public void Each_command_writes_its_request(iSerialCommand command, string request)
        {
            Assert.Equal(request, Encoding.ASCII.GetString(command.GetCommand()));
        }

        [Fact]
        public void Status_reads_door_status_credit_and_tagged_fields()
        {
            // Traced: the field 11 is expected to give both an open door and READY_EXACT_CHANGE,
            // 250 cents becomes 2.50, and the F, H, S and R tags fill temperature, health, motion
            // sensor and cashless status.
            var status = (StatusResult)Parsed(new StatusCommand(), "\u0002status;11;250;F-4;H2;S6;R1\r\n").Result;
            Assert.True(status.DoorOpen);
            Assert.Equal(UCBMachineStatus.READY_EXACT_CHANGE, status.Status);
            Assert.Equal(2.50M, status.Credit);
            Assert.Equal("-4", status.Temperature);
            Assert.Equal(UCBMachineStatus.SELECTION_START_MOTOR_START_MOVING, status.HealthStatus);
            Assert.Equal(UCBMachineStatus.SELECTION_NOT_AVAILABLE, status.MotionSensorStatus);
            Assert.Equal(UCBMachineStatus.READY_EXACT_CHANGE, status.CashlessStatus);

            // A longer R field is the pending cashless selection; an unreadable credit is zero.
            status = (StatusResult)Parsed(new StatusCommand(), "\u0002status;0x;abc;R105\r\n").Result;
            // Unreadable status and credit fields fall back to UNKNOWN and 0 instead of failing
            // the reply.
            Assert.Equal(UCBMachineStatus.UNKNOWN, status.Status);
            Assert.Equal(0M, status.Credit);
            Assert.Equal("105", status.CashlessPendingSelection);
        }

        [Fact]
        public void Amounts_in_cents_become_currency_and_unreadable_ones_zero()
        {
            // Cash comes first and cashless second, both in cents. The unreadable x gives 0, while
            // a reply with only one amount fails (see Unparsable).
            var funds = (FundsResult)Parsed(new FundsCommand(), "\u0002credit;250;x\r\n").Result;
            Assert.Equal(2.50M, funds.Cash);
            Assert.Equal(0M, funds.Cashless);

            // The empty discounted field reads as 0, S6 is the status and the last field, 75
            // cents, is the credit 0.75.
            var price = (PriceResult)Parsed(new PriceCommand("101"), "\u0002price;150;;S6;75\r\n").Result;
            Assert.Equal(1.50M, price.Amount);
            Assert.Equal(0M, price.Discounted);
            Assert.Equal(UCBMachineStatus.SELECTION_NOT_AVAILABLE, price.Status);
            Assert.Equal(0.75M, price.Credit);

            // A status tag, credit in cents, then a second tag: S7, 40 and S1 give insufficient
            // funds, 0.40 and READY_EXACT_CHANGE.
            var sale = (SellResult)Parsed(new SellCommand("101"), "\u0002result;S7;40;S1\r\n").Result;
            Assert.Equal(UCBMachineStatus.SELECTION_ISUFFICIENT_FUNDS, sale.Status);
            Assert.Equal(0.40M, sale.Credit);
            Assert.Equal(UCBMachineStatus.READY_EXACT_CHANGE, sale.SecondaryStatus);
        }

        /// <summary>
        /// The funds, price and sell rows have fewer fields than the successful replies above, the
        /// key reply has an empty field, and DexCommand gets a lone 0x03 byte.
        /// </summary>
        public static TheoryData<iSerialCommand, string> Unparsable => new TheoryData<iSerialCommand, string>
        {
            { new StatusCommand(), "\u0002status;00\r\n" },
            { new FundsCommand(), "\u0002credit;250\r\n" },
            { new PriceCommand("101"), "\u0002price;150;120;S0\r\n" },
            { new SellCommand("101"), "\u0002result;S3;40\r\n" },
            { new KeyCommand('1'), "\u0002key;\r\n" },
            { new RevisionCommand(), "\u0002REV;STUB1_1.05\r\n" },
            { new SlavesCommand(), "\u0002slaves;1101\r\n" },
            { new DexCommand(), "\u0003" },
        };

        [Theory]
        [MemberData(nameof(Unparsable))]
        public void A_reply_that_does_not_parse_completes_as_failed(iSerialCommand command, string reply)
        {
            Assert.Null(Parsed(command, reply, success: false).Result);
        }

        [Fact]
        public void Acknowledgements_are_OK_only_for_a_bare_frame()
        {
            // These complete as successful in every case, so Result is never null. Only STX
            // directly followed by CR LF is OK; any text in between, or a missing STX, gives
            // Error.
            Assert.Equal("OK", Parsed(new EscrowCommand(), "\u0002\r\n").Result.Response);
            Assert.Equal("Error", Parsed(new EscrowCommand(), "\u0002escrow\r\n").Result.Response);
            Assert.Equal("Error", Parsed(new LedCommand(new object[] { "1" }), "\u0002x\r\n").Result.Response);
            Assert.Equal("Error", Parsed(new MaxCreditCommand(new object[0]), "\r\n").Result.Response);
        }

        [Theory]
        [InlineData("0", UCBMachineStatus.READY)]
        [InlineData("7", UCBMachineStatus.SELECTION_ISUFFICIENT_FUNDS)]
        [InlineData("x", UCBMachineStatus.UNKNOWN)]
        public void ParseMachineStatus_reads_a_status_digit(string word, UCBMachineStatus status)
        {
            // Anything that is not a known digit maps to UNKNOWN rather than throwing.
            Assert.Equal(status, CYRILIA.ParseMachineStatus(word));
        }

        [Fact]
        public void CalculateLRC_xors_every_byte()
        {
            // 0x02 ^ 0x41 = 0x43, then 0x43 ^ 0x03 = 0x40. Equal bytes cancel to 0, and an empty
            // array keeps the starting value 0.
            Assert.Equal(0x40, SerialCommand.CalculateLRC(new byte[] { 0x02, 0x41, 0x03 }));
            Assert.Equal(0, SerialCommand.CalculateLRC(new byte[] { 0x5A, 0x5A }));
            Assert.Equal(0, SerialCommand.CalculateLRC(Array.Empty<byte>()));
        }

        [Fact]
        public void PrintByteArray_gives_lowercase_hex_pairs()
        {
            // Pairs are separated by single spaces with none trailing, and null gives an empty
            // string.
            Assert.Equal("02 0d 0a ff", SerialCommandRunner.PrintByteArray(new byte[] { 0x02, 0x0D, 0x0A, 0xFF }));
            Assert.Equal(string.Empty, SerialCommandRunner.PrintByteArray(null));
        }
    }
}
