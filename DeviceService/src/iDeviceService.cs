/*
 * Contracts for devices that can be started, stopped and asked whether they are up, and for a
 * service that holds devices looked up by type and starts and stops them together.
 */
namespace DeviceService
{
    public interface iDevice
    {
        void Start();
        void Stop();

        bool Status();
    }

    public interface iDeviceService
    {
        void AddDevice(iDevice device);
        T GetDevice<T>() where T : iDevice;

        string GetTeamViewerId();
        string GetRuntimeVersion();
        string GetFreeMemory(bool valueOnly = false);

        string GetMacAddress();
        string GetIPAddress();

        void StartAll();
        void StopAll();
    }
}
