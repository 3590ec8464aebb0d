using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using DeviceService;
using DeviceService.Devices;
using DeviceService.Helpers;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NLog;
using ReactiveUI;
using Timer = System.Timers.Timer;

namespace SerialPortTester.ViewModels
{
    public class MainMenuViewModel : ViewModelBase, iViewModel
    {
        #region Private Fields

        private ObservableCollection<StatusItem> _statusLogItems;
        private Logger logger = LogManager.GetCurrentClassLogger();
        private List<string> _selectionNames;
        private List<string> _portNames;
        private List<string> _prices;
        private int _selectionsIndex;
        private int _priceSelectionsIndex;
        private int _comPortIndex;
        private int _vendPriceIndex;
        private int _setPriceIndex;
        private int _setSelectionIndex;
        private int _ucbStatusButtonState;
        private int _ucbStatusResultState;
        private int _ucbEscrowButtonState;
        private int _ucbEscrowResultState;
        private int _ucbFundsButtonState;
        private int _ucbFundsResultState;
        private int _ucbVendButtonState;
        private int _ucbVendResultState;
        private int _setPriceButtonState;
        private int _setPriceResultState;
        private int _getPriceButtonState;
        private int _getPriceResultState;
        private int _keyButtonState;
        private int _keyResultState;
        private int _hexButtonState;
        private int _settingButtonState;
        private int _settingResultState;
        private int _logAutoResetEnabled;
        private int _repeatEnabled;
        private int _singleCommandsMode;
        private string _hexNumber;
        private string _settingString;
        private string _keyString;
        private string _testModeText;
        private string _appVersion;
        private int _repeatFrequency;
        private bool _repeatModeVisible;
        private string auto = "- AUTO -";
        private string currentSelection = string.Empty;
        private static string serialPort;
        private int delay;
        private bool statusOnly;
        private List<string> ports;
        private List<string> commandNames;
        private Random rando;
        private Timer repeatCommandTimer;
        private Timer startupTimer;
        private object repeatCommand;
        private iDeviceService deviceService;
        private iSerialCommand currentCommand;
        private iUCB ucb;

        #endregion

        #region Public Properties

        /// <summary>
        /// The log entries shown in the status window
        /// </summary>
        public ObservableCollection<StatusItem> StatusLogItems
        {
            get => _statusLogItems;
            set => Set(ref _statusLogItems, value);
        }

        /// <summary>
        /// The list of item names in the StationSelections
        /// </summary>
        public List<string> SelectionNames
        {
            get => _selectionNames;
            set => Set(ref _selectionNames, value);
        }

        /// <summary>
        /// The list of port names on the system
        /// </summary>
        public List<string> PortNames
        {
            get => _portNames;
            set => Set(ref _portNames, value);
        }

        /// <summary>
        /// The list of prices the UCB has returned
        /// </summary>
        public List<string> Prices
        {
            get => _prices;
            set => Set(ref _prices, value);
        }

        /// <summary>
        /// The index of the selected item in the drop down list box of selections
        /// </summary>
        public int SelectionsIndex
        {
            get => _selectionsIndex;
            set => Set(ref _selectionsIndex, value);
        }

        /// <summary>
        /// The index of the selected item in the drop down list box of selections
        /// </summary>
        public int PriceSelectionsIndex
        {
            get => _priceSelectionsIndex;
            set => Set(ref _priceSelectionsIndex, value);
        }

        /// <summary>
        /// The index of the selected item in the drop down list box of the com ports
        /// found on the system
        /// </summary>
        public int ComPortIndex
        {
            get => _comPortIndex;
            set
            {
                // The port is only reconfigured when the index actually changes. Re-selecting the
                // same entry does nothing.
                if (Set(ref _comPortIndex, value))
                {
                    SetPort();
                }
            }
        }

        /// <summary>
        /// The index of the selected item in the drop down list box of the prices found
        /// in the Prices list
        /// </summary>
        public int VendPriceIndex
        {
            get => _vendPriceIndex;
            set => Set(ref _vendPriceIndex, value);
        }

        /// <summary>
        /// The index of the selected item in the drop down list box of the prices found
        /// in the Prices list
        /// </summary>
        public int SetPriceIndex
        {
            get => _setPriceIndex;
            set => Set(ref _setPriceIndex, value);
        }

        /// <summary>
        /// The index of the selected item in the drop down list box of selections
        /// used when setting a price
        /// </summary>
        public int SetSelectionIndex
        {
            get => _setSelectionIndex;
            set => Set(ref _setSelectionIndex, value);
        }

        /// <summary>
        /// Used to indicate the current state of the UCB status button and commands
        /// 0 = enabled
        /// 1 = disabled
        /// 2 = disabled, repeat mode
        /// </summary>
        public int UCBStatusButtonState
        {
            get => _ucbStatusButtonState;
            set => Set(ref _ucbStatusButtonState, value);
        }

        /// <summary>
        /// Indicates the status of the request
        /// 0 = no request
        /// 1 = pending request
        /// 2 = success
        /// 3 = failure
        /// </summary>
        public int UCBStatusResultState
        {
            get => _ucbStatusResultState;
            set => Set(ref _ucbStatusResultState, value);
        }

        /// <summary>
        /// Used to indicate the current state of the UCB escrow button and commands
        /// 0 = enabled
        /// 1 = disabled
        /// 2 = disabled, repeat mode
        /// </summary>
        public int UCBEscrowButtonState
        {
            get => _ucbEscrowButtonState;
            set => Set(ref _ucbEscrowButtonState, value);
        }

        /// <summary>
        /// Indicates the status of the request
        /// 0 = no request
        /// 1 = pending request
        /// 2 = success
        /// 3 = failure
        /// </summary>
        public int UCBEscrowResultState
        {
            get => _ucbEscrowResultState;
            set => Set(ref _ucbEscrowResultState, value);
        }

        /// <summary>
        /// Used to indicate the current state of the UCB funds available button and commands
        /// 0 = enabled
        /// 1 = disabled
        /// 2 = disabled, repeat mode
        /// </summary>
        public int UCBFundsButtonState
        {
            get => _ucbFundsButtonState;
            set => Set(ref _ucbFundsButtonState, value);
        }

        /// <summary>
        /// Indicates the status of the request
        /// 0 = no request
        /// 1 = pending request
        /// 2 = success
        /// 3 = failure
        /// </summary>
        public int UCBFundsResultState
        {
            get => _ucbFundsResultState;
            set => Set(ref _ucbFundsResultState, value);
        }

        /// <summary>
        /// Used to indicate the current state of the UCB vend button and commands
        /// 0 = enabled
        /// 1 = disabled
        /// 2 = disabled, repeat mode
        /// </summary>
        public int UCBVendButtonState
        {
            get => _ucbVendButtonState;
            set => Set(ref _ucbVendButtonState, value);
        }

        /// <summary>
        /// Indicates the status of the request
        /// 0 = no request
        /// 1 = pending request
        /// 2 = success
        /// 3 = failure
        /// </summary>
        public int UCBVendResultState
        {
            get => _ucbVendResultState;
            set => Set(ref _ucbVendResultState, value);
        }

        /// <summary>
        /// Used to indicate the current state of the UCB set price button and commands
        /// 0 = enabled
        /// 1 = disabled
        /// 2 = disabled, repeat mode
        /// </summary>
        public int SetPriceButtonState
        {
            get => _setPriceButtonState;
            set => Set(ref _setPriceButtonState, value);
        }

        /// <summary>
        /// Indicates the status of the request
        /// 0 = no request
        /// 1 = pending request
        /// 2 = success
        /// 3 = failure
        /// </summary>
        public int SetPriceResultState
        {
            get => _setPriceResultState;
            set => Set(ref _setPriceResultState, value);
        }

        /// <summary>
        /// Used to indicate the current state of the UCB get price button and commands
        /// 0 = enabled
        /// 1 = disabled
        /// 2 = disabled, repeat mode
        /// </summary>
        public int GetPriceButtonState
        {
            get => _getPriceButtonState;
            set => Set(ref _getPriceButtonState, value);
        }

        /// <summary>
        /// Indicates the status of the request
        /// 0 = no request
        /// 1 = pending request
        /// 2 = success
        /// 3 = failure
        /// </summary>
        public int GetPriceResultState
        {
            get => _getPriceResultState;
            set => Set(ref _getPriceResultState, value);
        }

        /// <summary>
        /// Used to indicate the current state of the UCB get key button and commands
        /// 0 = enabled
        /// 1 = disabled
        /// 2 = disabled, repeat mode
        /// </summary>
        public int KeyButtonState
        {
            get => _keyButtonState;
            set => Set(ref _keyButtonState, value);
        }

        /// <summary>
        /// Indicates the status of the request
        /// 0 = no request
        /// 1 = pending request
        /// 2 = success
        /// 3 = failure
        /// </summary>
        public int KeyResultState
        {
            get => _keyResultState;
            set => Set(ref _keyResultState, value);
        }

        /// <summary>
        /// Used to indicate the current state of the UCB hex button and commands
        /// 0 = enabled
        /// 1 = disabled
        /// </summary>
        public int HexButtonState
        {
            get => _hexButtonState;
            set => Set(ref _hexButtonState, value);
        }

        /// <summary>
        /// Used to indicate the current state of the UCB setting button and commands
        /// 0 = enabled
        /// 1 = disabled
        /// </summary>
        public int SettingButtonState
        {
            get => _settingButtonState;
            set => Set(ref _settingButtonState, value);
        }


        /// <summary>
        /// Indicates the status of the request
        /// 0 = no request
        /// 1 = pending request
        /// 2 = success
        /// 3 = failure
        /// </summary>
        public int SettingResultState
        {
            get => _settingResultState;
            set => Set(ref _settingResultState, value);
        }

        /// <summary>
        /// Used to indicate the current status of the log auto reset setting
        /// 0 = NO RESET
        /// 1 = RESET ON NEW CALL
        /// </summary>
        public int LogAutoResetEnabled
        {
            get => _logAutoResetEnabled;
            set => Set(ref _logAutoResetEnabled, value);
        }

        /// <summary>
        /// 0 = DISABLED
        /// 1 = ENABLED
        /// </summary>
        public int RepeatEnabled
        {
            get => _repeatEnabled;
            set => Set(ref _repeatEnabled, value);
        }

        /// <summary>
        /// 0 = COMPATIBILITY TEST
        /// 1 = SINGLE COMMANDS
        /// </summary>
        public int SingleCommandsMode
        {
            get => _singleCommandsMode;
            set
            {
                if (Set(ref _singleCommandsMode, value))
                {
                    SetCommandMode();
                }
            }
        }

        public string HexNumber
        {
            get => _hexNumber;
            set => Set(ref _hexNumber, value);
        }

        public string SettingString
        {
            get => _settingString;
            set => Set(ref _settingString, value);
        }

        public string KeyString
        {
            get => _keyString;
            set => Set(ref _keyString, value);
        }

        /// <summary>
        /// Bound to the label widget for the test mode
        /// </summary>
        public string TestModeText
        {
            get => _testModeText;
            set => Set(ref _testModeText, value);
        }

        public string AppVersion
        {
            get => _appVersion;
            set => Set(ref _appVersion, value);
        }

        public int RepeatFrequency
        {
            get => _repeatFrequency;
            set => Set(ref _repeatFrequency, value);
        }

        /// <summary>
        /// Indicates that the repeat mode is enabled along with the repeat mode frequency
        /// </summary>
        public bool RepeatModeVisible
        {
            get => _repeatModeVisible;
            set => Set(ref _repeatModeVisible, value);
        }

        #endregion

        #region Commands Bound to UI Events

        public ICommand SingleCommand { get; private set; }
        public ICommand CompatabilityTestCommand { get; private set; }
        public ICommand GetSelectionsCommand { get; private set; }
        public ICommand GenerateSelectionsCommand { get; private set; }
        public ICommand ResetTestsCommand { get; private set; }
        public ICommand ExitCommand { get; private set; }
        public ICommand SendStatusCommand { get; private set; }
        public ICommand SendEscrowCommand { get; private set; }
        public ICommand GetFundsCommand { get; private set; }
        public ICommand GetPriceCommand { get; private set; }
        public ICommand SetPriceCommand { get; private set; }
        public ICommand SendUCBVendCommand { get; private set; }
        public ICommand SendKeyCommand { get; private set; }
        public ICommand SendSettingCommand { get; private set; }
        public ICommand SendHexCommand { get; private set; }
        public ICommand StopCommand { get; private set; }
        public ICommand ToggleLoggingMode { get; private set; }
        public ICommand ToggleCommandModeCommand { get; private set; }
        public ICommand ResetLogCommand { get; private set; }
        public event EventHandler ScrollViewer;

        #endregion

        #region Constructor

        public MainMenuViewModel(iDeviceService devSvc) 
        {
            // Get UCB device for later
            deviceService = devSvc;
            ucb = deviceService.GetDevice<iUCB>();

            ucb.ConnectionChanged += Ucb_ConnectionChanged;
            SingleCommand = new RelayCommand(SingleMode);
            CompatabilityTestCommand = new RelayCommand(CompatabilityMode);
            GetSelectionsCommand = new RelayCommand(GetSelections);
            GenerateSelectionsCommand = new RelayCommand(GenerateSelections);
            ResetTestsCommand =  new RelayCommand(ResetTests);
            ExitCommand = new RelayCommand(Exit); 
            ToggleCommandModeCommand = new RelayCommand<string>(ToggleCommandMode);
            SendStatusCommand = new RelayCommand<string>(SendStatus);
            SendEscrowCommand = new RelayCommand<string>(SendEscrow);
            GetFundsCommand = new RelayCommand<string>(GetFunds);
            SendKeyCommand = new RelayCommand<string>(SendKey);
            GetPriceCommand = new RelayCommand<string>(GetPrice);
            SetPriceCommand = new RelayCommand(SetPrice);
            SendUCBVendCommand = new RelayCommand<string>(Sell);
            SendSettingCommand = new RelayCommand<string>(SendSetting);
            SendHexCommand = new RelayCommand<string>(SendHex);
            StopCommand = new RelayCommand<string>(Stop);
            ToggleLoggingMode = new RelayCommand<string>(ToggleLogReset);
            ResetLogCommand = new RelayCommand(ResetLog);
            
            // Instantiate these lists so we can bind to them and add items as needed
            StatusLogItems = new ObservableCollection<StatusItem>();
            SelectionNames = new List<string>();
            PortNames = new List<string>();
            Prices = new List<string>();

            // Default starting indexes
            SelectionsIndex = 0;
            PriceSelectionsIndex = 0;
            // The index is already 0, so Set reports no change and SetPort is not called here.
            ComPortIndex = 0; 
            VendPriceIndex = 0;
            SetPriceIndex = 0;
            SetSelectionIndex = 0;

            // Set Default Button States
            UCBStatusButtonState = 0;
            UCBStatusResultState = 0;
            UCBEscrowButtonState = 0;
            UCBEscrowResultState = 0;
            UCBFundsButtonState = 0;
            UCBFundsResultState = 0;
            UCBVendButtonState = 0;
            UCBVendResultState = 0;
            GetPriceButtonState = 0;
            GetPriceResultState = 0;
            SetPriceButtonState = 0;
            SetPriceResultState = 0;
            SettingResultState = 0;
            KeyButtonState = 0;
            KeyResultState = 0;
            SettingButtonState = 0;
            HexButtonState = 0;
            LogAutoResetEnabled = 1;
            SingleCommandsMode = 1;
            RepeatFrequency = 3000;
            HexNumber = "55";
            TestModeText = "SINGLE COMMANDS";
            AppVersion = GetBuildVersion();

            repeatCommandTimer = new Timer();
            repeatCommandTimer.AutoReset = false;
            repeatCommandTimer.Elapsed += RepeatCommandTimer_Elapsed;
            RepeatModeVisible = false;

            // The repeat controls are shown only after 5 seconds, once start-up and port detection
            // have had time to run.
            startupTimer = new Timer(5000);
            startupTimer.AutoReset = false;
            startupTimer.Elapsed += StartupTimer_Elapsed;
            startupTimer.Start();

            rando = new Random();

            commandNames = new List<string>
            {
                "STATUS", "ESCROW", "FUNDS",
                "KEY", "PRICE", "SELL",
                "SETTING", "HEX", "SETPRICE"
            };

            delay = 250;

            ResetStates();
        }

        #endregion

        #region Private Methods

        private void StartupTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            startupTimer.Stop();
            RepeatModeVisible = true;
        }

        /// <summary>
        /// Determines the build version of the executable from the version
        /// of the executing assembly
        /// </summary>
        private string GetBuildVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return $"Build: {version?.Major}.{version?.Minor}.{version?.Build}.{version?.Revision}";
        }

        /// <summary>
        /// The connection message can arrive on the serial thread, so it is dispatched to the UI
        /// thread before it is logged.
        /// </summary>
        private void Ucb_ConnectionChanged(object sender, string e) => Dispatcher.UIThread.InvokeAsync(() => Log(e), DispatcherPriority.Normal);

        /// <summary>
        /// Called when the app has created this view model and it's view. Since this
        /// view is a permanent fixture in the app, this method is only called once.
        /// </summary>
        public void LoadContent()
        {
            // Load up all the selections available in the selection test
            SelectionNames.Clear();
            SelectionNames.Add("RANDOM");
            // This fills in selection codes "100" through "799", which is 700 entries after
            // "RANDOM".
            for (var x = 10; x < 80; x++)
            for (var y = 0; y < 10; y++) 
                SelectionNames.Add($"{x}{y}");

            // Load up all the prices available in the prices test
            Prices.Add("NO PRICE");
            // Prices run from 0 to 2000 in steps of 5, which is 401 entries after "NO PRICE".
            for (var x = 0; x < 2005; x += 5)
                Prices.Add($"{x}");

            // Populate the ports the app found on this system running it
            GetPorts();

            // Try to find a UCB
            ucb.FindUCB();

            // Go ahead and get the selections from the UCB if it's connected
            GetSelections();
        }

        /// <summary>
        /// Gets the item selections available from the UCB and puts them in the selections
        /// list as well as resetting the selection index (mainly used when first selection
        /// is set to RANDOM)
        /// </summary>
        private async void GetSelections()
        {
            Log("Reqesting and Setting Valid UCB Selections . . .");
            // The wait gives the port search started by FindUCB time to connect before the
            // selections are requested.
            await Task.Delay(3000);
            if (ucb.Available)
            {
                StartCommand(new SelsCommand(), "SELS");
            }
            else
            {
                Log("Unable to get a valid selections list from the UCB");
            }
        }

        private async void GenerateSelections()
        {
            Log("Generating a huge list of selections . . .");
            await Task.Delay(1000);
            SelectionNames.Clear();
            SelectionNames.Add("RANDOM");
            for (var x = 10; x < 80; x++)
                for (var y = 0; y < 10; y++)
                    SelectionNames.Add($"{x}{y}");

            // A list tells no one that it changed, so the pickers get the refilled list as a new
            // instance, and moving the index to 1 and back puts them on RANDOM.
            SelectionNames = new List<string>(SelectionNames);
            SelectionsIndex = 1;
            SelectionsIndex = 0;
            PriceSelectionsIndex = 1;
            PriceSelectionsIndex = 0;
            Log("Done");
        }

        /// <summary>
        /// Gets the available serial ports on the current system
        /// </summary>
        private void GetPorts()
        {
            try
            {
                ports = new List<string>();

                var found = SerialPort.GetPortNames().ToList();

                if (Program.IsRunningInLinux())
                {
                    // This pulls only the lines with 'tty' in it (which is unique to a serial port type).  Also,
                    // it eliminates GSM connections which are detected as ttyACMx where x is a number.
                    var output = ShellHelper.Bash("dmesg | grep -wv GSM | grep tty");
                    if (!string.IsNullOrEmpty(output))
                    {
                        var portName = output.Substring(output.LastIndexOf("tty"));
                        var selPort = found.Where(x => x.Contains(portName.Trim())).FirstOrDefault();
                        if (!string.IsNullOrEmpty(selPort))
                        {
                            Console.WriteLine($"found attached USB to Serial adapter on port: {selPort}");
                            ports.Add(selPort);
                        }
                    }

                    // On Linux, only the adapter found above and the ttyS ports are listed. Other
                    // devices that GetPortNames reports are left out.
                    var physicalPorts = found.Where(x => x.Contains("ttyS"));
                    foreach (var ttySx in physicalPorts)
                    {
                        Console.WriteLine($"Found Physical Port: {ttySx}");
                        ports.Add(ttySx);
                    }
                }
                else
                {
                    foreach (var foundPort in found)
                        ports.Add(foundPort);
                }

                PortNames?.Clear();
                // "- AUTO -" sorts ahead of "/dev/..." and "COM..." names, so it ends up at index
                // 0. SetPort relies on index 0 meaning auto-detect.
                PortNames?.Add(auto);

                if (ports != null && ports.Any())
                    foreach (var port in ports) PortNames?.Add(port);

                PortNames?.Sort();
            }
            catch (Exception e)
            {
                Console.WriteLine("An exception was thrown while attempting to get serial ports - " +
                                        e.Message);
                Log("An exception was thrown while attempting to get serial ports", e);
            }
        }

        private void ResetLog()
        {
            StatusLogItems.Clear();
        }

        private void CheckLog()
        {
            if (LogAutoResetEnabled == 1)
                ResetLog();
        }

        private bool CheckMemory()
        {
            var canvend = true;
            int freemb;
            // If the free-memory value is not a number (not Linux, or the shell failed), the check
            // passes and sending is allowed.
            if (int.TryParse(GetFreeMemory(), out freemb))
                if (freemb < 1000)
                {
                    Log("***************************************************************************************");
                    Log("");
                    Log("                               LOW MEMORY DETECTED!");
                    Log("");
                    Log("***************************************************************************************");
                    canvend = false;
                }

            return canvend;
        }

        public string GetFreeMemory()
        {
            var result = "-- ERROR --";
            if (Program.IsRunningInLinux())
            {
                try
                {
                    // This reads the "free" column of the Mem row from free -m, in megabytes. The
                    // `<(...)` process substitution needs bash.
                    result = ShellHelper.Bash("awk '/^Mem/ {print $4}' <(free -m)").Trim();
                }
                catch (Exception e)
                {
                    Log("An unhandled exception has occurred while attempting to get system free memory", e);
                }
            }
            return result;
        }

        public void ClearCache()
        {
            if (Program.IsRunningInLinux())
            {
                try
                {
                    ShellHelper.Bash("sudo /home/appuser/app/clearmem.sh");
                }
                catch (Exception e)
                {
                    Log("An unhandled exception has occurred while attempting to get system free memory", e);
                }
            }
        }

        /// <summary>
        /// Called before a command the UCB runs is called to ensure that the app
        /// is ready to process the command. Lets the user know if there is no
        /// port selected yet and stops right there.
        /// </summary>
        /// <returns>True or False depending on if things are ready to go</returns>
        private bool PortReady()
        {
            if (!ucb.Available)
            {
                Log("Maybe pick a serial port first?");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called when a command is about to be executed.  This automatically
        /// sets the CommandComplete event method for the command and also checks
        /// if the repeat mode is set.  If repeat mode is not set the command is 
        /// simply submitted to the UCB.  If repeat mode is set and the repeat timer
        /// is already running (or the command is the selections request) the command
        /// is submitted once, otherwise it is submitted as a runner command that the
        /// UCB repeats at the repeat frequency.
        /// </summary>
        /// <param name="cmd">The command that will be run</param>
        private void StartCommand(iSerialCommand cmd, string name)
        {
            var ucb = deviceService.GetDevice<iUCB>();

            // Commands are only submitted when the device is a CYRILIA. For any other iUCB this
            // method does nothing, and the buttons stay in their busy state.
            if (ucb is CYRILIA vUCB)
            {
                // The handler is attached to each new command object. Completion then flows to
                // logging and to the button reset, whatever the repeat mode.
                cmd.CommandComplete += CurrentCommand_CommandComplete;

                if (RepeatEnabled == 1)
                {
                    // A runner is registered only the first time a repeat starts. Calls made while
                    // the repeat timer is running, and the SELS request, go in as single commands.
                    // Without this check each timer tick would add one more repeating runner.
                    if (repeatCommandTimer.Enabled || cmd.GetType() == typeof(SelsCommand))
                    {
                        vUCB.SubmitCommand(cmd);
                    }
                    else
                    { 
                        var runner = new RunnerCommand
                        {
                            Name = name,
                            Interval = TimeSpan.FromMilliseconds(RepeatFrequency),
                            LastRun = DateTime.Now,
                            SerialCommand = cmd
                        };

                        vUCB.SubmitRunnerCommand(runner);
                    }
                }
                else if (RepeatEnabled == 0)
                {
                    vUCB.SubmitCommand(cmd);
                }
            }
        }

        private void CurrentCommand_CommandComplete(object sender, bool success)
        {
            if (success)
            {
                ParseCommandToLog(sender, success);
            }
            else
                if (sender?.GetType() != typeof(HexCommand)) //Since the hex command doesn't actually talk to the UCB we'll just ignore it on error
                {
                    Log("NO RESPONSE / FAILED");
                    Stop("ALL");
                }

            //Silly check since we seem to have cases where CommandComplete gets fired for a command that hasn't been
            //started.
            if (RepeatEnabled == 0)
            {
                //Once the command has finished, disconnect the event method and finally 
                //call ResetStates to put the UI back in a ready state
                if (currentCommand != null)
                {
                    // This unhooks from currentCommand, not from sender, so it only detaches if
                    // currentCommand refers to the completed command.
                    currentCommand.CommandComplete -= CurrentCommand_CommandComplete;
                }

                ResetStates(sender);
            }
        }

        /// <summary>
        /// Called by any of the test commands bound to the stop buttons on the UI
        /// tells the repeat timer to stop, removes the repeating command from the UCB
        /// and sets the appropriate UI elements state.
        /// </summary>
        private void Stop(string name)
        {
            repeatCommandTimer.Stop();
            if (name == "ALL")
            {
                Log("UCB Response Error, Stopping All Commands");
                foreach (var cmdName in commandNames)
                {
                    ucb.RemoveRunnerCommand(cmdName);
                    switch (cmdName)
                    {
                        case "STATUS":
                            UCBStatusButtonState = 0;
                            break;
                        case "ESCROW":
                            UCBEscrowButtonState = 0;
                            break;
                        case "FUNDS":
                            UCBFundsButtonState = 0;
                            break;
                        case "KEY":
                            KeyButtonState = 0;
                            break;
                        case "PRICE":
                            GetPriceButtonState = 0;
                            break;
                        case "SELL":
                            UCBVendButtonState = 0;
                            break;
                        case "SETTING":
                            SettingButtonState = 0;
                            break;
                        case "HEX":
                            HexButtonState = 0;
                            break;
                        case "SETPRICE":
                            SetPriceButtonState = 0;
                            break;
                    }
                }
            }
            else
            {
                Log("STOP Requested . . .");
                ucb.RemoveRunnerCommand(name);

                switch (name)
                {
                    case "STATUS":
                        UCBStatusButtonState = 0;
                        break;
                    case "ESCROW":
                        UCBEscrowButtonState = 0;
                        break;
                    case "FUNDS":
                        UCBFundsButtonState = 0;
                        break;
                    case "KEY":
                        KeyButtonState = 0;
                        break;
                    case "PRICE":
                        GetPriceButtonState = 0;
                        break;
                    case "SELL":
                        UCBVendButtonState = 0;
                        break;
                    case "SETTING":
                        SettingButtonState = 0;
                        break;
                    case "HEX":
                        HexButtonState = 0;
                        break;
                    case "SETPRICE":
                        SetPriceButtonState = 0;
                        break;
                }
            }
        }

        /// <summary>
        /// Resets the button states of any of the UCB commands. If used by
        /// CommandCompleted event passes in the sender (the command object) 
        /// which is used to reset the specific button for that command when
        /// the repeat timer is not running. 
        /// </summary>
        /// <param name="cmd">A command object (GetStatus, Sell, etc.)</param>
        private void ResetStates(object cmd = null)
        {
            if (cmd != null)
            {
                // While the repeat timer is running, a completion must not reset the button.
                // Otherwise the button would flash back to enabled between repeats.
                if (!repeatCommandTimer.Enabled)
                {
                    // Reset buttons to display naked colors since commands have finished.
                    switch (cmd.GetType())
                    {
                        case Type type when type == typeof(StatusCommand):
                            UCBStatusButtonState = 0;
                            break;
                        case Type type when type == typeof(EscrowCommand):
                            UCBEscrowButtonState = 0;
                            break;
                        case Type type when type == typeof(FundsCommand):
                            UCBFundsButtonState = 0;
                            break;
                        case Type type when type == typeof(KeyCommand):
                            KeyButtonState = 0;
                            break;
                        case Type type when type == typeof(PriceCommand):
                            GetPriceButtonState = 0;
                            break;
                        case Type type when type == typeof(SellCommand):
                            UCBVendButtonState = 0;
                            break;
                        // A setting command is used both for SETTING and for SET PRICE. The sender
                        // cannot tell which one started it, so both buttons are reset.
                        case Type type when type == typeof(UCBSettingCommand):
                            SettingButtonState = 0;
                            SetPriceButtonState = 0;
                            break;
                        case Type type when type == typeof(HexCommand):
                            HexButtonState = 0;
                            break;
                    }
                }
            }
            else
            {
                UCBStatusButtonState = 0;
                UCBEscrowButtonState = 0;
                UCBFundsButtonState = 0;
                UCBVendButtonState = 0;
                GetPriceButtonState = 0;
                KeyButtonState = 0;
                SettingButtonState = 0;
                HexButtonState = 0;
                SetPriceButtonState = 0;
            }
        }

        /// <summary>
        /// Bound to Reset Tests Button.  Sets all result shape states to Naked (0)
        /// and disables repeat mode
        /// </summary>
        private void ResetTests()
        {
            UCBStatusResultState = 0;
            UCBEscrowResultState = 0;
            UCBFundsResultState = 0;
            UCBVendResultState = 0;
            GetPriceResultState = 0;
            SetPriceResultState = 0;
            SettingResultState = 0;
            KeyResultState = 0;
            RepeatEnabled = 0;
        }

        /// <summary>
        /// This method is called when the repeat timer expires.  Checks the current
        /// repeatCommand type and calls the appropriate method to send the same command.
        /// Our hope is that the command will finish before the repeat timer goes off
        /// again so this method stops the timer and restarts it after the call.
        /// </summary>
        private void RepeatCommandTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer is stopped before the command is re-sent and started again after it. With
            // AutoReset off, each tick is armed only after the previous send has been issued.
            repeatCommandTimer.Stop();
            if (RepeatEnabled == 1)
            {
                // Only sell, set-price and price commands are repeated by this timer. The other
                // commands repeat through the UCB runner.
                if (repeatCommand?.GetType() == typeof(SellCommand))
                {
                    Sell("SELL");
                    repeatCommandTimer.Start();
                }

                if (repeatCommand?.GetType() == typeof(UCBSettingCommand))
                {
                    SetPrice();
                    repeatCommandTimer.Start();
                }

                if (repeatCommand?.GetType() == typeof(PriceCommand))
                {
                    GetPrice("PRICE");
                    repeatCommandTimer.Start();
                }
            }
        }

        /// <summary>
        /// Called when the Status command button is clicked.  Sets the UCBStatusButtonState to 1 to
        /// disable the STATUS button.  Basically writes some messages to the log window then 
        /// creates a StatusCommand and submits it to the UCB (which runs in a separate thread and
        /// returns control back to this method almost immediately.
        /// </summary>
        private void SendStatus(string name) => SendStatus(name, false);

        private async void SendStatus(string name, bool showOnlyStatus)
        {
            if (PortReady())
            {
                // This flag is shared and read when the reply is logged. A status-only request
                // shows just the status line, not the full breakdown.
                statusOnly = showOnlyStatus;
                if (statusOnly)
                {
                    StartCommand(new StatusCommand(), name);
                }
                else
                {
                    CheckLog();
                    UCBStatusButtonState = 1;
                    UCBStatusResultState = 1;
                    Log("Starting status request");
                    // With delay at 250 ms, the button and result states have time to render
                    // before the command is sent.
                    await Task.Delay(delay); // Just doing this to give the UI a chance to show some changes before we go off doing stuff.

                    //Lets us know the status request is being repeated
                    if (RepeatEnabled == 1)
                    {
                        Log($"Repeating STXstatus;\\r\\n to serial port . . .");
                        UCBStatusButtonState = 2;
                    }
                    else
                    {
                        Log($"Sending STXstatus;\\r\\n to serial port . . .");
                    }

                    StartCommand(new StatusCommand(), name);
                }
            }
        }

        /// <summary>
        /// Called when the Escrow command button is clicked. Sets the UCBEscrowButtonState to 1 to
        /// disable the ESCROW button. Basically writes some messages to the log window then 
        /// creates an EscrowCommand and submits it to the UCB (which runs in a separate thread and
        /// returns control back to this method almost immediately.
        /// </summary>
        private async void SendEscrow(string name)
        {
            CheckLog();
            UCBEscrowButtonState = 1;
            UCBEscrowResultState = 1;
            Log("Starting escrow request");
            await Task.Delay(delay); // Just doing this to give the UI a chance to show some changes before we go off doing stuff.

            //Lets us know the escrow request is being repeated
            if (RepeatEnabled == 1)
            {
                Log($"Repeating STXescrow;\\r\\n to serial port . . .");
                UCBEscrowButtonState = 2;
            }
            else
            {
                Log($"Sending STXescrow;\\r\\n to serial port . . .");
            }

            StartCommand(new EscrowCommand(), name);
        }

        /// <summary>
        /// Called when the Funds Available command button is clicked. Sets the UCBFundsButtonState to 1 to
        /// disable the FUNDS button. Basically writes some messages to the log window then 
        /// creates a FundsCommand and submits it to the UCB (which runs in a separate thread and
        /// returns control back to this method almost immediately.
        /// </summary>
        private async void GetFunds(string name)
        {
            CheckLog();
            UCBFundsButtonState = 1;
            UCBFundsResultState = 1;
            Log("Starting funds request");
            await Task.Delay(delay); // Just doing this to give the UI a chance to show some changes before we go off doing stuff.

            //Lets us know the funds request is being repeated
            if (RepeatEnabled == 1)
            {
                Log($"Repeating STXfunds;\\r\\n to serial port . . .");
                UCBFundsButtonState = 2;
            }
            else
            {
                Log($"Sending STXfunds;\\r\\n to serial port . . .");
            }

            StartCommand(new FundsCommand(), name);
        }

        /// <summary>
        /// Called when the Sell command button is clicked. Sets the UCBVendButtonState to 1 to
        /// disable the SELL button. Starts the repeat timer when a random selection is repeated.
        /// Basically writes some messages to the log window then creates a SellCommand and
        /// submits it to the UCB (which runs in a separate thread and returns control back to
        /// this method almost immediately.
        /// </summary>
        private async void Sell(string name)
        {
            CheckLog();

            // The button stays at 2 while a repeat is running. This way a timer-driven call does
            // not drop it back to the plain disabled state.
            UCBVendButtonState = UCBVendButtonState == 2 ? 2 : 1;
            UCBVendResultState = 1;
            Log("Starting vend request");
            await Task.Delay(delay); // Just doing this to give the UI a chance to show some changes before we go off doing stuff.
            if (SelectionsIndex == 0)
            {
                // rando.Next's upper bound is exclusive, so the pick runs from index 1 to the last
                // selection. Index 0 is "RANDOM".
                currentSelection = SelectionNames.ElementAt(rando.Next(1, SelectionNames.Count));

                // The local timer is used only for a random selection. A new random selection has
                // to be drawn on each tick, and that cannot happen with a runner that re-sends a
                // fixed command.
                if (RepeatEnabled == 1 && !repeatCommandTimer.Enabled)
                {
                    repeatCommandTimer.Interval = RepeatFrequency;
                    repeatCommandTimer.Start();
                    await Task.Delay(250);
                }
            }
            else
            {
                currentSelection = SelectionNames.ElementAt(SelectionsIndex);
            }

            // Low free memory blocks the vend. The cache is cleared and the buttons reset instead.
            // If repeat is on, the timer is re-armed so the run continues once memory recovers.
            if (CheckMemory())
            {
                //Lets us know the vend request is being repeated
                if (RepeatEnabled == 1)
                {
                    if (VendPriceIndex == 0)
                    {
                        Log($"Repeating STXsell;{currentSelection};\\r\\n to serial port . . .");
                    }
                    else
                    {
                        Log($"Repeating STXsell;{currentSelection};{Prices.ElementAt(VendPriceIndex)};\\r\\n to serial port . . .");
                    }

                    UCBVendButtonState = 2;
                }
                else if (VendPriceIndex == 0)
                {
                    Log($"Sending STXsell;{currentSelection};\\r\\n to serial port . . .");
                }
                else
                {
                    Log($"Sending STXsell;{currentSelection};{Prices.ElementAt(VendPriceIndex)};\\r\\n to serial port . . .");
                }

                // Price index 0 is "NO PRICE", so in that case the sell command is sent without a
                // price argument.
                if (VendPriceIndex == 0)
                {
                    StartCommand(new SellCommand(currentSelection), name);
                }
                else
                {
                    StartCommand(new SellCommand(currentSelection, Prices.ElementAt(VendPriceIndex)), name);
                }
            }
            else
            {
                repeatCommandTimer.Stop();

                Log("");
                Log("Attempting To Clear Cache . . .");

                ClearCache();

                Log("");
                Log($"Free Memory Now: {GetFreeMemory()}");

                UCBVendButtonState = 0;
                UCBVendResultState = 0;

                if (RepeatEnabled == 1)
                {
                    repeatCommandTimer.Start();
                    await Task.Delay(250);
                    // This is set after the timer restarts, so the next tick picks up the sell
                    // action even though no command completed.
                    repeatCommand = new SellCommand(currentSelection);
                }
            }
        }

        /// <summary>
        /// Called when the Set Price command button is clicked. Sets the SetPriceButtonState to 1 to
        /// disable the SET PRICE button. Starts the repeat timer when a random selection is repeated.
        /// Basically writes some messages to the log window then creates a UCBSettingCommand and
        /// submits it to the UCB (which runs in a separate thread and returns control back to
        /// this method almost immediately.
        /// </summary>
        private async void SetPrice()
        {
            CheckLog();

            SetPriceButtonState = SetPriceButtonState == 2 ? 2 : 1;
            SetPriceResultState = 1;
            Log("Starting Set Price Request");
            var parameters = new string[2];
            await Task.Delay(delay); // Just doing this to give the UI a chance to show some changes before we go off doing stuff.

            if (SetSelectionIndex == 0)
            {
                // The upper bound is exclusive, so the pick skips index 0 ("RANDOM") and reaches
                // the last selection in the list.
                currentSelection = SelectionNames.ElementAt(rando.Next(1, SelectionNames.Count));

                if (RepeatEnabled == 1 && !repeatCommandTimer.Enabled)
                {
                    repeatCommandTimer.Interval = RepeatFrequency;
                    repeatCommandTimer.Start();
                    await Task.Delay(250);
                }
            }
            else
            {
                currentSelection = SelectionNames.ElementAt(SetSelectionIndex);
            }

            // Worked example: selection "101" with price index 3 gives the parameters "sel.101"
            // and "10". The Prices list goes "NO PRICE", "0", "5", "10", and so on.
            parameters[0] = $"sel.{currentSelection}";
            parameters[1] = $"{Prices.ElementAt(SetPriceIndex)}";

            await Task.Delay(delay); // Just doing this to give the UI a chance to show some changes before we go off doing stuff.

            if (CheckMemory())
            {
                // Index 0 is "NO PRICE". A set-price request needs a real price, so in that case
                // it is refused.
                if (SetPriceIndex > 0)
                {
                    //Lets us know the set price request is being repeated
                    if (RepeatEnabled == 1)
                    {
                        Log($"Repeating STXsel.{currentSelection};{Prices.ElementAt(SetPriceIndex)}\\r\\n to serial port . . .");
                        SetPriceButtonState = 2;
                    }
                    else
                    {
                        Log($"Sending STXsel.{currentSelection};{Prices.ElementAt(SetPriceIndex)}\\r\\n to serial port . . .");
                    }

                    StartCommand(new UCBSettingCommand(parameters), "SETPRICE");
                }
                else
                {
                    Log("Select A Price Dude, geez");
                    SetPriceButtonState = 0;
                }
            }
            else
            {
                repeatCommandTimer.Stop();

                Log("");
                Log("Attempting To Clear Cache . . .");

                ClearCache();

                Log("");
                Log($"Free Memory Now: {GetFreeMemory()}");

                SetPriceButtonState = 0;
                SetPriceResultState = 0;

                if (RepeatEnabled == 1)
                {
                    repeatCommandTimer.Start();
                    await Task.Delay(250);
                    repeatCommand = new UCBSettingCommand(parameters);
                }
            }
        }
       
        /// <summary>
        /// Called when the Get Price command button is clicked. Sets the GetPriceButtonState to 1 to
        /// disable the PRICE button. Starts the repeat timer when a random selection is repeated.
        /// Basically writes some messages to the log window then creates a PriceCommand and
        /// submits it to the UCB (which runs in a separate thread and returns control back to
        /// this method almost immediately.
        /// </summary>
        private async void GetPrice(string name)
        {
            CheckLog();

            GetPriceButtonState = GetPriceButtonState == 2 ? 2 : 1;
            GetPriceResultState = 1;
            Log("Starting price request");
            await Task.Delay(delay); // Just doing this to give the UI a chance to show some changes before we go off doing stuff.

            if (PriceSelectionsIndex == 0)
            {
                // The upper bound is exclusive, so this picks from index 1 to Count - 1. "RANDOM"
                // at index 0 is skipped.
                currentSelection = SelectionNames.ElementAt(rando.Next(1, SelectionNames.Count));

                if (RepeatEnabled == 1 && !repeatCommandTimer.Enabled)
                {
                    repeatCommandTimer.Interval = RepeatFrequency;
                    repeatCommandTimer.Start();
                    await Task.Delay(250);
                }
            }
            else
            {
                currentSelection = SelectionNames.ElementAt(PriceSelectionsIndex);
            }

            if (CheckMemory())
            {
                if (RepeatEnabled == 1)
                {
                    Log($"Repeating STXprice?{currentSelection};\\r\\n to serial port . . .");
                    GetPriceButtonState = 2;
                }
                else
                {
                    Log($"Sending STXprice?{currentSelection};\\r\\n to serial port . . .");
                }

                StartCommand( new PriceCommand(currentSelection), name);
            }
            else
            {
                repeatCommandTimer.Stop();

                Log("");
                Log("Attempting To Clear Cache . . .");

                ClearCache();

                Log("");
                Log($"Free Memory Now: {GetFreeMemory()}");

                GetPriceButtonState = 0;
                GetPriceResultState = 0;

                if (RepeatEnabled == 1)
                {
                    repeatCommandTimer.Start();
                    await Task.Delay(250);
                    repeatCommand = new PriceCommand(currentSelection);
                }
            }
        }
        
        /// <summary>
        /// Called when the Key command button is clicked. Sets the KeyButtonState to 1 to
        /// disable the KEY button. Basically writes some messages to the log window then 
        /// creates a KeyCommand for each character and submits it to the UCB (which runs in a
        /// separate thread and returns control back to this method almost immediately.
        /// </summary>
        private async void SendKey(string name)
        {
            CheckLog();

            if (!string.IsNullOrEmpty(KeyString))
            {
                var keys = KeyString.ToCharArray();

                KeyButtonState = 1;
                KeyResultState = 1;
                Log("Starting key request");
                await Task.Delay(delay); // Just doing this to give the UI a chance to show some changes before we go off doing stuff.

                // Repeat is turned off for strings of more than one character. Each character is
                // sent as its own command, and they cannot share one repeat.
                if (RepeatEnabled == 1 && keys.Length > 1)
                {
                    RepeatEnabled = 0;
                    Log("Repeat only allowed for a single character!");
                }

                foreach (var key in keys)
                {
                    Log($"Sending STXkey;{key};\\r\\n to serial port . . .");
                    // The pause between characters keeps the key commands spaced out on the port.
                    await Task.Delay(delay);
                    StartCommand(new KeyCommand(key), name);
                }
            }
            else
            {
                Log("Invalid String!  Try something like '110'");
            }
        }

        /// <summary>
        /// Called when the Setting command button is clicked. Sets the SettingButtonState to 1 to
        /// disable the SETTING button. Basically writes some messages to the log window then 
        /// creates a UCBSettingCommand and submits it to the UCB (which runs in a separate thread and
        /// returns control back to this method almost immediately.
        /// </summary>
        private async void SendSetting(string name)
        {
            if (!string.IsNullOrEmpty(SettingString))
            {
                var parts = SettingString.Split(';');
                var result = string.Empty;

                // At least one ';' is required. A setting needs a name and a value, for example
                // "sel.110;100".
                if (parts.Length > 1)
                {
                    CheckLog();

                    SettingButtonState = 1;
                    SettingResultState = 1;

                    // Joining the split parts gives back the original string. It is used only for
                    // the log line.
                    result = string.Join(';', parts);

                    Log("Starting setting request");
                    await Task.Delay(delay); // Just doing this to give the UI a chance to show some changes before we go off doing stuff.

                    if (RepeatEnabled == 1)
                    {
                        Log("Repeating STX" + result + $"\\r\\n to serial port . . .");
                        SettingButtonState = 2;
                    }
                    else
                    {
                        Log("Sending STX" + result + $"\\r\\n to serial port . . .");
                    }

                    StartCommand(new UCBSettingCommand(parts), name);

                }
                else
                {
                    Log("Not enough parameters in string.  Enter something like 'sel.110;100'");
                }
            }
            else
            {
                Log("Please enter a valid string value for the SETTING command");
            }
        }

        /// <summary>
        /// Called when the Hex command button is clicked. Sets the HexButtonState to 1 to
        /// disable the HEX button. Basically writes some messages to the log window then 
        /// creates a HexCommand and submits it to the UCB (which runs in a separate thread and
        /// returns control back to this method almost immediately.
        /// </summary>
        private async void SendHex(string name)
        {
            // The input is parsed as decimal and sent as hex. For example, the default "55"
            // becomes "37".
            if (int.TryParse(HexNumber, out var hexValue))
            {
                CheckLog();

                HexButtonState = 1;
                Log("Starting HEX request");
                await Task.Delay(delay); // Just doing this to give the UI a chance to show some changes before we go off doing stuff.

                if (RepeatEnabled == 1)
                {
                    Log($"Repeating HEX {hexValue.ToString("x")} to serial port . . .");
                    HexButtonState = 2;
                }
                else
                {
                    Log($"Sending HEX {hexValue.ToString("x")} to serial port . . .");
                }

                StartCommand(new HexCommand(hexValue.ToString("x")), name);
            }
            else
            {
                Log("Please enter a valid decimal value for the HEX command");
            }
        }

        /// <summary>
        /// Called when command has completed and prints the command's response to the log window. Also, when
        /// repeat is enabled the current command in use is saved here so it will be called again later via
        /// the repeat timer method.
        /// </summary>
        /// <param name="cmd">GetStatus,SellCommand,GetPrice,UCBSetting,Key,HexCommand</param>
        private void ParseCommandToLog(object cmd, bool success)
        {
            StringBuilder builder = new StringBuilder();

            //Store this command so we can use it in the repeat timer
            repeatCommand = cmd;

            if (cmd?.GetType() == typeof(SelsCommand))
            {
                var selsCmd = (SelsCommand) cmd;
                var sels = selsCmd.Result.Response.Split(';');
                if (sels != null)
                {
                    Log("Loading selections");
                    SelectionNames.Clear();
                    foreach (var sel in sels)
                    {
                        if (!string.IsNullOrEmpty(sel))
                        {
                            SelectionNames.Add(sel);
                            Log($"SELECTION {sel} Found!");
                        }
                    }

                    // The sort runs before "RANDOM" goes back in, so the reply's selection names
                    // are ordered among themselves. This is an ordinal string sort, so "1010"
                    // comes before "110".
                    SelectionNames.Sort();
                    //Puts the drop down list boxes back on their first entry
                    SelectionsIndex = 1;
                    SelectionsIndex = 0;

                    SetSelectionIndex = 1;
                    SetSelectionIndex = 0;

                    PriceSelectionsIndex = 1;
                    PriceSelectionsIndex = 0;

                    SetPriceIndex = 1;
                    SetPriceIndex = 0;

                    // "RANDOM" is put back only after the sort, so it stays at index 0. Every
                    // picker treats index 0 as the random choice.
                    SelectionNames.Insert(0, "RANDOM");
                    // A list tells no one that it changed, so the pickers get the refilled list as
                    // a new instance.
                    SelectionNames = new List<string>(SelectionNames);
                    Log("Done");
                }
            }
            else
            if (cmd?.GetType() == typeof(StatusCommand))
            {
                UCBStatusResultState = success ? 2 : 3;
                var result = (StatusResult)((StatusCommand)cmd).Result;

                if (statusOnly)
                {
                    builder.AppendLine($"{result.Status}");
                }
                else
                {
                    builder.AppendLine($"Cashless Pending Selection: {result.CashlessPendingSelection}");
                    builder.AppendLine($"Cashless Status: {result.CashlessStatus}");
                    builder.AppendLine($"Credit: {result.Credit}");
                    builder.AppendLine($"Door Open: {result.DoorOpen}");
                    builder.AppendLine($"Health Status: {result.HealthStatus}");
                    builder.AppendLine($"Hot Force Programming Mode: {result.HotForcedProgrammingMode}");
                    builder.AppendLine($"Motion Sensor Status: {result.MotionSensorStatus}");
                    builder.AppendLine($"Response: {result.Response}");
                    builder.AppendLine($"Status: {result.Status}");
                    builder.AppendLine($"Temperature: {result.Temperature}");
                }
            }
            else
            if (cmd?.GetType() == typeof(EscrowCommand))
            {
                UCBEscrowResultState = success ? 2 : 3;
                var sc = (EscrowCommand)cmd;
                builder.AppendLine(sc.Result.Response);
            }
            else
            if (cmd?.GetType() == typeof(FundsCommand))
            {
                UCBFundsResultState = success ? 2 : 3;
                var sc = (FundsCommand)cmd;
                builder.AppendLine(sc.Result.Response);
            }
            else
            if (cmd?.GetType() == typeof(SellCommand))
            {
                UCBVendResultState = success ? 2 : 3;
                var sc = (SellCommand)cmd;
                builder.AppendLine(((SellResult)sc.Result).Status.ToString());
            }
            else
            if (cmd?.GetType() == typeof(PriceCommand))
            {
                GetPriceResultState = success ? 2 : 3;
                var sc = (PriceCommand)cmd;
                // The amount is formatted as currency in the current culture.
                builder.AppendLine(((PriceResult)sc.Result).Amount.ToString("c"));
            }
            else
            if (cmd?.GetType() == typeof(KeyCommand))
            {
                KeyResultState = success ? 2 : 3;
                var sc = (KeyCommand)cmd;
                builder.AppendLine(sc.Result.Response);
            }
            else
            if (cmd?.GetType() == typeof(UCBSettingCommand))
            {
                SettingResultState = success ? 2 : 3;
                // A setting reply updates both result indicators, because SET PRICE is sent as a
                // setting command.
                SetPriceResultState = SettingResultState;
                var sc = (UCBSettingCommand)cmd;
                builder.AppendLine(sc.Result.Response);
            }
            else
            if (cmd?.GetType() == typeof(HexCommand))
            {
                var sc = (HexCommand)cmd;
                builder.AppendLine(sc.Result.Response);
            }
            else
            {
                // This is reached for a completed command of a type not listed above.
                builder.AppendLine("00 GOOSE EGG 00");
            }

            Log(builder.ToString());
        }

        /// <summary>
        /// Handles basic logging to the log text box on the UI
        /// </summary>
        /// <param name="text">The text to be logged</param>
        private async void Log(string text, Exception exception=null) =>
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The log is cleared once it passes 1000 entries. This keeps a long repeat run
                // from growing the collection without limit, and it drops the earlier history.
                if (StatusLogItems.Count > 1000)
                    StatusLogItems.Clear();

                StatusLogItems.Add(new StatusItem { StatusTextItem = text });

                if (exception != null)
                    logger.Error(exception, text);
                else
                    logger.Info(text);
                Scroll();
            }, DispatcherPriority.Normal);

        /// <summary>
        /// Sets the port property with the selection from the ComboBox in UI
        /// </summary>
        private void SetPort()
        {
            // Index 0 is the auto entry. In that case the UCB searches for itself instead of
            // opening a named port.
            if (ComPortIndex > 0)
            {
                serialPort = PortNames.ElementAt(ComPortIndex);
                configurePort();
            }
            else
            {
                serialPort = string.Empty;
                ucb.FindUCB();
            }
        }

        /// <summary>
        /// Sets the Test Mode text label according to which mode as changed
        /// </summary>
        private void SetCommandMode()
        {
            TestModeText = SingleCommandsMode == 1 ? "SINGLE COMMANDS" : "UCB COMPATBILITY TEST";
        }

        /// <summary>
        /// Sets the log reset setting
        /// </summary>
        /// <param name="value">SINGLE or CONTINUOUS</param>
        private void ToggleLogReset(string value)
        {
            if (value == "SINGLE")
                LogAutoResetEnabled = 1;
            else if (value == "CONTINUOUS")
                LogAutoResetEnabled = 0;
        }

        /// <summary>
        /// Sets the Repeat command mode according to ENABLE whether repeat mode is enabled
        /// </summary>
        /// <param name="value">ENABLE or DISABLE</param>
        private void ToggleCommandMode(string value)
        {
            if (value == "DISABLE")
                RepeatEnabled = 0;
            else if (value == "ENABLE")
                RepeatEnabled = 1;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Called when unloading content currently does nothing
        /// </summary>
        public void UnloadContent()
        {
        }

        /// <summary>
        /// Updates the scroll viewer to the latest log entry
        /// </summary>
        private async void Scroll() => await Dispatcher.UIThread.InvokeAsync(() =>
        {
            ScrollViewer?.Invoke(this, EventArgs.Empty);
        }, DispatcherPriority.Normal); // Need the dispatcher to invoke UI thread from background thread

        /// <summary>
        /// Runs the configuration of the currently selected port in a separate thread
        /// </summary>
        private async void configurePort()
        {
            if (!string.IsNullOrEmpty(serialPort))
            {
                try
                {
                    Log($"Changing to port {serialPort}");

                    // The current serial session is stopped before the new port is opened, so the
                    // two do not compete for the device.
                    ucb.Stop();

                    // Like to put in a tiny pause here to see all the important messages flow by, otherwise they
                    // just flicker past in a blur of black background
                    await Task.Delay(1000);
                    ucb.RunSerial(serialPort);
                }
                catch (Exception e)
                {
                    Log($"There was an error starting the selected COM port - {e.Message}");
                }
            }
        }

        private void SingleMode()
        {
            SingleCommandsMode = 1;
        }

        private void CompatabilityMode()
        {
            SingleCommandsMode = 0;
        }

        private async void Exit()
        {
            Log("Exiting . . .");
            await Task.Delay(1000);
            // The log line appears before the window closes because of the pause above.
            Program.MainWin?.Close();
        }

        #endregion
    }
}
