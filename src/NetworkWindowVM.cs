/*
 * Builds the list of network interfaces offered for Dante audio. The constructor asks
 * DanteInterface for all interfaces, keeps only those that are up, and wraps each in
 * NetworkInterfaceV for display. The interface reported as current becomes both CurrentNetwork and
 * the initial SelectedItem. Callers can then compare the two after the dialog to see whether
 * another was chosen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Garlelio
{
    public class NetworkWindowVM : ViewModelBase
    {
        // Available networks for Dante audio
        public ObservableCollection<NetworkInterfaceV> NetworkInterfaces
        {
            get
            {
                return networkInterfaces;
            }
            set
            {
                networkInterfaces = value;
                RaisePropertyChanged("NetworkInterfaces");
            }
        }
        private ObservableCollection<NetworkInterfaceV> networkInterfaces = new ObservableCollection<NetworkInterfaceV>();


        // Selected network item 
        public NetworkInterfaceV SelectedItem
        {
            get
            {
                return selectedItem;
            }
            set
            {
                selectedItem = value;
                RaisePropertyChanged("SelectedItem");
            }
        }
        /// <summary>
        /// Starts as a blank instance rather than null, so its MacAddress and FriendlyName read as
        /// empty strings when nothing is current or selected.
        /// </summary>
        private NetworkInterfaceV selectedItem = new NetworkInterfaceV();

        public NetworkInterfaceV CurrentNetwork { get; } = new NetworkInterfaceV();


        public NetworkWindowVM()
        {
            List<NetworkInformation> networks = new List<NetworkInformation>();
            if (DanteInterface.GetNetworkInterfaces(out networks))
            {
                for (int i = 0; i < networks.Count; i++)
                {
                    if (networks[i].IsUp)
                    {
                        NetworkInterfaces.Add(new NetworkInterfaceV { Name = networks[i].Name, IpAddress = networks[i].Ip4Address, FriendlyName = networks[i].FriendlyName, MacAddress = networks[i].MacAddress });

                        // Interfaces that are down never become current here; if more than one up
                        // interface is marked current, the last one wins.
                        if (networks[i].Current)
                        {
                            CurrentNetwork = NetworkInterfaces[NetworkInterfaces.Count() - 1];
                            SelectedItem = NetworkInterfaces[NetworkInterfaces.Count() - 1];
                        }
                    }
                }
                return;
            }

            // Reached only when reading the interfaces fails; the list stays empty and both items
            // stay blank.
            MessageBox.Show(string.Format("Error reading network information: {0}\n.", DanteInterface.GetLastError()), "System Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public class NetworkInterfaceV
    {
        public string Name { get; set; } = string.Empty;

        public string IpAddress
        {
            get
            {
                return ipAddress;
            }
            set
            {
                if (ipAddress != value)
                {
                    ipAddress = value;
                }
            }
        }
        private string ipAddress = string.Empty;

        public string FriendlyName
        {
            get
            {
                return friendlyName;
            }
            set
            {
                if (friendlyName != value)
                {
                    friendlyName = value;
                }
            }
        }
        private string friendlyName = string.Empty;

        public string MacAddress { get; set; } = string.Empty;

        public override string ToString()
        {
            // Display text puts the IP address in brackets before the friendly name, e.g. "[addr]
            // Wired".
            return string.Format("[{0}] {1}", IpAddress, FriendlyName);
        }
    }
}
