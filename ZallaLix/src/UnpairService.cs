using System;
using System.Linq;
using Windows.Devices.Enumeration;
using Windows.Devices.WiFiDirect;
using Windows.Foundation;
using System.Threading;
using System.Runtime.InteropServices.WindowsRuntime;
namespace ZallaLix
{
    class UnpairService
    {
        static bool unpairCompleted = false;

        private static string id;

        public static void Main(string[] args)
        {
            Console.WriteLine("Hello World!");
            var prog = new UnpairService();
            if (args.Length > 0 )
            {
                id = args[0];
            }
            else
            {
                // Without an ID argument the tool exits without scanning.
                return;
            }
            // Called directly with null arguments to start the first watcher; there is no finished
            // watcher to stop yet.
            prog.OnEnumerationCompleted(null, null);
            // Polls once a second for at most 15 seconds, then exits whether or not the unpairing
            // has completed, because Main does not await the watcher or the unpair operation.
            for (int i = 0; i < 15 && unpairCompleted == false; i = i + 1)
            {
                Thread.Sleep(1000);
            }
        }


        /// <summary>
        /// Converts a device information to a string for display.
        /// </summary>
        /// <param name="deviceInterface">The device information to convert.</param>
        /// <returns>A user friendly string to represent a device information.</returns>
        public string deviceInfo2String(DeviceInformation deviceInterface)
        {
            return deviceInterface.Name + " (" + deviceInterface.Id + ")";
        }

        /// <summary>
        /// Called by the DeviceWatcher when a device is found.
        /// Unpairs the device if its ID contains the requested ID.
        /// </summary>
        /// <param name="deviceWatcher">The DeviceWatcher that produced the device.</param>
        /// <param name="deviceInfo">The device information that was produced.</param>
        async private void OnDeviceAdded(DeviceWatcher deviceWatcher, DeviceInformation deviceInfo)
        {
            // Substring match, so every device whose ID contains the argument is unpaired, not
            // only an exact match.
            if ( deviceInfo.Id.Contains(id))
            {
                var asyncInfo = deviceInfo.Pairing.UnpairAsync();
                // Assigning the handler right away still receives completion if the operation has
                // already finished.
                asyncInfo.Completed = OnUnpairCompleted;
                Console.WriteLine("unpair");
            }

        }

        private void OnUnpairCompleted(IAsyncOperation<DeviceUnpairingResult> asyncInfo, AsyncStatus asyncStatus)
        {
            // Set on any completion status, including failure or cancellation, so it marks the end
            // of the attempt rather than success.
            unpairCompleted = true;
            Console.WriteLine("Unpair completed");
        }

        /// <summary>
        /// Called when the enumeration of nearby devices has completed.
        /// </summary>
        /// <param name="deviceWatcher">The DeviceWatcher that did the enumeration.</param>
        /// <param name="o">The object.</param>
        public void OnEnumerationCompleted(DeviceWatcher deviceWatcher, object o)
        {
            // The finished watcher stops before the next one starts, so one watcher runs at a time.
            if (deviceWatcher != null)
            {
                deviceWatcher.Stop();
            }
            if ( unpairCompleted == false)
            {
                // Get selector for all devices that support Wi-Fi Direct's AssociationEndpoint
                string selector = WiFiDirectDevice.GetDeviceSelector(WiFiDirectDeviceSelectorType.AssociationEndpoint);

                // Start watching for matching DeviceInformation objects
                var watcher = DeviceInformation.CreateWatcher(selector);
                watcher.Added += OnDeviceAdded;
                // Re-entering OnEnumerationCompleted starts a new watcher after each finished
                // pass, so scanning repeats until an unpairing completes.
                watcher.EnumerationCompleted += OnEnumerationCompleted;
                watcher.Start();
            }
        }
    }
}
