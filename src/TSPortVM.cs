/*
 * Holds the state of one touchscreen port and turns user changes into device commands. The
 * constructor takes the port number from the channel name. Each LED checkbox command sends STS
 * with that number and one colour flag, and any brightness change sends SRGB with all three levels
 * together. The switch state properties only store and report their values and send nothing.
 */
using System;
using System.Text.RegularExpressions;

namespace Garlelio
{

	/// <summary>
	/// Touchscreen port View Model
	/// </summary>
	public class TSPortVM : ViewModelBase
	{
		// Fields

		CDT100VM.CHANNELS TSPortChannel;
		string channelLabel = "";
		bool redLedStatusChecked;
		bool greenLedStatusChecked;
		bool blueLedStatusChecked;
		/// <summary>
		/// Levels start at 255 and are sent unchecked; no range is enforced here.
		/// </summary>
		int redLedBrightnessValue = 255;
		int greenLedBrightnessValue = 255;
		int blueLedBrightnessValue = 255;
		bool TouchSwitchChecked;
		bool UserSwitchChecked;
		bool ReedSwitchChecked;

		/// <summary>
		/// Label text for TS port.
		/// </summary>
		public string ChannelLabel
		{
			get => channelLabel;
			set
			{
				channelLabel = value;
				RaisePropertyChanged("ChannelLabel");
			}
		}

		// LED Red
		public bool RedLedStatusChecked
		{
			get => redLedStatusChecked;
			set
			{
				redLedStatusChecked = value;
				RaisePropertyChanged("RedLedStatusChecked");
			}
		}
		public DelegateCommand RedLedStateCommand { get; set; }
		public int RedLedBrightnessValue
		{
			get => redLedBrightnessValue;
			set
			{
				redLedBrightnessValue = value;
				// The field is set first so DoLedBrightness reads the new level; every change,
				// such as each step of a slider, sends a full SRGB command.
				DoLedBrightness(null);
				RaisePropertyChanged("RedLedBrightnessValue");
			}
		}

		// LED Green
		public bool GreenLedStatusChecked
		{
			get => greenLedStatusChecked;
			set
			{
				greenLedStatusChecked = value;
				RaisePropertyChanged("GreenLedStatusChecked");
			}
		}
		public DelegateCommand GreenLedStateCommand { get; set; }
		public int GreenLedBrightnessValue
		{
			get => greenLedBrightnessValue;
			set
			{
				greenLedBrightnessValue = value;
				DoLedBrightness(null);
				RaisePropertyChanged("GreenLedBrightnessValue");
			}
		}

		// LED Blue
		public bool BlueLedStatusChecked
		{
			get => blueLedStatusChecked;
			set
			{
				blueLedStatusChecked = value;
				RaisePropertyChanged("BlueLedStatusChecked");
			}
		}
		public DelegateCommand BlueLedStateCommand { get; set; }
		public int BlueLedBrightnessValue
		{
			get => blueLedBrightnessValue;
			set
			{
				blueLedBrightnessValue = value;
				DoLedBrightness(null);
				RaisePropertyChanged("BlueLedBrightnessValue");
			}
		}

		// Switch states

		public bool TSStatusChecked
		{
			// Touch, user and reed switch flags are display state only; setting them sends no
			// command.
			get => TouchSwitchChecked;
			set
			{
				TouchSwitchChecked = value;
				RaisePropertyChanged("TSStatusChecked");
			}
		}

		public bool USStatusChecked
		{
			get => UserSwitchChecked;
			set
			{
				UserSwitchChecked = value;
				RaisePropertyChanged("USStatusChecked");
			}
		}

		public bool RSStatusChecked
		{
			get => ReedSwitchChecked;
			set
			{
				ReedSwitchChecked = value;
				RaisePropertyChanged("RSStatusChecked");
			}
		}

		// Methods

		/// <summary>
		/// TSPort View Model
		/// </summary>
		/// <param name="Channel">"T1" or "T2" or "T3" or "T4"</param>
		public TSPortVM(string Channel)
		{
			// Takes the first run of digits, so "T3" gives "3", and Enum.Parse accepts that
			// numeric string as CHANNELS value 3. A name with no digits gives an empty string, and
			// Enum.Parse then throws.
			string value = Regex.Match(Channel, @"\d+").Value;
			TSPortChannel = (CDT100VM.CHANNELS)Enum.Parse(typeof(CDT100VM.CHANNELS), value);

			RedLedStateCommand = new DelegateCommand(DoRedLedState, CanRedLedState);
			GreenLedStateCommand = new DelegateCommand(DoGreenLedState, CanGreenLedState);
			BlueLedStateCommand = new DelegateCommand(DoBlueLedState, CanBlueLedState);
		}


		private void DoRedLedState(object obj)
		{
			DeviceCommand dc = new DeviceCommand();
			dc.Command = "STS";
			// The port goes out as its number, so port T2 sends STS with data "2" followed by the
			// colour flag.
			dc.Data.Add(((int)TSPortChannel).ToString());
			dc.ResponseCallback = null; ;
			// Sends the checkbox's current bound value, not a toggle, as R=1 or R=0.
			if (RedLedStatusChecked)
				dc.Data.Add("R=1");
			else
				dc.Data.Add("R=0");

			Device.Send(dc);
		}
		/// <summary>
		/// Always true, so the command is never disabled.
		/// </summary>
		private bool CanRedLedState(object obj)
		{
			return true;
		}

		private void DoGreenLedState(object obj)
		{
			DeviceCommand dc = new DeviceCommand();
			dc.Command = "STS";
			dc.Data.Add(((int)TSPortChannel).ToString());
			dc.ResponseCallback = null; ;
			if (GreenLedStatusChecked)
				dc.Data.Add("G=1");
			else
				dc.Data.Add("G=0");

			Device.Send(dc);
		}
		private bool CanGreenLedState(object obj)
		{
			return true;
		}

		private void DoBlueLedState(object obj)
		{
			DeviceCommand dc = new DeviceCommand();
			dc.Command = "STS";
			dc.Data.Add(((int)TSPortChannel).ToString());
			dc.ResponseCallback = null; ;
			if (BlueLedStatusChecked)
				dc.Data.Add("B=1");
			else
				dc.Data.Add("B=0");

			Device.Send(dc);
		}
		private bool CanBlueLedState(object obj)
		{
			return true;
		}

		private void DoLedBrightness(object obj)
		{
			DeviceCommand dc = new DeviceCommand();
			// Red, green and blue are always sent together; with red 128, green 255 and blue 0 on
			// port 1 the data is "1", "128", "255", "0".
			dc.Command = "SRGB";
			dc.Data.Add(((int)TSPortChannel).ToString());
			dc.ResponseCallback = null; ;
			dc.Data.Add(RedLedBrightnessValue.ToString());
			dc.Data.Add(GreenLedBrightnessValue.ToString());
			dc.Data.Add(BlueLedBrightnessValue.ToString());
			Device.Send(dc);
		}
	}
}
