/*
 * Contract the serial runner uses to send a command, arm its timeout, deliver a reply and complete
 * it, plus the result and framing flag the device reads.
 */
using DeviceService.Devices;
using System;

namespace DeviceService.Helpers
{
    public interface iSerialCommand
    {
        event EventHandler<bool> CommandComplete;
        iUCBResponse Result { get; }
        bool Etx { get; }
        object[] Arguments { get; }
        string Name { get; }

        void Initialize();

        byte[] GetCommand();

        byte[] GetResponse();

        void SetResponse(byte[] response);

        int GetTimeout();

        void Complete(bool success);
    }
}
