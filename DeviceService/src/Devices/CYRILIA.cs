/*
 * Connects to a control board over a serial port and passes commands to it through a
 * SerialCommandRunner. A port is chosen either directly with RunSerial, or by FindUCB, which lists
 * candidate ports and hands them to TryPorts; TryPorts sends a status query on each port until one
 * reports a ready state. Both paths share one SerialPort and one runner, and they stop any earlier
 * runner before touching the port. Both report progress as text through ConnectionChanged, built
 * up in a shared StringBuilder. Once Available is true, SubmitCommand, SubmitRunnerCommand and
 * RemoveRunnerCommand forward work to the runner.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DeviceService.Helpers;
using System.Runtime.InteropServices;

namespace DeviceService.Devices
{
    /// <summary>
    /// VE Universal Control Board
    /// </summary>
    public class CYRILIA : iUCB
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The one port object, reused across connections by changing PortName. It is set to null
        /// after a failed open or probe, so the next attempt builds a fresh one with the default
        /// settings.
        /// </summary>
        private SerialPort sp;
        /// <summary>
        /// Runner that does the reads and writes on sp while connected. It is replaced on each
        /// successful connect and stopped before the port is closed or probed.
        /// </summary>
        private SerialCommandRunner scr;

        public event EventHandler<string> ConnectionChanged;

        private const string deviceName = "VE Universal Control Board";
        public const int DefaultBaudRate = 9600;
        public const int DefaultDataBits = 8;
        public const Parity DefaultParity = Parity.None;
        public const StopBits DefaultStopBits = StopBits.One;

        public iUCBCommand CurrentCommand;

        public bool Available { get; private set; }

        /// <summary>
        /// Port on which TryPorts last found a ready board; RunSerial does not set it.
        /// </summary>
        private string serialPort = string.Empty;
        /// <summary>
        /// Port being probed in TryPorts, kept for the log and status lines written from its catch
        /// blocks.
        /// </summary>
        private string testedPort = string.Empty;
        private string message = string.Empty;

        /// <summary>
        /// Limits how long FindUCB waits for the probe task to be started; it is created and
        /// disposed on each scan.
        /// </summary>
        private CancellationTokenSource tpCTS;
        private TaskScheduler scheduler;

        /// <summary>
        /// Candidate ports in probe order, filled by FindUCB and read by TryPorts.
        /// </summary>
        private List<string> ports;

        /// <summary>
        /// Collects the text for the next ConnectionChanged event. RunSerial, FindUCB and TryPorts
        /// each clear it at the start, so every event carries only that step's lines.
        /// </summary>
        private StringBuilder sb;

        public CYRILIA()
        {
            Available = false;
            sb = new StringBuilder();
        }

        /// <summary>
        /// Only writes a console line; no port is opened until RunSerial or FindUCB runs.
        /// </summary>
        public void Start()
        {
            Console.WriteLine("CYRILIA started");
        }

        public void Stop()
        {
            // The runner is stopped before the port is closed, so its DataReceived handler is
            // detached and a command blocked in the runner is released.
            if (scr != null)
                scr.Stop();
            if (sp != null && sp.IsOpen)
            {
                try
                {
                    sp.Close();
                    logger.Info("The VE Universal Control Board was successfully stopped");
                }
                catch (UnauthorizedAccessException uaex)
                {
                    logger.Error(uaex, $"An error has occurred attempting to close the VE Universal Control Board on port: {serialPort}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attempting to Stop the VE Universal Control Board");
                }
            }
        }

        public bool Status()
        {
            return Available;
        }

        /// <summary>
        /// Connects to the named port without querying the board: Available becomes true as soon as
        /// the port opens and the runner starts, whatever is attached.
        /// </summary>
        public void RunSerial(string portName)
        {
            sb.Clear();
            // Cleared first, so SubmitCommand fails commands at once while the port is being
            // reopened.
            Available = false;
            // Close the serial port if it's already open.
            try
            {
                // Any earlier runner is stopped first, so it no longer uses the port being closed
                // and releases the DataReceived handler before a new one takes the port.
                if (scr != null) scr.Stop();
                // PortName can only be changed on a closed port, so the port is closed before
                // being renamed or reopened.
                if (sp != null && sp.IsOpen)
                    sp.Close();

                if (sp == null)
                {
                    sp = new SerialPort(portName, DefaultBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits);
                    // RTS and DTR are raised on open; reads and writes give up after 5 seconds
                    // with a TimeoutException.
                    sp.RtsEnable = true;
                    sp.DtrEnable = true;
                    sp.WriteTimeout = 5000;
                    sp.ReadTimeout = 5000;
                }
                else
                    sp.PortName = portName;
                sp.Open();

                scr = new SerialCommandRunner(sp);
                scr.Start();
                Available = true;

                sb.AppendLine("Serial started on port " + portName);
            }
            catch (TimeoutException)
            {
                // A failed open discards the port object, so Available stays false and the next
                // call starts from a new SerialPort.
                if (sp != null && sp.IsOpen)
                    sp.Close();
                sp = null;
                Console.WriteLine("Timeout occurred on port " + portName);
                sb.AppendLine("Timeout occurred on port " + portName);
            }
            catch (Exception)
            {
                if (sp != null && sp.IsOpen)
                    sp.Close();
                sp = null;
                Console.WriteLine("Device not found on " + portName);
                sb.AppendLine("Device not found on " + portName);
            }
            // Raised on success and failure alike; the text says which.
            ConnectionChanged?.Invoke(this, sb.ToString());
        }

        /// <summary>
        /// Works in two steps. This method builds the port list and reports it, then awaits
        /// TryPorts on the default scheduler, whose result arrives in a second ConnectionChanged
        /// event.
        /// </summary>
        public async void FindUCB()
        {
            /* Get all available ports
            * Get active port (by sending bytes)
            * status?
            */

            ports = new List<string>();
            tpCTS = new CancellationTokenSource();
            scheduler = TaskScheduler.Default;

            sb.Clear();
            try
            {
                // On Linux the candidates are one USB serial adapter found in the kernel log,
                // tried first, then every port whose name contains ttyS; other port names are not
                // probed.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    ports = new List<string>();
                    var availablePorts = SerialPort.GetPortNames().ToList();

                    var usbPortString = ShellHelper.Bash("dmesg | grep -wv GSM | grep tty");
                    if (!string.IsNullOrEmpty(usbPortString))
                    {
                        // Takes everything after the last tty in the filtered kernel log. For
                        // output ending in "attached to ttyUSB0" this gives ttyUSB0, which is
                        // matched against names from GetPortNames such as /dev/ttyUSB0.
                        var usbPort = usbPortString.Substring(usbPortString.LastIndexOf("tty"));
                        var usbSerialPort = availablePorts.Where(x => x.Contains(usbPort.Trim())).FirstOrDefault();
                        if (!string.IsNullOrEmpty(usbSerialPort))
                        {
                            Console.WriteLine($"found attached USB to Serial adapter on port: {usbSerialPort}");
                            sb.AppendLine($"found attached USB to Serial adapter on port: {usbSerialPort}");
                            ports.Add(usbSerialPort);
                        }
                    }
                    foreach (var item in availablePorts.Where(x => x.Contains("ttyS")))
                    {
                        Console.WriteLine($"Found Physical Port: {item}");
                        sb.AppendLine($"Found Physical Port: {item}");
                        ports.Add(item);
                    }
                }
                else
                {
                    // Elsewhere every port is tried, in sorted string order, so COM10 comes before
                    // COM2.
                    ports = SerialPort.GetPortNames().ToList();
                    ports.Sort();
                }

                if (ports.Count > 0)
                {
                    Console.WriteLine($"found {ports.Count} com ports: {string.Join(",", ports)}");
                    sb.AppendLine($"found {ports.Count} com ports: {string.Join(",", ports)}");
                    logger.Info($"found {ports.Count} com ports: {string.Join(",", ports)}");
                }
                else
                {
                    Console.WriteLine("No USB com ports found!");
                    sb.AppendLine("No USB com ports found!");
                    logger.Info($"No USB com ports found!");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An exception was thrown while attempting to get serial ports - " + ex.Message);
                sb.AppendLine("An exception was thrown while attempting to get serial ports - " + ex.Message);
                logger.Error(ex, "An exception was thrown while attempting to get serial ports");
            }

            // This first event carries only the port list; the probe result follows from TryPorts.
            ConnectionChanged?.Invoke(this, sb.ToString());

            // The token reaches only StartNew, not TryPorts. After 60 seconds it can keep the
            // probe from starting, but it does not stop one already running.
            tpCTS.CancelAfter(60000);
            await Task.Factory.StartNew(() => TryPorts(), tpCTS.Token, TaskCreationOptions.None, scheduler);
            tpCTS?.Cancel();
            tpCTS?.Dispose();
        }

        /// <summary>
        /// Probes each candidate in order by opening it, writing a status query and reading one
        /// line back. The first port whose status is READY or READY_EXACT_CHANGE wins and ends the
        /// loop. A port that answers with another status is closed and skipped, and a timeout or
        /// any other failure discards sp.
        /// </summary>
        private void TryPorts()
        {
            sb.Clear();
            // Each scan decides anew; a board found by an earlier one counts only if it answers now.
            Available = false;
            // A runner left from an earlier connection would take the probe's reply off the port.
            if (scr != null) scr.Stop();
            foreach (var portName in ports)
            {
                if (sp != null && sp.IsOpen)
                    sp.Close();

                if (sp == null)
                {
                    sp = new SerialPort(portName, DefaultBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits);
                    sp.RtsEnable = true;
                    sp.DtrEnable = true;
                    sp.WriteTimeout = 5000;
                    sp.ReadTimeout = 5000;
                }
                else
                    sp.PortName = portName;

                try
                {
                    testedPort = portName;
                    var statusCmd = new StatusCommand();
                    var cmd = statusCmd.GetCommand();
                    sp.Open();
                    sp.Write(cmd, 0, cmd.Length);
                    // ReadLine waits up to the 5-second ReadTimeout and returns the line without
                    // its trailing LF, so the LF is added back to give SetResponse the framing the
                    // runner would pass it.
                    message = sp.ReadLine();
                    var bytes = Encoding.UTF8.GetBytes(message).ToList();
                    bytes.Add(SerialCommandRunner.LF);
                    // If the reply can't be parsed, Result stays null; reading Status below then
                    // throws, and the port falls to the general catch as not found.
                    statusCmd.SetResponse(bytes.ToArray());
                    var stRes = (StatusResult)statusCmd.Result;

                    // The port is closed even on success; it is reopened below once the loop is
                    // done.
                    sp.Close();

                    if (stRes.Status == UCBMachineStatus.READY || stRes.Status == UCBMachineStatus.READY_EXACT_CHANGE)
                    {
                        Available = true;
                        Console.WriteLine("*******************************************************************************");
                        Console.WriteLine("");
                        Console.WriteLine("                      UCB FOUND ON PORT " + testedPort);
                        Console.WriteLine("");
                        Console.WriteLine("*******************************************************************************");
                        sb.AppendLine("***************************************************************************************");
                        sb.AppendLine("");
                        sb.AppendLine("                           UCB FOUND ON PORT " + testedPort);
                        sb.AppendLine("");
                        sb.AppendLine("***************************************************************************************");
                        serialPort = testedPort;
                        break;
                    }
                }
                catch (TimeoutException ex)
                {
                    if (sp != null && sp.IsOpen)
                        sp.Close();
                    sp = null;
                    Console.WriteLine("Timeout occurred on port " + testedPort);
                    sb.AppendLine("Timeout occurred on port " + testedPort);
                    logger.Error(ex, "A timeout was thrown while attempting to find the UCB");
                }
                catch (Exception ex)
                {
                    if (sp != null && sp.IsOpen)
                        sp.Close();

                    sp = null;
                    Console.WriteLine("UCB not found on " + testedPort);
                    sb.AppendLine("UCB not found on " + testedPort);
                    logger.Error(ex, "An exception was thrown while attempting to find the UCB");
                }
            }

            // On success sp is still the found port, closed after its probe; it is reopened here
            // and only now gets a runner.
            if (Available)
            {
                if (!sp.IsOpen)
                {
                    try
                    {
                        sp.Open();

                        scr = new SerialCommandRunner(sp);
                        scr.Start();
                    }
                    catch (UnauthorizedAccessException uaex)
                    {
                        logger.Error(uaex, $"An error has occurred attempting to open the VE Universal Control Board on port: {serialPort}");
                        sb.AppendLine($"An error has occurred attempting to open the VE Universal Control Board on port: {serialPort}");
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"An unhandled exception has occurred while attemting to Start the VE Universal Control Board");
                        sb.AppendLine($"An unhandled exception has occurred while attemting to Start the VE Universal Control Board");
                    }
                }
            }
            else
            {
                Console.WriteLine("UCB NOT FOUND!");
                sb.AppendLine("UCB NOT FOUND!");
                logger.Warn("UCB NOT FOUND!");
            }

            // Second event of a scan, reporting each port's outcome and whether the board was
            // found.
            ConnectionChanged?.Invoke(this, sb.ToString());
        }

        /// <summary>
        /// Enum.TryParse accepts a member name or its number, so "1" gives READY_EXACT_CHANGE,
        /// while null or rejected text such as "X" gives UNKNOWN. Callers pass one character, and
        /// every digit from 0 to 9 names a defined member.
        /// </summary>
        public static UCBMachineStatus ParseMachineStatus(string statusWord)
        {
            if (!Enum.TryParse<UCBMachineStatus>(statusWord, out UCBMachineStatus status))
                status = UCBMachineStatus.UNKNOWN;
            return status;
        }

        /// <summary>
        /// Blocks the caller until the command completes or times out; a command with timeout 0 may
        /// wait until another command is submitted. With no board connected, nothing would send
        /// the command, so it completes as failed at once.
        /// </summary>
        public byte[] SubmitCommand(iSerialCommand command)
        {
            if (!Available)
                command.Complete(false);
            else
                scr.SubmitCommand(command);
            return command.GetResponse();
        }

        /// <summary>
        /// Does nothing until a runner exists, and the runner keys the command by command.Name.
        /// Each connect makes a new runner and Stop clears its list, so periodic commands must be
        /// submitted again after every reconnect.
        /// </summary>
        public void SubmitRunnerCommand(RunnerCommand command)
        {
            scr?.AddRunnerCommand(command.Name, command);
        }

        public void RemoveRunnerCommand(string name)
        {
            // An unknown name is logged by the runner; with no runner nothing happens.
            scr?.RemoveRunnerCommand(name);
        }
    }
}
