/*
 * Bundles a Wi-Fi Direct device with its socket reader/writer and a display name, so one Dispose
 * call releases both.
 */
using System;
using Windows.Devices.WiFiDirect;

namespace CaltaVan
{
    public class ConnectedDevice : IDisposable
    {
        public SocketReaderWriter SocketRW;
        public WiFiDirectDevice WfdDevice;
        public string DisplayName;

        public ConnectedDevice(string displayName, WiFiDirectDevice wfdDevice, SocketReaderWriter socketRW)
        {
            this.DisplayName = displayName;
            this.WfdDevice = wfdDevice;
            this.SocketRW = socketRW;
        }

        public override string ToString()
        {
            return DisplayName;
        }

        public void Dispose()
        {
            // The socket wrapper is released before the device, and both fields must be non-null
            // because neither is checked.
            SocketRW.Dispose();
            WfdDevice.Dispose();
        }
    }
}
