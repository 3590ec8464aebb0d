namespace SerialPortTester.ViewModels
{
    /// <summary>
    /// One line of the log window
    /// </summary>
    public class StatusItem
    {
        public string StatusTextItem { get; set; }
    }
}
