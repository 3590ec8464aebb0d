/*
 * Plain board reply that holds only the reply body as text.
 */
namespace DeviceService.Devices
{
    public class UCBResponse: iUCBResponse
    {
        public string Response { get; set; }

    }

}
