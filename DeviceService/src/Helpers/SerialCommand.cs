/*
 * Base for serial commands: it holds the bytes to send, the reply and a timeout, and completes at
 * most once per Initialize. Initialize arms a timer that completes the command as failed, and
 * SetResponse completes it as successful. Whichever comes first raises CommandComplete and then
 * releases any thread blocked in GetResponse.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Timers;
using DeviceService.Devices;

namespace DeviceService.Helpers
{
    public abstract class SerialCommand
    {
        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private int complete = 0;

        private System.Timers.Timer timer = new System.Timers.Timer();
        protected AutoResetEvent completed = new AutoResetEvent(false);

        protected byte[] response;
        protected int timeout;
        protected byte[] command;

        public event EventHandler<bool> CommandComplete;

        /// <summary>
        /// Must run before each send, since it clears the complete flag. With timeout 0 no timer is
        /// armed, and the command ends only when something calls Complete.
        /// </summary>
        public virtual void Initialize()
        {
            response = null;
            completed.Reset();
            complete = 0;

            if (timeout > 0)
            {
                timer.Interval = timeout;
                timer.Elapsed += Timer_Elapsed;
                timer.Start();
            }
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Complete(false);
        }

        public byte[] GetCommand()
        {
            return command;
        }

        /// <summary>
        /// Has no time limit of its own: it blocks until Complete runs, then returns whatever
        /// response holds, which is null after a timeout.
        /// </summary>
        public byte[] GetResponse()
        {
            completed.WaitOne();
            return response;
        }

        public virtual void SetResponse(byte[] response)
        {
            this.response = response;
            Complete(true);
        }

        public int GetTimeout()
        {
            return timeout;
        }

        /// <summary>
        /// The complete flag makes later calls do nothing, so a late response after a timeout, or
        /// the reverse, is ignored; it is taken atomically, since the two can race.
        /// </summary>
        public void Complete(bool success)
        {
            if (Interlocked.Exchange(ref complete, 1) == 0)
            {
                if (timeout > 0)
                {
                    timer.Elapsed -= Timer_Elapsed;
                    timer.Stop();
                }

                // CommandComplete is raised before the wait handle is set, so the runner's handler
                // runs before a waiter in GetResponse resumes.
                CommandComplete?.Invoke(this, success);

                completed.Set();
            }
        }

        /// <summary>
        /// XOR of all bytes: {0x01, 0x03} gives 0x02, and an empty array gives 0.
        /// </summary>
        public static byte CalculateLRC(byte[] bytes)
        {
            byte LRC = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                LRC ^= bytes[i];
            }
            return LRC;
        }


    }
}
