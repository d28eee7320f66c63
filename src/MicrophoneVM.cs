/*
 * Holds one microphone channel's phantom power and input high-pass filter state and sends the
 * matching device commands. The channel comes from the first run of digits in the name given to
 * the constructor. Phantom power is sent only when PhantomPowerCommand runs. The filter is sent
 * whenever InputHighPassFilterValue is set, including by InputHighPassFilterChecked, unless
 * EnableDeviceUpdate is false.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;

namespace Garlelio
{
    public class MicrophoneVM : ViewModelBase
    {
        #region Constants

        private const int InputHighPassFilterDefault = 100;

        #endregion

        #region Fields

        private CDT100VM.CHANNELS MicChannel;

        private bool PPChecked = false;

        private bool IHPFChecked = false;
        private bool IHPFDecimalUpDownEnabled = false;

        #endregion

        #region Properties

        public bool EnableDeviceUpdate { get; set; } = true;

        public bool PhantomPowerPropertiesIsEnabled 
        { 
            get
            {
                return phantomPowerPropertiesIsEnabled;
            }
            set
            {
                phantomPowerPropertiesIsEnabled = value;
                RaisePropertyChanged("PhantomPowerPropertiesIsEnabled");
            }
        }
        private bool phantomPowerPropertiesIsEnabled = true;

        private string channelLabel = "";

        public bool InputFilterSupported { get; set; } = true;

        private int IHPFValue = 100;

        #endregion

        #region Construction

        public MicrophoneVM(string Channel)
        {
            // The first digit run is parsed as the enum's numeric value, e.g. "Mic3" gives "3" and
            // the member with value 3. A name with no digits yields an empty string, and
            // Enum.Parse throws.
            MicChannel = (CDT100VM.CHANNELS)Enum.Parse(typeof(CDT100VM.CHANNELS), Regex.Match(Channel, @"\d+").Value);

            PhantomPowerCommand = new DelegateCommand(DoPhantomPower, CanPhantomPower);
        }

        // Mic Channel Label
        public string ChannelLabel
        {
            get
            {
                return channelLabel;
            }
            set
            {
                channelLabel = value;
                RaisePropertyChanged("ChannelLabel");
            }
        }


        // Is Phantom Power Checked?
        public bool PhantomPowerChecked
        {
            get
            {
                return PPChecked;
            }
            set
            {
                PPChecked = value;
                RaisePropertyChanged("PhantomPowerChecked");
            }
        }

        public DelegateCommand PhantomPowerCommand { get; set; }

        // Set/clear phantom power
        private void DoPhantomPower(object obj)
        {
            // Builds PP with the channel number and then 1 or 0 from PhantomPowerChecked; e.g.
            // channel 2 checked sends "2","1". No reply is handled.
            DeviceCommand cmd = new DeviceCommand();

            cmd.Command = "PP";
            cmd.Data.Add(((int)MicChannel).ToString());
            cmd.ResponseCallback = null;

            if (PhantomPowerChecked)
            {
                cmd.Data.Add("1");
            }
            else
            {
                cmd.Data.Add("0");
            }

            Device.Send(cmd);
        }
        private bool CanPhantomPower(object obj)
        {
            return true;
        }



        // Set input filter visiblity
        public Visibility InputFilterVisibility
        {
            get
            {
                // Read when bound. InputFilterSupported raises no change notification, so changing
                // it later does not refresh this value by itself.
                if (InputFilterSupported)
                {
                    return Visibility.Visible;
                }
                return Visibility.Hidden;
            }
        }


        // Is Input HighPass Filter Checked?
        public bool InputHighPassFilterChecked
        {
            get
            {
                return IHPFChecked;
            }
            set
            {
                IHPFChecked = value;
                InputHighPassFilterDecimalUpDownEnabled = value;
                // Checking enables the value field and sets the value to 100; unchecking disables
                // it and sets 0. Either way the value setter sends SIHPF, e.g. channel 1 checked
                // sends "1","100".
                InputHighPassFilterValue = value ? InputHighPassFilterDefault : 0;
                RaisePropertyChanged("InputHighPassFilterChecked");
            }
        }

        // Set/clear input highpass filter
        private void DoInputHighPassFilter()
        {
            // With EnableDeviceUpdate cleared, the filter properties change without any SIHPF
            // being sent.
            if (EnableDeviceUpdate)
            {
                Device.Send(new DeviceCommand { Command = "SIHPF", Data = { ((int)MicChannel).ToString(), InputHighPassFilterValue.ToString() }, ResponseCallback = null });
            }
        }

        // Is Input HighPass Filter Value enabled?
        public bool InputHighPassFilterDecimalUpDownEnabled
        {
            get
            {
                return IHPFDecimalUpDownEnabled;
            }
            set
            {
                IHPFDecimalUpDownEnabled = value;
                RaisePropertyChanged("InputHighPassFilterDecimalUpDownEnabled");
            }
        }

        // Input HighPass Filter Value
        public int InputHighPassFilterValue
        {
            get
            {
                return IHPFValue;
            }
            set
            {
                IHPFValue = value;
                // Sends before raising the change and does not check whether the value differs, so
                // setting the same value again sends it again.
                DoInputHighPassFilter();
                RaisePropertyChanged("InputHighPassFilterValue");
            }
        }
        #endregion
    }
}
