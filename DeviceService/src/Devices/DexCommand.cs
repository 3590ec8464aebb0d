/*
 * Requests a DEX read over the serial link and returns the reply as plain text; it is one of two
 * commands here with Etx true and a 20000 timeout.
 */
using DeviceService.Helpers;
using NLog;
using System;
using System.Text;

namespace DeviceService.Devices
{
    public class DexCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public iUCBResponse Result { get; set; }

        public bool Etx { get { return true; } }

        public object[] Arguments { get { return null; } }

        public string Name { get { return "Read DEX"; } }

        public DexCommand()
        {
            timeout = 20000;
            command = Encoding.ASCII.GetBytes("\u0002DEX?\r\n");
        }

        public override void SetResponse(byte[] response)
        {
            Result = null;
            try
            {
                // Drops the first and last byte and keeps the rest, so a 10-byte reply yields the
                // 8 bytes from index 1. A null reply or one shorter than two bytes throws, and the
                // catch reports Complete(false).
                byte[] resultBytes = new byte[response.Length - 2];
                Buffer.BlockCopy(response, 1, resultBytes, 0, response.Length - 2);
                string resultResponse = Encoding.ASCII.GetString(resultBytes);
                Result = new UCBResponse() { Response = resultResponse };

                Complete(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while running UCB DEX Command");
                Complete(false);
            }
        }
    }
}
