using NLog;

namespace DeviceService.Devices
{
    public static class UCB
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns a working iUCB in every case: if the CYRILIA constructor throws, the error is
        /// logged and a MockUCB is returned instead.
        /// </summary>
        public static iUCB Factory()
        {
            iUCB instance = null;
            try
            {
                instance = new CYRILIA();
            }
            catch (System.Exception ex)
            {
                logger.Error(ex, "SensorBoard failed to initialize UCB");
                instance = new MockUCB();
            }

            return instance;
        }
    }
}
