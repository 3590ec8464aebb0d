/*
 * Asks for a selection's price and parses the reply into a PriceResult holding price, discounted
 * price, machine status and credit.
 */
using DeviceService.Helpers;
using NLog;
using System;
using System.Text;

namespace DeviceService.Devices
{
    public class PriceCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public iUCBResponse Result { get; set; }

        public bool Etx { get { return false; } }

        public object[] Arguments { get; set; }

        public string Name { get { return "Read Selection Price"; } }

        public PriceCommand(params object[] args)
        {
            Arguments = args;
            timeout = 1000;
            // Only the first argument is used, and it is written directly after price? as the
            // selection.
            command = Encoding.ASCII.GetBytes(string.Format("\x02price?{0}\r\n", Arguments));
        }

        public override void SetResponse(byte[] response)
        {
            Result = null;
            try
            {
                // Skips 7 leading and 2 trailing bytes; the payload is expected to hold four ';'
                // fields: price, discounted price, status and credit.
                byte[] resultBytes = new byte[response.Length - 9];
                Buffer.BlockCopy(response, 7, resultBytes, 0, response.Length - 9);
                string resultResponse = Encoding.ASCII.GetString(resultBytes);
                string[] split = resultResponse.Split(';');
                int price = 0;
                int discountedPrice = 0;
                int credit = 0;
                if (!String.IsNullOrEmpty(split[0]))
                {
                    if (!Int32.TryParse(split[0], out price))
                    {
                        price = 0;
                    }
                }
                if (!String.IsNullOrEmpty(split[1]))
                {
                    if (!Int32.TryParse(split[1], out discountedPrice))
                    {
                        discountedPrice = 0;
                    }
                }
                // Credit is read from the fourth field; a payload with fewer than four fields
                // makes an index throw, and the catch reports Complete(false).
                if (!String.IsNullOrEmpty(split[3]))
                {
                    if (!Int32.TryParse(split[3], out credit))
                    {
                        credit = 0;
                    }
                }
                // Money fields are divided by 100, so fields 150, 120 and 300 give 1.50, 1.20 and
                // 3.00. Only the second character of the third field goes to ParseMachineStatus,
                // so a field shorter than two characters throws.
                Result = new PriceResult()
                {
                    Response = resultResponse,
                    Amount = price / 100M,
                    Discounted = discountedPrice / 100M,
                    Status = CYRILIA.ParseMachineStatus(split[2]?.Substring(1, 1)),
                    Credit = credit / 100M
                };

                Complete(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while running UCB Price Command");
                Complete(false);
            }
        }
    }
}
