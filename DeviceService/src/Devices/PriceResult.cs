/*
 * Price reply: the raw payload, amounts divided by 100, and the machine status parsed from it.
 */
using DeviceService.Helpers;

namespace DeviceService.Devices
{
    public class PriceResult : iUCBResponse
    {
        public string Response { get; set; }
        public decimal Amount { get; set; }
        public decimal Discounted { get; set; }
        public UCBMachineStatus Status { get; set; }
        public decimal Credit { get; set; }
    }
}
