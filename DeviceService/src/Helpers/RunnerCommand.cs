/*
 * A command the serial runner repeats under a name, at least Interval after LastRun.
 */
using System;

namespace DeviceService.Helpers
{
    public class RunnerCommand
    {
        public string Name { get; set; }

        public DateTime LastRun { get; set; }

        public TimeSpan Interval { get; set; }

        public iSerialCommand SerialCommand { get; set; }
    }
}
