/*
 * Reads the UCB revision and splits it into machine ID and firmware release.
 */
using DeviceService.Helpers;
using NLog;
using System;
using System.Text;

namespace DeviceService.Devices
{
    public class RevisionCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public iUCBResponse Result { get; set; }

        public bool Etx { get { return false; } }

        public object[] Arguments { get { return null; } }

        public string Name { get { return "Read UCB Revision"; } }

        public RevisionCommand()
        {
            timeout = 1000;
            command = Encoding.ASCII.GetBytes("\x02REV?\r\n");
        }

        public override void SetResponse(byte[] response)
        {
            Result = null;
            try
            {
                // Always copies exactly 10 bytes starting at index 5, whatever the reply length; a
                // reply shorter than 15 bytes makes BlockCopy throw, and the command completes
                // with false.
                int length = 10;
                byte[] resultBytes = new byte[length];
                Buffer.BlockCopy(response, 5, resultBytes, 0, length);
                string resultResponse = Encoding.ASCII.GetString(resultBytes);
                // Text before the first '-' becomes the machine ID and the next part the firmware
                // release; text without a '-' has no split[1], which throws and completes with
                // false.
                string[] split = resultResponse.Split('-');
                Result = new RevisionResult()
                {
                    Response = resultResponse,
                    MachineId = split[0] ?? string.Empty,
                    FirmwareRelease = split[1] ?? string.Empty
                };

                Complete(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while running UCB Revision Command");
                Complete(false);
            }
        }
    }
}
