/*
 * Converts one native adapter record into plain strings and flags for display and selection.
 * DanteInterface builds these objects and later sets Current and, for the active adapter, Subnet.
 */
using System.Net;

namespace Garlelio
{
    /// <summary>
    /// A network adapter as reported by the Dante library.
    /// </summary>
    public class NetworkInformation
    {
        private string name;
        private string friendlyName;
        private string description;
        private bool current;
        private bool isUp;
        /// <summary>
        /// Address fields start as empty strings and stay empty when the native record lacks that
        /// address family; the name fields stay null until set.
        /// </summary>
        private string ip4AddressDante = string.Empty;
        private string ip6AddressDante = string.Empty;
        private string macAddress = string.Empty;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string FriendlyName
        {
            get { return friendlyName; }
            set { friendlyName = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string Ip4Address
        {
            get { return ip4AddressDante; }
            set { ip4AddressDante = value; }
        }

        public string Ip6Address
        {
            get { return ip6AddressDante; }
            set { ip6AddressDante = value; }
        }

        public string MacAddress
        {
            get { return macAddress; }
            set { macAddress = value; }
        }

        public bool Current
        {
            get { return current; }
            set { current = value; }
        }

        public bool IsUp
        {
            get { return isUp; }
            set { isUp = value; }
        }

        public IPAddress Subnet { get; set; }

        public NetworkInformation()
        {
        }

        public NetworkInformation(DALDanteAPI.NetworkInfo NetInfo)
        {
            // Name is the ASCII adapter name, which DanteInterface compares with the current
            // adapter's name to set Current.
            Name = NetInfo.adapterName;
            FriendlyName = NetInfo.friendlyName;
            Description = NetInfo.description;

            IPAddress Address;
            if (NetInfo.hasIp4Address)
            {
                // The 4-byte array gives an IPv4 address written as dotted-decimal text in array
                // order; the 16-byte array below gives IPv6 text.
                Address = new IPAddress(NetInfo.ip4Address);
                Ip4Address = Address.ToString();
            }
            if (NetInfo.hasIp6Address)
            {
                Address = new IPAddress(NetInfo.ip6Address);
                Ip6Address = Address.ToString();
            }

            // All 8 bytes of physicalAddress are passed on; DeviceInformation does the conversion
            // to text.
            MacAddress = DeviceInformation.GetMacAddress(NetInfo.physicalAddress);
            IsUp = NetInfo.isUp;
        }
    }
}
