/*
 * Queries the available funds and parses the reply into a FundsResult with cash and cashless
 * amounts.
 */
using DeviceService.Helpers;
using NLog;
using System;
using System.Text;

namespace DeviceService.Devices
{
    public class FundsCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public iUCBResponse Result { get; set; }

        public bool Etx { get { return false; } }

        public object[] Arguments { get { return null; } }

        public string Name { get { return "Get Funds"; } }

        public FundsCommand()
        {
            timeout = 15000;
            command = Encoding.ASCII.GetBytes("\u0002Funds?\r\n");
        }

        public override void SetResponse(byte[] response)
        {
            Result = null;
            try
            {
                // Cuts 8 leading and 2 trailing bytes, then splits the payload on ';' into cash
                // and cashless fields.
                byte[] resultBytes = new byte[response.Length - 10];
                Buffer.BlockCopy(response, 8, resultBytes, 0, response.Length - 10);
                string resultResponse = Encoding.ASCII.GetString(resultBytes);
                string[] split = resultResponse.Split(';');
                int cash = 0;
                int cashless = 0;
                // Each field is an integer divided by 100, so a payload of 250;100 gives Cash 2.50
                // and Cashless 1.00. Empty or non-numeric fields become 0, but a payload without
                // ';' has no split[1] and throws, ending in Complete(false).
                if (!String.IsNullOrEmpty(split[0]))
                {
                    if (!Int32.TryParse(split[0], out cash))
                    {
                        cash = 0;
                    }
                }
                if (!String.IsNullOrEmpty(split[1]))
                {
                    if (!Int32.TryParse(split[1], out cashless))
                    {
                        cashless = 0;
                    }
                }
                Result = new FundsResult()
                {
                    Response = resultResponse,
                    Cash = cash / 100M,
                    Cashless = cashless / 100M
                };

                Complete(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while running UCB Funds Command");
                Complete(false);
            }
        }
    }
}
