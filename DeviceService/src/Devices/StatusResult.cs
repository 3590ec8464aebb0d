/*
 * Status reply: machine, motion sensor, cashless and health statuses, the door state, credit, the
 * pending cashless selection, the temperature as text and the hot forced programming mode flag.
 */
using DeviceService.Helpers;

namespace DeviceService.Devices
{
    public class StatusResult : iUCBResponse
    {
        public string Response { get; set; }

        public UCBMachineStatus Status { get; set; }

        public bool DoorOpen { get; set; }

        public decimal Credit { get; set; }

        public UCBMachineStatus MotionSensorStatus { get; set; }

        public UCBMachineStatus CashlessStatus { get; set; }

        public string CashlessPendingSelection { get; set; }

        public string Temperature { get; set; }

        public UCBMachineStatus HealthStatus { get; set; }

        public bool HotForcedProgrammingMode { get; set; }
    }
}
