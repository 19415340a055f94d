/*
 * Declares the Win32 calls that the hosted network and peer lookup need, with enums and sequential
 * structs that must match the native layouts byte for byte. The wlanapi calls take the client
 * handle from WlanOpenHandle, and the hosted-network ones report why they failed through a
 * WLAN_HOSTED_NETWORK_REASON. The query calls hand back buffers owned by the WLAN service, which
 * go back through WlanFreeMemory. The iphlpapi table calls fill a buffer whose size the caller
 * negotiates in two calls.
 */
using System;
using System.Runtime.InteropServices;

namespace CaltaVan
{
    /// <summary>
    /// The Win32 calls of wlanapi.dll (hosted network) and iphlpapi.dll (ARP and address tables).
    /// </summary>
    public static class WlanApi
    {
        /// <summary>
        /// The handle it gives out is the first argument of every other wlanapi call here and stays
        /// valid until WlanCloseHandle.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern bool WlanOpenHandle(int dwClientVersion, IntPtr pReserved, out int pdwNegotiatedVersion, out IntPtr phClientHandle);

        [DllImport("wlanapi.dll")]
        public static extern uint WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

        /// <summary>
        /// The delegate is called from a native thread, so a reference to it must be kept alive for
        /// as long as it is registered. A collected delegate would fault on the next notification.
        /// dwNotifSource is a bit mask of sources.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern uint WlanRegisterNotification(IntPtr hClientHandle, int dwNotifSource, bool bIgnoreDuplicate, WLAN_NOTIFICATION_CALLBACK funcCallback, IntPtr pCallbackContext, IntPtr pReserved, out int pdwPrevNotifSource);

        [DllImport("wlanapi.dll")]
        public static extern uint WlanHostedNetworkInitSettings(IntPtr hClientHandle, out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        /// <summary>
        /// On success the pointer refers to a WLAN_HOSTED_NETWORK_STATUS allocated by the WLAN
        /// service. It is read with Marshal.PtrToStructure and must be released with
        /// WlanFreeMemory.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern uint WlanHostedNetworkQueryStatus(IntPtr hClientHandle, out IntPtr ppWlanHostedNetworkStatus, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern uint WlanHostedNetworkForceStart(IntPtr hClientHandle, out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern uint WlanHostedNetworkForceStop(IntPtr hClientHandle, out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        /// <summary>
        /// pvData points to unmanaged memory holding the value that OpCode names, and dwDataSize is
        /// its size in bytes. For connection_settings that is a
        /// WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS: 4 + 32 bytes for the DOT11_SSID plus 4 for the
        /// peer count gives 40.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern uint WlanHostedNetworkSetProperty(IntPtr hClientHandle, WLAN_HOSTED_NETWORK_OPCODE OpCode, uint dwDataSize, IntPtr pvData, out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern uint WlanHostedNetworkQueryProperty(IntPtr hClientHandle, WLAN_HOSTED_NETWORK_OPCODE OpCode, out uint pdwDataSize, out IntPtr ppvData, out WLAN_OPCODE_VALUE_TYPE pWlanOpcodeValueType, IntPtr pvReserved);

        /// <summary>
        /// With CharSet.Ansi each ASCII character becomes one byte. For a passphrase, dwKeyLength
        /// counts the terminating null too, so an 8-character passphrase is passed as 9.
        /// </summary>
        [DllImport("wlanapi.dll", CharSet = CharSet.Ansi)]
        public static extern uint WlanHostedNetworkSetSecondaryKey(IntPtr hClientHandle, uint dwKeyLength, string pucKeyData, bool bIsPassPhrase, bool bPersistent, out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll", CharSet = CharSet.Ansi)]
        public static extern uint WlanHostedNetworkQuerySecondaryKey(IntPtr hClientHandle, out uint pdwKeyLength, out string ppucKeyData, out bool pbIsPassPhrase, out bool pbPersistent, out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern void WlanFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Called first with a zero pointer, it fails and sets pdwSize to the bytes needed. The
        /// second call, with a buffer of that size, writes a 4-byte row count followed by the rows.
        /// Each MIB_IPNETROW takes 24 bytes here (4 + 4 + 8 + 4 + 4), so row i starts at 4 + 24 *
        /// i. GetIpAddrTable sizes the same way, and its rows are 24 bytes as well.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        public static extern int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);

        [DllImport("iphlpapi.dll")]
        public static extern int GetIpAddrTable(IntPtr pIpAddrTable, ref int pdwSize, bool bOrder);
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void WLAN_NOTIFICATION_CALLBACK(ref WLAN_NOTIFICATION_DATA data, IntPtr context);

    /// <summary>
    /// The members count up from 0 to mirror the native numbering, so inserting or reordering one
    /// shifts every later value and misreads the reasons that come back.
    /// </summary>
    public enum WLAN_HOSTED_NETWORK_REASON
    {
        wlan_hosted_network_reason_success = 0,
        wlan_hosted_network_reason_unspecified,
        wlan_hosted_network_reason_bad_parameters,
        wlan_hosted_network_reason_service_shutting_down,
        wlan_hosted_network_reason_insufficient_resources,
        wlan_hosted_network_reason_elevation_required,
        wlan_hosted_network_reason_read_only,
        wlan_hosted_network_reason_persistence_failed,
        wlan_hosted_network_reason_crypt_error,
        wlan_hosted_network_reason_impersonation,
        wlan_hosted_network_reason_stop_before_start,
        wlan_hosted_network_reason_interface_available,
        wlan_hosted_network_reason_interface_unavailable,
        wlan_hosted_network_reason_miniport_stopped,
        wlan_hosted_network_reason_miniport_started,
        wlan_hosted_network_reason_incompatible_connection_started,
        wlan_hosted_network_reason_incompatible_connection_stopped,
        wlan_hosted_network_reason_user_action,
        wlan_hosted_network_reason_client_abort,
        wlan_hosted_network_reason_ap_start_failed,
        wlan_hosted_network_reason_peer_arrived,
        wlan_hosted_network_reason_peer_departed,
        wlan_hosted_network_reason_peer_timeout,
        wlan_hosted_network_reason_gp_denied,
        wlan_hosted_network_reason_service_unavailable,
        wlan_hosted_network_reason_device_change,
        wlan_hosted_network_reason_properties_change,
        wlan_hosted_network_reason_virtual_station_blocking_use,
        wlan_hosted_network_reason_service_available_on_virtual_station,
        wlan_hosted_network_reason_feature_not_available,
        wlan_hosted_network_reason_no_options,
        wlan_hosted_network_reason_unknown
    }

    public enum WLAN_HOSTED_NETWORK_STATE
    {
        wlan_hosted_network_unavailable,
        wlan_hosted_network_idle,
        wlan_hosted_network_active
    }

    public enum WLAN_HOSTED_NETWORK_PEER_AUTH_STATE
    {
        wlan_hosted_network_peer_state_invalid,
        wlan_hosted_network_peer_state_authenticated
    }

    public enum WLAN_HOSTED_NETWORK_OPCODE
    {
        wlan_hosted_network_opcode_connection_settings,
        wlan_hosted_network_opcode_security_settings,
        wlan_hosted_network_opcode_station_profile,
        wlan_hosted_network_opcode_enable
    }

    public enum WLAN_OPCODE_VALUE_TYPE
    {
        wlan_opcode_value_type_query_only,
        wlan_opcode_value_type_set_by_group_policy,
        wlan_opcode_value_type_set_by_user,
        wlan_opcode_value_type_invalid
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_NOTIFICATION_DATA
    {
        /// <summary>
        /// A bit that names the sending component; notificationCode is read per source. pData
        /// points to dataSize bytes whose type depends on the code, such as
        /// WLAN_HOSTED_NETWORK_STATE_CHANGE.
        /// </summary>
        public int notificationSource;
        public int notificationCode;
        public Guid interfaceGuid;
        public int dataSize;
        public IntPtr pData;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DOT11_MAC_ADDRESS
    {
        public byte one;
        public byte two;
        public byte three;
        public byte four;
        public byte five;
        public byte six;
    }

    /// <summary>
    /// ByValTStr reserves 32 bytes inline, the size of the native SSID array. The native name is
    /// not null-terminated, so only the first uSSIDLength characters belong to it; a three-letter
    /// SSID has a length of 3.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DOT11_SSID
    {
        public int uSSIDLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string ucSSID;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS
    {
        public DOT11_SSID hostedNetworkSSID;
        public int dwMaxNumberOfPeers;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_HOSTED_NETWORK_PEER_STATE
    {
        public DOT11_MAC_ADDRESS PeerMacAddress;
        public WLAN_HOSTED_NETWORK_PEER_AUTH_STATE PeerAuthState;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_HOSTED_NETWORK_STATUS
    {
        public WLAN_HOSTED_NETWORK_STATE HostedNetworkState;
        public Guid IPDeviceID;
        public DOT11_MAC_ADDRESS wlanHostedNetworkBSSID;
        public int dot11PhyType;
        public uint ulChannelFrequency;
        /// <summary>
        /// In native memory the peers' WLAN_HOSTED_NETWORK_PEER_STATE entries follow this field.
        /// This struct is 40 bytes long and each peer takes 12 (a 6-byte address, 2 bytes of
        /// padding and a 4-byte state), so peer i starts 40 + 12 * i bytes after the status
        /// pointer.
        /// </summary>
        public int dwNumberOfPeers;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_HOSTED_NETWORK_STATE_CHANGE
    {
        public WLAN_HOSTED_NETWORK_STATE OldState;
        public WLAN_HOSTED_NETWORK_STATE NewState;
        public WLAN_HOSTED_NETWORK_REASON StateChangeReason;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE
    {
        public WLAN_HOSTED_NETWORK_PEER_STATE OldState;
        public WLAN_HOSTED_NETWORK_PEER_STATE NewState;
        public WLAN_HOSTED_NETWORK_REASON reason;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_IPNETROW
    {
        public int dwIndex;
        public int dwPhysAddrLen;
        public byte mac0;
        public byte mac1;
        public byte mac2;
        public byte mac3;
        public byte mac4;
        public byte mac5;
        public byte mac6;
        public byte mac7;
        public int dwAddr;
        public int dwType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_IPADDRROW
    {
        public int _address;
        public int _index;
        public int _mask;
        public int _broadcastAddress;
        public int _maximumReassembly;
        public ushort _unused1;
        public ushort _type;
    }
}
