using DeviceService.Helpers;

namespace DeviceService.Devices
{
    /// <summary>
    /// Sell reply: the raw payload, the status, credit divided by 100, and a secondary status that
    /// only some replies set.
    /// </summary>
    public class SellResult : iUCBResponse
    {
        public string Response { get; set; }
        public UCBMachineStatus Status { get; set; }

        public decimal Credit { get; set; }

        public UCBMachineStatus SecondaryStatus { get; set; }


    }
}
