/*
 * Drives the diagnostics window. A command switches the device's test mode, and a one-second
 * dispatcher timer polls the device for input gains and, in latency mode, for latency statistics.
 * Every poll reply comes back through one callback that routes it by command name to a parser. The
 * parser copies the reply fields into string properties for binding. The chosen mode lives in one
 * field shared by the command, the timer tick and Close, so each tick acts on whatever mode was
 * set last. Close stops the timer and returns the device to Off.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;

namespace Garlelio
{
    public class DiagnosticsWindowVM : ViewModelBase
    {
        #region Constants

        /// <summary>
        /// Poll period in whole seconds; it feeds the seconds argument of the TimeSpan, so 1 gives
        /// one tick per second.
        /// </summary>
        internal const int StatusPeriodS = 1;

        #endregion

        #region Fields

        /// <summary>
        /// Last mode chosen for the device. It holds the enum's default value until DoTestMode or
        /// Close assigns it, and the tick handler and Close both read it.
        /// </summary>
        private Device.TestModes Mode;
        /// <summary>
        /// Created and started in the constructor, so gain polling runs from the moment the view
        /// model exists, before any mode is picked.
        /// </summary>
        private DispatcherTimer  StatusTimer = null;

        /// <summary>
        /// Backing strings for the bound status fields. They stay null until the first reply or
        /// mode change sets them.
        /// </summary>
        private string latencyMessagesSent   = null;
        private string latencyMessagesMissed = null;
        private string latencyMinimumMS      = null;
        private string latencyAverageMS      = null;
        private string latencyMaximumMS      = null;
        private string inputGain1            = null;
        private string inputGain2            = null;
        private string inputGain3            = null;
        private string inputGain4            = null;
        #endregion

        #region Properties

        public DelegateCommand TestModeCommand { get; set; }

        public string LatencyMessagesSent
        {
            get
            {
                return latencyMessagesSent;
            }
            set
            {
                latencyMessagesSent = value;
                RaisePropertyChanged("LatencyMessagesSent");
            }
        }
        public string LatencyMessagesMissed
        {
            get
            {
                return latencyMessagesMissed;
            }
            set
            {
                latencyMessagesMissed = value;
                RaisePropertyChanged("LatencyMessagesMissed");
            }
        }
        public string LatencyMinimumMS
        {
            get
            {
                return latencyMinimumMS;
            }
            set
            {
                latencyMinimumMS = value;
                RaisePropertyChanged("LatencyMinimumMS");
            }
        }
        public string LatencyAverageMS
        {
            get
            {
                return latencyAverageMS;
            }
            set
            {
                latencyAverageMS = value;
                RaisePropertyChanged("LatencyAverageMS");
            }
        }
        public string LatencyMaximumMS
        {
            get
            {
                return latencyMaximumMS;
            }
            set
            {
                latencyMaximumMS = value;
                RaisePropertyChanged("LatencyMaximumMS");
            }
        }
        public string InputGain1
        {
            get
            {
                return inputGain1;
            }
            set
            {
                inputGain1 = value;
                RaisePropertyChanged("InputGain1");
            }
        }
        public string InputGain2
        {
            get
            {
                return inputGain2;
            }
            set
            {
                inputGain2 = value;
                RaisePropertyChanged("InputGain2");
            }
        }
        public string InputGain3
        {
            get
            {
                return inputGain3;
            }
            set
            {
                inputGain3 = value;
                RaisePropertyChanged("InputGain3");
            }
        }
        public string InputGain4
        {
            get
            {
                return inputGain4;
            }
            set
            {
                inputGain4 = value;
                RaisePropertyChanged("InputGain4");
            }
        }

        #endregion
        #region Construction

        public DiagnosticsWindowVM()
        {
            // The command parameter is read as a mode name by DoTestMode.
            TestModeCommand = new DelegateCommand(DoTestMode);

            // Status timer
            StatusTimer = new DispatcherTimer(DispatcherPriority.Render); // Use lower then user input, otherwise Message Box will show before prior window disappears
            StatusTimer.Interval = new TimeSpan(0, 0, StatusPeriodS);
            StatusTimer.Tick += StatusTimer_Tick;
            StatusTimer.Start();
        }

        #endregion
        #region Functions

        /// <summary>
        /// Maps the parameter's text to a mode and resumes polling unless the mode is VU. It then
        /// tells the device with TESTMODE, carrying the mode's integer value. For every mode but
        /// Latency it blanks the latency figures so old numbers are not shown.
        /// </summary>
        private void DoTestMode(object obj)
        {
            // A null parameter gives a null switch value and, like any unknown text, falls to
            // default and selects Off.
            switch (obj?.ToString())
            {
                case "Off":
                    Mode = Device.TestModes.Off;
                    break;

                case "Demo":
                    Mode = Device.TestModes.Demo;
                    break;
                    
                case "TS":
                    Mode = Device.TestModes.TS;
                    break;

                case "VU":
                    Mode = Device.TestModes.VU;
                    // VU stops the status timer; any other mode starts it again below.
                    StatusTimer.Stop();
                    break;

                case "Latency":
                    Mode = Device.TestModes.Latency;
                    break;

                default:
                    Mode = Device.TestModes.Off;
                    break;
            }

            // Every mode except VU reaches this Start, so leaving VU for any other mode resumes
            // polling.
            if (Mode != Device.TestModes.VU)
            {
                StatusTimer.Start();
            }

            // Tell device
            Device.Send(new DeviceCommand { Command = "TESTMODE", Data = { ((int)Mode).ToString() } });

            // Clear latency stats
            if (Mode != Device.TestModes.Latency)
            {
                // Empty strings rather than null, so the bound fields show blank. Only the latency
                // values are cleared; the gain values keep their last reading.
                LatencyMessagesSent   = string.Empty;
                LatencyMessagesMissed = string.Empty;
                LatencyMinimumMS      = string.Empty;
                LatencyAverageMS      = string.Empty;
                LatencyMaximumMS      = string.Empty;
            }
        }

        /// <summary>
        /// Runs on the dispatcher every StatusPeriodS seconds. GIGAIN is always requested, but
        /// GLATENCY only while Mode is Latency, so leaving Latency stops latency polling without
        /// touching the timer.
        /// </summary>
        private void StatusTimer_Tick(object sender, EventArgs e)
        {
            if (Mode == Device.TestModes.Latency)
            {
                // Get latency status
                Device.Send(new DeviceCommand { Command = "GLATENCY", ResponseCallback = StatusResponseCallback });
            }

            // Get input gain status
            Device.Send(new DeviceCommand { Command = "GIGAIN", ResponseCallback = StatusResponseCallback, Data = { "0" } });
        }
        /// <summary>
        /// Ignores any reply whose Response is not "ACK" and any command other than the two polls.
        /// Both parsers need exactly five data items; a reply with another count is dropped and the
        /// previous values stay.
        /// </summary>
        private void StatusResponseCallback(DeviceResponse Rsp)
        {
            if (Rsp.Response == "ACK")
            {
                switch (Rsp.Command)
                {
                    case "GLATENCY":
                        if (Rsp.Data.Count == 5)
                        {
                            UpdateLatencyStatus(Rsp.Data);
                        }
                        break;

                    case "GIGAIN":
                        if (Rsp.Data.Count == 5)
                        {
                            UpdateGainStatus(Rsp.Data);
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Items 0 to 4 map in order to sent, missed, minimum, average and maximum. Each property
        /// is assigned only when its text differs, so unchanged figures raise no PropertyChanged.
        /// </summary>
        private void UpdateLatencyStatus(List<string> Status)
        {
            try
            {
                if (LatencyMessagesSent   != Status[0]) { LatencyMessagesSent   = Status[0]; }
                if (LatencyMessagesMissed != Status[1]) { LatencyMessagesMissed = Status[1]; }
                if (LatencyMinimumMS      != Status[2]) { LatencyMinimumMS      = Status[2]; }
                if (LatencyAverageMS      != Status[3]) { LatencyAverageMS      = Status[3]; }
                if (LatencyMaximumMS      != Status[4]) { LatencyMaximumMS      = Status[4]; }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Reads items 1 to 4 as the gains of inputs 1 to 4; item 0 is not read. Each item is split
        /// on '=' and the second piece is kept, e.g. "A=12" gives "12". An item with no '=' makes
        /// sem[1] throw. The exception is swallowed, so that input and all later ones keep their
        /// old values.
        /// </summary>
        private void UpdateGainStatus(List<string> Status)
        {
            try
            {
                string[] sem = Status[1].Split(new char[] { '=' });
                if (InputGain1 != sem[1]) { InputGain1 = sem[1]; }

                sem = Status[2].Split(new char[] { '=' });
                if (InputGain2 != sem[1]) { InputGain2 = sem[1]; }

                sem = Status[3].Split(new char[] { '=' });
                if (InputGain3 != sem[1]) { InputGain3 = sem[1]; }

                sem = Status[4].Split(new char[] { '=' });
                if (InputGain4 != sem[1]) { InputGain4 = sem[1]; }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stops polling first, so no tick sends a status request after closing. It then sends
        /// TESTMODE with Off's value, but only when the device is not already in Off.
        /// </summary>
        public void Close()
        {
            StatusTimer.Stop();

            if (Mode != Device.TestModes.Off)
            {
                Mode = Device.TestModes.Off;
                // Tell device
                Device.Send(new DeviceCommand { Command = "TESTMODE", Data = { ((int)Mode).ToString() } });
            }
        }

        #endregion
    }
}
