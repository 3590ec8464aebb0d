/*
 * Sends a sell request for a selection, with an optional second value, and parses the reply into
 * status, credit and an optional secondary status.
 */
using DeviceService.Helpers;
using NLog;
using System;
using System.Text;

namespace DeviceService.Devices
{
    public class SellCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public iUCBResponse Result { get; set; }

        public bool Etx { get { return false; } }

        public object[] Arguments { get; set; }

        public string Name { get { return "Sell"; } }

        public SellCommand(params object[] args)
        {
            Arguments = args;
            timeout = 10000;
            // Two or more arguments fill both fields and any beyond the second are dropped; a
            // single argument sends only sell;{0}.
            if (Arguments.Length > 1)
            {
                command = Encoding.ASCII.GetBytes(string.Format("\x02sell;{0};{1}\r\n", Arguments));
            }
            else
            {
                command = Encoding.ASCII.GetBytes(string.Format("\x02sell;{0}\r\n", Arguments));
            }
        }

        public override void SetResponse(byte[] response)
        {
            Result = null;
            try
            {
                // Skips 8 leading and 2 trailing bytes; the payload needs at least three ';'
                // fields (status, credit, secondary status), or an index throws and the catch
                // completes with false.
                byte[] resultBytes = new byte[response.Length - 10];
                Buffer.BlockCopy(response, 8, resultBytes, 0, response.Length - 10);
                string resultResponse = Encoding.ASCII.GetString(resultBytes);
                string[] split = resultResponse.Split(';');
                int credit = 0;
                if (!string.IsNullOrEmpty(split[1]))
                {
                    if (!Int32.TryParse(split[1], out credit))
                    {
                        credit = 0;
                    }
                }
                // Credit is divided by 100, so 250 gives 2.50; the status comes from the second
                // character of the first field.
                SellResult sellResult = new SellResult()
                {
                    Response = resultResponse,
                    Status = CYRILIA.ParseMachineStatus(split[0]?.Substring(1, 1)),
                    Credit = credit / 100M
                };

                // The secondary status is set only when the third field contains S; otherwise it
                // keeps the enum's default value.
                if (split[2] != null && split[2].Contains("S"))
                {
                    sellResult.SecondaryStatus = CYRILIA.ParseMachineStatus(split[2]?.Substring(1, 1));
                }
                Result = sellResult;

                Complete(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while running UCB Sell Command");
                Complete(false);
            }
        }
    }
}
