/*
 * Finds a Wi-Fi Direct peer whose id or name contains a configured substring, pairs with it if
 * needed, and opens a WiFiDirectDevice connection with a bounded number of retries. startWatching
 * runs watcher on a background thread. While no peer is chosen and Hotspot reports an active
 * interface, that loop restarts a DeviceWatcher whose events keep _discoveredDevices up to date
 * under a lock on the list. When enumeration completes, handleDiscoveredDevices sets _pairdevice
 * and either pairs first or calls FromIdAsync directly, and FromIdAsyncCompleted stores _connected
 * or retries. A disconnect or resetPairing clears _pairdevice, so the next watcher pass starts
 * discovery again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Windows.Devices.Enumeration;
using Windows.Devices.WiFiDirect;
using Windows.Foundation;

namespace CaltaVan
{
    public class SeltenoWifiServiceHost
    {
        private ILog logger = LogManager.GetLogger("wifi-direct");
        /// <summary>
        /// Written by DeviceWatcher callbacks and read by handleDiscoveredDevices and getInfo, so
        /// every access in this class locks on the list itself; getDiscoveredDevices hands out this
        /// same instance, not a copy.
        /// </summary>
        private List<DiscoveredDevice> _discoveredDevices = new List<DiscoveredDevice>();
        private DeviceWatcher _deviceWatcher = null;
        /// <summary>
        /// Counts failed FromIdAsync attempts for the current peer; it is reset to 0 when a new
        /// discovery starts and in resetPairing.
        /// </summary>
        private int _retries = 0;

        /// <summary>
        /// Because the check is _retries &lt;= maxRetries, the fourth failure is the one that gives
        /// up, so there are up to four connection attempts in all.
        /// </summary>
        private const int maxRetries = 3;

        /// <summary>
        /// Matched case-insensitively as substrings of the peer's Id and Name; an empty value
        /// disables that criterion, and either criterion alone is enough for a match.
        /// </summary>
        private string wifiDirectID = "";
        private string wifiDirectName = "";
        /// <summary>
        /// Fallback id for resetPairing when neither _pairdevice nor _connected is set.
        /// </summary>
        private string lastConnectedID = "";
        private Thread watcherThread = null;

        /// <summary>
        /// The matched peer; while it is non-null, watcher skips discovery and only sleeps.
        /// </summary>
        private DiscoveredDevice _pairdevice;
        private WiFiDirectDevice _connected = null;

        /// <summary>
        /// Lets watcher's wait of up to 15 seconds end early; it is set by OnEnumerationCompleted,
        /// or straight away when no active interface exists.
        /// </summary>
        private bool enumerationCompleted = false;

        public List<DiscoveredDevice> getDiscoveredDevices()
        {
            logger.Debug("getDiscoveredDevices()");
            return _discoveredDevices;
        }

        /// <summary>
        /// Builds a snapshot of the current state; canBeActivated and active are always true, and
        /// the connected peer's name comes from _pairdevice, so it is null if that field was
        /// already cleared.
        /// </summary>
        public WifiDirectInfo getInfo()
        {
            logger.Debug("getInfo()");

            WifiDirectInfo p = new WifiDirectInfo();
            p.status = _connected != null ? _connected.ConnectionStatus.ToString() : "Disconnected";
            p.retrycount = _retries;
            p.searchpeer = new PeerInfo() { id = wifiDirectID, name = wifiDirectName };

            if (_connected != null)
                p.connectedpeer = new PeerInfo() { id = _connected.DeviceId, name = _pairdevice != null ? _pairdevice.DeviceInfo.Name : null };

            p.canBeActivated = true;
            p.active = true;
            p.discoveredpeers = new List<PeerInfo>();
            p.found = _pairdevice != null;
            p.connected = _connected != null;

            // Copied under the lock because DeviceWatcher callbacks may change the list while it
            // is being read.
            lock (_discoveredDevices)
            {
                foreach (DiscoveredDevice d in _discoveredDevices)
                {
                    PeerInfo di = new PeerInfo();
                    di.id = d.DeviceInfo.Id;
                    di.name = d.DeviceInfo.Name;
                    p.discoveredpeers.Add(di);
                }
            }

            return p;
        }

        /// <summary>
        /// Does nothing unless a connection exists; resetPairing then asks Hotspot to drop the
        /// pairing and clears the peer state.
        /// </summary>
        public void terminateConnection()
        {
            logger.Debug("Terminate");

            if (_connected != null)
            {
                _connected.Dispose();
                resetPairing();
            }
        }

        /// <summary>
        /// New search terms are only applied at the next enumeration completion; a watcher thread
        /// that is already running is left alone.
        /// </summary>
        public void setWifiDirectID(string wifidirectid, string wifidirectname)
        {
            logger.Debug("setting new wifidirect id to search for to id=" + wifidirectid + " name=" + wifidirectname);
            wifiDirectID = wifidirectid;
            wifiDirectName = wifidirectname;
            if (watcherThread == null || !watcherThread.IsAlive)
            {
                startWatching();
            }
            else
            {
                logger.Debug("watcherThread still alive");
            }
        }

        /// <summary>
        /// Calls stopWatching first so that the old thread and connection are torn down before the
        /// new thread starts.
        /// </summary>
        public void startWatching()
        {
            logger.Debug("startWatching()");
            stopWatching();

            watcherThread = new Thread(new ThreadStart(watcher));
            watcherThread.Start();
        }

        public void stopWatching()
        {
            logger.Debug("stopWatching()");
            // Cleared before anything else so that no chosen peer survives a restart.
            _pairdevice = null;
            if (watcherThread != null)
            {
                logger.Debug("stop watching");
                watcherThread.Abort();
            }
            if (_connected != null)
            {
                _connected.Dispose();
                _connected = null;
            }

        }

        /// <summary>
        /// Each pass either starts a discovery round and then waits for it, or pauses. The loop
        /// keeps running for as long as watcherThread is alive, so it only exits when the thread
        /// itself is ended.
        /// </summary>
        public void watcher()
        {
            logger.Debug("start watching");

            while (watcherThread.IsAlive)
            {
                try
                {
                    if (_pairdevice == null)
                    {
                        Hotspot.interfaceStatus interfaceStat = Hotspot.scanInterfaces();
                        logger.Debug("interface status " + interfaceStat);
                        if (interfaceStat == Hotspot.interfaceStatus.ACTIVE_INTERFACE_FOUND)
                        {
                            // The previous watcher is stopped before it is replaced, and the list,
                            // completion flag and retry count are reset for the new round.
                            if (_deviceWatcher != null) _deviceWatcher.Stop();

                            lock (_discoveredDevices) _discoveredDevices.Clear();
                            enumerationCompleted = false;
                            _retries = 0;

                            logger.Debug("starting new discovery");

                            // Selects association endpoints, that is nearby peers, rather than the
                            // local Wi-Fi Direct interfaces.
                            String deviceSelector = WiFiDirectDevice.GetDeviceSelector(WiFiDirectDeviceSelectorType.AssociationEndpoint);
                            _deviceWatcher = DeviceInformation.CreateWatcher(deviceSelector);

                            // The handlers are attached to each new watcher instance, since a
                            // fresh watcher is created for every round.
                            _deviceWatcher.Added += OnDeviceAdded;
                            _deviceWatcher.Removed += OnDeviceRemoved;
                            _deviceWatcher.Updated += OnDeviceUpdated;
                            _deviceWatcher.EnumerationCompleted += OnEnumerationCompleted;
                            _deviceWatcher.Stopped += OnStopped;

                            _deviceWatcher.Start();
                        }
                        else
                        {
                            // With no active interface, the loop pauses 2 s and sets the flag so
                            // that the 15-second wait below is skipped.
                            Thread.Sleep(2000);
                            enumerationCompleted = true;
                        }
                    }
                    else
                    {
                        Thread.Sleep(1000);
                    }
                    // Waits in one-second steps for at most 15 s; if enumeration never completes,
                    // the next pass starts a new round.
                    for (int i = 0; !enumerationCompleted && i < 15; i++)
                    {
                        Thread.Sleep(1000);
                    }

                }
                catch (ThreadInterruptedException)
                {
                }
            }
        }

        public string deviceInfo2String(DeviceInformation deviceInterface)
        {
            return deviceInterface.Name + " (" + deviceInterface.Id + ")";
        }

        /// <summary>
        /// Declared async but contains no await, so it runs synchronously. It appends without
        /// checking for duplicate ids.
        /// </summary>
        private async void OnDeviceAdded(DeviceWatcher deviceWatcher, DeviceInformation deviceInfo)
        {
            logger.Debug("discovery device added: " + deviceInfo2String(deviceInfo));
            lock (_discoveredDevices) _discoveredDevices.Add(new DiscoveredDevice(deviceInfo));
        }

        /// <summary>
        /// Removes the first entry with a matching Id; the break is required because going on with
        /// the foreach after Remove would throw.
        /// </summary>
        private async void OnDeviceRemoved(DeviceWatcher deviceWatcher, DeviceInformationUpdate deviceInfoUpdate)
        {
            logger.Debug("discovery device removed");
            lock (_discoveredDevices)
            {
                foreach (DiscoveredDevice foundDevice in _discoveredDevices)
                {
                    if (foundDevice.DeviceInfo.Id == deviceInfoUpdate.Id)
                    {
                        logger.Debug("discovery device removed: " + deviceInfo2String(foundDevice.DeviceInfo));
                        _discoveredDevices.Remove(foundDevice);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the matching entry in place and leaves the list order unchanged.
        /// </summary>
        private async void OnDeviceUpdated(DeviceWatcher deviceWatcher, DeviceInformationUpdate deviceInfoUpdate)
        {
            logger.Debug("discovery device updated");
            lock (_discoveredDevices)
            {
                foreach (DiscoveredDevice foundDevice in _discoveredDevices)
                {
                    if (foundDevice.DeviceInfo.Id == deviceInfoUpdate.Id)
                    {
                        foundDevice.UpdateDeviceInfo(deviceInfoUpdate);
                        logger.Debug("discovery device updated: " + deviceInfo2String(foundDevice.DeviceInfo));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// handleDiscoveredDevices sets _pairdevice before its first await, so once the flag below
        /// frees watcher, the loop sees a chosen peer and does not restart discovery.
        /// </summary>
        private void OnEnumerationCompleted(DeviceWatcher deviceWatcher, object o)
        {
            logger.Debug("device enumeration completed");
            handleDiscoveredDevices();
            enumerationCompleted = true;
        }

        /// <summary>
        /// Works on a snapshot so the lock is not held across the await. For example,
        /// wifiDirectName "tv" matches a peer named "Living Room TV". The first match stops the
        /// watcher and becomes _pairdevice. Because RequestPairDeviceAsync returns true whenever it
        /// returns without throwing, both branches end the loop after that first match.
        /// </summary>
        private async void handleDiscoveredDevices()
        {
            logger.Debug("handleDiscoveredDevices()");
            DiscoveredDevice[] devices;
            lock (_discoveredDevices) devices = _discoveredDevices.ToArray();

            foreach (DiscoveredDevice deviceToPair in devices)
            {
                bool foundDevice = false;
                if (!String.IsNullOrEmpty(wifiDirectID) && deviceToPair.DeviceInfo.Id.ToLower().Contains(wifiDirectID.ToLower())) foundDevice = true;
                if (!String.IsNullOrEmpty(wifiDirectName) && deviceToPair.DeviceInfo.Name.ToLower().Contains(wifiDirectName.ToLower())) foundDevice = true;

                if (foundDevice)
                {
                    if (_deviceWatcher != null)
                    {
                        _deviceWatcher.Stop();
                        // Nulled so that watcher does not call Stop on it again.
                        _deviceWatcher = null;
                    }

                    string deviceName = deviceToPair.DeviceInfo.Name;
                    logger.Debug("connecting to to " + deviceName);
                    bool isPaired = deviceToPair.DeviceInfo.Pairing.IsPaired;
                    // Set before the await below, so watcher sees the choice even while pairing is
                    // still in progress.
                    _pairdevice = deviceToPair;

                    if (!isPaired)
                    {
                        logger.Debug("device " + deviceName + " not yet paired. pairing now");

                        bool result = await RequestPairDeviceAsync(deviceToPair.DeviceInfo.Pairing);
                        logger.Debug("RequestPairDeviceAsync with " + deviceName + " returned " + result);
                        if (result) break;
                    }
                    else
                    {
                        logger.Debug("device " + deviceName + " is already paired");
                        try
                        {
                            logger.Debug("fromIDAsync " + _pairdevice.DeviceInfo.Id);
                            IAsyncOperation<WiFiDirectDevice> connectOperation = WiFiDirectDevice.FromIdAsync(_pairdevice.DeviceInfo.Id);
                            // The outcome, success or failure, is handled in FromIdAsyncCompleted.
                            connectOperation.Completed = FromIdAsyncCompleted;
                        }
                        catch (Exception e)
                        {
                            logger.Debug(e.StackTrace);
                        }
                        break;
                    }
                }
            }
        }

        private void OnStopped(DeviceWatcher deviceWatcher, object o)
        {
            logger.Debug("devicewatcher stopped");
        }

        private void OnStatusChanged(WiFiDirectAdvertisementPublisher sender,
                                  WiFiDirectAdvertisementPublisherStatusChangedEventArgs statusEventArgs)
        {
            logger.Debug("OnStatusChanged: " + statusEventArgs.Status + ", Code: " + statusEventArgs.Error);
        }

        /// <summary>
        /// Handles the result of each connection attempt. An Error status bumps _retries and starts
        /// a new attempt until the limit is passed, then calls resetPairing. Any other status reads
        /// the result: a device is stored and watched for disconnects, while a null result counts
        /// as a failure but is not retried. GetResults throws on a canceled operation; that
        /// exception is caught and only logged.
        /// </summary>
        private void FromIdAsyncCompleted(IAsyncOperation<WiFiDirectDevice> asyncInfo, AsyncStatus asyncStatus)
        {
            if (asyncStatus == AsyncStatus.Error)
            {
                logger.Debug("fromIdAsync completed with error!");
                logger.Debug(asyncInfo.ErrorCode);

                _retries++;
                if (_pairdevice != null && _retries <= maxRetries)
                {
                    logger.Debug("fromIdAsync retry #" + _retries);

                    IAsyncOperation<WiFiDirectDevice> connectOperation = WiFiDirectDevice.FromIdAsync(_pairdevice.DeviceInfo.Id);
                    connectOperation.Completed = FromIdAsyncCompleted;
                }
                else
                {
                    resetPairing();
                }
            }
            else
            {
                try
                {
                    WiFiDirectDevice result = asyncInfo.GetResults();
                    if (result != null)
                    {
                        // lastConnectedID keeps the id so that resetPairing can still target the
                        // peer after both fields are cleared.
                        _connected = result;
                        lastConnectedID = _connected.DeviceId;
                        logger.Debug("fromIdAsync completed ok.");
                        _connected.ConnectionStatusChanged += OnConnectionStatusChanged;
                    }
                    else
                    {
                        logger.Debug("fromIdAsync completed with no device!");
                        _retries++;
                    }
                }
                catch (Exception e)
                {
                    logger.Debug(e.ToString());
                }

                if (_retries > maxRetries)
                {
                    resetPairing();
                }
            }
        }

        /// <summary>
        /// Picks the id in this order: _pairdevice, then _connected, then lastConnectedID. The
        /// fields are cleared only if Hotspot.resetWifiDirectPairing does not throw, so after a
        /// failure the state stays as it was.
        /// </summary>
        private void resetPairing()
        {
            logger.Debug("Reset Pairing");
            try
            {
                string deviceid;
                if (_pairdevice != null)
                    deviceid = _pairdevice.DeviceInfo.Id;
                else if (_connected != null)
                    deviceid = _connected.DeviceId;
                else
                    deviceid = lastConnectedID;

                Hotspot.resetWifiDirectPairing(deviceid);

                _pairdevice = null;
                _connected = null;
                _retries = 0;
            }
            catch (Exception e)
            {
                logger.Debug(e.ToString());
            }
        }

        /// <summary>
        /// On Disconnected, it unsubscribes, disposes the device and clears both fields, which
        /// makes the next watcher pass discover again; any other status is only logged.
        /// </summary>
        private void OnConnectionStatusChanged(WiFiDirectDevice sender, object arg)
        {
            Console.Write("connection status changed: ");
            if (sender.ConnectionStatus == WiFiDirectConnectionStatus.Disconnected)
            {
                logger.Debug("disconnected from " + sender.DeviceId);
                sender.ConnectionStatusChanged -= OnConnectionStatusChanged;
                sender.Dispose();
                _pairdevice = null;
                _connected = null;
            }
            else
            {
                logger.Debug("OnConnectionStatusChanged: Something else");
            }
        }

        /// <summary>
        /// Contains no await: it starts PairAsync, returns true right away, and leaves the outcome
        /// to pairAsyncJobCompleted.
        /// </summary>
        public async Task<bool> RequestPairDeviceAsync(DeviceInformationPairing pairing)
        {
            logger.Debug("pairing is beeing requested...");

            WiFiDirectConnectionParameters connectionParams = new WiFiDirectConnectionParameters();
            connectionParams.PreferredPairingProcedure = WiFiDirectPairingProcedure.GroupOwnerNegotiation;
            connectionParams.GroupOwnerIntent = 15; // try to become group owner

            // Setup the pairing with a requested pairing configuration
            DeviceInformationCustomPairing customPairing = pairing.Custom;
            // Attached on every call; OnPairingRequested accepts the request.
            customPairing.PairingRequested += this.OnPairingRequested;

            // Only simple confirmation is offered, which OnPairingRequested grants without any
            // input from the user.
            DevicePairingKinds ceremoniesSelected = DevicePairingKinds.ConfirmOnly;

            // This might pop-up the Windows Connect UI
            IAsyncOperation<DevicePairingResult> pairingJob = customPairing.PairAsync(
                ceremoniesSelected,
                DevicePairingProtectionLevel.Encryption,
                connectionParams);
            pairingJob.Completed += new AsyncOperationCompletedHandler<DevicePairingResult>(this.pairAsyncJobCompleted);
            return true;
        }

        /// <summary>
        /// Tries to connect whatever the pairing status is. If _pairdevice has been cleared by this
        /// time, the dereference throws, and that exception is caught and logged.
        /// </summary>
        private void pairAsyncJobCompleted(IAsyncOperation<DevicePairingResult> asyncInfo, AsyncStatus asyncStatus)
        {
            logger.Debug("pairing job completed with status " + asyncStatus);
            try
            {
                logger.Debug("fromIDAsync " + _pairdevice.DeviceInfo.Id);
                IAsyncOperation<WiFiDirectDevice> connectOperation = WiFiDirectDevice.FromIdAsync(_pairdevice.DeviceInfo.Id);
                connectOperation.Completed = FromIdAsyncCompleted;
            }
            catch (Exception e)
            {
                logger.Debug(e.StackTrace);
            }
        }

        /// <summary>
        /// Accepts every pairing request without checking the device.
        /// </summary>
        private void OnPairingRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            logger.Debug("pairing is requested for " + args.DeviceInformation.Name + " => accepting it");

            args.Accept();
        }
    }
}
