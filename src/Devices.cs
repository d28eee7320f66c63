/*
 * Turns discovery records into bindable device models and keeps a shared, lock-guarded list of
 * them current. Channel and DeviceInformation raise a change notification from each notifying
 * setter. DeviceInformation's record constructor uses the record's DiscoverySource to choose which
 * fields to fill, normalizes model names, and then derives a support flag and a preset count.
 * DevicesInformation is a lazily created singleton whose constructor starts a background task.
 * That task waits on DanteInterface's event, drains its message queue, rebuilds the list on a
 * full-list message or patches one entry on a status message, and then notifies MainWindowVM.
 * Until Initialize sets that view model, the list is still updated but no notification is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using static Garlelio.DALDanteAPI;

namespace Garlelio
{
    /// <summary>
    /// One transmit or receive channel of a device. Each setter stores the value and raises a
    /// notification named after the property, so bindings refresh when any of the three changes.
    /// </summary>
    public class Channel : ViewModelBase
    {
        public enum ChannelType { Rx, Tx };

        private ChannelType type;
        private string name;
        private string label;

        /// <summary>
        /// Assigns through the properties rather than the fields, so each assignment already raises
        /// its notification.
        /// </summary>
        public Channel(ChannelType T, string N, string L)
        {
            Type = T;
            Name = N;
            Label = L;
        }

        public ChannelType Type { 
            get => type; 
            set {
                type = value;
                RaisePropertyChanged("Type");
            } 
        }
        public string Name { 
            get => name; 
            set {
                name = value;
                RaisePropertyChanged("Name");
            } 
        }
        public string Label { 
            get => label; 
            set {
                label = value;
                RaisePropertyChanged("Label");
            } 
        }
    }

    /// <summary>
    /// One discovered device, possibly merged from two discovery sources. Properties ending in
    /// Dante are filled when DiscoverySource is 0, and those ending in Control come from the other
    /// source. IsOnSelectedNetwork, DiscoverySource, Partner and Presets are plain auto-properties
    /// and raise no notification.
    /// </summary>
    public class DeviceInformation : ViewModelBase
    {
        /// <summary>
        /// Set only by the record constructor. A false value means the constructor returned early
        /// and every other property kept its default, so DevicesInformation discards such an
        /// object.
        /// </summary>
        public bool IsOnSelectedNetwork { get; set; }
        private string name;
        public string Name { 
            get => name; 
            set {
                name = value;
                RaisePropertyChanged("Name");
            } 
        }
        /// <summary>
        /// 0 selects the first branch of the record constructor. Any other value takes the
        /// text-string branch and is treated as the control side by MergeDeviceInformation and
        /// UpdateDeviceInformation.
        /// </summary>
        public uint DiscoverySource { get; set; }
        private byte[] modelId;
        /// <summary>
        /// Filled only from a source-0 record; the other branch leaves it null.
        /// </summary>
        public byte[] ModelId { 
            get => modelId; 
            set {
                modelId = value;
                RaisePropertyChanged("ModelId");
            } 
        }
        private string modelName;
        public string ModelName { 
            get => modelName; 
            set {
                modelName = value;
                RaisePropertyChanged("ModelName");
            } 
        }

        /// <summary>
        /// Set by the record constructor from IsSupported. UpdateDeviceInformation may later
        /// overwrite it with the flag of a newer source-0 record.
        /// </summary>
        private bool configSupported;
        public bool ConfigSupported { 
            get => configSupported; 
            set {
                configSupported = value;
                RaisePropertyChanged("ConfigSupported");
            } 
        }

        /// <summary>
        /// Completeness flags, one per source. IsComplete picks which one counts for a given model
        /// name.
        /// </summary>
        private bool isCompleteDante = false;
        public bool IsCompleteDante { 
            get => isCompleteDante; 
            set {
                isCompleteDante = value;
                RaisePropertyChanged("IsCompleteDante");
            } 
        }
        private bool isCompleteMDNS = false;
        public bool IsCompleteMDNS {
            get => isCompleteMDNS;
            set {
                isCompleteMDNS = value;
                RaisePropertyChanged("IsCompleteMDNS");
            }
        }
        private string firmwareVersion;
        public string FirmwareVersion { 
            get => firmwareVersion; 
            set {
                firmwareVersion = value;
                RaisePropertyChanged("FirmwareVersion");
            } 
        }
        private string manufacturer;
        public string Manufacturer { 
            get => manufacturer; 
            set {
                manufacturer = value;
                RaisePropertyChanged("Manufacturer");
            } 
        }
        /// <summary>
        /// Address strings start empty rather than null, so the side of a device that has not been
        /// discovered reads as an empty string.
        /// </summary>
        private string ipAddressDante = string.Empty;
        public string IpAddressDante { 
            get => ipAddressDante; 
            set {
                ipAddressDante = value;
                RaisePropertyChanged("IpAddressDante");
            } 
        }
        private string macAddressDante = string.Empty;
        public string MacAddressDante { 
            get => macAddressDante; 
            set {
                macAddressDante = value;
                RaisePropertyChanged("MacAddressDante");
            } 
        }
        private string nameControl = string.Empty;
        public string NameControl { 
            get => nameControl; 
            set {
                nameControl = value;
                RaisePropertyChanged("NameControl");
            } 
        }
        private string ipAddressControl = string.Empty;
        public string IpAddressControl { 
            get => ipAddressControl; 
            set {
                ipAddressControl = value;
                RaisePropertyChanged("IpAddressControl");
            } 
        }
        private string macAddressControl = string.Empty;
        public string MacAddressControl { 
            get => macAddressControl; 
            set {
                macAddressControl = value;
                RaisePropertyChanged("MacAddressControl");
            } 
        }
        /// <summary>
        /// Neither constructor branch sets this; only UpdateDeviceInformation copies it across.
        /// </summary>
        private string danteModel;
        public string DanteModel { 
            get => danteModel; 
            set {
                danteModel = value;
                RaisePropertyChanged("DanteModel");
            } 
        }
        private string danteModelName;
        public string DanteModelName { 
            get => danteModelName; 
            set {
                danteModelName = value;
                RaisePropertyChanged("DanteModelName");
            } 
        }
        private string danteFirmwareVersion;
        public string DanteFirmwareVersion { 
            get => danteFirmwareVersion; 
            set {
                danteFirmwareVersion = value;
                RaisePropertyChanged("DanteFirmwareVersion");
            } 
        }
        private string danteSoftwareVersion;
        public string DanteSoftwareVersion { 
            get => danteSoftwareVersion; 
            set {
                danteSoftwareVersion = value;
                RaisePropertyChanged("DanteSoftwareVersion");
            } 
        }
        /// <summary>
        /// Taken from a "Partner=" entry of the text strings. When such an entry is present, its
        /// value also becomes Name.
        /// </summary>
        public string Partner { get; set; } = string.Empty;
        /// <summary>
        /// Set from the model at the end of the record constructor: 10 for CDT100_MK2 and 1 for
        /// every other model. It stays 0 for an object built by the parameterless constructor or
        /// one that is off the selected network.
        /// </summary>
        public uint Presets { get; set; }

        /// <summary>
        /// The record constructor fills this with all Tx channels first, then all Rx channels.
        /// Because it is a plain List, adding items raises no notification; only replacing the list
        /// does.
        /// </summary>
        private List<Channel> channels = new List<Channel>();
        public List<Channel> Channels { 
            get => channels; 
            set {
                channels = value;
                RaisePropertyChanged("Channels");
            } 
        }

        /// <summary>
        /// Leaves every property at its default, including IsOnSelectedNetwork false and
        /// DiscoverySource 0.
        /// </summary>
        public DeviceInformation()
        {
        }

        /// <summary>
        /// Builds the model from one discovery record, and the order matters. The subnet check runs
        /// first and may abandon the object, then one of two branches fills fields. The support
        /// flag and preset count come last because both read the ModelName that the branch
        /// normalized.
        /// </summary>
        public DeviceInformation(DeviceInfo DevInfo)
        {
            Name = DevInfo.Name;

            NetworkInformation NetInfo = new NetworkInformation();
            // When no active interface is reported, the check is skipped and the device is treated
            // as being on the selected network.
            if (DanteInterface.GetActiveNetworkInterface(out NetInfo))
            {
                var NetAddr = IPAddress.Parse(NetInfo.Ip4Address);
                var AddrMask = IPAddress.Parse(DevInfo.IpAddress);
                // Utils.IsAddressOnSubnet decides using the interface's address and subnet and the
                // device's address. A false result returns before any other field is set.
                if (!Utils.IsAddressOnSubnet(NetAddr, NetInfo.Subnet, AddrMask))
                {
                    IsOnSelectedNetwork = false;
                    return;
                }
            }
            IsOnSelectedNetwork = true;

            DiscoverySource = DevInfo.DiscoverySource;
            if (DiscoverySource == 0) // Dante discovery
            {
                ModelId = DevInfo.ModelId;
                ModelName = DevInfo.ModelName;
                // Normalizes the spelling "CDT-100MK3" to Device.CDT100_MK3 ("CDT100 MK3"), so the
                // support, preset and completeness checks match it.
                if (ModelName == "CDT-100MK3")
                {
                    ModelName = Garlelio.Device.CDT100_MK3;
                }
                Manufacturer = DevInfo.MfgName;
                IpAddressDante = DevInfo.IpAddress;
                MacAddressDante = GetMacAddress(DevInfo.MACAddress);
                // For CDT3 MK2 the same record also supplies the control address pair, so this
                // model has control addresses even when no record from the other source arrives.
                if (ModelName == Garlelio.Device.CDT3_MK2)
                {
                    IpAddressControl = DevInfo.IpAddress;
                    MacAddressControl = GetMacAddress(DevInfo.MACAddress);
                }
                DanteModelName = DevInfo.DanteModelName;
                FirmwareVersion = DevInfo.ProdFwVersion;
                DanteFirmwareVersion = DevInfo.DanteFwVersion;
                DanteSoftwareVersion = DevInfo.DanteSwVersion;
                // Assumes TxChannelLabel and TxChannelName hold at least NumTxChannels entries. An
                // empty label falls back to the channel name; for example, name "01" with label ""
                // gives Channel(Tx, "01", "01").
                for (int i = 0; i < DevInfo.NumTxChannels; i++)
                {
                    string ChanLabel = ((DevInfo.TxChannelLabel[i] == string.Empty) ? DevInfo.TxChannelName[i] : DevInfo.TxChannelLabel[i]);
                    Channels.Add(new Channel(Channel.ChannelType.Tx, DevInfo.TxChannelName[i], ChanLabel));
                }
                for (int i = 0; i < DevInfo.NumRxChannels; i++)
                {
                    // Receive channels have no label source here, so the name is used for both
                    // Name and Label.
                    Channels.Add(new Channel(Channel.ChannelType.Rx, DevInfo.RxChannelName[i], DevInfo.RxChannelName[i]));
                }
                // Only IsCompleteDante is set on this branch; IsCompleteMDNS stays false until
                // MergeDeviceInformation copies it from the other source.
                IsCompleteDante = DevInfo.IsComplete;
            }
            else
            {
                // The record's name goes to NameControl. Name keeps DevInfo.Name unless a Partner
                // entry replaces it.
                NameControl = DevInfo.Name;
                var TxtStrings = DevInfo.TxtStrings;
                char[] SeparatorChar = { '\n' };
                // Entries are split on newlines, and the value is everything after the first
                // occurrence of the key anywhere in the entry. For example, "Partner=Stage A" sets
                // Partner and Name to "Stage A". If several entries match the same key, the last
                // one wins.
                foreach (var Str in TxtStrings.Split(SeparatorChar))
                {
                    if (Str.Contains("Partner="))
                    {
                        Partner = Str.Substring(Str.IndexOf("Partner=") + "Partner=".Length);
                        Name = Partner;
                    }
                    else if (Str.Contains("DevType="))
                    {
                        ModelName = Str.Substring(Str.IndexOf("DevType=") + "DevType=".Length);
                        // A value of "CUT4" is rewritten to "CUT-4", which equals Device.CUT4, and
                        // "CDT-100MK3" is mapped as in the other branch.
                        if (ModelName == "CUT4")
                        {
                            ModelName = "CUT-4";
                        }
                        else if (ModelName == "CDT-100MK3")
                        {
                            ModelName = Garlelio.Device.CDT100_MK3;
                        }
                    }
                }
                IpAddressControl = DevInfo.IpAddress;
                MacAddressControl = GetMacAddress(DevInfo.MACAddress);
                IsCompleteMDNS = DevInfo.IsComplete;
            }

            // Only the five model strings checked in IsSupported count as configurable. Any other
            // value, or a null ModelName, gives false.
            if (IsSupported(ModelName))
            {
                ConfigSupported = true;
            }
            else
            {
                ConfigSupported = false;
            }

            // Example: "CDT100 Mk II" gets MK2_PRESETS = 10, while CUT-4, CDT100 MK3, CDT3 and
            // unrecognized models all end up with 1.
            if (ModelName == Garlelio.Device.CDT100_MK3)
            {
                Presets = Garlelio.Device.MK3_PRESETS;
            }
            else if (ModelName == Garlelio.Device.CUT4)
            {
                Presets = Garlelio.Device.CUT4_PRESETS;
            }
            else if (ModelName == Garlelio.Device.CDT100_MK2)
            {
                Presets = Garlelio.Device.MK2_PRESETS;
            }
            else
            {
                Presets = Garlelio.Device.CDT3_PRESETS;
            }
        }

        /// <summary>
        /// Uses the ModelName argument, not the property. CUT-4 and CDT100 MK3 take their
        /// completeness from IsCompleteMDNS; every other model, including unrecognized ones, takes
        /// it from IsCompleteDante.
        /// </summary>
        public bool IsComplete(string ModelName)
        {
            bool Complete = false;
            if (String.Compare(ModelName, Garlelio.Device.CUT4) == 0)
            {
                Complete = IsCompleteMDNS;
            }
            else if (String.Compare(ModelName, Garlelio.Device.CDT100_MK2) == 0)
            {
                Complete = IsCompleteDante;
            }
            else if (String.Compare(ModelName, Garlelio.Device.CDT100_MK3) == 0)
            {
                Complete = IsCompleteMDNS;
            }
            else if (String.Compare(ModelName, Garlelio.Device.CDT3) == 0)
            {
                Complete = IsCompleteDante;
            }
            else if (String.Compare(ModelName, Garlelio.Device.CDT3_MK2) == 0)
            {
                Complete = IsCompleteDante;
            }
            else
            {
                Complete = IsCompleteDante;
            }
            return Complete;
        }

        /// <summary>
        /// String.Compare with two arguments is case-sensitive, so "cut-4" does not match
        /// Device.CUT4.
        /// </summary>
        private bool IsSupported(string ModelName)
        {
            bool Supported = false;

            if ((String.Compare(ModelName, Garlelio.Device.CDT100_MK2) == 0) || (String.Compare(ModelName, Garlelio.Device.CDT100_MK3) == 0) || (String.Compare(ModelName, Garlelio.Device.CUT4) == 0)
                || (String.Compare(ModelName, Garlelio.Device.CDT3) == 0) || (String.Compare(ModelName, Garlelio.Device.CDT3_MK2) == 0))
            {
                Supported = true;
            }
            return Supported;
        }

        /// <summary>
        /// Reads the ModelName property and is true only for CDT100 MK3, CUT-4 and CDT3 MK2.
        /// </summary>
        public bool IsFirmwareUpdateSupported()
        {
            bool FirmwareUpdateSupported = false;
            if ((String.Compare(ModelName, Garlelio.Device.CDT100_MK3) == 0) || (String.Compare(ModelName, Garlelio.Device.CUT4) == 0) || (String.Compare(ModelName, Garlelio.Device.CDT3_MK2) == 0))
            {
                FirmwareUpdateSupported = true;
            }
            return FirmwareUpdateSupported;
        }

        /// <summary>
        /// True only for CDT100 MK3 and CDT3 MK2, compared case-sensitively against the ModelName
        /// property.
        /// </summary>
        public bool IsAudioSupported()
        {
            bool AudioSupported = false;
            if ((String.Compare(ModelName, Garlelio.Device.CDT100_MK3) == 0) || (String.Compare(ModelName, Garlelio.Device.CDT3_MK2) == 0))
            {
                AudioSupported = true;
            }
            return AudioSupported;
        }

        /// <summary>
        /// Joins the bytes as two-digit uppercase hex separated by colons; for example, {0x0A,
        /// 0xFF, 0x03} gives "0A:FF:03". An empty array gives an empty string.
        /// </summary>
        public static string GetMacAddress(byte[] Addr)
        {
            StringBuilder MacAddress = new StringBuilder();
            foreach (var Byte in Addr)
            {
                if (MacAddress.Length > 0)
                {
                    MacAddress.Append(":");
                }
                MacAddress.Append(Byte.ToString("X2"));
            }
            return MacAddress.ToString();
        }

        /// <summary>
        /// Inverse of the byte overload: "0A:FF:03" gives {0x0A, 0xFF, 0x03}. Each part must parse
        /// as base-16 within byte range, otherwise Convert.ToByte throws, and an empty string
        /// throws as well.
        /// </summary>
        public static byte[] GetMacAddress(string Addr)
        {
            var ByteArray = Addr.Split(':').Select(x => Convert.ToByte(x, 16)).ToArray();
            return ByteArray;
        }
    }

    /// <summary>
    /// Process-wide holder of the device list. The public getters read DevsInfoCollection under
    /// DevsInfoLock, and only the background task started in the constructor replaces or patches
    /// entries.
    /// </summary>
    public class DevicesInformation
    {
        /// <summary>
        /// ObservableCollection raises its collection-changed events on the thread that modifies
        /// it, which here is the background task.
        /// </summary>
        private ObservableCollection<DeviceInformation> DevsInfoCollection = new ObservableCollection<DeviceInformation>();
        private object DevsInfoLock = new object();
        private Task NetworkDeviceChangedTask;
        /// <summary>
        /// Checked after each wake-up of the task and set only by NetworkDeviceChangedTaskEnd.
        /// </summary>
        private bool ExitNetworkDeviceChangedTask = false;
        private MainWindowVM MainWinVM;
        private static DevicesInformation DevsInfo;

        /// <summary>
        /// Double-checked creation. The outer null test avoids locking after the first call, and
        /// the inner test stops two threads that both passed it from building two instances, each
        /// of which would start its own task.
        /// </summary>
        public static DevicesInformation Instance
        {
            get
            {
                if (DevsInfo == null)
                {
                    lock (typeof(DevicesInformation))
                    {
                        if (DevsInfo == null)
                        {
                            DevsInfo = new DevicesInformation();
                        }
                    }
                }
                return DevsInfo;
            }
        }

        /// <summary>
        /// Lets callers test for the singleton without creating it, since reading Instance would
        /// construct it and start the task.
        /// </summary>
        public static bool InstanceExists => DevsInfo != null;

        /// <summary>
        /// Reading Instance first ensures the singleton, and with it the task, exists before the
        /// view model is attached.
        /// </summary>
        public static void Initialize(MainWindowVM VM)
        {
            var DummyInstance = Instance;
            Instance.MainWinVM = VM;
        }

        /// <summary>
        /// Private so Instance is the only way to get an object; listening for device messages
        /// begins at first access.
        /// </summary>
        private DevicesInformation()
        {
            NetworkDeviceChanged();
        }

        /// <summary>
        /// Returns a new array of the current entries, taken under the lock, so later adds or
        /// replacements do not change it. The DeviceInformation objects themselves are shared, and
        /// UpdateDeviceInformation mutates them in place.
        /// </summary>
        public DeviceInformation[] GetDevicesInformation()
        {
            lock (DevsInfoLock)
            {
                var Copy = DevsInfoCollection.ToArray();
                return Copy;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on Name. The first match wins, and null means no entry has
        /// that name.
        /// </summary>
        public DeviceInformation GetDeviceInformation(string Name)
        {
            DeviceInformation DevInfo = null;
            lock (DevsInfoLock)
            {
                foreach (var d in DevsInfoCollection)
                {
                    if (Name == d.Name)
                    {
                        DevInfo = d;
                        break;
                    }
                }
            }
            return DevInfo;
        }

        public List<string> GetDeviceNames()
        {
            var DevsNames = new List<string>();
            lock (DevsInfoLock)
            {
                foreach (var d in DevsInfoCollection)
                {
                    DevsNames.Add(d.Name);
                }
            }
            return DevsNames;
        }

        /// <summary>
        /// Returns -1 when no entry has the name.
        /// </summary>
        private int GetDeviceIndex(string Name)
        {
            int Index = -1;
            lock (DevsInfoLock)
            {
                for (int i = 0; i < DevsInfoCollection.Count; i++)
                {
                    if (Name == DevsInfoCollection[i].Name)
                    {
                        Index = i;
                        break;
                    }
                }
            }
            return Index;
        }

        /// <summary>
        /// Starts the long-running consumer of DanteInterface's message queue. One Set of the event
        /// may stand for several queued messages, so each wake-up drains the whole queue.
        /// </summary>
        private void NetworkDeviceChanged()
        {
            NetworkDeviceChangedTask = Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    DanteInterface.NetworkDeviceChangedMessageEvent.WaitOne();
                    // Tested before draining, so any messages still queued at shutdown are
                    // dropped.
                    if (ExitNetworkDeviceChangedTask == true)
                    {
                        break;
                    }
                    while (DanteInterface.NetworkDeviceChangedMessageQueue.TryDequeue(out DanteInterface.NetworkDeviceChangedMessage CurrentMsg))
                    {
                        DanteInterface.NetworkDeviceChangedMessage PreviousMsg;
                        // A message is skipped when the next one still queued has the same Message
                        // and Parameter, so only the last of a run of identical messages is
                        // handled. For example, the queue [1/x, 1/x, 2/y] handles the second 1/x
                        // and then 2/y.
                        if (DanteInterface.NetworkDeviceChangedMessageQueue.TryPeek(out PreviousMsg))
                        {
                            if ((CurrentMsg.Message == PreviousMsg.Message) && (CurrentMsg.Parameter == PreviousMsg.Parameter))
                            {
                                continue;
                            }
                        }
                        // get list of devices from Discovery
                        if (CurrentMsg.Message == 1u)
                        {
                            lock (DevsInfoLock)
                            {
                                // A full list replaces the old contents, so any entry not in this
                                // list disappears.
                                DevsInfoCollection.Clear();
                            }
                            foreach (var d in CurrentMsg.DevsInfoList)
                            {
                                var NewDevInfo = new DeviceInformation(d);
                                if (NewDevInfo.IsOnSelectedNetwork)
                                {
                                    // Because the collection was just cleared, a match can only be
                                    // an earlier record in this same list with the same Name, such
                                    // as one device reported by both discovery sources.
                                    var ExistingDevInfo = DevsInfoCollection.FirstOrDefault(i => i.Name == NewDevInfo.Name);
                                    if (ExistingDevInfo == null)
                                    {
                                        lock (DevsInfoLock)
                                        {
                                            DevsInfoCollection.Add(NewDevInfo);
                                        }
                                    }
                                    else
                                    {
                                        // The merged result is the source-0 object of the pair. It
                                        // is written back at the earlier entry's index, so the
                                        // list keeps one entry per Name.
                                        var UpdatedDevInfo = MergeDeviceInformation(NewDevInfo, ExistingDevInfo);
                                        int DevIndex = DevsInfoCollection.IndexOf(ExistingDevInfo);
                                        lock (DevsInfoLock)
                                        {
                                            DevsInfoCollection[DevIndex] = UpdatedDevInfo;
                                        }
                                    }
                                }
                            }
                            // Sends one notification after the whole list is rebuilt rather than
                            // one per device.
                            MainWinVM?.DevicesUpdate();
                        }
                        // list updated status of device
                        else if (CurrentMsg.Message == 2u)
                        {
                            // Only the first record of a status message is used.
                            var NewDevInfo = new DeviceInformation(CurrentMsg.DevsInfoList[0]);
                            if (NewDevInfo.IsOnSelectedNetwork)
                            {
                                DeviceInformation ExistingDevInfo = DevsInfoCollection.FirstOrDefault(i => i.Name == NewDevInfo.Name);
                                // IndexOf gives -1 when nothing matches, but the index is used
                                // only inside the null check, so a status message for a device not
                                // already listed is ignored.
                                int DevIndex = DevsInfoCollection.IndexOf(ExistingDevInfo);
                                if (ExistingDevInfo != null)
                                {
                                    // For these four models the new object replaces the old one
                                    // entirely. For any other model, such as CDT100 MK3, only the
                                    // side named by the new record's DiscoverySource is copied
                                    // onto the existing object, which keeps what the other source
                                    // supplied.
                                    if ((NewDevInfo.ModelName == "CUT-4") || (NewDevInfo.ModelName == Garlelio.Device.CDT100_MK2) || (NewDevInfo.ModelName == Garlelio.Device.CDT3) || (NewDevInfo.ModelName == Garlelio.Device.CDT3_MK2))
                                    {
                                        lock (DevsInfoLock)
                                        {
                                            DevsInfoCollection[DevIndex] = NewDevInfo;
                                        }
                                    }
                                    else
                                    {
                                        lock (DevsInfoLock)
                                        {
                                            DevsInfoCollection[DevIndex] = UpdateDeviceInformation(ExistingDevInfo, NewDevInfo);
                                        }
                                    }
                                    MainWinVM?.DeviceUpdate(DevsInfoCollection[DevIndex].Name);
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Info1 is taken as the source-0 side when its DiscoverySource is 0; otherwise Info2 is
        /// taken, without its source being checked. The chosen object is modified in place and
        /// returned, and the other object is left unchanged.
        /// </summary>
        private DeviceInformation MergeDeviceInformation(DeviceInformation Info1, DeviceInformation Info2)
        {
            DeviceInformation DanteInfo;
            DeviceInformation CUT4Info;
            if (Info1.DiscoverySource == 0)
            {
                DanteInfo = Info1;
                CUT4Info = Info2;
            }
            else
            {
                DanteInfo = Info2;
                CUT4Info = Info1;
            }
            // merge can only be copy control info into Dante info then return Dante info
            DanteInfo.IpAddressControl = CUT4Info.IpAddressControl;
            DanteInfo.MacAddressControl = CUT4Info.MacAddressControl;
            DanteInfo.IsCompleteMDNS = CUT4Info.IsCompleteMDNS;
            return DanteInfo;
        }

        /// <summary>
        /// Mutates and returns Info1, so the list entry keeps its identity. A source-0 Info2
        /// overwrites identity, version, preset and channel fields; any other Info2 overwrites only
        /// the control fields and Partner. Name is not copied in either case.
        /// </summary>
        private DeviceInformation UpdateDeviceInformation(DeviceInformation Info1, DeviceInformation Info2)
        {
            var NewDevInfo = Info1;

            if (Info2.DiscoverySource == 0)
            {
                NewDevInfo.DiscoverySource = Info2.DiscoverySource;
                NewDevInfo.ModelId = Info2.ModelId;
                NewDevInfo.ModelName = Info2.ModelName;
                NewDevInfo.ConfigSupported = Info2.ConfigSupported;
                NewDevInfo.IsCompleteDante = Info2.IsCompleteDante;
                NewDevInfo.FirmwareVersion = Info2.FirmwareVersion;
                NewDevInfo.Manufacturer = Info2.Manufacturer;
                NewDevInfo.IpAddressDante = Info2.IpAddressDante;
                NewDevInfo.MacAddressDante = Info2.MacAddressDante;
                NewDevInfo.DanteModel = Info2.DanteModel;
                NewDevInfo.DanteModelName = Info2.DanteModelName;
                NewDevInfo.DanteFirmwareVersion = Info2.DanteFirmwareVersion;
                NewDevInfo.DanteSoftwareVersion = Info2.DanteSoftwareVersion;
                NewDevInfo.Presets = Info2.Presets;
                NewDevInfo.Channels = Info2.Channels;
            }
            else
            {
                NewDevInfo.NameControl = Info2.NameControl;
                NewDevInfo.Partner = Info2.Partner;
                NewDevInfo.IpAddressControl = Info2.IpAddressControl;
                NewDevInfo.MacAddressControl = Info2.MacAddressControl;
                NewDevInfo.IsCompleteMDNS = Info2.IsCompleteMDNS;
            }

            return NewDevInfo;
        }

        /// <summary>
        /// Sets the exit flag and wakes the task so it can see the flag, then polls every 10 ms for
        /// about one second. It returns after that even if the task is still handling a message.
        /// </summary>
        public void NetworkDeviceChangedTaskEnd()
        {
            if (NetworkDeviceChangedTask != null)
            {
                ExitNetworkDeviceChangedTask = true;
                DanteInterface.NetworkDeviceChangedMessageEvent.Set();

                DateTime StartWait = DateTime.Now;
                TimeSpan WaitTimeMS;
                do
                {
                    if (NetworkDeviceChangedTask.IsCompleted)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(10);
                    WaitTimeMS = DateTime.Now - StartWait;
                } while (WaitTimeMS.TotalMilliseconds < 1000);
            }
        }
    }
}
