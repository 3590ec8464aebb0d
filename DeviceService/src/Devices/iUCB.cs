/*
 * Contract for the control board device: connect by port or by scan, report connection text, and
 * pass commands on.
 */
using DeviceService.Helpers;
using System;

namespace DeviceService.Devices
{
    public interface iUCB : iDevice
    {
        event EventHandler<string> ConnectionChanged;

        bool Available { get; }

        void RunSerial(string portName);

        void FindUCB();

        byte[] SubmitCommand(iSerialCommand command);
        void SubmitRunnerCommand(RunnerCommand command);
        void RemoveRunnerCommand(string name);
    }
}
