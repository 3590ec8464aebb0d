/*
 * Abstract base for commands whose text comes from GetCommand. It holds parameters, timing flags
 * and the raw reply. SetResponse stores the reply, marks the command completed and signals the
 * commandTimeout event for whoever waits on it.
 */
using DeviceService.Helpers;
using NLog;
using System.Threading;

namespace DeviceService.Devices
{
    public abstract class UCBCommand
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();
        protected byte[] response;
        protected object[] objParams;
        protected AutoResetEvent commandTimeout;

        public int Timeout { get; set; }
        public bool TimedOut { get; set; }
        public bool Completed { get; set; }
        public string Name { get; set; }
        public bool Etx { get; set; }

        public int GetTimeout()
        {
            return Timeout;
        }

        public bool SetParams(object[] objParams)
        {
            this.objParams = objParams;
            return true;
        }

        public virtual bool SetResponse(byte[] response)
        {
            this.response = response;
            Completed = true;
            commandTimeout.Set();
            return true;
        }

        public abstract string GetCommand();
    }
}
