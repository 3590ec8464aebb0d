/*
 * Sends the escrow command and reduces the reply to OK or Error.
 */
using DeviceService.Helpers;
using NLog;
using System;
using System.Text;

namespace DeviceService.Devices
{
    public class EscrowCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public iUCBResponse Result { get; set; }

        public bool Etx { get { return false; } }

        public object[] Arguments { get { return null; } }

        public string Name { get { return "Escrow"; } }

        public EscrowCommand()
        {
            timeout = 1000;
            command = Encoding.ASCII.GetBytes("\u0002escrow\r\n");
        }

        public override void SetResponse(byte[] response)
        {
            Result = null;
            try
            {
                string resultResponse = Encoding.ASCII.GetString(response);
                // Only a reply that is exactly 0x02 followed by CR LF counts as OK; any other text
                // gives Error, yet Complete(true) still runs, so only an exception, such as from a
                // null reply, reports failure.
                Result = new UCBResponse() { Response = resultResponse == "\x02\r\n" ? "OK" : "Error" };

                Complete(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while running UCB Escrow Command");
                Complete(false);
            }
        }
    }
}
