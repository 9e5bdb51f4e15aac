/*
 * A Windows Forms user control that wraps an AForge DirectShow capture device, shows its live
 * frames and returns still images. A device is chosen by enumeration index, by moniker path or
 * from the context menu, and every route ends in SetDevice, which moves the NewFrame handler to
 * the new device. Frames arrive in device_NewFrame on the capture thread, are rotated or flipped,
 * and are stored in _frame under _locker; OnPaint then draws them on the UI thread. Start must be
 * called first, because frames are dropped unless the status is Running. The setters finish with
 * UpdateStatus or ContextMenuUpdate, which rebuild the status label and the menu from the current
 * state.
 */
using AForge.Video;
using AForge.Video.DirectShow;
using telmeren.Hardware.Webcam.Forms;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace telmeren.Hardware.Webcam
{
	/// <summary>
	/// Webcam source
	/// </summary>
	/// <remarks>Visual webcam control, based on AForge</remarks>
	[ToolboxBitmap(typeof(VideoSource))]
	public class VideoSource : UserControl
	{
		private Logger logger = LogManager.GetCurrentClassLogger();


		/// <summary>
		/// Filled on the first VideoDevices access and never reassigned, so index lookups and the
		/// device menu keep using that first enumeration.
		/// </summary>
		FilterInfoCollection _videoDevices = null;

		/// <summary>
		/// Copied from the device in SetDevice; the FrameSize setter searches this array for
		/// capabilities matching the requested size.
		/// </summary>
		VideoCapabilities[] _videoCapabilities;

		VideoCapabilities[] _snapshotCapabilities;

		VideoCaptureDevice _device;

		/// <summary>
		/// Starts at 320x240, the same as the control's initial Size set in InitializeComponent.
		/// </summary>
		private Size _frameSize = new Size(320, 240);

		bool _autoSizeControl = false;

		bool _autoStart = false;

		/// <summary>
		/// Gate for device_NewFrame: frames that arrive while Stopped are thrown away. Start sets
		/// Running only after its 500 ms wait.
		/// </summary>
		eStatus _status = eStatus.Stopped;

		private bool _preview = true;

		RotateFlipType _rotateFlip = RotateFlipType.RotateNoneFlipNone;

		public delegate void OnSettingsChanged_EventHandler(object Sender, EventArgs E);

		OnSettingsChanged_EventHandler _settingsChanged;

		// Raised when a user connects a webcam, or disconnects it
		public delegate void ConnectedDeviceChangedEventHandler(object sender, EventArgs e);

		ConnectedDeviceChangedEventHandler _connectedDeviceChanged;

		public enum eStatus
		{
			Stopped,
			Running,
		}

		/// <summary>
		/// Latest rotated frame, owned by the control. It is replaced and the old one disposed on
		/// every frame, always under _locker.
		/// </summary>
		Bitmap _frame = null;


		Bitmap _image = null;

		AutoResetEvent ResetEvent = new AutoResetEvent(false);

		/// <summary>
		/// When true, the next frame is also cloned into _image and the flag is cleared.
		/// CaptureImage waits while it is still true.
		/// </summary>
		bool _captureNewFrame = false;
		bool _showContextMenu = true;

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.ContextMenuStrip VideoSourceContextMenu;
		private System.Windows.Forms.ToolStripMenuItem Device_Menu;
		private System.Windows.Forms.ToolStripMenuItem Resolution_Menu;
		private System.Windows.Forms.ToolStripMenuItem Size320x240_Menu;
		private System.Windows.Forms.ToolStripMenuItem Size640x480_Menu;
		private System.Windows.Forms.ToolStripMenuItem Size800x600_Menu;
		private System.Windows.Forms.ToolStripMenuItem Size1024x768_Menu;
		private System.Windows.Forms.ToolStripMenuItem Settings_Menu;
		private System.Windows.Forms.ToolStripMenuItem showCameraSettingsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem MenuShowProperties;
		private System.Windows.Forms.ToolStripMenuItem ViewMenu_Preview;
		private System.Windows.Forms.PictureBox MenuIcon;
		private System.Windows.Forms.Label StatusLabel;
		private System.Windows.Forms.Panel LabelPanel;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.ToolStripMenuItem Flip_Menu;
		private System.Windows.Forms.ToolStripMenuItem MenuStart;

		/// <summary>
		/// InitializeComponent has to run before UpdateStatus, because UpdateStatus writes to
		/// StatusLabel and rebuilds the menu items.
		/// </summary>
		public VideoSource()
		{
			this.InitializeComponent();
			this.UpdateStatus();
		}

		public VideoSource(int iDeviceNumber) : this()
		{
			DeviceNumber = iDeviceNumber;
			UpdateStatus();
		}

		/// <summary>
		/// If creating the device fails, the DevicePath setter logs a warning and leaves the
		/// control with no device.
		/// </summary>
		public VideoSource(string devicePath) : this()
		{
			this.DevicePath = devicePath;
			this.UpdateStatus();
		}

		public FilterInfoCollection VideoDevices
		{
			get
			{
				if (_videoDevices == null)
				{
					_videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
				}
				return _videoDevices;
			}
		}

		public VideoCaptureDevice Device
		{
			get
			{
				return _device;
			}
		}

		/// <summary>
		/// Passing null only detaches the current device. A non-null device has its capability
		/// lists cached here, and ConnectedDeviceChanged fires before NewFrame is hooked, so
		/// handlers already see the new Device.
		/// </summary>
		private void SetDevice(VideoCaptureDevice e)
		{
			// The previous device is stopped and its handler unhooked before another is hooked, so
			// one device's frames never arrive twice.
			if (_device != null)
			{
				_device.NewFrame -= new NewFrameEventHandler(device_NewFrame);
				_device.Stop();
			}

			if (e != null)
			{
				// Set the device and connect to events
				_device = e;
				OnConnectedDeviceChanged();
				_device.NewFrame += new NewFrameEventHandler(device_NewFrame);
				_videoCapabilities = _device.VideoCapabilities;
				_snapshotCapabilities = _device.SnapshotCapabilities;
			}
			else
				_device = null;
		}

		/// <summary>
		/// Raised when the user choose SuggestedSettings or DefaultSettings from the contect menu
		/// </summary>
		public event OnSettingsChanged_EventHandler SettingsChanged
		{
			// Lock-free add: it reads the current delegate, builds the combined one, and retries
			// CompareExchange until no other thread replaced the field in between. Remove works
			// the same way.
			add
			{
				OnSettingsChanged_EventHandler NewEventHandler;
				OnSettingsChanged_EventHandler OldEventHandler;
				do
				{
					OldEventHandler = this._settingsChanged;
					NewEventHandler = (OnSettingsChanged_EventHandler)Delegate.Combine(OldEventHandler, value);
				}
				while (System.Threading.Interlocked.CompareExchange<OnSettingsChanged_EventHandler>(ref this._settingsChanged, NewEventHandler, OldEventHandler) != OldEventHandler);
			}
			remove
			{
				OnSettingsChanged_EventHandler NewEventHandler;
				OnSettingsChanged_EventHandler OldEventHandler;
				do
				{
					OldEventHandler = this._settingsChanged;
					NewEventHandler = (OnSettingsChanged_EventHandler)Delegate.Remove(OldEventHandler, value);
				} while (System.Threading.Interlocked.CompareExchange<OnSettingsChanged_EventHandler>(ref this._settingsChanged, NewEventHandler, OldEventHandler) != OldEventHandler);
			}
		}

		/// <summary>
		/// Raises the SettingsChanged event 
		/// </summary>
		protected void OnSettingsChanged()
		{
			// Handlers run synchronously on whatever thread called the setter that raised the
			// event.
			if (_settingsChanged != null)
				_settingsChanged(this, EventArgs.Empty);
		}

		/// <summary>
		///  Raised when a user connects a webcam, or disconnects it
		/// </summary>
		public event ConnectedDeviceChangedEventHandler ConnectedDeviceChanged
		{
			add
			{
				ConnectedDeviceChangedEventHandler NewEventHandler;
				ConnectedDeviceChangedEventHandler OldEventHandler;
				do
				{
					OldEventHandler = this._connectedDeviceChanged;
					NewEventHandler = (ConnectedDeviceChangedEventHandler)Delegate.Combine(OldEventHandler, value);
				}
				while (System.Threading.Interlocked.CompareExchange<ConnectedDeviceChangedEventHandler>(ref this._connectedDeviceChanged, NewEventHandler, OldEventHandler) != OldEventHandler);
			}
			remove
			{
				ConnectedDeviceChangedEventHandler NewEventHandler;
				ConnectedDeviceChangedEventHandler OldEventHandler;
				do
				{
					OldEventHandler = this._connectedDeviceChanged;
					NewEventHandler = (ConnectedDeviceChangedEventHandler)Delegate.Remove(OldEventHandler, value);
				} while (System.Threading.Interlocked.CompareExchange<ConnectedDeviceChangedEventHandler>(ref this._connectedDeviceChanged, NewEventHandler, OldEventHandler) != OldEventHandler);
			}
		}

		/// <summary>
		/// Raises the ConnectedDeviceChanged event
		/// </summary>
		protected void OnConnectedDeviceChanged()
		{
			if (_connectedDeviceChanged != null)
				_connectedDeviceChanged(this, EventArgs.Empty);
		}


		[DefaultValue(true)]
		public bool Preview
		{
			get
			{
				return _preview;
			}
			set
			{
				if (_preview != value)
				{
					// Turning Preview off only stops the repaints; device_NewFrame keeps storing
					// frames, so CaptureImage still works.
					_preview = value; UpdateStatus();
				}
			}
		}

		// ----------------------------------------------------------------
		/// <summary>
		/// Get the CameraSettings object
		/// </summary>
		public CameraSettings CameraSettings
		{
			get
			{
				// Each get builds a new wrapper around the current Device, which may be null.
				return new CameraSettings(Device);
			}
		}

		// ----------------------------------------------------------------
		/// <summary>
		/// Gets the VideoProcessingSettings object
		/// </summary>
		public VideoProcessingSettings VideoProcessingSettings
		{
			get
			{
				return new VideoProcessingSettings(Device);
			}
		}

		// ----------------------------------------------------------------
		/// <summary>
		/// Gets all the video source settings in a format, readable by human, but not by computers
		/// </summary>
		public string Settings
		{
			get
			{
				// Three CRLF-separated lines, for example "FrameSize={Width=320, Height=240}" in
				// the middle.
				System.Text.StringBuilder result = new System.Text.StringBuilder();
				result.Append("Device=" + DevicePath);
				result.Append("\r\n");
				result.Append("FrameSize=" + FrameSize.ToString());
				result.Append("\r\n");
				result.Append("RotateFlip=" + RotateFlip.ToString());

				return result.ToString();
			}
		}

		// ----------------------------------------------------------------
		/// <summary>
		/// When enabled, the controls is automatically sizes to the FrameSize
		/// </summary>
		public bool AutoSizeControl
		{
			get
			{
				return _autoSizeControl;
			}
			set
			{
				// Setting true resizes the control at once. Setting false leaves the current size
				// as it is.
				_autoSizeControl = value;
				AutoSetSizeControl();
			}
		}

		/// <summary>
		/// When the control is invisible, the preview is turned off.
		/// </summary>
		public new bool Visible
		{
			get
			{
				return base.Visible;
			}
			set
			{
				// Hiding the control forces Preview off. Showing it again does not turn Preview
				// back on.
				base.Visible = value;
				if (!base.Visible)
					this.Preview = false;
			}
		}

		/// <summary>
		/// Enables or disables the context menu
		/// </summary>
		[DefaultValue(true)]
		public bool ShowContextMenu
		{
			get { return _showContextMenu; }
			set
			{
				_showContextMenu = value;
				// LabelPanel contains MenuIcon, which carries the context menu strip, so hiding
				// the panel also hides the icon that opens the menu.
				LabelPanel.Visible = _showContextMenu;
				if (_showContextMenu)
					ContextMenuUpdate();
			}
		}

		// ----------------------------------------------------------------
		/// <summary>
		/// Gets or sets the index of the current video input device.
		/// </summary>
		[Browsable(false)]
		public int DeviceNumber
		{
			get
			{
				// The index comes from comparing moniker strings against the cached enumeration.
				// It is -1 when there is no device or its moniker is not in that list.
				if (Device == null)
					return -1;
				else
				{
					for (int i = 0; i < VideoDevices.Count; i++)
						if (VideoDevices[i].MonikerString == Device.Source)
							return i;
					return -1;
				}
			}

			set
			{
				// -1 detaches the device. The checks below then let -1 through and skip the switch
				// block.
				if (value == -1)
				{
					this.SetDevice(null);
					this.UpdateStatus();
				}

				// The valid range is -1 to Count-1. For example, with two cameras, 2 throws.
				if (value > VideoDevices.Count - 1)
					throw new Exception("Invalid video capture device");

				if (value < -1)
					throw new Exception("Invalid video capture device");

				// Comparing with the current index avoids reopening the same device. Only this
				// path honours AutoStart.
				if (value != -1 && DeviceNumber != value)
				{
					SetDevice(new VideoCaptureDevice((VideoDevices[value]).MonikerString));
					OnConnectedDeviceChanged();

					if (AutoStart)
						this.Start();

					// Subscribers get null here rather than EventArgs.Empty.
					if (_settingsChanged != null)
						_settingsChanged(this, null);
				}

				UpdateStatus();
			}
		}


		/// <summary>
		/// Gets or sets the size of the frame
		/// </summary>
		[Browsable(true)]
		[DefaultValue("320;240")]
		public Size FrameSize
		{
			get
			{
				return _frameSize;
			}
			set
			{
				// Setting the same size returns early, with no restart and no SettingsChanged
				// event.
				if (FrameSize == value)
				{
					return;
				}
				// With no device, the size is only stored and the control resized; no capability
				// lookup takes place.
				if (Device == null || Device.Source == "(none)")
				{
					_frameSize = value;

					if (this.AutoSizeControl)
						AutoSetSizeControl();

					UpdateStatus();
					return;
				}

				Size oldSize = _frameSize;
				try
				{
					_frameSize = value;

					// Collects the capabilities with exactly this size and picks the one with the
					// lowest AverageFrameRate. For example, 640x480 offered at 30 and 15 fps
					// selects the 15 fps entry.
					List<VideoCapabilities> preferedSettings = new List<VideoCapabilities>();
					for (int i = 0; i < _videoCapabilities.Length; i++)
						if (_videoCapabilities[i].FrameSize == _frameSize)
							preferedSettings.Add(_videoCapabilities[i]);

					if (preferedSettings.Count >= 1)
					{
						int smallestSizeID = 0;
						for (int i = 1; i < preferedSettings.Count; i++)
						{
							if (preferedSettings[i].AverageFrameRate < preferedSettings[smallestSizeID].AverageFrameRate)
								smallestSizeID = i;
						}
						Device.VideoResolution = preferedSettings[smallestSizeID];
					}
					else
					{
						// When nothing matches, the old size is restored before throwing. The
						// catch below logs again and rethrows.
						string msg = string.Format("Can't find suitable video resolution for {0}! Make sure webcam settings are correct!", _frameSize.ToString());
						logger.Error(msg);
						_frameSize = oldSize;
						throw new Exception(msg);
					}

					// A running device is stopped and restarted with a 500 ms pause, so it reopens
					// with the chosen resolution.
					if (Device.IsRunning)
					{
						Device.Stop();
						Thread.Sleep(500);
						Device.Start();
					}

					// AutoSetSizeControl returns at once when AutoSizeControl is false.
					AutoSetSizeControl();
					UpdateStatus();

					this.OnSettingsChanged();
				}
				catch (Exception ex)
				{
					logger.Error(ex, "Fialed to set Frame Size");
					throw;
				}
			}
		}

		/// <summary>
		/// Gets the distinct frame sizes supported by the device
		/// </summary>
		public Size[] FrameSizes
		{
			// Distinct sizes in the device's order, or an empty array when there is no device.
			// Each access rebuilds the list.
			get
			{
				List<Size> sizes = new List<Size>();
				if (_device != null)
				{
					foreach (VideoCapabilities capabilities in _device.VideoCapabilities)
					{
						if (!sizes.Contains(capabilities.FrameSize))
							sizes.Add(capabilities.FrameSize);
					}
				}
				return sizes.ToArray();
			}
		}

		/// <summary>
		/// REtunrs name of device
		/// </summary>
		[Browsable(false)]
		public string DeviceName
		{
			get
			{
				// Needs a non-null Device. UpdateStatus checks for one before calling this.
				FilterInfo camInfo = new FilterInfo(Device.Source);
				return camInfo.Name;
			}
		}

		/// <summary>
		/// REturns path to device
		/// </summary>
		[Browsable(false)]
		public string DevicePath
		{
			get
			{
				if (Device == null)
					return "";
				return (Device.Source);
			}
			set
			{
				// The old device is stopped and detached before the new one is created.
				if (this.Device != null)
				{
					this.Device.Stop();
					this.SetDevice(null);
				}
				try
				{
					// Any exception while creating or attaching the device is logged at Warn level
					// and not rethrown.
					SetDevice(new VideoCaptureDevice(value));
					OnConnectedDeviceChanged(); // Raise the event that a user has switched a device

					UpdateStatus();
					ContextMenuUpdate();
				}
				catch (Exception ex)
				{
					logger.Warn(ex, "No webcam attached, skipping.");
				}
			}
		}

		/// <summary>
		/// Gets or sets the Flip/Rotation setting. <br />
		/// Set to None if you're using double low light lens! Otherwise you might experience problems with Brightness and Contrast
		/// </summary>
		[DefaultValue(RotateFlipType.RotateNoneFlipNone)]
		public RotateFlipType RotateFlip
		{
			get
			{
				return _rotateFlip;
			}
			set
			{
				// The new rotation applies from the next frame handled in device_NewFrame. The
				// stored _frame keeps its old orientation until then.
				_rotateFlip = value;
				AutoSetSizeControl();

				if (_showContextMenu)
					ContextMenuUpdate();

				OnSettingsChanged();
			}
		}

		/// <summary>
		/// if true, the feed from the camera will be outputted when the control is created
		/// </summary>
		[DefaultValue(false)]
		public bool AutoStart
		{
			get
			{
				return _autoStart;
			}
			set
			{
				// In the shown code this is read only by the DeviceNumber setter, not by
				// DevicePath or the constructors.
				_autoStart = value;
			}
		}

		// ----------------------------------------------------------------
		// PRIVATE
		#region Private

		private void AutoSetSizeControl()
		{
			if (AutoSizeControl == false)
				return;

			// The 90° and 270° rotations swap width and height. For example, 640x480 with
			// Rotate90FlipNone gives a 480x640 control.
			switch (RotateFlip)
			{
				case RotateFlipType.RotateNoneFlipNone:
				case RotateFlipType.Rotate180FlipNone:
				case RotateFlipType.RotateNoneFlipX:
				case RotateFlipType.Rotate180FlipX:
					this.Width = _frameSize.Width;
					this.Height = _frameSize.Height;
					break;

				case RotateFlipType.Rotate90FlipNone:
				case RotateFlipType.Rotate270FlipNone:
				case RotateFlipType.Rotate90FlipX:
				case RotateFlipType.Rotate270FlipX:
					this.Width = _frameSize.Height;
					this.Height = _frameSize.Width;
					break;
				default:
					this.Width = _frameSize.Width;
					this.Height = _frameSize.Height;
					break;
			}
		}

		/// <summary>
		/// The rotation name is split for display: "ROTATE90FLIPNONE" becomes "ROTATE
		/// 90\r\nFLIPNONE". This method always ends by rebuilding the context menu.
		/// </summary>
		private void UpdateStatus()
		{
			if (Device != null && Device.Source != "(none)")
				StatusLabel.Text = DeviceName.ToUpper() + "\r\nDevice " + DeviceNumber.ToString() + "\r\n" + FrameSize.ToString().ToUpper() + "\r\n" + Enum.GetName(typeof(RotateFlipType), _rotateFlip).ToUpper().Replace("FLIP", "\r\nFLIP").Replace("ROTATE", "ROTATE ");
			else
				StatusLabel.Text = "(NO INPUT)";
			ContextMenuUpdate();
		}
		#endregion

		#region Background Image Control
		protected override void OnPaint(PaintEventArgs e)
		{
			// Visible here is the overriding property, which reads base.Visible.
			if (!Visible)
				return;

			// The lock keeps the capture thread from disposing _frame while it is being drawn.
			// DrawImage stretches the frame to the client area.
			lock (_locker)
			{
				if (_frame == null) return;
				e.Graphics.DrawImage(_frame, this.ClientRectangle); // Just draws the image from the webcam
			}
		}
		#endregion
		#region Control and Camera Functionality

		/// <summary>
		/// Guards _frame and _image between the capture thread and the UI thread.
		/// </summary>
		object _locker = new object();

		/// <summary>
		/// Runs on the device's capture thread, not the UI thread.
		/// </summary>
		private void device_NewFrame(object sender, NewFrameEventArgs e)
		{
			if (_status != eStatus.Running)
				return;

			// Get the new frame and rotate/flip and save it
			lock (_locker)
			{
				// e.Frame belongs to the device and is only good during the event, so a clone is
				// kept and rotated in place.
				Bitmap newFrame = (Bitmap)e.Frame.Clone();
				newFrame.RotateFlip(RotateFlip);
				// The old bitmap is disposed only after its replacement is ready, all under the
				// lock, so OnPaint and CaptureImage never see a disposed frame.
				if (_frame != null)
				{
					_frame.Dispose(); // removing from memory
					_frame = null;
				}
				_frame = newFrame;

				logger.Trace(this.Name + " Capturing new frame: " + _captureNewFrame);
				if (_captureNewFrame)
				{
					logger.Trace("Capture New Frame!");
					// _image gets its own clone so it survives when the next frame disposes
					// _frame.
					_image = (Bitmap)newFrame.Clone();
					_captureNewFrame = false; // Clean the flag
				}

				// Paint the image
				if (Preview)
					Invalidate();
			}
		}
		#endregion

		#region Public Methods
		//Starts the video source
		public void Start()
		{
			// Device must be set. Frames delivered during the 500 ms wait are dropped, because the
			// status is still Stopped.
			Device.Start();
			Thread.Sleep(500); // wait a bit for the camera to start up
			_status = eStatus.Running;
		}

		//Stops the video source
		public void Stop()
		{
			// The status is set before stopping, so frames that arrive during shutdown are
			// discarded.
			_status = eStatus.Stopped;
			Device.Stop();
		}

		//Gets a list of all devices
		public static Device[] ListDevices()
		{
			// Enumerates fresh on each call. Numbering starts at 1 here, while DeviceNumber is
			// zero-based.
			FilterInfoCollection VideoDevs = new FilterInfoCollection(FilterCategory.VideoInputDevice);
			List<Device> list = new List<Device>();
			int i = 1;
			foreach (FilterInfo VideoDevice in VideoDevs)
			{
				list.Add(new Device(VideoDevice.MonikerString, VideoDevice.Name, i)); i++;
			}

			return list.ToArray();
		}

		// ----------------------------------------------------------------
		/// <summary>
		/// Returns an string array of all connected devices. [0] Name, [1] Path
		/// </summary>
		public static string[] ListDevicesPaths()
		{
			FilterInfoCollection VideoDevs = new FilterInfoCollection(FilterCategory.VideoInputDevice);
			string[] list = new string[VideoDevs.Count];
			for (int i = 0; i < list.Length; i++)
				list[i] = VideoDevs[i].Name + "|" + VideoDevs[i].MonikerString;

			return list;
		}

		// ----------------------------------------------------------------
		/// <summary>
		/// Check if the device is connected
		/// </summary>
		public static bool IsConnected(string devicePath)
		{
			// Uses a fresh enumeration instead of the cached _videoDevices, so it reflects the
			// devices attached right now.
			FilterInfoCollection VideoDevs = new FilterInfoCollection(FilterCategory.VideoInputDevice);
			for (int i = 0; i < VideoDevs.Count; i++)
				if (VideoDevs[i].MonikerString == devicePath)
					return true;

			return false;
		}

		// ----------------------------------------------------------------
		/// <summary>
		/// This method opens the properties window for the selected device
		/// </summary>
		public void DisplayProperties()
		{
			// Needs both a Device and a parent form for the window handle.
			Device.DisplayPropertyPage(this.ParentForm.Handle);
		}

		/// <summary>
		/// Capture a still image from the camera
		/// </summary>
		public Bitmap CaptureImage()
		{
			logger.Trace(this.Name + " Capturing image...");
			// Records whether this call started the feed, so it can stop it again and leave the
			// state as it found it.
			bool turnWebCam = false;
			if (_status != eStatus.Running)
			{
				logger.Warn("Webcam is not running, starting...");
				turnWebCam = true;
				this.Start(); // start video feed
				// Polls IsRunning every 100 ms, then waits another second. Added to Start's own
				// 500 ms, a cold capture takes at least about 1.5 s.
				while (Device.IsRunning == false)
					Thread.Sleep(100); // wait for it to start...
				Thread.Sleep(1000); // give it time so colors calibrate
			}

			// Wait while a requested frame is still pending
			while (_captureNewFrame == true)
			{
				logger.Trace(this.Name + " Waiting for new frame: " + _captureNewFrame);
				logger.Trace("Frame not received yet");
				Thread.Sleep(100);
			}


			Bitmap currentFrame;

			lock (_locker)
			{
				// The clone belongs to the caller to dispose. _frame stays owned by the control.
				currentFrame = (Bitmap)_frame.Clone();
			}

			if (turnWebCam)
				Stop();

			logger.Trace("Captured image!");
			return currentFrame;
		}
		#endregion

		#region Context Menu
		// ----------------------------------------------------------------
		/// <summary>
		/// Builds the context menu for the VideoSource
		/// </summary>
		private void ContextMenuUpdate()
		{
			// Skipped in the designer so that no hardware is enumerated at design time.
			if (DesignMode)
				return;

			//Resetting the context menu
			this.Device_Menu.DropDown.Items.Clear();

			if (VideoDevices.Count > 0) // only build the device and resolution menus when webcams are attached
			{
				System.Windows.Forms.ToolStripMenuItem device_menu;

				// Create a menu for each found device
				device_menu = new System.Windows.Forms.ToolStripMenuItem("(none)");
				// This entry's Click handler is recognised by its "(none)" text, not by this name.
				device_menu.Name = "-1c";
				if (Device == null)
					device_menu.Checked = true;
				else
					device_menu.Checked = false;

				device_menu.Click += new System.EventHandler(this.device_Menu_Click);
				this.Device_Menu.DropDown.Items.Add(device_menu);

				for (int i = 0; i < VideoDevices.Count; i++)
				{
					device_menu = new System.Windows.Forms.ToolStripMenuItem(i.ToString() + ": " + VideoDevices[i].Name);
					device_menu.Name = "t_tempdevice" + i.ToString();
					// device_Menu_Click reads the moniker back from Tag to create the device.
					device_menu.Tag = VideoDevices[i].MonikerString;

					if (Device != null && VideoDevices[i].MonikerString == Device.Source)
						device_menu.Checked = true;
					else
						device_menu.Checked = false;

					device_menu.Click += new System.EventHandler(this.device_Menu_Click);
					this.Device_Menu.DropDown.Items.Add(device_menu);
				}

				// Create a menu for each of the frame sizes
				this.Resolution_Menu.DropDown.Items.Clear();
				// The Clear above replaces the four fixed sizes from InitializeComponent with the
				// device's own sizes. With no cameras attached, the fixed items stay.
				for (int i = 0; i < FrameSizes.Length; i++)
				{
					ToolStripMenuItem resolution_menu = new System.Windows.Forms.ToolStripMenuItem(FrameSizes[i].ToString());
					resolution_menu.Click += new System.EventHandler(this.resolution_menu_Click);
					resolution_menu.Tag = FrameSizes[i];
					if (FrameSizes[i] == FrameSize)
						resolution_menu.Checked = true;
					this.Resolution_Menu.DropDown.Items.Add(resolution_menu);
				}
			}

			// Create a context menu for each of the RotateFlipStyles
			this.Flip_Menu.DropDown.Items.Clear();
			// One item per enum name. RotateFlipType has aliased names that share a value, and
			// only the name Enum.GetName returns for the current value is checked.
			string[] names = Enum.GetNames(typeof(RotateFlipType));
			for (int i = 0; i < names.Length; i++)
			{
				System.Windows.Forms.ToolStripMenuItem flipstyle_menu = new System.Windows.Forms.ToolStripMenuItem(names[i]);
				flipstyle_menu.Tag = names[i];
				flipstyle_menu.Click += new System.EventHandler(this.flipstyle_Click);
				if (names[i] == Enum.GetName(typeof(RotateFlipType), _rotateFlip))
					flipstyle_menu.Checked = true;
				this.Flip_Menu.DropDown.Items.Add(flipstyle_menu);
			}



			this.ViewMenu_Preview.Checked = _preview;
			// Enabled only when the current device is found in the cached enumeration.
			this.MenuStart.Enabled = DeviceNumber >= 0;

			// MenuStart_Click branches on this caption, so both strings must match.
			if (_status == eStatus.Running)
				MenuStart.Text = "Pause";
			else
				MenuStart.Text = "Continue";
		}

		private void resolution_menu_Click(object sender, EventArgs e)
		{
			// Tag holds a Size taken from FrameSizes. The setter throws if the device has no
			// matching capability.
			FrameSize = (Size)((ToolStripMenuItem)sender).Tag;
		}

		private void flipstyle_Click(object sender, EventArgs e)
		{
			// Parses the item text, which is the enum name the item was built from.
			this.RotateFlip = (RotateFlipType)Enum.Parse(typeof(RotateFlipType), ((ToolStripMenuItem)sender).Text);
		}

		private void device_Menu_Click(object sender, EventArgs e)
		{
			// Unlike DeviceNumber, this path neither starts the new device nor consults AutoStart.
			if (((ToolStripMenuItem)sender).Text == "(none)")
				SetDevice(null);
			else
				SetDevice(new VideoCaptureDevice((String)((System.Windows.Forms.ToolStripMenuItem)sender).Tag));
			ContextMenuUpdate();
			UpdateStatus();
		}

		private void VideoSourceSize_Click(object sender, EventArgs e)
		{
			// "640x480" splits into "640" and "480", giving Size(640, 480).
			string[] wh = ((System.Windows.Forms.ToolStripMenuItem)sender).Text.Split('x');
			this.FrameSize = new Size(int.Parse(wh[0]), int.Parse(wh[1]));
		}

		private void showCameraSettingsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Opens a non-modal window owned by the parent control.
			DeviceProperties settingsForm = new DeviceProperties(this);
			settingsForm.Show(this.Parent);
		}

		private void ShowProperties_Click(object sender, EventArgs e)
		{
			this.DisplayProperties();
		}

		private void ViewMenu_Preview_Click(object sender, EventArgs e)
		{
			// The check is toggled by hand and then copied into Preview.
			this.ViewMenu_Preview.Checked = !this.ViewMenu_Preview.Checked;
			this.Preview = this.ViewMenu_Preview.Checked;
		}

		private void MenuStart_Click(object sender, EventArgs e)
		{
			if (MenuStart.Text == "Continue")
			{
				Start();
				this.MenuStart.Text = "Pause";
			}
			else
			{
				Stop();
				this.MenuStart.Text = "Continue";
			}
		}
		#endregion

		#region Component Designer generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The device is stopped whether or not disposing is true.
			if (this.Device != null)
				this.Device.Stop();

			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the menu tree and the status panel. MenuIcon is given the context menu strip, so
		/// right-clicking the icon opens it.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VideoSource));
			this.VideoSourceContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.Device_Menu = new System.Windows.Forms.ToolStripMenuItem();
			this.Resolution_Menu = new System.Windows.Forms.ToolStripMenuItem();
			this.Size320x240_Menu = new System.Windows.Forms.ToolStripMenuItem();
			this.Size640x480_Menu = new System.Windows.Forms.ToolStripMenuItem();
			this.Size800x600_Menu = new System.Windows.Forms.ToolStripMenuItem();
			this.Size1024x768_Menu = new System.Windows.Forms.ToolStripMenuItem();
			this.Flip_Menu = new System.Windows.Forms.ToolStripMenuItem();
			this.Settings_Menu = new System.Windows.Forms.ToolStripMenuItem();
			this.showCameraSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.MenuShowProperties = new System.Windows.Forms.ToolStripMenuItem();
			this.ViewMenu_Preview = new System.Windows.Forms.ToolStripMenuItem();
			this.MenuStart = new System.Windows.Forms.ToolStripMenuItem();
			this.StatusLabel = new System.Windows.Forms.Label();
			this.LabelPanel = new System.Windows.Forms.Panel();
			this.MenuIcon = new System.Windows.Forms.PictureBox();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.VideoSourceContextMenu.SuspendLayout();
			this.LabelPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.MenuIcon)).BeginInit();
			this.SuspendLayout();
			// 
			// VideoSourceContextMenu
			// 
			this.VideoSourceContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.Device_Menu,
			this.Resolution_Menu,
			this.Flip_Menu,
			this.Settings_Menu,
			this.ViewMenu_Preview,
			this.MenuStart});
			this.VideoSourceContextMenu.Name = "VideoSourceContextMenu";
			this.VideoSourceContextMenu.Size = new System.Drawing.Size(154, 136);
			// 
			// Device_Menu
			// 
			this.Device_Menu.Name = "Device_Menu";
			this.Device_Menu.Size = new System.Drawing.Size(153, 22);
			this.Device_Menu.Text = "Device";
			// 
			// Resolution_Menu
			// 
			this.Resolution_Menu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.Size320x240_Menu,
			this.Size640x480_Menu,
			this.Size800x600_Menu,
			this.Size1024x768_Menu});
			this.Resolution_Menu.Name = "Resolution_Menu";
			this.Resolution_Menu.Size = new System.Drawing.Size(153, 22);
			this.Resolution_Menu.Text = "Resolution";
			// 
			// Size320x240_Menu
			// 
			this.Size320x240_Menu.Checked = true;
			this.Size320x240_Menu.CheckState = System.Windows.Forms.CheckState.Checked;
			this.Size320x240_Menu.Name = "Size320x240_Menu";
			this.Size320x240_Menu.Size = new System.Drawing.Size(127, 22);
			this.Size320x240_Menu.Text = "320x240";
			this.Size320x240_Menu.Click += new System.EventHandler(this.VideoSourceSize_Click);
			// 
			// Size640x480_Menu
			// 
			this.Size640x480_Menu.Name = "Size640x480_Menu";
			this.Size640x480_Menu.Size = new System.Drawing.Size(127, 22);
			this.Size640x480_Menu.Text = "640x480";
			this.Size640x480_Menu.Click += new System.EventHandler(this.VideoSourceSize_Click);
			// 
			// Size800x600_Menu
			// 
			this.Size800x600_Menu.Name = "Size800x600_Menu";
			this.Size800x600_Menu.Size = new System.Drawing.Size(127, 22);
			this.Size800x600_Menu.Text = "800x600";
			this.Size800x600_Menu.Click += new System.EventHandler(this.VideoSourceSize_Click);
			// 
			// Size1024x768_Menu
			// 
			this.Size1024x768_Menu.Name = "Size1024x768_Menu";
			this.Size1024x768_Menu.Size = new System.Drawing.Size(127, 22);
			this.Size1024x768_Menu.Text = "1024x768";
			this.Size1024x768_Menu.Click += new System.EventHandler(this.VideoSourceSize_Click);
			// 
			// Flip_Menu
			// 
			this.Flip_Menu.Name = "Flip_Menu";
			this.Flip_Menu.Size = new System.Drawing.Size(153, 22);
			this.Flip_Menu.Text = "Flip";
			// 
			// Settings_Menu
			// 
			this.Settings_Menu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.showCameraSettingsToolStripMenuItem,
			this.MenuShowProperties});
			this.Settings_Menu.Name = "Settings_Menu";
			this.Settings_Menu.Size = new System.Drawing.Size(153, 22);
			this.Settings_Menu.Text = "Settings";
			// 
			// showCameraSettingsToolStripMenuItem
			// 
			this.showCameraSettingsToolStripMenuItem.Name = "showCameraSettingsToolStripMenuItem";
			this.showCameraSettingsToolStripMenuItem.Size = new System.Drawing.Size(202, 22);
			this.showCameraSettingsToolStripMenuItem.Text = "Camera settings";
			this.showCameraSettingsToolStripMenuItem.Click += new System.EventHandler(this.showCameraSettingsToolStripMenuItem_Click);
			// 
			// MenuShowProperties
			// 
			this.MenuShowProperties.Name = "MenuShowProperties";
			this.MenuShowProperties.Size = new System.Drawing.Size(202, 22);
			this.MenuShowProperties.Text = "Device properties";
			this.MenuShowProperties.Click += new System.EventHandler(this.ShowProperties_Click);
			// 
			// ViewMenu_Preview
			// 
			this.ViewMenu_Preview.Name = "ViewMenu_Preview";
			this.ViewMenu_Preview.Size = new System.Drawing.Size(153, 22);
			this.ViewMenu_Preview.Text = "Preview";
			this.ViewMenu_Preview.Click += new System.EventHandler(this.ViewMenu_Preview_Click);
			// 
			// MenuStart
			// 
			this.MenuStart.Name = "MenuStart";
			this.MenuStart.Size = new System.Drawing.Size(153, 22);
			this.MenuStart.Text = "Continue";
			this.MenuStart.Click += new System.EventHandler(this.MenuStart_Click);
			// 
			// StatusLabel
			// 
			this.StatusLabel.AutoSize = true;
			this.StatusLabel.BackColor = System.Drawing.Color.Transparent;
			this.StatusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.StatusLabel.Location = new System.Drawing.Point(37, 3);
			this.StatusLabel.Name = "StatusLabel";
			this.StatusLabel.Size = new System.Drawing.Size(72, 24);
			this.StatusLabel.TabIndex = 2;
			this.StatusLabel.Text = "label2";
			// 
			// LabelPanel
			// 
			this.LabelPanel.AutoSize = true;
			this.LabelPanel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
			this.LabelPanel.Controls.Add(this.MenuIcon);
			this.LabelPanel.Controls.Add(this.StatusLabel);
			this.LabelPanel.Location = new System.Drawing.Point(3, 3);
			this.LabelPanel.Name = "LabelPanel";
			this.LabelPanel.Size = new System.Drawing.Size(141, 38);
			this.LabelPanel.TabIndex = 4;
			// 
			// MenuIcon
			// 
			this.MenuIcon.BackColor = System.Drawing.Color.Transparent;
			this.MenuIcon.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("MenuIcon.BackgroundImage")));
			this.MenuIcon.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.MenuIcon.ContextMenuStrip = this.VideoSourceContextMenu;
			this.MenuIcon.Location = new System.Drawing.Point(3, 3);
			this.MenuIcon.Name = "MenuIcon";
			this.MenuIcon.Size = new System.Drawing.Size(32, 32);
			this.MenuIcon.TabIndex = 1;
			this.MenuIcon.TabStop = false;
			// 
			// timer1
			// 
			this.timer1.Interval = 10;
			// 
			// VideoSource
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.Controls.Add(this.LabelPanel);
			this.DoubleBuffered = true;
			this.MinimumSize = new System.Drawing.Size(32, 24);
			this.Name = "VideoSource";
			this.Size = new System.Drawing.Size(320, 240);
			this.VideoSourceContextMenu.ResumeLayout(false);
			this.LabelPanel.ResumeLayout(false);
			this.LabelPanel.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.MenuIcon)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
