/*
 * Funds reply: the raw payload text plus cash and cashless amounts already divided by 100.
 */
using DeviceService.Helpers;

namespace DeviceService.Devices
{
    public class FundsResult : iUCBResponse
    {
        public string Response { get; set; }
        public decimal Cash { get; set; }
        public decimal Cashless { get; set; }
    }
}
