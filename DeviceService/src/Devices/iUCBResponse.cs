/*
 * Common shape of a parsed board reply: its body as text.
 */
namespace DeviceService.Devices
{
    public interface iUCBResponse
    {
        string Response { get; set; }
    }

}
