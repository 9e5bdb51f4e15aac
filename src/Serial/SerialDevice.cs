using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Threading;
using System;

namespace telmeren.Hardware.Serial
{
    /// <summary>
    /// Represents a generic hardware device communicated interfaced with the PC via simple serial connection
    /// </summary>
    public abstract class SerialDevice : IEquatable<SerialDevice>
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();


        #region device lifecycle management

        // Indicator for whether the device status is open or closed
        public enum StatusFlags
        { 
            Open, 
            Closed 
        };

        private CancellationTokenSource _cancellation;
        private StatusFlags _status = StatusFlags.Closed;


        /// <summary>
        /// Gets the current device status
        /// </summary>
        public StatusFlags Status
        { get { return _status; } }

        // Sets the device status
        private void setStatus(StatusFlags status)
        {
            _status = status;
        }

        #endregion

        #region events

        MessageReceived_EventHandler MessageReceived_event;
        public delegate void MessageReceived_EventHandler(object sender, MessageEventArgs e);

        Initialized_EventHandler Initialized_event;
        public delegate void Initialized_EventHandler(object sender, EventArgs e);

        public event MessageReceived_EventHandler MessageReceived
        {
            add { MessageReceived_event += value; }
            remove { MessageReceived_event -= value; }
        }
        protected void OnMessageReceived(string msg)
        {
            if (MessageReceived_event != null)
                MessageReceived_event(this, new MessageEventArgs(msg));
        }

        public event Initialized_EventHandler Initialized
        {
            add { Initialized_event += value; }
            remove { Initialized_event -= value; }
        }
        protected void OnInitialized()
        {
            if (Initialized_event != null)
                Initialized_event(this, EventArgs.Empty);
        }

        #endregion

        #region properties

        private string _description;

        /// <summary>
        /// Gets or sets the description for the device
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        private byte _port;

        /// <summary>
        /// Gets the COM port number to which the device is connected
        /// </summary>
        public byte Port
        {
            get { return _port; }
        }
        private void SetPort(byte port)
        {
            _port = port;
        }

        private int _baudrate = 9600;
        /// <summary>
        /// Gets or sets the COM port baud rate (bps)
        /// </summary>
        public int BaudRate
        {
            get { return _baudrate; }
            set
            {
                // Setting the same rate is a no-op; a changed rate closes the port, applies the
                // rate, and reopens only if the device was open before.
                if (value != _baudrate)
                {
                    StatusFlags statusTemp = Status;
                    
                    // Close() disposes serialPort, so a reopen here runs Open() on a disposed port
                    // object.
                    Close();
                    serialPort.BaudRate = value;
                    _baudrate = value;

                    if (statusTemp == StatusFlags.Open)
                        Open();
                }
            }
        }

        #endregion

        #region communications

        public SerialDevice(byte Port, int BaudRate = 9600) 
        {
            SetPort(Port);
            _baudrate = BaudRate;

            // The port name is built from the number, so port 3 gives "COM3"; a byte limits this
            // to COM0..COM255.
            serialPort = new NewSerialPort($"COM{Port}");
            serialPort.BaudRate = _baudrate;
            // ReadLine then times out each second, so the receive loop sees a cancel on a quiet port.
            serialPort.ReadTimeout = 1000;
        }

        protected NewSerialPort serialPort;

        private Thread ReadThread;
        private Thread WriteThread;

        private bool ReceiveThreadActive;
        private Queue<string> RX = new Queue<string>();
        private Queue<Message> TX = new Queue<Message>();
        protected bool isInitialized = false;


        /// <summary>
        /// Opens a serial communication channel between the PC and device
        /// </summary>
        public void Open()
        {
            // OPEN PORT            
            try
            {               
                // Retries up to 10 times, waiting 500 ms after each attempt, so a port that stays
                // closed still falls through and status is set to Open. Any exception from Open()
                // ends the loop at once rather than retrying.
                for (int i = 0; i < 10 && !serialPort.IsOpen; i++)
                {
                    serialPort.Open();
                    Thread.Sleep(500);
                }

                setStatus(StatusFlags.Open);
            }
            catch (Exception ex)
            {                
                logger.Error(ex, "Specified COM port could not be opened");          // can't "Close()" because we never got "IsOpen == true"
                throw new Exception("Specified COM port could not be opened", ex);
            }

            // SHUT DOWN IF ALREADY OPEN

            // Threads blocked in a read or asleep are alive too. After Close they are cancelled
            // already, and ReceiveThreadActive is false.
            if (ReadThread != null)
                if (ReadThread.IsAlive && ReceiveThreadActive)
                {
                    // The old threads share this token, so cancelling it stops both loops; the
                    // source is replaced just below, so later cancels reach only the new threads.
                    _cancellation.Cancel();
                    ReceiveThreadActive = false;
                }

            if (WriteThread != null)
                if (WriteThread.IsAlive && ReceiveThreadActive)
                    _cancellation.Cancel();

            // The old loops end within a read timeout or a pause; waiting for them leaves one reader on the port.
            ReadThread?.Join(3000);
            WriteThread?.Join(3000);

            // SET UP COMM THREADS

            _cancellation = new CancellationTokenSource();
            
            // ReceiveThreadActive must be true before either thread starts, because both loops
            // exit as soon as it is false.
            ReadThread = new Thread(ReceiveThread);
            ReceiveThreadActive = true;
            ReadThread.Start();

            WriteThread = new Thread(SendThread);
            WriteThread.Start();
        }

        // This is here because of a bug in the NET 2.0 framework which might cause the SerialPort.Close method to fail
        // Apparently it's losing the use of the 'BaseStream' at some point, if it is accessed directly via an event and not cleared up properly.
        // http://connect.microsoft.com/VisualStudio/feedback/details/553584/there-is-an-error-in-system-io-ports-internalresources-getstring-when-using-system-io-ports-serialport-close
        private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            serialPort.ReadLine();
        }


        /// <summary>
        /// Resets a serial device using DTR flow control. A serial port must have already been open.
        /// </summary>
        public virtual void Reset()
        {
            if (serialPort.IsOpen)
            {
                // Clearing the flag makes the next received line raise Initialized again instead
                // of being queued as a message.
                isInitialized = false;

                // DTR is held low for 500 ms and then raised to pulse the device's reset line; the
                // 10 ms pause gives it time after release.
                serialPort.DtrEnable = false;
                Thread.Sleep(500);

                serialPort.DtrEnable = true;
                Thread.Sleep(10);
            }
            else
            {
                logger.Error("Specified COM port could not be opened");
                throw new Exception("Cannot reset a device without first opening it");
            }
        }


        /// <summary>
        /// Close a serial communication channel between the PC and device
        /// </summary>
        public void Close()
        {
            // Shut down the receive thread if it's alive

            if (ReceiveThreadActive)
            {
                ReceiveThreadActive = false;

                // A new delegate instance still unsubscribes because delegates compare by target
                // and method.
                serialPort.DataReceived -= new SerialDataReceivedEventHandler(serialPort_DataReceived);
                _cancellation.Cancel();
            }

            // Shut down the serial port if its open

            if (serialPort.IsOpen)
                serialPort.Close();            
            serialPort.Dispose();

            // Update status

            _status = StatusFlags.Closed;
            // The source is disposed while the threads may still read its token; Open() always
            // creates a fresh one before starting them.
            _cancellation?.Dispose();
        }

        private void ReceiveThread()
        {
            ReceiveThread(_cancellation.Token);
        }
        /// <summary>
        /// Each line is a message; ReadLine blocks until a newline or the port's read timeout.
        /// </summary>
        private void ReceiveThread(CancellationToken cToken)
        {
            while (ReceiveThreadActive && !cToken.IsCancellationRequested)
            {
                try
                {
                    // Receive data

                    string msg = serialPort.ReadLine();

                    // Now that we've heard something, the device knows that we exist.

                    if (isInitialized)
                        RX.Enqueue(msg);
                    else
                    {
                        isInitialized = true;
                        OnInitialized();
                    }
                }
                catch (InvalidOperationException)           // port closed
                { ReceiveThreadActive = false; }
                catch (TimeoutException)                    // could just be slowness
                { }
                catch                                       // oof, something else went very wrong
                {
                    ReceiveThreadActive = false;
                    break;
                }
                // Runs after every read attempt, including timeouts, and delivers at most one
                // queued message per pass.
                RXHandling();
            }
        }

        /// <summary>
        /// Handlers run on the receive thread, so a slow handler delays further reads.
        /// </summary>
        private void RXHandling()
        {
            if (!isInitialized)
            {
                isInitialized = true;
                OnInitialized();
            }

            if (RX.Count == 0)
                return;

            // otherwise...

            string msg = RX.Dequeue();
            OnMessageReceived(msg);
        }

        private void SendThread()
        {
            SendThread(_cancellation.Token);
        }
        /// <summary>
        /// Stops with the receive loop too, since it tests ReceiveThreadActive rather than its own
        /// flag.
        /// </summary>
        private void SendThread(CancellationToken cToken)
        {
            while (ReceiveThreadActive && !cToken.IsCancellationRequested)
            {
                // Check to see if anything is in the TX buffer

                if (TX.Count > 0)
                {
                    // A closed port ends the send thread and leaves the message queued for the
                    // next Open.
                    if (!serialPort.IsOpen)
                    {
                        logger.Warn("Attempted TX while serial port isn't open");
                        break;
                    }

                    Message msg;
                    lock (TX)
                        msg = TX.Dequeue();

                    // Send data to canister

                    byte[] data = msg.ToArray();
                    serialPort.Write(data, 0, data.Length);
                    // Leaves at least 800 ms between queued messages plus the 200 ms loop pause,
                    // about one message per second.
                    Thread.Sleep(800);
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Transmits a message to the tethered device
        /// </summary>
        /// <param name="msg"></param>
        public void Send(String msg)
        {
            serialPort.WriteLine(msg);
        }
        /// <summary>
        /// Wraps a single byte in a Message and sends it through the paced TX queue.
        /// </summary>
        public void SendCommand(byte cmd)
        {
            SendMessage(new Message(new byte[] { cmd }));
        }
        public void SendMessage(Message msg)
        {
            lock (TX)
                TX.Enqueue(msg);
        }

        #endregion

        /// <summary>
        /// Determines if two devices are equivalant
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(SerialDevice other)
        {
            // Devices are equal when they share a COM port number, whatever their type or
            // description; other must not be null.
            return Port == other.Port;
        }

        public override bool Equals(object obj) => obj is SerialDevice other && Equals(other);

        public override int GetHashCode() => Port;


        /// <summary>
        /// Enumerates all devices of a given type that are attached to this PC
        /// </summary>
        /// <returns></returns>
        public static Device[] ListDevices()
        {
            List<Device> devices = new List<Device>();
            return devices.ToArray();
        }


        public override string ToString()
        {
            return $"[{GetType().Name}] {Port}";
        }
    }
}
