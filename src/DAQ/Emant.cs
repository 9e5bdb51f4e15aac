using System;
using System.Collections;
using System.IO.Ports;


namespace telmeren.Hardware.DAQ
{
    /// <summary>
    /// Communication with Emant
    /// </summary>
    [System.Drawing.ToolboxBitmap(typeof(Emant))]
    public partial class Emant : System.ComponentModel.Component
    {

		#region Properties
		/// <summary>
		/// Indicates if communication with Emant should be autoconnected.
		/// When True, and Emant is not already connected, it automatically connects to the first Emant found.
		/// </summary>
		[System.ComponentModel.Browsable( true )]
		[System.ComponentModel.DefaultValueAttribute( "False" )]
		public bool AutoConnect
		{
			get
			{
				return m_AutoConnect;
			}
			set
			{
				m_AutoConnect = value;

				// If not connected and AutoConnect
				if( !isConnected() && AutoConnect )
				{
					// The cached configuration is reset to the defaults before connecting.
					m_GainConfig = c_GainConfig_dflt;
					m_ADCconfiguration = c_ADCconfiguration_dflt;
					m_SampleTime = c_SampleTime_dflt;
					m_NumAverage = c_NumAverage_dflt;
					m_Polarity = c_Polarity_dflt;
					m_VREF = c_VREF_dflt;
					// Every serial port is probed, and the first one that answers is used.
					string[] ports = ListAll();
					if( ports.Length > 0 ) // Select the first port found
						connectToEmant( ports[0] );
				}
			}
		}


		/// <summary>
		/// Returns the CommPort name the Emant is on or an empty string if there is no Emant available
		/// </summary>
		[System.ComponentModel.Browsable( false )]
		[System.ComponentModel.DefaultValueAttribute( "" )]
		public string CommPort
		{
			get
			{
				return m_CommPort;
			}
			set
			{
				// If given path is empty string
				if( value == string.Empty )
				{
					// An empty string only disconnects and clears the name, with no probing.
					disconnectFromEmant();
					m_CommPort = value;
					return;
				}

				// Check if the port exists
				foreach( string cp in SerialPort.GetPortNames() ) 
				{
					// Port names are compared case-insensitively.
					if( cp.ToUpper() == value.ToUpper() )
					{
						// Exists: the port this Emant holds, or check if there is really an Emant there
						if( ( isConnected() && m_CommPort.ToUpper() == value.ToUpper() ) || IsEmant( value ) )
						{
							// Emant exists, connect to it
							disconnectFromEmant();
							System.Threading.Thread.Sleep( 200 );
							connectToEmant( value );
							return;
						}
						else
						{
							// The port exists but did not answer as an Emant.
							throw new NoEmantAtCommPort( "Error - There is no Emant on " + value );
						}
					}
				}
				// The name is not among the serial ports present.
				throw new CommunicationException( "Error - Failed to set CommPort to " + value );
			}
		}

		private bool m_AutoConnect = false;
		private string m_CommPort = string.Empty;
		#endregion

		#region exceptions
		/// <summary>
		/// This exception is thrown whenever there is a serious communication error.
		/// </summary>
		public class CommunicationException : Exception
		{
			public CommunicationException( string message ) : base( message ) { }
			public CommunicationException( string message, System.Exception ex ) : base( message, ex ) { }
		}

		/// <summary>
		/// This exception is thrown whenever there is no Emant at the selected CommPort
		/// </summary>
		public class NoEmantAtCommPort : System.Exception
		{
			public NoEmantAtCommPort( string message ) : base( message ) { }
			public NoEmantAtCommPort( string message, System.Exception ex ) : base( message, ex ) { }
		}
		#endregion

		#region Enums
/// <summary>
/// Enumeration that contains all AIN inputs
/// </summary>
public enum AIN : int
{
	/// <summary>
	/// AIN in port 0
	/// </summary>
	AIN0 = 0,
	/// <summary>
	/// AIN in port 1
	/// </summary>
	AIN1 = 1,
	/// <summary>
	/// AIN in port 2
	/// </summary>
	AIN2 = 2,
	/// <summary>
	/// AIN in port 3
	/// </summary>
	AIN3 = 3,
	/// <summary>
	/// AIN in port 4
	/// </summary>
	AIN4 = 4,
	/// <summary>
	/// AIN in port 5
	/// </summary>
	AIN5 = 5,
	/// <summary>
	/// Will give the common mode voltage as difference between the both inputs
	/// </summary>
	COM = 8,
	/// <summary>
	/// Measures internal temerature diode
	/// </summary>
	DIODE = 15,
}

/// <summary>
/// Enumeration holding the calibration modes
/// </summary>
public enum CALIBRATION : int
{
	No_Cal = 0,
	/// <summary>
	/// Performs internal offset and gain calibration. 
	/// Gain calibration only valid if system offset has already been calibrated or gain=1
	/// </summary>
	Self_Cal_Offset_Gain = 1,
	/// <summary>
	/// Performs internal offset calibration
	/// </summary>
	Self_Cal_Offset = 2,
	/// <summary>
	/// Performs internal gain calibration. Gain calibration not valid if offset has not been calibrated for gain>1
	/// </summary>
	Self_Cal_Gain = 3,
	Sys_Cal_Offset = 4,
	Sys_Cal_Gain = 5,
}

/// <summary>
/// Enumeration holding Event or Timed
/// </summary>
public enum EVENTORTIMED : int
{
	Timed = 0,
	Event = 1,
}

/// <summary>
/// Enumration holdings filter settings
/// </summary>
public enum FILTER : int
{ 
	/// <summary>
	/// Sinc2
	/// </summary>
	Auto = 0,
	/// <summary>
	/// Sinc2 + Sinc3
	/// </summary>
	Fast_Settling = 1,
	/// <summary>
	/// Sinc 2
	/// </summary>
	Sinc_2 = 2,
	/// <summary>
	/// Sinc 3
	/// </summary>
	Sinc_3 = 3,
}

/// <summary>
/// Enumeration holding all gain settings
/// </summary>
public enum PGA : int
{
	/// <summary>
	/// Gain 1 -> -2.5 to 2.5 (unipolar) or 0 to 2.5 (bipolar)
	/// </summary>
	G1 = 0,
	/// <summary>
	/// Gain 2 -> -1.25 to 1.25 (unipolar) or 0 to 1.25 (bipolar) 
	/// </summary>
	G2 = 1,
	/// <summary>
	/// Gain 4 -> -625 mV to 625 mV (unipolar) or 0 to 625 mV (bipolar)
	/// </summary>
	G4 = 2,
	/// <summary>
	/// Gain 8 -> -312.5 to 312.5 mV (unipolar) or 0 to 312.5 mV (bipolar)
	/// </summary>
	G8 = 3,
	/// <summary>
	/// Gain 16 -> -156.25 to 156.25 mV (unipolar) or 0 to 156.25 mV (bipolar)
	/// </summary>
	G16 = 4,
	/// <summary>
	/// Gain 32 -> -78.125 to 78.125 mV (unipolar) or 0 to 78.125 mV (bipolar)
	/// </summary>
	G32 = 5,
	/// <summary>
	/// Gain 64 -> -39.0625 to 39.0625 mV (unipolar) or 0 to 39.0625 mV (bipolar)
	/// </summary>
	G64 = 6,
	/// <summary>
	/// Gain 128 -> -19.5312 to 19.5312 mV (unipolar) or 0 to 19.5312 mV (bipolar)
	/// </summary>
	G128 = 7,
}

/// <summary>
/// Enumration holding all possible polarities
/// </summary>
public enum POLARITY : int
{
	/// <summary>
	/// Unipolar and no negative voltages allowed
	/// </summary>
	Unipolar = 1,
	
	/// <summary>
	/// Bipolar and allows also negative voltages
	/// </summary>
	Bipolar = 0
}

/// <summary>
/// Enumeration holding input options
/// </summary>
public enum PWMORCNT : int
{
	Count = 0,
	PWM = 1,
}

/// <summary>
/// Enumeration holding Ref values
/// </summary>
public enum REF : int
{
	Internal = 1,
	External = 0,
}

/// <summary>
/// Enumeration holding the possible voltage references
/// </summary>
public enum VREF : int
{
	/// <summary>
	/// 2.5V reference is used
	/// </summary>
	V2_5 = 1,
	/// <summary>
	/// 1.25V reference is used
	/// </summary>
	V1_25 = 0,
}
#endregion

/// <summary>
/// Constructor
/// </summary>
public Emant()
{
}

/// <summary>
/// Connects automatically to the specified comPort
/// </summary>
public Emant( string commPort ) : this()
{
	CommPort = commPort;
}

/// <summary>
/// Creates the instance within a <see cref="System.ComponentModel.Component"/> component.
/// </summary>
public Emant( System.ComponentModel.IContainer container) : this()
{
	///
	/// Required for Windows.Forms Class Composition Designer support
	///
	InitializeComponent();

	///
	/// Required for the Component Container
	///
	container.Add(this);
}

		#region constants
		private const int c_GainConfig_dflt			= 48;
		private const int c_ADCconfiguration_dflt	= 65;
		private const int c_SampleTime_dflt			= 2033;
		private const int c_NumAverage_dflt			= 16;
		private const POLARITY c_Polarity_dflt		= POLARITY.Unipolar;
		private const PGA c_PGA_dflt				= PGA.G4;
		private const VREF c_VREF_dflt				= VREF.V2_5;
		private const double c_Vdd					= 5.0;
		private const int c_f_chop					= 170;
		private const double c_f_mod				= 345606.25;
		private const int c_SampleTime_max			= 2047;
		#endregion

		#region private vars
		private SerialPort m_SerialPort=null;
		private bool portOpen = false;
		private int m_ConfigFlags;
		private int m_GainConfig				= c_GainConfig_dflt;
		private int m_ADCconfiguration			= c_ADCconfiguration_dflt;
		private int m_NumAverage				= c_NumAverage_dflt;
		private int m_DIOoutput;
		private int m_DIOconfiguration;
		private int m_SampleTime				= c_SampleTime_dflt;
		private POLARITY m_Polarity				= c_Polarity_dflt;
		private PGA m_PGA						= c_PGA_dflt;
		private VREF m_VREF						= c_VREF_dflt;
		#endregion
		#region private by functions
		/// <summary>
		/// Is connected
		/// </summary>
		/// <returns>True if connected</returns>
		private bool isConnected()
		{
			return portOpen;
		}

		/// <summary>
		/// Each command is one CR-terminated line answered by one line. ReadLine throws
		/// TimeoutException after the 3 s ReadTimeout set on connect. An open port is required,
		/// since m_SerialPort is null after disconnecting.
		/// </summary>
		private string writeReadEmant( string txStr )
		{
			m_SerialPort.WriteLine(txStr);
			return m_SerialPort.ReadLine();
		}


		private void connectToEmant( string commPort )
		{
			try
			{
				// 115200 baud, with CR as the line end for both directions.
				m_SerialPort = new SerialPort(commPort,115200);
				m_SerialPort.NewLine = "\r"; // Carrage Return
				m_SerialPort.ReadTimeout = 3000;
				m_SerialPort.Open();
				portOpen = true;
				m_CommPort = commPort;
			}
			catch( System.Exception ex )
			{
				portOpen = false;
				throw new CommunicationException( "Failed to open " + commPort, ex );
			}
			// Reached only after a successful open. A failure above leaves portOpen false.
			System.Threading.Thread.Sleep(150);
		}

		private void disconnectFromEmant()
		{
			// The portOpen guard makes repeated calls, including the one from Dispose, do nothing.
			if(portOpen){
				portOpen = false;
				m_SerialPort.Close();
				m_SerialPort.Dispose();
				m_SerialPort = null;
			}
		}

		private bool configEmant()
		{
			// Fields are hex of fixed width in fixed order: flags, gain and ADC configuration with
			// two digits each, sample time with four, and averages with two.
			string cmd =  "AT@" + 
				CommandFormatter.formatNumber( "B0h" + m_ConfigFlags.ToString("X2") + m_GainConfig.ToString("X2") + m_ADCconfiguration.ToString("X2") + m_SampleTime.ToString("X4") + m_NumAverage.ToString("X2") )
						;

			// The reply line is read so it is not taken as the answer to the next command. Its
			// content is not checked, and the method always returns true.
			writeReadEmant(cmd);

			return true;
		}

		#endregion

		#region static functions

		/// <summary>
		/// Checks if Emant is connected to a specified commPort
		/// </summary>
		/// <param name="commPort">The comport to check</param>
		/// <returns>Returns True if an Emant is found on the specified commPort</returns>
		public static bool IsEmant( string commPort )
		{
			return isEmant( commPort, 10 );
		}

		/// <summary>
		/// This probe opens the port on its own and sends "FC". The port counts as an Emant only if
		/// the reply contains "#Emant" anywhere.
		/// </summary>
		private static bool isEmant( string commPort, int MaxTries )
		{
			if( MaxTries == 0)
				return false;

			string txt = string.Empty;
			bool ret = false;
			SerialPort sp = new SerialPort(commPort,115200);
			try
			{
				sp.ReadTimeout = 500;
				sp.NewLine = "\r"; // Carrage Return
				sp.Open();
				System.Threading.Thread.Sleep(200);

				sp.WriteLine( "AT@" + CommandFormatter.formatNumber( "FC") );
				// A read timeout leaves txt empty, so the result is false.
				try {txt = sp.ReadLine();}
				catch(System.Exception){ret=false;}
				finally{sp.Close();}
			}
			catch( System.UnauthorizedAccessException)
			{
				// A port that is already held open gives UnauthorizedAccessException. This is
				// retried at once, with no delay, until MaxTries reaches 0, and then false is
				// returned.
				sp.Close();
				sp.Dispose();
				sp = null;
				return isEmant( commPort, MaxTries-1 );
			}
			catch( System.Exception)
			{
			}


			if( txt.IndexOf( "#Emant" ) != -1 )
					ret = true;

			return ret;
		}


		/// <summary>
		/// Reads an analog input in differential mode and returns the measured voltage
		/// </summary>
		/// <param name="ch1">The first analog input</param>
		/// <param name="ch2">The second analog input</param>
		/// <returns></returns>
		private double readADC( AIN ch1, AIN ch2 , out int value )
		{
			// The high nibble selects ch1 and the low nibble ch2, so AIN1 against AIN3 sends
			// "FD13".
			string txStr =  "AT@" + CommandFormatter.formatNumber( "FD" + ((int)((int)(ch1)*16 + ch2)).ToString("X2") );
			
			if( CommandFormatter.parseResponseDigitsReply( writeReadEmant( txStr ), out var ans) )
			{
				value = Int32.Parse( ans, System.Globalization.NumberStyles.HexNumber);
				if( m_Polarity == POLARITY.Bipolar )
				{
					if( value > 0x7fffff )
						value -= 0x1000000;
					value *= 2;
				}
				// The divisor follows m_PGA, which only ConfigAnalog changes. Integer division
				// drops the remainder, so 1001 counts at G8 become 125.
				int pga  = 1 << (int)m_PGA;
				value = value/pga;
				// Scales the 24-bit count to volts. Full scale is 1.25 V times (1 + (int)m_VREF),
				// which is 2.5 V for V2_5 and 1.25 V for V1_25. With V2_5, G1 and unipolar, a
				// count of 0x800000 (8388608) gives about 1.25 V.
				return value*1.25*(1.0+(int)m_VREF)/16777215;
			}

			value = 0;
			return 0;
		}

		#endregion

public static string[] ListAll()
{
	ArrayList arr = new ArrayList();
	string[] ports = SerialPort.GetPortNames();
	for( int i = 0; i < ports.Length; ++i ) 
	{
		// Ports are probed one after another, so each port that opens adds at least 200 ms.
		if( IsEmant( ports[i] ) )
			arr.Add( ports[i] );
	}

	return (string[])arr.ToArray( typeof( System.String ) );
}

		#region public variable readings

		#region ADCconfiguration
		/// <summary>
		/// Setups analog input
		/// </summary>
		/// <param name="InputLimit">Specifies maximum analog voltage to expect at the input, eg. 625mV. Largest possible value is 2.5V.</param>
		/// <param name="Polarity">Unipolar 0 to inputlimit or bipolar -inputlimit to inputlimit,. Note that most devices only have a positive input.</param>
		/// <param name="SampleFreq">Indicates sample frequency in Hz.</param>
		/// <returns>Returns true if setup sucessfuly</returns>
		public bool ConfigAnalog( double InputLimit, POLARITY Polarity, int SampleFreq )
		{
			// Set the PGA value
			if( InputLimit > Emant.c_Vdd/2 )
				InputLimit = Emant.c_Vdd/2;
			// The gain index is the whole number of doublings from 2.5 V down to InputLimit. 0.625
			// V gives log2(4) = 2 (G4). 0.5 V gives log2(5) ≈ 2.32, truncated to 2, so the
			// selected range is never below InputLimit.
			int pga = (int)(Math.Log( (Emant.c_Vdd/2)/InputLimit, 2) );
			// Below 19.5 mV the largest gain, G128, is used.
			if( pga > (int)PGA.G128 )
				pga = (int)PGA.G128;
			// Only the low three bits carry the gain. The upper bits of the gain byte are kept.
			m_GainConfig &= 0xF8;
			m_GainConfig = pga | m_GainConfig;
			m_PGA = (PGA)pga;

			// Set Polarity
			m_ADCconfiguration &= 0xbf;
			m_ADCconfiguration = (int)Polarity<<6  |  m_ADCconfiguration;
			m_Polarity = Polarity;

			// Find NumAver and modification value
			double NumAver = (c_f_chop/SampleFreq) - 1;
			if( NumAver < 1 )
				NumAver = 1;
			m_NumAverage = (int)NumAver;
			// At 10 Hz, 345606.25 / (17 * 10) = 2033, which gives the same pair as
			// c_NumAverage_dflt and c_SampleTime_dflt.
			m_SampleTime = (int)(c_f_mod/((m_NumAverage+1)*SampleFreq));
			// Only one correction step is made. At 60 Hz the first pass gives NumAverage 1 and
			// SampleTime 2880, which is over 2047, so NumAverage becomes 2 and SampleTime becomes
			// 345606.25 / 180 = 1920.
			if( m_SampleTime > c_SampleTime_max )
			{
				m_NumAverage++;
				m_SampleTime = (int)(c_f_mod/((m_NumAverage+1)*SampleFreq));
			}
			
			return configEmant();
		}
		#endregion

		#region DIOconfiguration

		/// <summary>
		/// Configures the digital input direction
		/// </summary>
		/// <param name="Value">0 = output, 1=input</param>
		/// <returns></returns>
		public bool ConfigDIO( int Value )
		{
			if( Value > 0xff )
				return false;
			// Only stored here. It takes effect on the next WriteDigitalPort.
			m_DIOconfiguration = Value;
			return true;
		}

		#endregion

		#region Reading Analog Inputs
		/// <summary>
		/// Reads the AIN0 to AIN5 in differential mode (differential between the acloc named pins). If unipolar then minimal 0V is required
		/// </summary>
		/// <param name="ch1"></param>
		/// <param name="ch2"></param>
		/// <returns></returns>
		public double ReadAnalogDiff( AIN ch1, AIN ch2 )
		{
			return readADC( ch1, ch2, out _ );
		}
		#endregion
		
		#region Reset
		/// <summary>
		/// Resets the device
		/// </summary>
		/// <returns></returns>
		public bool Reset()
		{
			string txStr =  "AT@" + CommandFormatter.formatNumber( "FF" );

			// Success means the reply starts with "$". An empty reply makes Substring throw
			// ArgumentOutOfRangeException.
			if( (writeReadEmant( txStr )).Substring( 0, 1) != "$" )
				return false;
			else
				return true;
		}
		#endregion

	
		#region Writing analog output
		/// <summary>
		/// Sets  the analog output to the specified voltage
		/// </summary>
		/// <param name="Value">Value between 0 and 1 (0 = 0V, 1= 2.5V)</param>
		/// <returns></returns>
		public bool WriteAnalog( double Value )
		{
			if( Value > 1 )
				return false;
			if( Value < 0 )
				return false;
			// Value is scaled to a byte and truncated: 0.5 gives 127 ("7F") and 1.0 gives 255
			// ("FF").
			string txStr =  "AT@" + CommandFormatter.formatNumber( "FE" + ((int)(Value*255)).ToString("X2") );
			
			if( (writeReadEmant( txStr )).Substring( 0, 1) == "$" )
				return true;
			else
				return false;
		}
		#endregion
		#region Writing Digital Output
		/// <summary>
		/// Writes the digital port
		/// </summary>
		/// <param name="Value">Value to be written</param>
		/// <returns></returns>
		public bool WriteDigitalPort( int Value )
		{
			// Bits set in m_DIOconfiguration (inputs) are always sent as 1, and m_DIOoutput stores
			// the value with them included.
			Value |= m_DIOconfiguration;
			string txStr =  "AT@" + CommandFormatter.formatNumber( "FB" + Value.ToString("X2") );
			
			if( (writeReadEmant( txStr )).Substring( 0, 1) == "$" )
			{
				m_DIOoutput = Value;
				return true;
			}
			else
				return false;
		}

		public bool WriteDigitalBit( int address, bool state )
		{
			int value = 1;
			int newValue;
			// Builds on the last value WriteDigitalPort wrote successfully, which is 0 before any
			// write. Clearing uses value ^ 0xFF, so address 3 gives mask 0xF7 and only bits 0..7
			// are kept.
			value = value << (address &0x1f);

			if( state )
				newValue = m_DIOoutput | value;
			else
				newValue = m_DIOoutput & (value ^0xff);

			return WriteDigitalPort( newValue );
		}
		#endregion
		#endregion

		System.ComponentModel.IContainer components;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			disconnectFromEmant(); 
			if( disposing && (components != null) )
				components.Dispose();
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
	}
}
