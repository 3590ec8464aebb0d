/*
 * Implements iUCB with no behaviour: it reports available and healthy, returns null from both
 * SubmitCommand overloads and never raises ConnectionChanged. UCB.Factory returns it when the
 * CYRILIA constructor throws.
 */
using DeviceService.Helpers;
using System;

namespace DeviceService.Devices
{
    public class MockUCB : iUCB
    {
        public bool Available => true;

        public event EventHandler<string> ConnectionChanged;

        public iUCBResponse SubmitCommand(iUCBCommand command)
        {
            return null;
        }

        public byte[] SubmitCommand(iSerialCommand command)
        {
            return null;
        }

        public void SubmitRunnerCommand(RunnerCommand command)
        {
        }

        public void RemoveRunnerCommand(string name)
        {
        }

        public void Start()
        {
        }

        public bool Status()
        {
            return true;
        }

        public void Stop()
        {
        }

        public void RunSerial(string portName)
        {
        }

        public void FindUCB()
        {
        }
    }
}
