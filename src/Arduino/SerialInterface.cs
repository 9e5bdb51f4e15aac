/*
 * Drives a serial device with two background threads: one reads text lines and raises
 * MessageReceived, the other drains a queue of byte messages onto the port. Open pulses DTR, then
 * starts both loops, which run while the shared running flag stays true. The first line read after
 * construction or Reset raises Initialized instead of being delivered as a message. Close clears
 * the flag, joins both threads and closes the port.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using static NLog.LogManager;

namespace telmeren.Hardware.Arduino
{
    public class SerialInterface
    {
        private static readonly NLog.Logger Logger = GetCurrentClassLogger();

        public delegate void MessageReceived_EventHandler(object sender, NewMessageEventArgs e);

        public delegate void Initialized_EventHandler(object sender, EventArgs e);

        public enum StatusFlags
        {
            Open,
            Closed
        }

        private StatusFlags currentStatus = StatusFlags.Closed;
        private readonly Device device;
        private NewSerialPort serialPort;
        /// <summary>
        /// Used only by the read thread: each loop iteration enqueues at most one line and then
        /// dequeues one, so the queue is empty again after every iteration.
        /// </summary>
        private readonly Queue<string> receivedMessages = new Queue<string>();
        /// <summary>
        /// Shared between SendMessage callers and the write thread; both sides lock on the queue
        /// itself.
        /// </summary>
        private readonly Queue<Message> outgoingMessages = new Queue<Message>();
        private Thread readThread;
        private Thread writeThread;
        private bool running;
        /// <summary>
        /// False after construction and after Reset, so the next line read is treated as the
        /// device's start signal rather than a message.
        /// </summary>
        private bool initialized;

        public SerialInterface(Device device, int baudRate = 9600)
        {
            this.device = device;
            SetupSerialPort(device, baudRate);
        }


        public int BaudRate => serialPort.BaudRate;

        public StatusFlags Status => currentStatus;

        private void SetStatus(StatusFlags status)
        {
            currentStatus = status;
        }

        public event MessageReceived_EventHandler MessageReceived;
        protected void OnMessageReceived(string msg) =>
            MessageReceived?.Invoke(this, new NewMessageEventArgs(msg));

        public event Initialized_EventHandler Initialized;
        protected void OnInitialized() =>
            Initialized?.Invoke(this, new EventArgs());

        public byte ComPort => device.Port;

        private void SetupSerialPort(Device device, int baudRate)
        {
            // The port name is Constants.qv followed by the device's port number; the one-second
            // ReadTimeout makes ReadLine give control back to the read loop when no line arrives.
            serialPort = new NewSerialPort(Constants.qv + device.Port)
            {
                BaudRate = baudRate,
                ReadTimeout = 1000
            };
        }


        public void Open()
        {
            try
            {
                int i = 0;
                serialPort.Open();
                // If the first Open returned without the port reporting open, it retries up to ten
                // more times, 500 ms apart; an Open that throws goes straight to the catch.
                while ((i < 10) & (!serialPort.IsOpen))
                {
                    serialPort.Open();
                    Thread.Sleep(500);
                    i++;
                }

                // Raises DTR for 500 ms and then drops it, signalling the device on that line
                // before the loops start.
                serialPort.DtrEnable = true;    
                Thread.Sleep(500);
                serialPort.DtrEnable = false;
                SetStatus(StatusFlags.Open);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, Constants.qx);
                throw new Exception(Constants.qx, ex);
            }

            // Threads from an earlier Open are stopped and given up to 3 s each to finish before
            // new ones replace them.
            if (readThread != null)
            {
                running = false;
                readThread.Join(3000);
            }

            if (writeThread != null)
            {
                writeThread.Join(3000);
            }

            readThread = new Thread(ReadFromPort);
            // running must be true before either Start, or the new loops would exit on their first
            // check.
            running = true;
            readThread.Start();
            writeThread = new Thread(WriteToPort);
            writeThread.Start();
        }

        public void Reset()
        {
            if (serialPort.IsOpen)
            {
                // Cleared first so the line the device sends after the DTR pulse raises
                // Initialized again instead of MessageReceived.
                initialized = false;
                serialPort.DtrEnable = false;
                Thread.Sleep(500);
                serialPort.DtrEnable = true;
                Thread.Sleep(1000);
                return;
            }

            Logger.Error(Constants.qx);
            throw new Exception(Constants.qz);
        }

        /// <summary>
        /// Stops the two loops, waits up to 3 s for each thread, then closes the port.
        /// </summary>
        public void Close()
        {
            if (running)
            {
                running = false;
                readThread.Join(3000);
                writeThread.Join(3000);
            }
            serialPort.Close();
            SetStatus(StatusFlags.Closed);
        }

        private void ReadFromPort()
        {
            while (running)
            {
                try
                {
                    string line = serialPort.ReadLine();
                    if (initialized)
                    {
                        receivedMessages.Enqueue(line);
                    }
                    else
                    {
                        initialized = true;
                        OnInitialized();
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // A closed or unusable port, like any other error below except a timeout,
                    // stops both loops through the shared flag.
                    Logger.Error(ex, Constants.qr);
                    running = false;
                }
                catch (TimeoutException ex)
                {
                    // A timeout only means no line arrived within a second; it is logged and
                    // reading continues.
                    Logger.Error(ex, Constants.qt);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, Constants.qr);
                    running = false;
                }

                // Runs every iteration, even after errors, so MessageReceived handlers execute on
                // the read thread and delay the next read.
                CheckReceivedMessage();
            }
        }

        private void CheckReceivedMessage()
        {
            if (receivedMessages.Count == 0)
            {
                return;
            }

            string msg = receivedMessages.Dequeue();
            OnMessageReceived(msg);

        }


        private void WriteToPort()
        {
            while (running)
            {
                // Polls every 200 ms; after a write it also waits 800 ms, so messages leave at
                // most about one per second.
                if (outgoingMessages.Count > 0)
                {
                    // A closed port ends the write thread; the message stays queued for the next Open.
                    if (!serialPort.IsOpen)
                    {
                        Logger.Warn(Constants.qu);
                        break;
                    }

                    Message msg;
                    lock (outgoingMessages)
                        msg = outgoingMessages.Dequeue();

                    var commandBytes = msg.ToArray();
                    serialPort.Write(commandBytes, 0, commandBytes.Length);
                    Thread.Sleep(800);
                }

                Thread.Sleep(200);
            }

        }

        public void SendMessage(Message msg)
        {
            lock (outgoingMessages)
                outgoingMessages.Enqueue(msg);
        }
    }
}
