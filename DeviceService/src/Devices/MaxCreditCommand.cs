/*
 * Sets the maximum credit from up to two values and reports OK or Error from the reply.
 */
using DeviceService.Helpers;
using NLog;
using System;
using System.Text;

namespace DeviceService.Devices
{
    public class MaxCreditCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public iUCBResponse Result { get; set; }

        public bool Etx { get { return false; } }

        public object[] Arguments { get; set; }

        public string Name { get { return "Max Credit"; } }

        public MaxCreditCommand(object[] args)
        {
            Arguments = args;
            timeout = 1000;
            // args must not be null, since its Length is read. Two values fill both fields, e.g.
            // {500, 200} gives MAXCREDIT;500;200; one value leaves the second field at 0; none, or
            // more than two, sends MAXCREDIT;0;0.
            if (Arguments.Length == 2)
            {
                command = Encoding.ASCII.GetBytes(string.Format("\x02MAXCREDIT;{0};{1}\r\n", Arguments));
            }
            else if (Arguments.Length == 1)
            {
                command = Encoding.ASCII.GetBytes(string.Format("\x02MAXCREDIT;{0};0\r\n", Arguments));
            }
            else
            {
                command = Encoding.ASCII.GetBytes(string.Format("\x02MAXCREDIT;0;0\r\n", Arguments));
            }
        }

        public override void SetResponse(byte[] response)
        {
            Result = null;
            try
            {
                string resultResponse = Encoding.ASCII.GetString(response);
                // Any reply other than exactly 0x02 CR LF is reported as Error, but the command
                // still completes with true.
                Result = new UCBResponse() { Response = resultResponse == "\x02\r\n" ? "OK" : "Error" };

                Complete(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while running UCB Max Credit Command");
                Complete(false);
            }
        }
    }
}
