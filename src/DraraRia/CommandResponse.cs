/*
 * Sends text commands to a device over an FTDI USB link and turns the reply into command, channel
 * and payload fields. Send builds a packet and raises CommandInvoked. A subscriber such as
 * SendCommandFTDI then opens the device by its description, writes the packet, and blocks in Get
 * until a "\r\n" arrives or time runs out. Get then hands the text to Parse and closes the device.
 * All results go into shared public fields and into one reused Response object, and the flags
 * Done, IsComplete, ParseSuccessful and ReceiveComplete are cleared at the start of each exchange.
 * SetResponse and the timer callback parse text that was read elsewhere and raise
 * ResponseReceived; its handler sets the flags that the wait loops poll.
 */
namespace DraraRia
{
    using System;
    using System.ComponentModel;
    using System.Threading.Tasks;
    using System.Threading;
    using System.Linq;
    using System.Text.RegularExpressions;

    using FTD2XX_NET;

    using static System.String;

    using Slf;

    using DraraRia.Common;

    public class CommandResponse
    {
        /// <summary>
        /// Parse drops any reply that has no "$" anywhere in it, while every outgoing packet starts
        /// with "~".
        /// </summary>
        public string ResponseHeader { get; } = "$";
        public string CommandHeader { get; } = "~";

        /// <summary>
        /// Holds the raw text of the latest reply. Send empties it before each command, so a caller
        /// that finds it non-empty after Send knows a new reply was read.
        /// </summary>
        public string ResponseString;
        public string CommandString;
        public string ChannelString;
        public string PayloadString;
        public string TerminationString;
        /// <summary>
        /// IsComplete is true only when Parse found both a channel number and a command.
        /// ParseSuccessful is true whenever a command was split out. Done is set at every exit of
        /// Parse and by Channel_ResponseReceived.
        /// </summary>
        public bool IsComplete;
        public bool ParseSuccessful;
        public bool Done;
        public bool ResponseExpected;
        /// <summary>
        /// Cleared by Send, set by Channel_ResponseReceived, and polled by WaitForResponse.
        /// </summary>
        public bool ReceiveComplete;
        /// <summary>
        /// A single instance that every parse overwrites, so readers see only the latest reply.
        /// </summary>
        internal Response Response;
        public HardwareDevice connection;
        public string ConnectionDescription;

        // FTD2XX
        //
        private FTDI.FT_STATUS ftStatus;
        /// <summary>
        /// Applied each time SendCommandFTDI opens the device, because every read closes it again.
        /// </summary>
        protected uint BAUD_RATE = 115200;
        /// <summary>
        /// Created by the constructor when PortString is non-empty, and otherwise on first use in
        /// SendCommandFTDI.
        /// </summary>
        private FTDI fD;

        private Common.PacketWriter ResponseWriter;

        /// <summary>
        /// The number of timer ticks left before timerTickCallback gives up. startTimer may
        /// overwrite the starting value of 5.
        /// </summary>
        int NumTries = 5;

        private Timer responseTimer;
        /// <summary>
        /// The timer period, and the longest wait in milliseconds in the FPGA branch of Get and
        /// GetAsync.
        /// </summary>
        const int _intervalMs = 1000;

        private static ILogger log = LoggerService.GetLogger();
       
        /// <summary>
        /// A null connection is accepted here; connection must be set before any FTDI send, since
        /// the send methods read its Description.
        /// </summary>
        public CommandResponse(HardwareDevice _connection)
        {
            log.Info(Helpers.GetTraceMessage("CommandResponse ", ".ctor"));

            TerminationString = "\r\n";
            ParseSuccessful = false;
            ResponseString = "";
            Done = false;
            ReceiveComplete = false;

            connection = _connection;

            if (_connection == null)
            {
                log.Info("WARNING: connection is null in CommandResponse constructor");
            }
            else
            { 
                log.Info("Connection is to " + connection.Description);
                ConnectionDescription = _connection.Description;

                // An empty PortString leaves fD null until SendCommandFTDI creates one.
                if (connection.PortString != "")
                {
                    // set interface to FTDI IC
                    fD = new FTDI();

                    log.Info("Created a new FTDI instance for ");
                }
                else
                {
                    log.Error("PortString is null, did not create a new FTDI instance");
                }
            }

            this.Response = new Response();

            ResponseWriter = new Common.PacketWriter("Responses");

            // Multicast handlers run in subscription order, so these handlers run before any
            // subscriber added after construction. For ResponseReceived, that means
            // ReceiveComplete and Done are already set when outside handlers run.
            CommandInvoked += new EventHandler<CommandEventArgs>(Channel_CommandInvoked);
            ResponseReceived += new EventHandler<ResponseEventArgs>(Channel_ResponseReceived);
        }

        /// <summary>
        /// Builds the packet from its parts. For example, "png" on channel 2 with an empty payload
        /// gives "~png2:\r\n". Handlers run synchronously, so when a subscriber writes the packet
        /// and reads the reply, the parsed fields are filled by the time Send returns.
        /// </summary>
        public void Send(string commandString, string payloadString, uint channelNumber)
        {
            log.Info(Helpers.GetTraceMessage("  ", "Send") + "  " + commandString + "  " + payloadString);

            // Clearing these first keeps a reply to an earlier command from being read as the
            // answer to this one.
            ReceiveComplete = false;
            ResponseString = "";

            var args = new CommandEventArgs(commandString, payloadString, channelNumber, payloadString == "");
            args.PacketString = CommandHeader + commandString + channelNumber.ToString() + ":" + payloadString + TerminationString;
            OnCommandInvoked(args);
        }

        /// <summary>
        /// There is no await here, so the whole blocking Get runs on the caller's thread before the
        /// first return.
        /// </summary>
        public async void ReceiveAsync()
        {
            log.Debug("awaiting WaitForResponse in ReceiveAsync...");

            log.Debug("awaiting Get in ReceiveAsync...");
            Get("FTDI", true);

            log.Debug("... async WaitForResponse method completed.");
        }

        /// <summary>
        /// Raises ResponseReceived with arguments the caller has already filled; the timer callback
        /// uses it after its own parse.
        /// </summary>
        public void Receive(ResponseEventArgs args)
        {
            OnResponseReceived(args);
        }



        /// <summary>
        /// Parses a packet that was read somewhere else, copies the result into Response, and
        /// raises ResponseReceived. The handler then sets ReceiveComplete and Done, which ends
        /// WaitForResponse and the FPGA wait in Get early.
        /// </summary>
        public void SetResponse(string packetString)
        {
            log.Info(Helpers.GetTraceMessage("  ", "SetResponse"));
            log.Info("Arg packetString is " + packetString.Trim());

            ResponseString = packetString;

            Response.PayloadString = Parse();
            Response.CommandString = CommandString;
            Response.PacketString = ResponseString;
            Response.ChannelString = ChannelString;
            // A reply with no channel digits, or one the parse dropped, gives channel 0.
            Response.Channel = uint.TryParse(Response.ChannelString, out uint channel) ? channel : 0;

            var args = new ResponseEventArgs(packetString, Response.CommandString, Response.PayloadString, Response.Channel);
            OnResponseReceived(args);
        }

        /// <summary>
        /// Does the same as SendCommandFTDI but reads through GetAsync with its 250 ms window.
        /// GetAsync contains no await, so it too completes synchronously.
        /// </summary>
        public async void SendCommandFTDIAsync(string packetString)
        {
            uint numBytesWritten = 0;

            log.Info(Helpers.GetTraceMessage(" ", "SendCommandFTDIAsync") + "  " + packetString);

            if (fD == null)
            {
                fD = new FTDI();
                log.Info("Created new FTDI instance in in SendCommandFTDI()");
            }

            ftStatus = FTDI.FT_STATUS.FT_OK;

            if (connection.Description != "")
            {
                log.Info("Opening " + connection.Description);
                ftStatus = fD.OpenByDescription(connection.Description);
            }
            else
            {
                log.Info("Description is null, closing FTDI connection");
                // With an empty description there is no device to open, so nothing is sent.
                fD.Close();
                ftStatus = FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;
            }

            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                log.Info("ftStatus is " + ftStatus.ToString());

                // Sets 115200 baud, a 1 ms latency timer and 64-byte USB transfers. Line feed (10)
                // is enabled as the event character, so the chip forwards data as soon as the "\n"
                // of a terminator arrives. Purge(3) clears both the receive and transmit buffers,
                // so the next read sees only the reply to this packet.
                fD.SetBaudRate(BAUD_RATE);
                fD.SetLatency(1);
                fD.InTransferSize(64);
                fD.SetCharacters(10, true, 0, false);
                fD.Purge(3);

                log.Debug("Sending {0}", packetString.TrimEnd());
                fD.Write(packetString, packetString.Length, ref numBytesWritten);

                await GetAsync("FTDI", true);
            }
            else
            {
                log.Error("FTDI device not open");
            }
        }

        /// <summary>
        /// Opens the device by description for every command. On success it writes the packet and
        /// blocks in Get for up to 1250 ms; Get closes the device. If the open fails, nothing is
        /// written and the fields keep the values Send cleared.
        /// </summary>
        public void SendCommandFTDI(string packetString)
        {
            uint numBytesWritten = 0;

            log.Info(Helpers.GetTraceMessage(" ", "SendCommandFTDI") + "  " + packetString);

            if (fD == null)
            {
                fD = new FTDI();
                log.Info("Created new FTDI instance in in SendCommandFTDI()");
            }

            ftStatus = FTDI.FT_STATUS.FT_OK;

            if (connection.Description != "")
            {
                log.Info("Opening " + connection.Description);
                ftStatus = fD.OpenByDescription(connection.Description);
            }
            else
            {
                log.Info("Description is null, closing FTDI connection");
                fD.Close();
                ftStatus = FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;
            }

            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                log.Info("ftStatus is " + ftStatus.ToString());

                fD.SetBaudRate(BAUD_RATE);
                fD.SetLatency(1);
                fD.InTransferSize(64);
                fD.SetCharacters(10, true, 0, false);
                fD.Purge(3);

                log.Debug("Sending {0}", packetString.TrimEnd());
                fD.Write(packetString, packetString.Length, ref numBytesWritten);

                Get("FTDI", true);
            }
            else
            {
                log.Error("FTDI device not open");
            }
        }

        /// <summary>
        /// Splits ResponseString and returns the payload. Trace for "$2pngok\r\n": ChannelString is
        /// "2" and startPos = 1 + 1 = 2. endPos is 7, and 7 - 2 = 5 passes the length check, so
        /// parseString is "pngok", CommandString is "png" and the payload is "ok". ParseSuccessful
        /// is never cleared here; Get and GetAsync clear it.
        /// </summary>
        public string Parse()
        {
            log.Info(Helpers.GetTraceMessage(" ", "Parse") + "  "); ;

            // Each parse starts from empty fields, so a partial or dropped reply never carries the
            // command, channel and payload of the last one.
            CommandString = ChannelString = PayloadString = "";

            // With no terminator yet, the buffer is partial, and an empty payload is returned.
            if (!ResponseString.Contains(TerminationString))
            {
                IsComplete = false;
            }
            else
            {
                // A buffer with text after its last "\r\n", such as trailing noise, is dropped
                // with an empty payload.
                if (!ResponseString.EndsWith(TerminationString))
                {
                    Done = true;
                    return "";
                }

                if (!ResponseString.Contains(ResponseHeader))
                {
                    Done = true;
                    return "";
                }

                    // Extract the Channel no., the first number in the response
                    ChannelString = Regex.Match(ResponseString, @"\d+").Value;         
                    
                    // Parse ResponseString from after the Channel no. up to
                    // the \r\n termination
                    int startPos = 0;

                    // Without digits, parsing starts after the first character only.
                    if (ChannelString == "")
                    {
                        startPos = 1;
                    }
                    else
                    {
                        // IndexOf finds the same place the regex matched, because any earlier copy
                        // of these digits would itself have been the first match.
                        startPos = ResponseString.IndexOf(ChannelString) + ChannelString.Length;
                    }

                    int endPos = ResponseString.IndexOf(TerminationString);

                    // Fewer than three characters before the first "\r\n" hold no command code:
                    // the buffer is dropped like the ones above.
                    if (endPos - startPos < 3)
                    {
                        Done = true;
                        return "";
                    }

                    string parseString = ResponseString.Substring(startPos, endPos - startPos);

                    if (ChannelString == "")
                    {
                        IsComplete = false; //no need to parse terminate as buffer without channel no. is garbage
                    }
                    else
                    {
                        IsComplete = true;
                    }

                    // The command is always the first three characters after the channel number.
                    int commandLength = 3;   // unusual but true
                    CommandString = parseString.Substring(0, commandLength);
                    // The payload is whatever follows the command up to the first terminator, and
                    // may be empty.
                    PayloadString = parseString.Substring(commandLength, parseString.Length - commandLength);

                    ParseSuccessful = true;
            }

            // Reached both for a partial buffer and after a successful split.
            Done = true;

            return PayloadString;
        }

        /// <summary>
        /// The 250 ms counterpart of Get. Its body has no await, so the returned task is already
        /// complete when the caller receives it.
        /// </summary>
        public async Task GetAsync(string type, bool channelNumberExpected)
        {
            log.Debug(Helpers.GetTraceMessage("  ", "GetAsync"));

            uint itemsRead = 0;
            uint totalItemsRead = 0;
            uint itemsInBuffer = 0;
            DateTime startTime;
            string readString = "";
            double elapsedTimeMs;
            string s = "";

            ParseSuccessful = false;
            IsComplete = false;
            Done = false;

            log.Info(Helpers.GetTraceMessage(" Invoked for type " + type + ":  ", "GetAsync"));

            // This branch never touches the device. It sleeps in 20 ms steps until another thread
            // sets Done, for example through SetResponse, or until 1000 ms have passed. Done was
            // cleared just above, so only a reply that arrives during this call ends the wait
            // early.
            if (type == "FPGA")
            {
                startTime = DateTime.Now;

                do
                {
                    Thread.Sleep(20);

                    elapsedTimeMs = (new TimeSpan(DateTime.Now.Ticks) - new TimeSpan(startTime.Ticks)).TotalMilliseconds;
                    if (elapsedTimeMs >= _intervalMs) break;
                }
                while (!Done);
            }
            else if (type == "FTDI")
            {
                startTime = DateTime.Now;

                do
                {
                    totalItemsRead = 0;
                    // Reads exactly the bytes currently waiting. An empty read appends nothing,
                    // and the loop polls again at once without sleeping.
                    fD.GetRxBytesAvailable(ref totalItemsRead);

                    itemsInBuffer = totalItemsRead;

                    fD.Read(out readString, itemsInBuffer, ref itemsRead);

                    if (itemsRead > 0)
                    { 
                        s += readString;
                    }

                    elapsedTimeMs = (new TimeSpan(DateTime.Now.Ticks) - new TimeSpan(startTime.Ticks)).TotalMilliseconds;
                }
                while (elapsedTimeMs < 250 && !s.Contains(TerminationString));


                // When nothing arrived, Parse is not called and the fields keep their old values.
                // Only ResponseString, which Send emptied, shows that there was no reply.
                if ((s.Count()) == 0)
                {
                    log.Error("Timeout with no response received.");
                }
                else
                {
                    ResponseString = s;

                    Response.PayloadString = Parse();
                    Response.CommandString = CommandString;
                    Response.PacketString = ResponseString;
                    Response.ChannelString = ChannelString;

                    if( channelNumberExpected )
                    { 
                        // Callers that pass channelNumberExpected = false skip this. A reply with
                        // no channel digits gives channel 0.
                        Response.Channel = uint.TryParse(Response.ChannelString, out uint channel) ? channel : 0;
                    }
                }

                // Closed after every exchange, so the next command reopens and reconfigures the
                // device.
                fD.Close();
            }
        }

        /// <summary>
        /// The blocking read used by SendCommandFTDI and ReceiveAsync. It keeps reading until the
        /// first "\r\n" or 1250 ms; bytes read together with the terminator stay in the buffer and
        /// decide what Parse accepts.
        /// </summary>
        public void Get(string type, bool channelNumberExpected)
        {
            log.Debug(Helpers.GetTraceMessage("  ", "Get"));

            uint itemsRead = 0;
            uint totalItemsRead = 0;
            uint itemsInBuffer = 0;
            DateTime startTime;
            string readString = "";
            double elapsedTimeMs;
            string s = "";

            ParseSuccessful = false;
            IsComplete = false;
            Done = false;

            log.Info(Helpers.GetTraceMessage(" Invoked for type " + type + ":  ", "Get"));

            if (type == "FPGA")
            {
                startTime = DateTime.Now;

                do
                {
                    Thread.Sleep(20);

                    elapsedTimeMs = (new TimeSpan(DateTime.Now.Ticks) - new TimeSpan(startTime.Ticks)).TotalMilliseconds;
                    if (elapsedTimeMs >= _intervalMs) break;
                }
                while (!Done);
            }
            else if (type == "FTDI")
            {
                startTime = DateTime.Now;

                do
                {
                    totalItemsRead = 0;
                    fD.GetRxBytesAvailable(ref totalItemsRead);

                    itemsInBuffer = totalItemsRead;

                    fD.Read(out readString, itemsInBuffer, ref itemsRead);

                    if (itemsRead > 0)
                    {
                        s += readString;
                        
                    }

                    elapsedTimeMs = (new TimeSpan(DateTime.Now.Ticks) - new TimeSpan(startTime.Ticks)).TotalMilliseconds;
                }
                while (elapsedTimeMs < 1250 && !s.Contains(TerminationString));

                log.Debug("Waited 1250 ms in Get()");


                if ((s.Count()) == 0)
                {
                    log.Error("Timeout with no response received.");
                }
                else
                {
                    ResponseString = s;

                    Response.PayloadString = Parse();
                    Response.CommandString = CommandString;
                    Response.PacketString = ResponseString;
                    Response.ChannelString = ChannelString;

                    if (channelNumberExpected)
                    {
                        // Same rule as in GetAsync: the channel is parsed only when the caller
                        // expects one, and an empty ChannelString gives channel 0.
                        Response.Channel = uint.TryParse(Response.ChannelString, out uint channel) ? channel : 0;
                    }
                }

                fD.Close();
            }
        }

        /// <summary>
        /// Blocks the calling thread with Thread.Sleep in 100 ms steps. It returns after at most
        /// about 1000 ms, or sooner once ReceiveComplete is set, and only logs the outcome.
        /// </summary>
        public async Task WaitForResponse(bool channelExpected)
        {
            log.Info(Helpers.GetTraceMessage("  ", "WaitForResponse"));

            double elapsedTime;
            DateTime startTime = DateTime.Now;

            do
            {
                Thread.Sleep(100);

                elapsedTime = (new TimeSpan(DateTime.Now.Ticks) - new TimeSpan(startTime.Ticks)).TotalMilliseconds;
            }
            while (elapsedTime < 1000 && !ReceiveComplete);

            string complete = ReceiveComplete ? "" : "NOT ";
            log.Debug("Response was " + complete + "received");
        }

        /// <summary>
        /// Both strings must occur somewhere in content. The search for endString starts only after
        /// the end of the first startString.
        /// </summary>
        public static string GetStringBetween(string content, string startString, string endString)
        {
            int startPos = 0;
            int endPos = 0;

            if (content.Contains(startString) && content.Contains(endString))
            {
                startPos = content.IndexOf(startString, 0) + startString.Length;

                string s = content.Substring(startPos);

                startPos = 0;
                endPos = s.IndexOf(endString, startPos);

                // Returns the text between the first startString and the first endString after it.
                // For example, "a[x]b" with "[" and "]" gives "x". If endString appears only
                // before startString, the result is empty.
                return (endPos < 0 ? string.Empty : s.Substring(startPos, endPos - startPos));
            }
            else return string.Empty;
        }

        public event EventHandler<CommandEventArgs> CommandInvoked;

        /// <summary>
        /// Raises CommandInvoked synchronously, so every handler, including the FTDI write and
        /// read, has finished before Send returns.
        /// </summary>
        protected virtual void OnCommandInvoked(CommandEventArgs args)
        {
            log.Info(Helpers.GetTraceMessage(" ", "OnCommandInvoked") + "  "); ;

            if (this.CommandInvoked != null)
            {
                this.CommandInvoked(this, args);
            }
        }

        /// <summary>
        /// Only logs the outgoing packet; the actual write is done by other subscribers.
        /// </summary>
        public void Channel_CommandInvoked(Object sender, CommandEventArgs args)
        {
            log.Info(Helpers.GetTraceMessage(" ", "Channel_CommandInvoked") + "  " + args.PacketString);
        }

        public event EventHandler<ResponseEventArgs> ResponseReceived;

        protected virtual void OnResponseReceived(ResponseEventArgs args)
        {
            if (ResponseReceived != null)
            {
                ResponseReceived(this, args);
            }
        }

        /// <summary>
        /// Sets the two flags that WaitForResponse and the FPGA wait loop watch for.
        /// </summary>
        public void Channel_ResponseReceived(Object sender, ResponseEventArgs args)
        {
            log.Info(Helpers.GetTraceMessage(" ", "Channel_ResponseReceived"));

            ReceiveComplete = true;
            Done = true;

            String s = (args.PacketString == null ? "NULL" : args.PacketString);
            log.Debug("Response received is: " + s.TrimEnd());
        }

        /// <summary>
        /// Runs on a thread-pool thread once per _intervalMs. Once NumTries reaches zero, the timer
        /// is stopped and an empty buffer is parsed. Parse then finds no terminator, so Response
        /// gets an empty payload, and this tick still goes on to read.
        /// </summary>
        private void timerTickCallback(object state)
        {
            log.Info(Helpers.GetTraceMessage(" ", "timerTickCallback"));



            string s = "";
            uint itemsRead = 0;
            string readString;
            uint totalItemsAvailable = 0;
            DateTime startTime;
            double elapsedTimeMs;
            uint itemsInBuffer = 0;

            // Count down the remaining tries
            if (--NumTries <= 0)
            {
                stopTimer();
                ResponseString = s;

                Response.PayloadString = Parse();
                Response.CommandString = CommandString;
                Response.PacketString = ResponseString;
            }

            startTime = DateTime.Now;

            fD.GetRxBytesAvailable(ref itemsInBuffer);   //itemsInBuffer contains number of items in rx buffer

            // When fewer than 7 bytes are waiting, this tick returns and leaves them in the device
            // buffer for the next tick.
            if (itemsInBuffer < 7) return;  // min length of returned string "#<C>\r\n"

            // Read the receive buffer
            do
            {
                // Uses the count taken before the loop. The loop repeats only while nothing has
                // been read, for at most 20 ms.
                totalItemsAvailable = itemsInBuffer;
                fD.Read(out readString, totalItemsAvailable, ref itemsRead);

                if (itemsRead > 0)
                {
                    s += readString;
                    
                }

                elapsedTimeMs = (new TimeSpan(DateTime.Now.Ticks) - new TimeSpan(startTime.Ticks)).TotalMilliseconds;
            }
            while (elapsedTimeMs < 20 && s.Count() == 0);

            ResponseString = s;

            Response.PayloadString = Parse();
            Response.CommandString = CommandString;
            Response.PacketString = ResponseString;
            Response.ChannelString = ChannelString;

            // Unlike Get, this path always parses the channel; empty or non-numeric digits give 0.
            Response.Channel = uint.TryParse(Response.ChannelString, out uint channel) ? channel : 0;

            fD.Close();

            var args = new ResponseEventArgs(ResponseString, Response.CommandString, Response.PayloadString, Response.Channel);

            // Raises ResponseReceived, whose handler sets ReceiveComplete and Done.
            Receive(args);
        }

        /// <summary>
        /// The first tick fires at once (due time 0) and then every 1000 ms. A timeout above one
        /// interval sets NumTries by integer division, for example 3500 / 1000 = 3. A shorter
        /// timeout keeps the current count.
        /// </summary>
        private void startTimer(int TimeoutAfterMs)
        {
            if (TimeoutAfterMs > _intervalMs)
            {
                NumTries = TimeoutAfterMs / _intervalMs;
            }

            responseTimer = new Timer(new TimerCallback(timerTickCallback), null, 0, _intervalMs);
        }

        private void stopTimer()
        {
            // Passing -1 for both times disables the timer without releasing it;
            // disposeResponseTimer releases it.
            responseTimer.Change(-1, -1);
        }

        public void disposeResponseTimer()
        {
            responseTimer.Dispose();
        }
    }
}
