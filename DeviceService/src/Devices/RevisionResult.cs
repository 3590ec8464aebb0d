/*
 * Revision reply: the 10-character text and its two '-'-separated parts.
 */
using DeviceService.Helpers;

namespace DeviceService.Devices
{
    public class RevisionResult : iUCBResponse
    {
        public string Response { get; set; }
        public string MachineId { get; set; }

        public string FirmwareRelease { get; set; }
    }
}
