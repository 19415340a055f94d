// Stand-in for the Windows Runtime's Wi-Fi Direct radio (Windows.Foundation,
// Windows.Devices.Enumeration, Windows.Devices.WiFiDirect): the peers are the peer lines of the
// stand-in adapter file (id|name|paired), pairing and unpairing rewrite their paired flag.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StandIn;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started = 0,
        Completed,
        Canceled,
        Error
    }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        Exception ErrorCode { get; }
        TResult GetResults();
    }

    /// <summary>Runs its work on the thread pool; a Completed handler set after the end is still called.</summary>
    internal class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly object sync = new object();
        private AsyncOperationCompletedHandler<TResult> completed;
        private AsyncStatus status = AsyncStatus.Started;
        private TResult result;

        public AsyncOperation(Func<TResult> work)
        {
            Task.Run(() =>
            {
                AsyncOperationCompletedHandler<TResult> handler;
                try
                {
                    result = work();
                }
                catch (Exception e)
                {
                    ErrorCode = e;
                }
                lock (sync)
                {
                    status = ErrorCode == null ? AsyncStatus.Completed : AsyncStatus.Error;
                    handler = completed;
                }
                if (handler != null)
                {
                    handler(this, status);
                }
            });
        }

        public Exception ErrorCode { get; private set; }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return completed; }
            set
            {
                AsyncStatus now;
                lock (sync)
                {
                    completed = value;
                    now = status;
                }
                // Setting Completed again replaces the handler and, once the work has ended, calls
                // it again. The Windows Runtime allows only one assignment and throws on the
                // second.
                if (now != AsyncStatus.Started && value != null)
                {
                    value(this, now);
                }
            }
        }

        /// <summary>
        /// Called before the work ends, this returns the default value; the Windows Runtime throws
        /// instead.
        /// </summary>
        public TResult GetResults()
        {
            if (ErrorCode != null)
            {
                throw ErrorCode;
            }
            return result;
        }
    }
}

namespace Windows.Devices.Enumeration
{
    [Flags]
    public enum DevicePairingKinds
    {
        None = 0,
        ConfirmOnly = 1
    }

    public enum DevicePairingProtectionLevel
    {
        Default = 0,
        None = 1,
        Encryption = 2
    }

    public enum DevicePairingResultStatus
    {
        Paired = 0,
        RejectedByHandler = 21
    }

    public enum DeviceUnpairingResultStatus
    {
        Unpaired = 0
    }

    public interface IDevicePairingSettings
    {
    }

    public class DevicePairingResult
    {
        public DevicePairingResultStatus Status { get; internal set; }
    }

    public class DeviceUnpairingResult
    {
        public DeviceUnpairingResultStatus Status { get; internal set; }
    }

    public class DeviceInformationUpdate
    {
        public string Id { get; internal set; }
    }

    public class DeviceInformation
    {
        internal DeviceInformation(string[] peer)
        {
            Id = peer[0];
            Name = peer[1];
            Pairing = new DeviceInformationPairing(this) { IsPaired = peer[2] == "1" };
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public DeviceInformationPairing Pairing { get; private set; }

        /// <summary>
        /// The AQS filter is ignored and every peer line is reported, unlike the Windows Runtime,
        /// which returns only the devices that match.
        /// </summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter)
        {
            return new DeviceWatcher();
        }

        /// <summary>Reads the peer's name and paired flag again from the adapter file.</summary>
        public void Update(DeviceInformationUpdate update)
        {
            string[] peer = Adapter.Read("peer").FirstOrDefault(p => p[0] == update.Id);
            if (peer != null)
            {
                Name = peer[1];
                Pairing.IsPaired = peer[2] == "1";
            }
        }
    }

    public class DeviceInformationPairing
    {
        private readonly DeviceInformation device;

        internal DeviceInformationPairing(DeviceInformation device)
        {
            this.device = device;
            Custom = new DeviceInformationCustomPairing(device);
        }

        public bool IsPaired { get; internal set; }
        public DeviceInformationCustomPairing Custom { get; private set; }

        public IAsyncOperation<DeviceUnpairingResult> UnpairAsync()
        {
            return new AsyncOperation<DeviceUnpairingResult>(() =>
            {
                Adapter.SetPaired(device.Id, false);
                IsPaired = false;
                return new DeviceUnpairingResult { Status = DeviceUnpairingResultStatus.Unpaired };
            });
        }
    }

    public class DevicePairingRequestedEventArgs
    {
        internal bool accepted;

        public DeviceInformation DeviceInformation { get; internal set; }

        public void Accept()
        {
            accepted = true;
        }
    }

    public class DeviceInformationCustomPairing
    {
        private readonly DeviceInformation device;

        internal DeviceInformationCustomPairing(DeviceInformation device)
        {
            this.device = device;
        }

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        /// <summary>Asks the PairingRequested handler; only its Accept pairs the peer.</summary>
        public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported, DevicePairingProtectionLevel minProtectionLevel, IDevicePairingSettings devicePairingSettings)
        {
            // The pairing kinds, protection level and settings are ignored here, while the Windows
            // Runtime uses them to choose and secure the pairing.
            return new AsyncOperation<DevicePairingResult>(() =>
            {
                var args = new DevicePairingRequestedEventArgs { DeviceInformation = device };
                PairingRequested?.Invoke(this, args);
                if (!args.accepted)
                {
                    return new DevicePairingResult { Status = DevicePairingResultStatus.RejectedByHandler };
                }
                Adapter.SetPaired(device.Id, true);
                device.Pairing.IsPaired = true;
                return new DevicePairingResult { Status = DevicePairingResultStatus.Paired };
            });
        }
    }

    /// <summary>Raises Added for each peer in range, then EnumerationCompleted after a second, as a scan takes.</summary>
    public class DeviceWatcher
    {
        private volatile bool stopped;

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        /// <summary>
        /// Added and then EnumerationCompleted are the only events this watcher raises. Updated and
        /// Removed are never raised, unlike the Windows Runtime, which raises them as devices
        /// change.
        /// </summary>
        public void Start()
        {
            new Thread(() =>
            {
                foreach (string[] peer in Adapter.Read("peer"))
                {
                    if (!stopped)
                    {
                        Added?.Invoke(this, new DeviceInformation(peer));
                    }
                }
                Thread.Sleep(1000);
                if (!stopped)
                {
                    EnumerationCompleted?.Invoke(this, null);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            stopped = true;
            // Stopped is raised at once on the calling thread; the Windows Runtime raises it
            // later, once the watcher has finished stopping.
            Stopped?.Invoke(this, null);
        }
    }
}

namespace Windows.Devices.WiFiDirect
{
    public enum WiFiDirectDeviceSelectorType
    {
        DeviceInterface = 0,
        AssociationEndpoint = 1
    }

    public enum WiFiDirectConnectionStatus
    {
        Disconnected = 0,
        Connected = 1
    }

    public enum WiFiDirectPairingProcedure
    {
        GroupOwnerNegotiation = 0,
        Invitation = 1
    }

    public enum WiFiDirectAdvertisementPublisherStatus
    {
        Created = 0,
        Started,
        Stopped,
        Aborted
    }

    public enum WiFiDirectError
    {
        Success = 0,
        RadioNotAvailable,
        ResourceInUse
    }

    public class WiFiDirectAdvertisementPublisher
    {
    }

    public class WiFiDirectAdvertisementPublisherStatusChangedEventArgs
    {
        public WiFiDirectAdvertisementPublisherStatus Status { get; internal set; }
        public WiFiDirectError Error { get; internal set; }
    }

    public class WiFiDirectConnectionParameters : IDevicePairingSettings
    {
        public WiFiDirectPairingProcedure PreferredPairingProcedure { get; set; }
        public short GroupOwnerIntent { get; set; }
    }

    public class WiFiDirectDevice : IDisposable
    {
        public string DeviceId { get; private set; }
        public WiFiDirectConnectionStatus ConnectionStatus { get; private set; }

        public event TypedEventHandler<WiFiDirectDevice, object> ConnectionStatusChanged;

        public static string GetDeviceSelector(WiFiDirectDeviceSelectorType type)
        {
            return "System.Devices.WiFiDirect:" + type;
        }

        /// <summary>Connects to a peer in range; fails for any other id.</summary>
        public static IAsyncOperation<WiFiDirectDevice> FromIdAsync(string deviceId)
        {
            return new AsyncOperation<WiFiDirectDevice>(() =>
            {
                if (!Adapter.Read("peer").Any(p => p[0] == deviceId))
                {
                    throw new InvalidOperationException("Element not found: " + deviceId);
                }
                return new WiFiDirectDevice { DeviceId = deviceId, ConnectionStatus = WiFiDirectConnectionStatus.Connected };
            });
        }

        public void Dispose()
        {
            ConnectionStatus = WiFiDirectConnectionStatus.Disconnected;
        }
    }
}
