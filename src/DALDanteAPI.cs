/*
 * Declares the native entry points of the Dante access library and the structures they fill, so
 * that DanteInterface can call them through P/Invoke. The functions use the Cdecl convention and
 * report success as a bool. Because SetLastError is set, they leave an error code that callers
 * read with Marshal.GetLastWin32Error after a false return. The caller gets a context pointer from
 * Init and passes it to every later call until DeInit. Fixed-size text and byte fields in the
 * structures are marshaled in place, so their sizes must match the native layout byte for byte.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Garlelio
{
    /// <summary>
    /// Native interface to the Dante access library.
    /// </summary>
    public class DALDanteAPI
    {
        public const string LibraryFilename = "DAL_Dante.dll";

        public const int MAX_ADAPTER_ADDRESS_LENGTH_ = 8;
        public const int MAX_ADAPTER_DESCRIPTION_LENGTH_ = 128;
        public const int MAX_ADAPTER_NAME_LENGTH_ = 256;
        public const int DANTE_NAME_LENGTH_ = 32;
        public const int CONMON_AUDINATE_MODEL_ID_LENGTH_ = 8;
        public const int kDNSServiceMaxServiceName_ = 64;
        public const int INET_ADDRSTRLEN_ = 22;
        public const int MAX_DEVICES = 32;
        public const int MAX_CHANNELS = 64;
        /// <summary>
        /// These constants and MAX_CHANNELS match the SizeConst literals in the structures below:
        /// 33 for names, 16 for versions, 64 for channel slots, 512 for text strings, 22 for the IP
        /// string and 6 for the MAC. The attributes use literals, not these constants, so changing
        /// a constant does not change the layout.
        /// </summary>
        public const int DALDANTE_NAME_LENGTH = 33;
        public const int DALDANTE_VERSION_LENGTH = 16;
        public const int DALDANTE_TEXT_STRINGS_LENGTH = 512;
        public const int DALDANTE_MAC_ADDRESS_LENGTH = 6;

        public const int DEVICE_SOURCE_DANTE = 0;
        public const int DEVICE_SOURCE_MDNS = 1;

        /// <summary>
        /// Message codes delivered to the registered callback and dispatched by DanteInterface's
        /// worker; the meaning of the callback's Param depends on the code.
        /// </summary>
        public const int DCM_NETWORK_CHANGED = 1;
        public const int DCM_CHANNELS_CHANGED = 2;
        public const int DCM_INTERFACE_CHANGED = 3;

        public const int E_INVALID_INDEX = 1413;
        /// <summary>
        /// Compared with Marshal.GetLastWin32Error by DanteInterface. E_PENDING makes its
        /// device-info read retry after a second, and E_CHANGED_STATE makes the device count retry
        /// at once.
        /// </summary>
        public const int E_PENDING = -2147483638;
        public const int E_CHANGED_STATE = -2147483636;
        public const int ERROR_NO_NETWORK = 1222;
        /// <summary>
        /// Makes DanteInterface retry AddDnsSdBrowse; any other error ends its attempts.
        /// </summary>
        public const int ERROR_NOT_CONNECTED = 2250;

        /// <summary>
        /// Equal to uint.MaxValue. It is passed as the Index of GetNetworkInfo to ask for the
        /// adapter currently in use, rather than one from the enumeration 0 to count minus one.
        /// </summary>
        public const uint NETWORK_INTERFACE_CURRENT = 4294967295u;

        [DllImport(LibraryFilename, EntryPoint = "Init", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Init(out IntPtr ReturnedContext, string ClientName, string DomainServer, string DomainUsername, string DomainPassword);

        [DllImport(LibraryFilename, EntryPoint = "DeInit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool DeInit(IntPtr ReturnedContext);

        [DllImport(LibraryFilename, EntryPoint = "AddDnsSdBrowse", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool AddDnsSdBrowse(IntPtr ReturnedContext, string Service, string Domain);

        [DllImport(LibraryFilename, EntryPoint = "GetDeviceInfo", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetDeviceInfo(IntPtr ReturnedContext, out DeviceInfo Info, uint Index);

        [DllImport(LibraryFilename, EntryPoint = "GetNetworkInfo", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetNetworkInfo(IntPtr ReturnedContext, out NetworkInfo Network, uint Index);

        [DllImport(LibraryFilename, EntryPoint = "GetNumDevices", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetNumDevices(IntPtr ReturnedContext, out uint NumDevices);

        [DllImport(LibraryFilename, EntryPoint = "GetNumNetworks", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetNumNetworks(IntPtr ReturnedContext, out uint NumNetworks);

        /// <summary>
        /// The library keeps the delegate's function pointer, so the managed delegate must stay
        /// reachable while the context lives; DanteInterface holds it in a static field.
        /// </summary>
        [DllImport(LibraryFilename, EntryPoint = "RegisterMessageCallback", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool RegisterMessageCallback(IntPtr ReturnedContext, DanteCallBack Callback);

        [DllImport(LibraryFilename, EntryPoint = "SetNetworkInterface", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetNetworkInterface(IntPtr ReturnedContext, byte[] PrimaryMac, byte[] RedundantMac);

        public DALDanteAPI()
        {
        }

        /// <summary>
        /// Information about one discovered Dante device.
        /// </summary>
        public struct DeviceInfo
        {
            /// <summary>
            /// A struct without a StructLayout attribute still gets sequential layout and the
            /// default ANSI character set, so each ByValTStr field here is a fixed block of
            /// single-byte characters.
            /// </summary>
            public uint DiscoverySource;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
            public string Name;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U1)]
            public byte[] MfgId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
            public string MfgName;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U1)]
            public byte[] ModelId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
            public string ModelName;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U1)]
            public byte[] DanteModelId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
            public string DanteModelName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string ProdFwVersion;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string ProdSwVersion;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string DanteFwVersion;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string DanteSwVersion;

            public uint NumRxChannels;
            public uint NumTxChannels;

            /// <summary>
            /// The native side stores 64 pointers to ANSI strings rather than inline text; the
            /// public properties below decode them.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            private IntPtr[] _RxChannelName;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            private IntPtr[] _TxChannelName;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            private IntPtr[] _TxChannelLabel;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string Service;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
            public string TxtStrings;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 22)]
            public string IpAddress;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.U1)]
            public byte[] MACAddress;

            /// <summary>
            /// Marshaled as a single byte, unlike the four-byte Win32 BOOL fields of NetworkInfo.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool IsComplete;

            public string[] RxChannelName
            {
                // Each call dereferences all 64 pointers into a new array, whatever NumRxChannels
                // says. A zero pointer yields null, and the memory pointed to must still be valid
                // when the getter runs.
                get { return _RxChannelName.Select(x => Marshal.PtrToStringAnsi(x)).ToArray(); }
            }

            public string[] TxChannelName
            {
                get { return _TxChannelName.Select(x => Marshal.PtrToStringAnsi(x)).ToArray(); }
            }

            public string[] TxChannelLabel
            {
                get { return _TxChannelLabel.Select(x => Marshal.PtrToStringAnsi(x)).ToArray(); }
            }
        }

        /// <summary>
        /// Information about one network adapter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NetworkInfo
        {
            /// <summary>
            /// With CharSet.Unicode, the ByValTStr fields are wide-character buffers of 128 and 256
            /// characters. The adapter name is kept as 256 raw bytes and decoded as ASCII by the
            /// adapterName property.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256, ArraySubType = UnmanagedType.U1)]
            private byte[] _adapterName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string description;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string friendlyName;

            public uint physicalAddressLength;

            /// <summary>
            /// Holds up to 8 bytes; physicalAddressLength gives how many are in use.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] physicalAddress;

            [MarshalAs(UnmanagedType.Bool)]
            public bool hasIp4Address;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U1)]
            public byte[] ip4Address;

            [MarshalAs(UnmanagedType.Bool)]
            public bool hasIp6Address;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
            public byte[] ip6Address;

            public ulong interfaceType;

            [MarshalAs(UnmanagedType.Bool)]
            public bool isUp;

            public string adapterName
            {
                get
                {
                    // The text ends at the first zero byte. Example: bytes 'e','t','h',0 give
                    // index 3 and the name eth; with no zero byte, all 256 bytes are decoded.
                    int Length = Array.FindIndex(_adapterName, x => x == 0);
                    if (Length == -1)
                    {
                        Length = _adapterName.Length;
                    }
                    return Encoding.ASCII.GetString(_adapterName, 0, Length);
                }
            }
        }

        /// <summary>
        /// Unlike the imported functions, the callback uses StdCall. It receives the context, a
        /// DCM_ message code and a code-specific parameter; DanteInterface's handler returns 0.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate uint DanteCallBack(IntPtr ReturnedContext, uint Message, uint Param);
    }
}
