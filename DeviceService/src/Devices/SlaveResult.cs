/*
 * Slave list reply: one flag per slave position plus the trimmed payload text.
 */
using DeviceService.Helpers;

namespace DeviceService.Devices
{
    public class SlaveResult : iUCBResponse
    {
        public bool SlaveMachine1 { get; set; }
        public bool SlaveMachine2 { get; set; }
        public bool SlaveMachine3 { get; set; }
        public string Response { get; set; }
    }
}
