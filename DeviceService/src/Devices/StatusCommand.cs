/*
 * Queries the board's status and parses its reply into a StatusResult. The reply body is split on
 * semicolons: the first field holds a door flag and a status digit, the second the credit, and
 * later fields are tagged by their first letter. Any parse failure is logged, leaves Result null
 * and completes the command as failed.
 */
using System;
using System.Text;
using DeviceService.Helpers;
using NLog;

namespace DeviceService.Devices
{
    public class StatusCommand : SerialCommand, iSerialCommand
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public iUCBResponse Result { get; set; }

        public bool Etx => false;

        public object[] Arguments => null;

        public string Name => "Status";

        public StatusCommand()
        {
            timeout = 10000;
            // Sends STX, "status?", CR, LF; the 10-second timeout starts only when the runner
            // calls Initialize.
            command = Encoding.ASCII.GetBytes($"\u0002{Name.ToLower()}?\r\n");
        }

        public override void SetResponse(byte[] response)
        {
            Result = null;
            try
            {
                // Drops the first 8 and the last 2 bytes, so a 20-byte reply yields bytes 8 to 17.
                // A reply shorter than 10 bytes throws and completes as failed.
                var responseBytes = new byte[response.Length - 10];//skip stx, etx, 5 byte packetid, 2 byte CRC and "cr/lf"
                System.Buffer.BlockCopy(response, 8, responseBytes, 0, response.Length - 10);
                var responseData = Encoding.ASCII.GetString(responseBytes);

                var responseParts = responseData.Split(';');
                int credit = 0;
                // Credit is in hundredths, so "250" gives 2.50. Empty or non-numeric text gives 0,
                // and a missing second field throws.
                if (!string.IsNullOrEmpty(responseParts[1]) && !int.TryParse(responseParts[1], out credit))
                    credit = 0;

                var machineStatus = new StatusResult
                {
                    Response = responseData,
                    Status = CYRILIA.ParseMachineStatus(responseParts[0]?.Substring(1, 1)),
                    DoorOpen = responseParts[0]?.Substring(0, 1) == "1",
                    Credit = (decimal)credit / 100
                };

                // Fields from index 2 on are tagged by their first letter: F, H, S or R.
                for (int i = 2; i < responseParts.Length; i++)
                {
                    if (responseParts[i].StartsWith('F'))
                        machineStatus.Temperature = responseParts[i]?.Substring(1, responseParts[i].Length - 1);
                    else if (responseParts[i].StartsWith('H'))
                        machineStatus.HealthStatus = CYRILIA.ParseMachineStatus(responseParts[i]?.Substring(1, 1));
                    else if (responseParts[i].StartsWith('S'))
                        machineStatus.MotionSensorStatus = CYRILIA.ParseMachineStatus(responseParts[i]?.Substring(1, 1));
                    else if (responseParts[i].StartsWith('R'))
                    {
                        // An R field of two characters, such as "R3", carries a status digit; a
                        // longer one, such as "R12", is kept as text for a pending selection.
                        if (responseParts[i].Length == 2)
                            machineStatus.CashlessStatus = CYRILIA.ParseMachineStatus(responseParts[i]?.Substring(1, 1));
                        else
                            machineStatus.CashlessPendingSelection = responseParts[i]?.Substring(1, responseParts[i].Length - 1);
                    }
                }

                Result = machineStatus;

                Complete(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while running UCB Status command");
                Complete(false);
            }
        }
    }
}
