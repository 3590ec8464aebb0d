/*
 * Contract for a text-built board command exposing its name, timing flags, parameters, raw reply
 * and parsed result.
 */
namespace DeviceService.Devices
{
    public interface iUCBCommand
    {
        string Name { get; set; }
        bool Completed { get; set; }

        int Timeout { get; set; }
        bool TimedOut { get; set; }
        bool Etx { get; set; }

        int GetTimeout();
        string GetCommand();
        bool SetParams(object[] objParams);
        bool SetResponse(byte[] response);
        iUCBResponse GetResult();
    }
}
