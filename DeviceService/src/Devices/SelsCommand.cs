/*
 * Reads the selections list and keeps the middle of the reply as text.
 */
using DeviceService.Helpers;
using NLog;
using System;
using System.Text;

namespace DeviceService.Devices
{
    public class SelsCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public iUCBResponse Result { get; set; }

        public bool Etx { get { return false; } }

        public object[] Arguments { get { return null; } }

        public string Name { get { return "Read Selections"; } }

        public SelsCommand()
        {
            timeout = 1000;
            command = Encoding.ASCII.GetBytes("\x02sels?\r\n");
        }

        public override void SetResponse(byte[] response)
        {
            Result = null;
            try
            {
                // Skips 6 leading and 2 trailing bytes, so a 10-byte reply yields the 2 bytes at
                // indices 6 and 7. A reply shorter than 8 bytes throws and ends in
                // Complete(false).
                byte[] resultBytes = new byte[response.Length - 8];
                Buffer.BlockCopy(response, 6, resultBytes, 0, response.Length - 8);
                string resultResponse = Encoding.ASCII.GetString(resultBytes);
                Result = new UCBResponse() { Response = resultResponse };

                Complete(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while running UCB Selections (Sels) Command");
                Complete(false);
            }
        }
    }
}
