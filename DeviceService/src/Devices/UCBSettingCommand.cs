/*
 * Sends a setting to the board as two semicolon-joined arguments, with a one-second timeout. The
 * reply is framed and trimmed as in StatusCommand, and its body is kept as plain text in a
 * UCBResponse.
 */
using System;
using System.Text;
using DeviceService.Helpers;
using NLog;

namespace DeviceService.Devices
{
    public class UCBSettingCommand : SerialCommand, iSerialCommand
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public iUCBResponse Result { get; set; }
        public bool Etx => false;

        public object[] Arguments { get; set; }

        public string Name => "UCB Setting";

        public UCBSettingCommand(object[] args)
        {
            Arguments = args;

            timeout = 1000;
            // The array fills {0} and {1}, so ["A", 5] sends STX, "A;5", CR, LF; fewer than two
            // arguments makes string.Format throw here.
            command = Encoding.ASCII.GetBytes(string.Format("\u0002{0};{1}\r\n", Arguments));
        }

        public override void SetResponse(byte[] response)
        {
            Result = null;
            try
            {
                // The same trim of 8 leading and 2 trailing bytes; a reply under 10 bytes
                // completes as failed.
                var responseBytes = new byte[response.Length - 10];//skip stx, etx, 5 byte packetid, 2 byte CRC and "cr/lf"
                Buffer.BlockCopy(response, 8, responseBytes, 0, response.Length - 10);
                var responseData = Encoding.ASCII.GetString(responseBytes);

                Result = new UCBResponse()
                {
                    Response = responseData,
                };

                Complete(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while running UCB Setting Command");
                Complete(false);
            }
        }
    }
}
