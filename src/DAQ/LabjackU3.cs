using System;
using LabJack.LabJackUD;

namespace telmeren.Hardware.DAQ
{
	/// <summary>
	/// Provides methods to communication with the Labjack U3
	/// </summary>
	public class LabjackU3 : System.IDisposable
	{
		#region Constructor / Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		public LabjackU3()
		{
			// Errors are swallowed. With no U3 found, SerialNumber stays -1 and the first I/O call
			// throws ConnectionException from Connect.
			try
			{
				int[] serialNumbers = ListAll();
				if( serialNumbers.Length > 0)
					SerialNumber = serialNumbers[0];
			}
			catch{}

		}
		
		/// <summary>
		/// Constructor that directly aims at the selected serial number
		/// </summary>
		/// <param name="serialNumber">Serial number of labjack that must be connected to</param>
		public LabjackU3( int serialNumber )
		{
			this.SerialNumber = serialNumber;
		}	
		
		
		#endregion

		#region Properties
		/// <summary>
		/// Gets the handle to communicate with the device
		/// </summary>
		public int Handle
		{
			get
			{
				return m_Handle;
			}
		}

		/// <summary>
		/// Gets or sets the serial number of the  device
		/// </summary>
		public int SerialNumber
		{
			get
			{
				return m_SerialNumber;
			}
			set
			{
				// Setting the current value does nothing, so it cannot force a reconnect.
				// Connection failures are swallowed and show only in IsConnected.
				if( value == m_SerialNumber )
					return;

				m_SerialNumber = value;
				try
				{
					Connect();
				}
				catch{}
			}
		}

		private int m_SerialNumber = -1;
		#endregion

		#region Comminication

		#region Variable Definitions
		private int m_Handle = -1;
		private bool m_isConnected = false;

		#endregion

		public bool IsConnected
		{
			get
			{
				return m_isConnected;
			}
		}

		/// <summary>
		/// Connect to the labjack
		/// </summary>
		private void Connect()
		{
			// Check Serial number
			if( m_SerialNumber == -1 )
			{
				m_isConnected = false;
				throw new ConnectionException( "Failed to establish communication with Labjack, you must enter a valid serial number first. Serial number is : " + SerialNumber.ToString() );
			}

			// Connect
			try
			{
				m_Handle = 0;
				LJUD.OpenLabJack(LJUD.DEVICE.U3, LJUD.CONNECTION.USB, m_SerialNumber.ToString(), false, ref m_Handle);
				// This must be set before ConfigChannels, which would otherwise call Connect
				// again.
				m_isConnected = true;

				// Reset the pin configuration
				LJUD.ePut(m_Handle,LJUD.IO.PIN_CONFIGURATION_RESET,0,0,0);

				// Set the channels default
				ConfigChannels("1111111111111111");
			}
			catch(LabJack.LabJackUD.LabJackUDException error)
			{
				m_isConnected = false;
				if(error.LJUDError == LJUD.LJUDERROR.LABJACK_NOT_FOUND)
				{
					throw new ConnectionException( "Failed to establish communication with Labjack " + m_SerialNumber.ToString() + " LJUD Error : " + error.LJUDError.ToString());
				}
				else
					throw new ConnectionException( "Failed to establish communication with Labjack " + m_SerialNumber.ToString() + " LJUD Error : " + error.LJUDError.ToString());

			}
		}

		public static int[] ListAll()
		{
			// Room for 127 devices. Only the first NumFound serial numbers are returned, giving an
			// empty array when none is found.
			int[] ID = new int[127];
			int NumFound = 0;
			int[] SerialNumber = new int[127];
			double[] IPAddress = new double[127];

			NumFound=0;
			LJUD.LJUDERROR ret = LJUD.ListAll( LJUD.DEVICE.U3 , LJUD.CONNECTION.USB, ref NumFound, ID, SerialNumber, IPAddress);
			if( ret != LJUD.LJUDERROR.NOERROR )
				throw new Exception( ret.ToString() );

			int[] ans = new int[NumFound];
			Array.Copy( SerialNumber, ans, NumFound );
			return ans;

		}
		#endregion

		#region Exceptions
		/// <summary>
		/// Exception that is thrown when a channel is out of range
		/// </summary>
		public class ChannelOutOfRangeException : System.Exception
		{
			public ChannelOutOfRangeException( string message ) : base(message){}
		}

		/// <summary>
		/// Exception thrown when configuration of a channel failed
		/// </summary>
		public class ConfiguringException : System.Exception
		{
			public ConfiguringException( string message ) : base(message){}
		}

		/// <summary>
		/// Exception thrown when connection to device could not be established
		/// </summary>
		public class ConnectionException : System.Exception
		{
			public ConnectionException( string message ) : base(message){}
		}

		/// <summary>
		/// Exception that is thrown when the output can not be less than 0 or higher than 5V
		/// </summary>
		public class OutputVoltageOverflowException : System.Exception
		{
			public OutputVoltageOverflowException( string message ) : base(message){}
		}
		#endregion

		#region Data Aquisition
		/// <summary>
		/// Read the voltage on the specified analog channel
		/// </summary>
		/// <param name="channel">Analog channel : AIN0 to AIN15</param>
		/// <returns>Analog Voltage on the corresponding channel</returns>
		public double ReadAnalogInput( int channel)
		{
			if( !IsConnected )
			{
				Connect();
			}
			
			double Volt = 0.0;

			try
			{
				LJUD.eGet(m_Handle,LJUD.IO.GET_AIN,(LJUD.CHANNEL)channel,ref Volt,0); 
			}
			catch( LabJack.LabJackUD.LabJackUDException ex)
			{
				switch( ex.LJUDError )
				{
					case LJUD.LJUDERROR.AD_PIN_CONFIGURATION_ERROR:
						// A channel not set as analog is switched to analog and read again.
						// ConfigChannel throws for channels above 15, which ends the retry.
						ConfigChannel( channel, PortType.Analog);
						return ReadAnalogInput( channel );
					case LJUD.LJUDERROR.DEVICE_NOT_OPEN:
						throw new System.Exception("Device " + m_SerialNumber.ToString() + " is not opened"); 
				}
				throw new System.Exception("Failed to read the status of channel AIN" +  channel.ToString() + " : " + ((int)ex.LJUDError).ToString() + ex.Message);
			}

			return Volt;
		}

		/// <summary>
		/// Read the voltage on the specified analog channels
		/// </summary>
		/// <param name="ch">Analog channels</param>
		/// <returns>Analog Voltages on the corresponding channels</returns>
		public double[] ReadAnalogInput( int[] ch )
		{
			if( !IsConnected )
			{
				Connect();
			}
			double[] Volt = new double[ch.Length];
			
			try
			{
				// Add all requests
				for( int i = 0; i < ch.Length; i++ )
				{
					if( ch[i] > 15)
						throw new ChannelOutOfRangeException("You try to read an out of range channel. Only AIN0 to AIN15 are allowed.");

					// Requests are only queued here. GoOne runs them together, and results are
					// fetched by the same channel numbers. A channel above 15 throws
					// ChannelOutOfRangeException, which passes the catch unwrapped.
					LJUD.AddRequest(m_Handle, LJUD.IO.GET_AIN, ch[i], 0, 0, 0);
				}

				//Execute all requests
				LJUD.GoOne(m_Handle);

				//Get the results
				for( int i = 0; i < ch.Length; i++ )
				{
					LJUD.GetResult(m_Handle, LJUD.IO.GET_AIN, (LJUD.CHANNEL)ch[i], ref Volt[i]);
				}
			}
			catch( LabJack.LabJackUD.LabJackUDException ex)
			{
				if( ex.LJUDError == LJUD.LJUDERROR.DEVICE_NOT_OPEN )
				{
					throw new System.Exception("Device " + m_SerialNumber.ToString() + " is not opened"); 
				}

				throw new System.Exception("Failed to read AIN channels : " + string.Join( ",", ch ) + " : " + ((int)ex.LJUDError).ToString() + ex.Message);
			}

			return Volt;
		}

		/// <summary>
		/// Set the analog channel to the specified value
		/// </summary>
		/// <param name="ch">Analog channel (DAC0 or DAC1)</param>
		/// <param name="v">Output voltage</param>
		public void SetAnalogOutput( int ch, double v)
		{	
			if( !IsConnected )
			{
				Connect();
			}

			// Values outside 0 to 5 V are rejected, before any device call.
			if( v < 0.0 || v > 5.0 )
				throw new OutputVoltageOverflowException("Output voltage must be between 0 and 5");

			try
			{
				//Set analog output to specified value
				LJUD.ePut(m_Handle,LJUD.IO.PUT_DAC,(LJUD.CHANNEL)ch,v,0);
			}
			catch( LabJack.LabJackUD.LabJackUDException ex )
			{
				if( ex.LJUDError == LJUD.LJUDERROR.LABJACK_NOT_FOUND )
				{
					throw new System.Exception("Device is not opened : " + m_SerialNumber.ToString()); 
				}

				throw new System.Exception("Failed to set analog channel " + ch.ToString() +  " : " + ((int)ex.LJUDError).ToString() + ".");
			}
		}
		
		/// <summary>
		/// Set the digital output on the specified port to 0V or 5V 
		/// </summary>
		/// <param name="ch">FIO0 to FIO7 and CIO0 to CIO 3 </param>
		/// <param name="value">0V or 5 Volt</param>
		public void SetDigitalOutput( int ch, bool value)
		{	
			if( !IsConnected )
			{
				Connect();
			}

			if( ch > 19 )
				throw new ChannelOutOfRangeException("You try to configure an out of range channel " + ch.ToString() + " only FIO0 to FIO7 and EIO0 to EIO7 and CIO0 to CIO3.");


			try
			{
				LJUD.ePut(m_Handle,LJUD.IO.PUT_DIGITAL_BIT,(LJUD.CHANNEL)ch,(value?1d:0d),0);
			}
			catch(LabJack.LabJackUD.LabJackUDException ex)
			{
				switch( ex.LJUDError )
				{
					case LJUD.LJUDERROR.INVALID_HANDLE:
					case LJUD.LJUDERROR.LABJACK_NOT_FOUND:
						throw new System.Exception("Device is not opened : " + m_SerialNumber.ToString()); 
				}

				throw new System.Exception("Failed to set digital channel " + ch.ToString() + " : " + ((int)ex.LJUDError).ToString() + ".");
			}

		}
		
		public void SetDigitalOutput( bool value)
		{	
			if( !IsConnected )
			{
				Connect();
			}

			try
			{
				// Writes only the lines recorded as Digital in m_PortTypes, which reflects
				// configuration made through this instance. The index i is used as the channel
				// number.
				for( int i = 0; i < m_PortTypes.Length; i++ )
					if( m_PortTypes[i] == PortType.Digital )
						LJUD.AddRequest(m_Handle, LJUD.IO.PUT_DIGITAL_BIT, i, (value?1.0:0.0),0,0);

				LJUD.GoOne( m_Handle );
			}
			catch(LabJack.LabJackUD.LabJackUDException ex)
			{
				if( ex.LJUDError == LJUD.LJUDERROR.LABJACK_NOT_FOUND )
				{
					throw new System.Exception("Device is not opened : " + m_SerialNumber.ToString()); 
				}

				throw new System.Exception("Failed to set digital outputs : " + ((int)ex.LJUDError).ToString() + ".");
			}

		}
		#endregion

		#region Configuration
		private PortType[] m_PortTypes = new PortType[20];
		/// <summary>
		/// Configures the valid channel as analog or digital
		/// </summary>
		/// <param name="ch">FIO0 to FIO7 and EIO0 to EIO7 or CIO0 to CIO3</param>
		/// <param name="Type">analog or digital</param>
		public void ConfigChannel( int ch, PortType Type)
		{
			if( !IsConnected )
			{
				Connect();
			}

			if( ch > 15 )
				throw new ChannelOutOfRangeException("You try to configurate a channel which is out of range. Valid channels are FIO0 to FIO7 and EIO0 to EIO7.");


			try
			{
				if( Type == PortType.Analog )
					LJUD.ePut( m_Handle, LJUD.IO.PUT_ANALOG_ENABLE_BIT,(LJUD.CHANNEL)ch, 1, 0);
				else
					LJUD.ePut( m_Handle,LJUD.IO.PUT_ANALOG_ENABLE_BIT,(LJUD.CHANNEL)ch,0,0);
				
				// Recorded only after ePut succeeds, so a failed configure keeps the old type.
				m_PortTypes[ch] = Type;

	
			}
			catch(LabJack.LabJackUD.LabJackUDException ex)
			{
				switch ( ex.LJUDError )
				{
					case LJUD.LJUDERROR.BAD_ANALOG_CHANNEL_CONFIG:
						throw new ConfiguringException("Failed to configure channel " + ch.ToString());
					case LJUD.LJUDERROR.LABJACK_NOT_FOUND: 

						throw new System.Exception("Device is not opened : " + m_SerialNumber.ToString()); 
				}


				throw new System.Exception("Failed to configure channel " + ch.ToString() + " : " + ((int)ex.LJUDError).ToString() + ".");
			}
			

		}
		
		/// <summary>
		/// Configures the digital lines to be used as analog or digital inputs
		/// </summary>
		/// <param name="ch">Array that holds 16 values</param>
		public void ConfigChannels( PortType[] ch)
		{
			if( !IsConnected )
			{
				Connect();
			}

			if( ch.Length != 16 )
				throw new System.IndexOutOfRangeException("In order to configure channels as analog inputs, you must provide 16 values." );


			string str = string.Empty;
			for( int i = 0; i < 16; i++ )
				str += ch[15-i] == PortType.Analog ? "1" : "0";

			LJUD.ePut(m_Handle,LJUD.IO.PUT_ANALOG_ENABLE_PORT,0,Convert.ToInt32(str,2),16);

			for( int i = 0; i < 16; i++ )
				m_PortTypes[i] = ch[i];
		}
		
		/// <summary>
		///  Configures the digital lines to be used as analog or digital inputs
		/// </summary>
		/// <param name="ch">String containing 1 for analog or 0 for digital. ex "1111000000001111"</param>
		public void ConfigChannels( string ch)
		{
			if( !IsConnected )
			{
				Connect();
			}

			// Sendstring has maximum length of 16 for selecting 16 hardware lines.
			if( ch.Length != 16 )
				throw new ChannelOutOfRangeException("In order to configure channels as analog inputs, you must provide 16 values." );


			try
			{
				// ch must contain only '0' and '1'. Otherwise Convert.ToInt32 throws
				// FormatException before anything is sent, and the catch below does not handle it.
				LJUD.ePut(m_Handle,LJUD.IO.PUT_ANALOG_ENABLE_PORT,0,Convert.ToInt32(ch,2),16);

				for( int i = 0; i < 16; i++ )
					m_PortTypes[15-i] = (ch[i]=='0'?PortType.Digital:PortType.Analog);
			}
			catch( LabJack.LabJackUD.LabJackUDException ex)
			{
				switch( ex.LJUDError)
				{
					case LJUD.LJUDERROR.BAD_ANALOG_CHANNEL_CONFIG:
					case LJUD.LJUDERROR.BAD_ANALOG_CHANNEL_CONFIG2:
						throw new ConfiguringException("Failed to configure channel " + ch);

					case LJUD.LJUDERROR.LABJACK_NOT_FOUND:
						throw new System.Exception("Device is not opened : " + m_SerialNumber.ToString()); 
				}
				throw new System.Exception("Failed to configure channel " + ch + " : " + ((int)ex.LJUDError).ToString() + ".");		
			}
		}
		#endregion

		public void Dispose()
		{
			// LJUD.Close takes no handle, so it is not tied to this instance's m_Handle.
			LJUD.Close();
		}

		#region Check for latest Labjack dll
		/// <summary>
		/// Returns the version number of the Labjack dll
		/// </summary>
		public static Version DllVersion
		{
			get
			{
				return new Version("3.33.0.0");
			}
		}

		/// <summary>
		/// Checks if the Labjack dll version installed is that latest one
		/// </summary>
		/// <returns></returns>
		public static bool CheckLabjackDllVersionIsUpToDate()
		{
			// The System folder is checked first, then SystemX86. The match is exact, so a newer
			// installed driver also gives false.
			string assemblyPath = System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.System), "LabJackUD.dll"  );
			if( System.IO.File.Exists( assemblyPath ) == false )
			{
				assemblyPath = System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.SystemX86), "LabJackUD.dll"  );
				if( System.IO.File.Exists( assemblyPath ) == false )
				{
					return false;
				}
			}

			// Check Filevesion
			return new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(assemblyPath).FileVersion) == DllVersion;
		}
		#endregion
	}
}
