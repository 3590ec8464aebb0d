/*
 * Sends the events query to the board and wraps the trimmed ASCII reply in an EventsResult. The
 * constructor sets a 1000 ms timeout and the framed bytes. SetResponse slices the reply, stores
 * the text and calls Complete with true, or with false when slicing fails.
 */
using DeviceService.Helpers;
using NLog;
using System;
using System.Text;

namespace DeviceService.Devices
{
    /// <summary>
    /// Reads pending board events into an EventsResult holding only the raw text.
    /// </summary>
    public class EventsCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public iUCBResponse Result { get; set; }

        public bool Etx { get { return false; } }

        public object[] Arguments { get { return null; } }

        public string Name { get { return "Events"; } }

        public EventsCommand()
        {
            timeout = 1000;
            // STX, then the ASCII text, then CR LF; no arguments are formatted into the query.
            command = Encoding.ASCII.GetBytes("\u0002events?\r\n");
        }

        public override void SetResponse(byte[] response)
        {
            Result = null;
            try
            {
                // Strips 8 leading and 2 trailing bytes; replies under 10 bytes throw and complete
                // as failed.
                byte[] resultBytes = new byte[response.Length - 10];
                Buffer.BlockCopy(response, 8, resultBytes, 0, response.Length - 10);
                string resultResponse = Encoding.ASCII.GetString(resultBytes);
                // The result type is EventsResult rather than UCBResponse, though only Response is
                // filled.
                Result = new EventsResult() { Response = resultResponse };

                Complete(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while running UCB Events Command");
                Complete(false);
            }
        }
    }
}
