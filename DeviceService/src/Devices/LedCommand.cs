/*
 * Sends an LED setting to the UCB and reports OK or Error from the reply.
 */
using DeviceService.Helpers;
using NLog;
using System;
using System.Text;

namespace DeviceService.Devices
{
    public class LedCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public iUCBResponse Result { get; set; }

        public bool Etx { get { return false; } }

        public object[] Arguments { get; set; }

        public string Name { get { return "LED"; } }

        public LedCommand(object[] args)
        {
            Arguments = args;
            timeout = 1000;
            // The args array supplies the format arguments, so only its first element fills {0}:
            // args {"3"} gives 0x02, LED;3, CR LF.
            command = Encoding.ASCII.GetBytes(string.Format("\x02LED;{0}\r\n", Arguments));
        }

        public override void SetResponse(byte[] response)
        {
            Result = null;
            try
            {
                string resultResponse = Encoding.ASCII.GetString(response);
                // Any reply other than exactly 0x02 CR LF yields Error, while Complete(true) still
                // runs; only an exception reports failure.
                Result = new UCBResponse() { Response = resultResponse == "\x02\r\n" ? "OK" : "Error" };

                Complete(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while running UCB LED Command");
                Complete(false);
            }
        }
    }
}
