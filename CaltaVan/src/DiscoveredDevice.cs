/*
 * Wraps a DeviceInformation from device enumeration, shows it as its name plus pairing state, and
 * lets updates be applied to it in place.
 */
using Windows.Devices.Enumeration;

namespace CaltaVan
{
    public class DiscoveredDevice
    {
        public DeviceInformation DeviceInfo { get; private set; }

        public DiscoveredDevice(DeviceInformation deviceInfo)
        {
            this.DeviceInfo = deviceInfo;
        }

        public string DisplayName()
        {
            // A paired device named X gives "X - Paired", otherwise "X - Unpaired"; pairing is
            // read on each call.
            return DeviceInfo.Name + " - " + (DeviceInfo.Pairing.IsPaired ? "Paired" : "Unpaired");
        }

        public override string ToString()
        {
            return DisplayName();
        }

        /// <summary>
        /// Update the underlying device info.
        /// </summary>
        public void UpdateDeviceInfo(DeviceInformationUpdate update)
        {
            // Changes the wrapped DeviceInfo itself, so later DisplayName calls show the updated
            // properties.
            DeviceInfo.Update(update);
        }
    }
}
