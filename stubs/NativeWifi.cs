// Stand-in for the Managed Wifi API (NativeWifi): one WlanInterface per interface line of the
// stand-in adapter file (name|description|hardware radio|software radio).
using System;
using StandIn;

namespace NativeWifi
{
    public static class Wlan
    {
        public enum Dot11RadioState
        {
            Unknown = 0,
            On,
            Off
        }

        public enum WlanInterfaceState
        {
            NotReady = 0,
            Connected,
            AdHocNetworkFormed,
            Disconnecting,
            Disconnected
        }

        public struct WlanPhyRadioState
        {
            public int dwPhyIndex;
            public Dot11RadioState dot11SoftwareRadioState;
            public Dot11RadioState dot11HardwareRadioState;
        }

        public struct WlanRadioState
        {
            public int numberofItems;
            public WlanPhyRadioState[] PhyRadioState;
        }

        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }
    }

    public class WlanClient : IDisposable
    {
        public class WlanInterface
        {
            public string InterfaceName { get; internal set; }
            public string InterfaceDescription { get; internal set; }
            public Wlan.WlanInterfaceState InterfaceState { get; internal set; }
            public Wlan.WlanRadioState RadioState { get; internal set; }
        }

        public WlanInterface[] Interfaces
        {
            get
            {
                return Adapter.Read("interface").ConvertAll(f =>
                {
                    var radio = new Wlan.WlanPhyRadioState
                    {
                        dot11HardwareRadioState = (Wlan.Dot11RadioState)Enum.Parse(typeof(Wlan.Dot11RadioState), f[2], true),
                        dot11SoftwareRadioState = (Wlan.Dot11RadioState)Enum.Parse(typeof(Wlan.Dot11RadioState), f[3], true)
                    };
                    // Here an interface is Connected exactly when both radios are On. The Managed
                    // Wifi API instead reports the interface's actual connection state.
                    bool on = radio.dot11HardwareRadioState == Wlan.Dot11RadioState.On && radio.dot11SoftwareRadioState == Wlan.Dot11RadioState.On;
                    return new WlanInterface
                    {
                        InterfaceName = f[0],
                        InterfaceDescription = f[1],
                        InterfaceState = on ? Wlan.WlanInterfaceState.Connected : Wlan.WlanInterfaceState.Disconnected,
                        RadioState = new Wlan.WlanRadioState { numberofItems = 1, PhyRadioState = new[] { radio } }
                    };
                }).ToArray();
            }
        }

        public void Dispose()
        {
        }
    }
}
