/*
 * Sends a key value to the board and returns the trimmed reply text as a UCBResponse. The
 * constructor formats the value into the framed command with a 3000 ms timeout. SetResponse slices
 * the reply, decodes it as ASCII and completes the command as succeeded or failed.
 */
using DeviceService.Helpers;
using NLog;
using System;
using System.Text;

namespace DeviceService.Devices
{
    /// <summary>
    /// Sends a key value to the board; uses Arguments[0] only.
    /// </summary>
    public class KeyCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public iUCBResponse Result { get; set; }

        public bool Etx { get { return false; } }

        public object[] Arguments { get; set; }

        public string Name { get { return "Key"; } }

        public KeyCommand(params object[] args)
        {
            Arguments = args;
            timeout = 3000;
            // The array is passed as the format argument list, so only Arguments[0] fills the
            // placeholder. For example, 5 gives STX "key;5" CR LF. An empty array throws
            // FormatException.
            command = Encoding.ASCII.GetBytes(string.Format("\x02key;{0}\r\n", Arguments));
        }

        public override void SetResponse(byte[] response)
        {
            Result = null;
            try
            {
                // Strips 9 leading and 2 trailing bytes; replies under 11 bytes throw and complete
                // as failed.
                byte[] resultBytes = new byte[response.Length - 11];
                Buffer.BlockCopy(response, 9, resultBytes, 0, response.Length - 11);
                string resultResponse = Encoding.ASCII.GetString(resultBytes);
                Result = new UCBResponse() { Response = resultResponse };

                Complete(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while running UCB Key Command");
                Complete(false);
            }
        }
    }
}
