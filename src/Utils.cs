/*
 * Static IPv4 helpers: one finds the subnet mask of an address on this machine, the other tests
 * whether a device address lies in a network under a given mask.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Garlelio
{
    class Utils
    {
        /// <summary>
        /// Checks each local adapter for an IPv4 unicast address equal to Addr and returns that
        /// entry's mask. Throws ArgumentException when no local adapter holds the address.
        /// </summary>
        public static IPAddress GetSubnetMask(IPAddress Addr)
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation unicastIPAddressInformation in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork && Addr.Equals(unicastIPAddressInformation.Address))
                    {
                        return unicastIPAddressInformation.IPv4Mask;
                    }
                }
            }
            throw new ArgumentException(string.Format("Can't find subnetmask for IP address '{0}'", Addr));
        }
        public static bool IsAddressOnSubnet(IPAddress NetworkAddress, IPAddress SubnetMask, IPAddress DeviceAddress)
        {
            try
            {
                byte[] nwAddr = NetworkAddress.GetAddressBytes();
                byte[] mask = SubnetMask.GetAddressBytes();
                byte[] devAddr = DeviceAddress.GetAddressBytes();
                bool m1 = (devAddr[0] & mask[0]) == (nwAddr[0] & mask[0]);
                bool m2 = (devAddr[1] & mask[1]) == (nwAddr[1] & mask[1]);
                bool m3 = (devAddr[2] & mask[2]) == (nwAddr[2] & mask[2]);
                bool m4 = (devAddr[3] & mask[3]) == (nwAddr[3] & mask[3]);
                // The non-short-circuit & evaluates all four results, which gives the same answer
                // as &&.
                return (m1 & m2 & m3 & m4);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
