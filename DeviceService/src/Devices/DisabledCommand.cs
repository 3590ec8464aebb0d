/*
 * Asks the UCB for its disabled selections and keeps the middle of the reply as text.
 */
using DeviceService.Helpers;
using NLog;
using System;
using System.Text;

namespace DeviceService.Devices
{
    public class DisabledCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public iUCBResponse Result { get; set; }

        public bool Etx { get { return false; } }

        public object[] Arguments { get { return null; } }

        public string Name { get { return "Read Disabled Selections"; } }

        public DisabledCommand()
        {
            timeout = 1000;
            command = Encoding.ASCII.GetBytes("\u0002disabled?\r\n");
        }

        public override void SetResponse(byte[] response)
        {
            Result = null;
            try
            {
                // Skips 10 leading and 2 trailing bytes, so a 15-byte reply yields the 3 bytes at
                // indices 10 to 12. A reply shorter than 12 bytes throws and ends in
                // Complete(false).
                byte[] resultBytes = new byte[response.Length - 12];
                Buffer.BlockCopy(response, 10, resultBytes, 0, response.Length - 12);
                string resultResponse = Encoding.ASCII.GetString(resultBytes);
                Result = new UCBResponse() { Response = resultResponse };

                Complete(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while running UCB Disabled Command");
                Complete(false);
            }
        }
    }
}
