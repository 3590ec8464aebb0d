/*
 * Reads which of three slave machines are present and returns one flag for each.
 */
using DeviceService.Helpers;
using NLog;
using System;
using System.Text;

namespace DeviceService.Devices
{
    public class SlavesCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public iUCBResponse Result { get; set; }

        public bool Etx { get { return false; } }

        public object[] Arguments { get { return null; } }

        public string Name { get { return "Read Slave Machine List"; } }

        public SlavesCommand()
        {
            timeout = 1000;
            command = Encoding.ASCII.GetBytes("\x02slaves?\r\n");
        }

        public override void SetResponse(byte[] response)
        {
            Result = null;
            try
            {
                bool[] bools = new bool[3];
                // Skips 8 leading and 2 trailing bytes, then trims surrounding whitespace before
                // reading the flags.
                byte[] resultBytes = new byte[response.Length - 10];
                Buffer.BlockCopy(response, 8, resultBytes, 0, response.Length - 10);
                string resultResponse = Encoding.ASCII.GetString(resultBytes);
                resultResponse = resultResponse.Trim();
                // Each character maps to one flag, true only for '1': 101 makes slaves 1 and 3
                // true and slave 2 false. Fewer than three characters leave the rest false; more
                // than three go past the array, and the catch completes with false.
                for (int i = 0; i < resultResponse.Length; i++)
                {
                    bools[i] = resultResponse[i] == '1';
                }
                Result = new SlaveResult()
                {
                    SlaveMachine1 = bools[0],
                    SlaveMachine2 = bools[1],
                    SlaveMachine3 = bools[2],
                    Response = resultResponse

                };

                Complete(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while running UCB Slaves Command");
                Complete(false);
            }
        }
    }
}
