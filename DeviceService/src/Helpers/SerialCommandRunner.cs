/*
 * Sends commands over a serial port one at a time. Callers queue commands, and a long-running loop
 * sends each and blocks until it completes. Replies arrive on the port's DataReceived thread,
 * where responseComplete assembles chunks into one framed reply and hands it to the current
 * command. Completion, by reply or by timeout, raises CommandComplete, which clears the current
 * command and releases the loop. When the queue is empty the loop runs named periodic commands
 * that are due. Stop uses the token source Start creates, so Start must come first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DeviceService.Devices;
using NLog;

namespace DeviceService.Helpers
{
    public class SerialCommandRunner
    {
        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Framing bytes: a reply starts with STX and ends with ETX or, for commands without Etx,
        /// with CR LF.
        /// </summary>
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const byte CR = 0x0D;
        public const byte LF = 0x0A;

        private SerialPort serialPort;
        /// <summary>
        /// Shared by caller threads and the runner thread.
        /// </summary>
        private ConcurrentQueue<iSerialCommand> commandQueue;

        /// <summary>
        /// Periodic commands by name; the loop runs at most one of them per pass, and only when the
        /// queue is empty.
        /// </summary>
        private ConcurrentDictionary<string, RunnerCommand> runners;

        private CancellationTokenSource cts;
        private Task commandRunner;
        /// <summary>
        /// Command awaiting a reply, read by the DataReceived thread to route replies. It is set by
        /// ExecuteCommand and cleared by the completion handler or by Stop.
        /// </summary>
        private iSerialCommand currentCommand;

        /// <summary>
        /// Blocks the loop in ExecuteCommand until the current command completes or Stop releases
        /// it.
        /// </summary>
        private AutoResetEvent commandTimeout;

        /// <summary>
        /// Reply bytes gathered so far across DataReceived chunks.
        /// </summary>
        private byte[] buffer;
        /// <summary>
        /// Start of the next reply, kept when one chunk held the end of one reply and the start of
        /// another; it is moved into buffer on the next call.
        /// </summary>
        private byte[] temp;

        /// <summary>
        /// Pause between loop passes, 100 ms unless changed; AddRunnerCommand also expects runner
        /// intervals to be longer than it.
        /// </summary>
        private int commandDelayMs;

        public SerialCommandRunner(SerialPort serialPort)
        {
            this.serialPort = serialPort;
            this.commandQueue = new ConcurrentQueue<iSerialCommand>();
            this.runners = new ConcurrentDictionary<string, RunnerCommand>();
            this.commandTimeout = new AutoResetEvent(false);
            this.commandDelayMs = 100;
        }

        /// <summary>
        /// Monitor serial commands and send, wait for response, and then queue up next command
        /// </summary>
        private void CommandRunner()
        {
            // The loop keeps the token it started with, so a Start after Stop does not revive it.
            var token = cts.Token;
            while (!token.IsCancellationRequested)
            {
                // If queue contains command Run next command and wait for response to come back
                if (currentCommand == null)
                {
                    if (commandQueue.Count > 0)
                    {
                        // Queued commands always go before periodic ones.
                        commandQueue.TryDequeue(out iSerialCommand serialCommand);
                        ExecuteCommand(serialCommand);
                    }
                    else
                    {
                        foreach (var runner in runners)
                        {
                            // A runner whose LastRun was never set holds DateTime.MinValue, so it
                            // is due on the first pass. LastRun is stamped before the run, so the
                            // interval counts from the send.
                            if (runner.Value.LastRun.Add(runner.Value.Interval) < DateTime.Now)
                            {
                                runner.Value.LastRun = DateTime.Now;
                                ExecuteCommand(runner.Value.SerialCommand);
                                // Only the first due runner runs; the others are checked again on
                                // later passes.
                                break;
                            }
                        }
                    }
                }

                // Waits the delay between passes but wakes at once on cancellation.
                token.WaitHandle.WaitOne(commandDelayMs);
            }
        }

        public void Start()
        {
            // The handler is attached here and detached in Stop, so only a started runner receives
            // replies.
            serialPort.DataReceived += SerialPort_DataReceived;
            cts = new CancellationTokenSource();
            // LongRunning asks for a dedicated thread, since the loop spends most of its time
            // blocked.
            commandRunner = new Task((x) => CommandRunner(), cts.Token, TaskCreationOptions.LongRunning);
            commandRunner.Start();
        }

        public void Stop()
        {
            cts.Cancel();
            serialPort.DataReceived -= SerialPort_DataReceived;
            // Releases a runner thread blocked in ExecuteCommand; the command itself is not
            // completed, and a later Start begins with none pending.
            if (currentCommand != null)
            {
                currentCommand.CommandComplete -= CurrentCommand_CommandComplete;
                currentCommand = null;
                commandTimeout.Set();
            }
            // Periodic commands are dropped along with the queue, so a runner started again begins
            // with none.
            commandQueue.Clear();
            runners.Clear();
        }

        /// <summary>
        /// Read on each pass, so a change applies from the next wait.
        /// </summary>
        public void setCommandDelay(int commandDelayMs)
        {
            this.commandDelayMs = commandDelayMs;
        }

        public void SubmitCommand(iSerialCommand command)
        {
            // Completing it raises the handler that clears currentCommand and releases the loop,
            // which then dequeues the command added below.
            if (currentCommand != null && currentCommand.GetTimeout() == 0)
            {
                //Non Timeout command may end up here we need to signal to finish, move to next command
                currentCommand.Complete(false);
            }
            commandQueue.Enqueue(command);
        }

        public void AddRunnerCommand(string name, RunnerCommand runnerCommand)
        {
            // A too-short interval is only logged; the command is still added.
            if (runnerCommand.Interval < TimeSpan.FromMilliseconds(commandDelayMs))
            {
                logger.Error("Runner Command interval too short - needs to be greater than delay");
            }

            // A duplicate name is logged and the existing command kept.
            if (!runners.TryAdd(name, runnerCommand))
            {
                logger.Error($"Error adding runnerCommand {name}");
            }
        }
        public void RemoveRunnerCommand(string name)
        {
            // An unknown name is only logged.
            if (!runners.TryRemove(name, out RunnerCommand runnerCommand))
            {
                logger.Error($"Error removing runnerCommand {name}");
            }
        }

        /// <summary>
        /// Runs on the loop thread and does not return until the command completes or Stop releases
        /// it.
        /// </summary>
        public void ExecuteCommand(iSerialCommand serialCommand)
        {
            if (serialCommand != null)
            {
                currentCommand = serialCommand;
                // Subscribing and resetting the event before Initialize arms the timer means a
                // timeout that fires at once is still seen and no earlier signal releases the
                // wait.
                currentCommand.CommandComplete += CurrentCommand_CommandComplete;
                commandTimeout.Reset();

                var command = currentCommand.GetCommand();
                currentCommand.Initialize();

                try
                {
                    if (command != null && command.Length > 0)
                        serialPort.Write(command, 0, command.Length);
                }
                catch (Exception ex)
                {
                    // The command then ends through its timeout, and the loop goes on.
                    logger.Error(ex, "An unhandled exception has occurred while writing the command to the port");
                }

                commandTimeout.WaitOne();
            }
        }

        /// <summary>
        /// Runs on the timer thread after a timeout, or on the DataReceived thread after a reply.
        /// Setting the event lets ExecuteCommand return, and clearing currentCommand lets the loop
        /// take the next command.
        /// </summary>
        private void CurrentCommand_CommandComplete(object sender, bool complete)
        {
            commandTimeout.Set();

            if (!complete)
            {
                logger.Error($"Command Timeout {currentCommand.GetType()}");
            }

            currentCommand.CommandComplete -= CurrentCommand_CommandComplete;
            currentCommand = null;
        }

        private void SerialPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            try
            {
                // read bytes
                var readbyte = serialPort.ReadExisting();
                // ReadExisting returns whatever has arrived, so one reply can come in several
                // chunks or several replies in one; ASCII encoding turns any character above 127
                // into "?".
                var bytes = Encoding.ASCII.GetBytes(readbyte);

                //Ignore empty data
                if (bytes.Length == 0) return;

                // Chunks that arrive with no current command are only logged, not buffered. After
                // a complete reply the buffer is emptied for the next one.
                if (currentCommand != null && responseComplete(bytes, currentCommand.Etx))
                {
                    currentCommand.SetResponse(buffer);
                    buffer = null;
                }
                else
                {
                    logger.Info($"No command currently receving response: {PrintByteArray(bytes)} ({Encoding.ASCII.GetString(bytes)}) {bytes.Length} bytes");
                }


            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }

        }

        /// <summary>
        /// Adds one chunk to buffer and returns true once buffer holds a whole reply. With etx true
        /// only a final ETX ends a reply; otherwise a final CR LF does too. Any exception, such as
        /// a chunk that continues a reply with nothing in buffer, is logged and gives false.
        /// </summary>
        private bool responseComplete(byte[] message, bool etx = false)
        {
            var result = false;
            try
            {
                // A reply start split off by the previous chunk becomes the base for this one.
                if (temp != null)
                {
                    buffer = temp;
                    temp = null;
                }
                // A whole reply in one chunk, such as 02 41 0D 0A, replaces anything buffered.
                if (message[0] == STX && message.Length > 2 && (message[message.Length - 1] == ETX || (!etx && message[message.Length - 2] == CR && message[message.Length - 1] == LF)))//If there is an STX, its not the only char and the last char is an ETX or our custom CR LF response is complete
                {
                    buffer = message;
                    result = true;
                }
                else if (message[0] == STX && buffer == null)//Start command
                {
                    // A chunk that starts a reply but doesn't end one is held until more arrives.
                    buffer = message;
                }
                else if (!etx && message.Contains(STX) && buffer != null)//Handle multiple commands and responses
                {
                    // For CR LF framing with a reply pending, the bytes before the STX end the
                    // pending reply and the rest starts the next. Buffer 02 41 plus chunk 42 0D 0A
                    // 02 43 gives the reply 02 41 42 0D 0A and keeps 02 43 in temp.
                    byte[] tmp;
                    int index = Array.IndexOf(message, STX);
                    // With STX at index 0 the chunk begins a new reply, and what a reply that
                    // never ended left in buffer is dropped.
                    if (index > 0)
                    {
                        tmp = new byte[buffer.Length + index];
                        System.Buffer.BlockCopy(buffer, 0, tmp, 0, buffer.Length);
                        System.Buffer.BlockCopy(message, 0, tmp, buffer.Length, index);
                        buffer = tmp;
                        tmp = new byte[message.Length - index];
                        System.Buffer.BlockCopy(message, index, tmp, 0, message.Length - index);
                        temp = tmp;
                        result = true;
                    }
                    else
                        buffer = message;
                }
                else if (message[message.Length - 1] == ETX || (!etx && ((message.Length > 1 && message[message.Length - 2] == CR && message[message.Length - 1] == LF) || (message.Length == 1 && message[message.Length - 1] == LF))))//it's the response of a command that is completed or new command has arrived while old is still pending
                {
                    // A chunk ending with the terminator is appended and ends the reply; a lone LF
                    // also counts, for a CR that ended the previous chunk.
                    var combinedMessage = new byte[buffer.Length + message.Length];
                    System.Buffer.BlockCopy(buffer, 0, combinedMessage, 0, buffer.Length);
                    System.Buffer.BlockCopy(message, 0, combinedMessage, buffer.Length, message.Length);
                    buffer = combinedMessage;
                    result = true;
                }
                else//it's a response that hasn't finished yet or it doesn't end in ETX 
                {
                    // Anything else is appended and the reply stays open.
                    var combinedMessage = new byte[buffer.Length + message.Length];
                    System.Buffer.BlockCopy(buffer, 0, combinedMessage, 0, buffer.Length);
                    System.Buffer.BlockCopy(message, 0, combinedMessage, buffer.Length, message.Length);
                    buffer = combinedMessage;
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to determine whether the UCB response was complete");
            }

            return result;
        }
        /// <summary>
        /// Lower-case two-digit hex separated by spaces, so {0x02, 0x0A} gives "02 0a"; null gives
        /// an empty string.
        /// </summary>
        public static string PrintByteArray(byte[] bytes)
        {
            if (bytes == null) return string.Empty;

            var sb = new StringBuilder();
            var bytesAsString = new List<string>();
            foreach (var b in bytes)
            {
                bytesAsString.Add(b.ToString("x2"));
            }
            sb.Append(string.Join(" ", bytesAsString));
            return sb.ToString();
        }
    }
}
