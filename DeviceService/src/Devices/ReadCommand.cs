/*
 * Reads the UCB settings as text; like the DEX command it has Etx true and a 20000 timeout.
 */
using DeviceService.Helpers;
using NLog;
using System;
using System.Text;

namespace DeviceService.Devices
{
    public class ReadCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public iUCBResponse Result { get; set; }

        public bool Etx { get { return true; } }

        public object[] Arguments { get { return null; } }

        public string Name { get { return "Read Settings"; } }

        public ReadCommand()
        {
            timeout = 20000;
            command = Encoding.ASCII.GetBytes("\x02read?\r\n");
        }

        public override void SetResponse(byte[] response)
        {
            Result = null;
            try
            {
                // Drops the first and last byte, then removes every 0x02 left inside, so a reply
                // made of several 0x02-framed parts becomes one string. A reply shorter than two
                // bytes throws and ends in Complete(false).
                byte[] resultBytes = new byte[response.Length - 2];
                Buffer.BlockCopy(response, 1, resultBytes, 0, response.Length - 2);
                string resultResponse = Encoding.ASCII.GetString(resultBytes);
                Result = new UCBResponse() { Response = resultResponse.Replace("\x02", string.Empty) };

                Complete(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while running UCB Read Command");
                Complete(false);
            }
        }
    }
}
