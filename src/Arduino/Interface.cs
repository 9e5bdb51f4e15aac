/*
 * Connects to a board over a serial port and turns its traffic into events. Open opens the port,
 * pulses DTR, then starts a listener thread and a sender thread that both loop while isListening
 * is true. The listener reads lines; the first line after opening or a Reset raises Initialized
 * and is not queued, and each later line is queued and then raised as MessageReceived on the
 * listener thread. SendMessage queues outgoing messages that the sender thread writes out with a
 * pause between them. Close clears the flag, waits for both threads, and closes the port.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using NLog;

namespace telmeren.Hardware.Arduino
{
	public class Interface
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		public delegate void MessageReceived_EventHandler(object sender, NewMessageEventArgs e);
		public event MessageReceived_EventHandler MessageReceived;
		protected void OnMessageReceived(string msg)
		{
			if (MessageReceived != null)
				MessageReceived(this, new NewMessageEventArgs(msg));
		}

		public delegate void Initialized_EventHandler(object sender, EventArgs e);
		public event Initialized_EventHandler Initialized;
		protected void OnInitialized()
		{
			if (Initialized != null)
				Initialized(this, EventArgs.Empty);
		}

		public enum StatusFlags
		{
			Open = 0,
			Closed = 1,
		}


		private Thread thread_Listen;
		private Thread thread_Send;

		private Device device = null;
		public byte ComPort { get { return device.Port; } }
		public StatusFlags Status { get; private set; } = StatusFlags.Closed;

		private bool isListening = false;

		private NewSerialPort serialPort = null;
		private Queue<string> messagesIn = new Queue<string>();
		private Queue<Message> messageOut = new Queue<Message>();
		private bool isInitialized = false;


		public Interface(Device device)
		{
			this.device = device;

			// The port name is built from the device number, so Port 3 gives "COM3".
			serialPort = new NewSerialPort("COM" + this.device.Port);
			serialPort.BaudRate = 9600;
			serialPort.ReadTimeout = 1000;
		}

		#region Open, Reset, Close
		public void Open()
		{
			try
			{
				int attempts = 0;
				serialPort.Open();
				// After the first Open, this tries up to 10 more times, 500 ms apart, and leaves
				// the loop after the tenth try whether or not the port opened.
				while (attempts < 10 & !serialPort.IsOpen)
				{
					serialPort.Open();
					Thread.Sleep(500);
					attempts++;
				}
				// Holds DTR high for 500 ms, then drops it.
				serialPort.DtrEnable = true;
				Thread.Sleep(500);
				serialPort.DtrEnable = false;
				Status = StatusFlags.Open;
			}
			catch (Exception e)
			{
				logger.Error(e, "could not open serial port");
				throw new Exception("could not open serial port", e);
			}

			// Setup threads
			// close first: both loops end once isListening is false
			if (thread_Listen != null)
			{
				isListening = false;
				thread_Listen.Join(3000);
			}
			if (thread_Send != null)
			{
				thread_Send.Join(3000);
			}

			// start thread
			thread_Listen = new Thread(Listen);
			// Set before Start so the new loop does not see false and exit at once.
			isListening = true;
			thread_Listen.Start();

			thread_Send = new Thread(Send);
			thread_Send.Start();
		}

		public void Reset()
		{
			if (serialPort.IsOpen)
			{
				// Clearing this means the next line read raises Initialized instead of being
				// queued.
				isInitialized = false;
				serialPort.DtrEnable = false;
				Thread.Sleep(500);
				serialPort.DtrEnable = true;
				Thread.Sleep(1000);
			}
			else
			{
				logger.Error("could not open serial port");
				throw new Exception("could not reset serial port");
			}
		}

		public void Close()
		{
			if (isListening)
			{
				isListening = false;
				thread_Listen.Join(3000);
				thread_Send.Join(3000);
			}
			serialPort.Close();
			Status = StatusFlags.Closed;
		}
		#endregion
		#region Data processing
		private void Listen()
		{
			while (isListening)
			{
				try
				{
					// Blocks for at most ReadTimeout (1000 ms); the timeout is caught below so the
					// loop can recheck isListening.
					string line = serialPort.ReadLine();
					if (isInitialized)
					{
						messagesIn.Enqueue(line);
					}
					else
					{
						isInitialized = true;
						OnInitialized();
					}
				}
				catch (InvalidOperationException)
				{
					isListening = false;
				}
				catch (TimeoutException) // prevents thread blocking
				{

				}
				catch (System.IO.IOException) // the board was unplugged
				{
					isListening = false;
				}
				// At most one queued message is handled per pass, and it is handled after each
				// read attempt.
				ProcessIncommingMessage();
			}
		}

		#region Threads
		private void ProcessIncommingMessage()
		{ 
			if(messagesIn.Count == 0)
				return;
			string msg = messagesIn.Dequeue();
			OnMessageReceived(msg);
		}

		private void Send()
		{
			while (isListening)
			{
				if(messageOut.Count > 0)
				{
					// A closed port ends the send thread; the message stays queued for the next Open.
					if(!serialPort.IsOpen)
					{
						logger.Warn("Serial port is closed");
						break;
					}
					Message msg;
					lock (messageOut)
						msg = messageOut.Dequeue();
					byte[] encodedmsg = msg.ToArray();
					serialPort.Write(encodedmsg, 0, encodedmsg.Length);
					// Together with the 200 ms sleep below, this spaces writes about one second
					// apart.
					Thread.Sleep(800);
				}
				Thread.Sleep(200);
			}
		}
		#endregion
		#endregion
	
		public void SendMessage(Message msg)
		{
			// Takes the same lock the sender thread uses to dequeue.
			lock (messageOut)
				messageOut.Enqueue(msg);
		}
	}
}
