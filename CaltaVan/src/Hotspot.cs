/*
 * Controls a local Windows hotspot in one of two ways: through the WLAN hosted-network API, called
 * through WlanApi on a client handle, or through Wi-Fi Direct, which is handed to the static
 * wifiservice object. forceHotspotMode steers the Wi-Fi Direct entry points toward the hosted
 * network instead. The public static methods are the entry points; hosted-network work goes
 * through one lazily created instance whose HealthCheck reopens the handle after a failed init,
 * configures SSID and password when either is missing and rewrites the hotspot IP registry value
 * before each operation. Results travel back in a HotspotInfo that is filled step by step through
 * ref parameters, with error at zero on success and a WLAN_HOSTED_NETWORK_REASON code otherwise.
 * Native notifications keep a locked list of joined peers and forward hosted-network state changes
 * to HotspotMessenger, while RequireHotspot also keeps a python helper process running and reports
 * which mode is in use.
 */
using CaltaVan;
using log4net;
using log4net.Config;
using Microsoft.Win32;
using NativeWifi;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Windows.Devices.WiFiDirect;
using static CaltaVan.WlanApi;

namespace CaltaVan
{
    /**
 * This is the actual wlan-hostednetwork and wlan-wifidirect class.
 * It provides all needed functionality to configure, activate, scan peers, deactivate the devices as hotspot.
 * */
    public class Hotspot
    {
        
        /// <summary>
        /// Shared by static and instance code; every diagnostic, caught exceptions included, is
        /// written at Debug level only.
        /// </summary>
        private static ILog logger = LogManager.GetLogger("hotspot");

        /// <summary>
        /// Client version requested from WlanOpenHandle in Init; the version actually agreed is
        /// written to negotiatedVersion.
        /// </summary>
        private const int WLAN_CLIENT_VERSION = 2;
        private const uint ERROR_SUCCESS = 0;
        /// <summary>
        /// Text that printErr logs in place of the reason name when the reason is no_options.
        /// </summary>
        private const string ERR_NO_OPTION = "no_option_specified";
        /// <summary>
        /// DEFAULT_IP is the address HealthCheck writes to the registry and the address isDefaultIP
        /// looks for on wireless adapters; FALLBACK_IP is what GetHotspotIPFromRegistry reports
        /// whenever no wireless adapter holds DEFAULT_IP.
        /// </summary>
        private const string DEFAULT_IP = "192.168.173.1";
        private const string FALLBACK_IP = "192.168.137.1";

        private const String REG_USER_ROOT = "HKEY_LOCAL_MACHINE";
        private const String REG_SUB_KEY = @"System\CurrentControlSet\services\SharedAccess\Parameters";
        /// <summary>
        /// Registry.GetValue and SetValue take a full key name that begins with the root hive, so
        /// the calls in this class use this combined path.
        /// </summary>
        private const String REG_KEY_NAME = @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\services\SharedAccess\Parameters";
        /// <summary>
        /// Value read by GetHotspotIPFromRegistry and written by SetDefaultHotspotIP.
        /// </summary>
        private const String REG_VALUE_NAME = "StandaloneDhcpAddress";
        /// <summary>
        /// Name of the registry value that setWifiDirectActive writes under the offline key.
        /// </summary>
        private const String REG_NAME_FORCE_HOTSPOT_MODE = "ForceHotspotMode";


        /// <summary>
        /// In-memory switch that makes isWifiDirectAPIAvailable return false, so the gated Wi-Fi
        /// Direct methods return early and RequireHotspot takes the hosted-network path.
        /// setWifiDirectActive stores the inverse of its argument both here and in the registry,
        /// while the ForceHotspotMode setter changes only this field.
        /// </summary>
        private static bool forceHotspotMode = false;

        private const String REG_ROOT = "HKEY_LOCAL_MACHINE";
        private const String REG_SUB_KEY_OFFLINE = @"\SOFTWARE\norvoFen\selteNoOffline";
        /// <summary>
        /// Full key name under which the install base path, the web application port and the force
        /// flag are read or written.
        /// </summary>
        private const String REG_KEY_NAME_OFFLINE = @"HKEY_LOCAL_MACHINE\SOFTWARE\norvoFen\selteNoOffline";
        /// <summary>
        /// createPythonProcess reads the default value of this key as the interpreter folder when
        /// no embedded interpreter exists under the base path.
        /// </summary>
        private const String REG_PYTHON_ROOT = @"HKEY_LOCAL_MACHINE\SOFTWARE\Python\PythonCore\2.7\InstallPath";

        private const string REG_PATH = "PathHotspot";

        private const String REG_WEBAPP_PORT_KEY = "WebapplicationPort";
        /// <summary>
        /// Single instance created on demand by GetInstance; its constructor opens the WLAN handle,
        /// so creating it has native side effects.
        /// </summary>
        private static Hotspot hotspot;
        /// <summary>
        /// Null until initWifiDirect runs. StartWifiDirect creates it on first use and afterwards
        /// only resumes watching, and the other Wi-Fi Direct methods call it directly once their
        /// availability check passes.
        /// </summary>
        public static SeltenoWifiServiceHost wifiservice;
        /// <summary>
        /// Holds the password after HashPwd has replaced the #id# token, not the configured text.
        /// </summary>
        static string hotspotDefaultPassword;
        private static string hotspotDefaultSSID;
        private static string hotspotDefaultPort;

        /// <summary>
        /// WLAN client handle from WlanOpenHandle; every hosted-network call in this class passes
        /// it.
        /// </summary>
        private IntPtr clientHandle;
        private int negotiatedVersion;
        /// <summary>
        /// Keeping the delegate in a field keeps it reachable for as long as native code may call
        /// it back; a delegate held only in a local variable could be collected while it is still
        /// registered.
        /// </summary>
        private WLAN_NOTIFICATION_CALLBACK wlanNotificationCallback;
        /// <summary>
        /// Set when Init fails; HealthCheck(true) runs Init again while this is true.
        /// </summary>
        private bool featureNotAvailable = false;
        /// <summary>
        /// The setter stores the hashed form, so the getter returns the configured text with #id#
        /// replaced rather than the value that was assigned.
        /// </summary>
        public static String HotspotDefaultPassword { get { return hotspotDefaultPassword; } set { hotspotDefaultPassword = HashPwd(value); } }
        /// <summary>
        /// Filled by join notifications and emptied by ResetHotspotService. Each read and write
        /// below locks the list, because notifications can arrive on a thread other than the
        /// caller's.
        /// </summary>
        private List<Peer> joinedPeers = new List<Peer>();

        /// <summary>
        /// Helper process started by RequireHotspot; it is created again only when it is null or
        /// has exited.
        /// </summary>
        public static Process pythonProcess;

        /// <summary>
        /// Both arguments are Base64 text that is decoded to UTF-8 strings. A null argument is
        /// passed on as null, and malformed Base64 makes Convert.FromBase64String throw a
        /// FormatException to the caller. Nothing happens when Wi-Fi Direct is unavailable or
        /// forced off.
        /// </summary>
        public static void SetupWifiDirectID(string wifidirectid, string wifidirectname)
        {
            if (!isWifiDirectAPIAvailable())
            {
                logger.Debug("skipped SetupWifiDirectID because wifi-direct api not available");
                return;
            }
            byte[] data;
            string idstring = null;
            string namestring = null;

            if (wifidirectid != null)
            {
                data = System.Convert.FromBase64String(wifidirectid);
                idstring = System.Text.UTF8Encoding.UTF8.GetString(data);
            }

            if (wifidirectname != null)
            {
                data = System.Convert.FromBase64String(wifidirectname);
                namestring = System.Text.UTF8Encoding.UTF8.GetString(data);
            }
            wifiservice.setWifiDirectID(idstring, namestring);

        }

        /// <summary>
        /// Returns quietly when Wi-Fi Direct is unavailable or forced off; otherwise it ends the
        /// connection through the service.
        /// </summary>
        public static void terminateConnection()
        {
            if (!isWifiDirectAPIAvailable())
            {
                logger.Debug("skipped terminateConnection() because wifi-direct api not available");
                return;
            }
            try
            {
                logger.Debug("Terminating Connection");
                wifiservice.terminateConnection();
                // Clears the stored Wi-Fi Direct ID after the connection ends. Any exception,
                // including a null wifiservice, is logged and passed on to the caller.
                wifiservice.setWifiDirectID(null, null);
            }
            catch (Exception e)
            {
                logger.Debug(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Only pauses watching on the existing service and does not release it, so StartWifiDirect
        /// can resume with the same object.
        /// </summary>
        public static void StopWifiDirect()
        {
            if (!isWifiDirectAPIAvailable())
            {
                logger.Debug("skipped StopWifiDirect because wifi-direct api not available");
                return;
            }
            wifiservice.stopWatching();
        }

        /// <summary>
        /// The argument is inverted: true clears force mode and false sets it, in both the registry
        /// value and the field. The next isWifiDirectAPIAvailable call sees the change at once.
        /// </summary>
        public static void setWifiDirectActive(bool on)
        {
            logger.Debug("Setting ForceHotspotMode to " + !on);
            Microsoft.Win32.Registry.SetValue(REG_KEY_NAME_OFFLINE, REG_NAME_FORCE_HOTSPOT_MODE, !on);
            forceHotspotMode = !on;
        }
        /// <summary>
        /// The first call creates the service through initWifiDirect, which also starts watching;
        /// later calls only resume watching on the same object.
        /// </summary>
        public static void StartWifiDirect()
        {
            if (!isWifiDirectAPIAvailable())
            {
                logger.Debug("skipped StartWifiDirect because wifi-direct api not available");
                return;
            }
            if(wifiservice == null)
            {
                initWifiDirect();
            }
            else
            {
                wifiservice.startWatching();
            }
        }

        /// <summary>
        /// There are three outcomes. A missing API gives canBeActivated false. Forced hotspot mode
        /// gives a fixed inactive, unconnected result without touching wifiservice. Otherwise
        /// wifiservice reports its live state.
        /// </summary>
        public static WifiDirectInfo GetWifiDirectInfo()
        {
            if (!isWifiDirectPossible())
            {
                logger.Debug("skipped GetWifiDirectInfo because wifi-direct api not available");
                WifiDirectInfo winfo = new WifiDirectInfo();
                winfo.canBeActivated = false;
                winfo.connected = false;
                winfo.active = false;
                return winfo;
            }
            if (forceHotspotMode)
            {
                WifiDirectInfo winfo = new WifiDirectInfo();
                winfo.canBeActivated = true;
                winfo.connected = false;
                winfo.active = false;
                return winfo;
            }
            return wifiservice.getInfo();

        }

        /// <summary>
        /// Changes only the in-memory flag; unlike setWifiDirectActive it writes nothing to the
        /// registry.
        /// </summary>
        public static Boolean ForceHotspotMode
        {
            get
            {
                return forceHotspotMode;
            }

            set
            {
                forceHotspotMode = value;
            }
        }

        /// <summary>
        /// The setter replaces every #host# token with the host name that DNS returns for
        /// localhost, so the stored SSID already has the name filled in.
        /// </summary>
        public static string DefaultSSID { get => hotspotDefaultSSID; set => hotspotDefaultSSID = value.Replace("#host#", Dns.GetHostEntry("localhost").HostName); }
        public static string DefaultPort { get => hotspotDefaultPort; set => hotspotDefaultPort = value; }

        /// <summary>
        /// Ordered by how much scanInterfaces found; the scan only ever moves its result upward
        /// through these values.
        /// </summary>
        public enum interfaceStatus
        {
            NO_INTERFACE_FOUND = 0,
            INTERFACE_FOUND_BUT_DEACTIVATED = 1,
            ACTIVE_INTERFACE_FOUND = 2
        };

        /// <summary>
        /// Always builds a new service object, replacing any previous one, and starts watching at
        /// once.
        /// </summary>
        public static void initWifiDirect()
        {
            if (!isWifiDirectAPIAvailable())
            {
                logger.Debug("skipped initWifiDirect() because wifi-direct api not available");
                return;
            }
            logger.Debug("initWifiDirect()");
            wifiservice = new SeltenoWifiServiceHost();
            wifiservice.startWatching();
        }

        /// <summary>
        /// Unlike StartWifiDirect, this does not create the service; initWifiDirect must already
        /// have run.
        /// </summary>
        public static void startWatching()
        {
            if (!isWifiDirectAPIAvailable())
            {
                logger.Debug("skipped startWatching() because wifi-direct api not available");
                return;
            }
            wifiservice.startWatching();
        }

        /**
     * Method to start the python server for the local JS client.
     */
        public static Process createPythonProcess()
        {
            logger.Debug("Python createPythonProcess()");
            try
            {
                // The base path is joined directly to the relative parts below, so it must end
                // with a path separator; a missing registry value ends the method with null.
                String basePath = (string)Microsoft.Win32.Registry.GetValue(REG_KEY_NAME_OFFLINE, REG_PATH, null);
                logger.Debug("Python basePath " + basePath);
                if (basePath == null)
                {
                    logger.Debug("Python basePath is null");
                    logger.Debug("Abort process creation");

                    return null;
                }

                // Quoted so that a base path containing spaces still reaches the interpreter as
                // one argument.
                string peertalkPath = "\"" + basePath + "Python\\peertalk.py\"";
                logger.Debug("Python filepath " + peertalkPath);

                string pythonPath = basePath + "python-embedded";

                // An embedded interpreter under the base path is preferred; otherwise the
                // installed interpreter folder from the registry is used.
                if (!Directory.Exists(pythonPath))
                {
                    logger.Debug("Python fallback to 2.7");
                    pythonPath = (string)Microsoft.Win32.Registry.GetValue(REG_PYTHON_ROOT, null, null);
                }
                
                logger.Debug("Python pythonPath " + pythonPath);

                Process process = new Process();
                process.StartInfo = new ProcessStartInfo(pythonPath + "\\python.exe", peertalkPath);
                // OutputDataReceived fires only with standard output redirected and
                // UseShellExecute off; no console window is shown.
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                // The handler is attached after Start but before BeginOutputReadLine, and
                // asynchronous reading begins only with that call, so no line is missed. Each
                // non-empty line is appended with a local timestamp to a log file beside the
                // script.
                process.OutputDataReceived += (sender, args) =>
                {
                    if (!string.IsNullOrEmpty(args.Data))
                    {
                        string line = "[" + DateTime.Now.ToString() + "] " + args.Data + "\n";
                        File.AppendAllText(basePath + "Python\\pythonlog.txt", line);
                    }
                };
                process.BeginOutputReadLine();
                return process;
            }
            catch (Exception e)
            {
                // Any failure, such as a missing interpreter, is logged and reported as null, so
                // RequireHotspot tries again on its next call.
                logger.Debug("Python error" + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Asks the local web application, through an HTTP GET on localhost, to reset Wi-Fi Direct
        /// pairing for the given id. The port is read from the registry as a boxed integer; a
        /// missing value makes the cast throw, which the catch below only logs, as it does any
        /// request failure. The response body is discarded.
        /// </summary>
        public static void resetWifiDirectPairing(String id)
        {
            logger.Debug("resetWifiDirectPairing()");
            /**
             * Pick up wifidirect port from registry, which port python and the local web app client use 
             * */
            try
            {
                int port = (int)Microsoft.Win32.Registry.GetValue(REG_KEY_NAME_OFFLINE, REG_WEBAPP_PORT_KEY, null);
                string url = "http://localhost:" + port + "/selteno/hotspot/resetPairing?id=" + id;
                logger.Debug("resetWifiDirectPairing url: " + url);
                Get(url);
            }
            catch (Exception e)
            {
                logger.Debug("resetWifiDirectPairing error" + e.ToString());
            }

        }

        /// <summary>
        /// Synchronous GET that accepts gzip or deflate and returns the whole body as text.
        /// HttpWebRequest throws a WebException on a failed connection or an error status, and that
        /// exception reaches the caller.
        /// </summary>
        public static string Get(string uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Only whether the call throws matters; the selector string is discarded.
        /// isWifiDirectPossible treats any exception from here, for example one caused by the
        /// Windows Runtime type being unavailable, as Wi-Fi Direct not being possible.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CheckImpl()
        {
            // This method will not be inlined, so an exception will be thrown from here
            // rather than inside of GetDeviceSelector.
            string selector = Windows.Devices.WiFiDirect.WiFiDirectDevice.GetDeviceSelector(Windows.Devices.WiFiDirect.WiFiDirectDeviceSelectorType.AssociationEndpoint);
        }

        /// <summary>
        /// Force mode wins over real availability. Each call repeats the probe and logs its result.
        /// </summary>
        public static bool isWifiDirectAPIAvailable()
        {
            if (forceHotspotMode)
            {
                logger.Debug("*** forceHotspotMode is set to true, isWifiDirectAPIAvailable will return false!");
                return false;
            }
            bool result = isWifiDirectPossible();
            logger.Debug("wifidirect API available = "+ result);
            return result;
        }

        /// <summary>
        /// Unlike isWifiDirectAPIAvailable, this ignores forceHotspotMode. GetWifiDirectInfo can
        /// therefore still report canBeActivated while hotspot mode is forced.
        /// </summary>
        public static bool isWifiDirectPossible()
        {
            // result stays false unless CheckImpl returns normally; the exception is logged and
            // not rethrown.
            bool result = false;
            try
            {
                CheckImpl();
                result = true;
            }
            catch (Exception x)
            {

                logger.Debug(x.Message + ":" + x.StackTrace);
            }
            return result;
        }


        /// <summary>
        /// Decodes only the first SSIDLength bytes of the fixed SSID buffer as ASCII, dropping the
        /// unused tail.
        /// </summary>
        private static string GetStringForSSID(Wlan.Dot11Ssid ssid)
        {
            return Encoding.ASCII.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
        }

        /// <summary>
        /// The helper process is checked first, whichever mode is chosen. In Wi-Fi Direct mode the
        /// hosted network is left alone and the adapter scan alone picks the status: an adapter
        /// with radio on gives wlan_wifi_direct_available, one with radio off gives
        /// wlan_interface_deactivated, and no adapter gives wlan_hosted_network_unavailable, each
        /// with error 0. In hosted-network mode the network is started only when idle, and status,
        /// SSID, IP, port and password are refreshed when no error was recorded.
        /// </summary>
        public static HotspotInfo RequireHotspot()
        {
            logger.Debug("Hotspot RequireHotspot()");

            // A live helper is reused; a null or exited process is replaced.
            if (!(pythonProcess != null && !pythonProcess.HasExited))
            {
                pythonProcess = createPythonProcess();
            }
            if (isWifiDirectAPIAvailable())
            {
                logger.Debug("Wifi-Direct API Available => using Wifi-Direct instead of Hotspot Mode");
                interfaceStatus interfaceStat = scanInterfaces();
                if (interfaceStat == interfaceStatus.ACTIVE_INTERFACE_FOUND)
                {
                    HotspotInfo infoInterfaceAvailable = new HotspotInfo();

                    infoInterfaceAvailable.error = 0;
                    infoInterfaceAvailable.status = "wlan_wifi_direct_available";
                    infoInterfaceAvailable.wifiDirectMode = true;
                    infoInterfaceAvailable.ip = GetHotspotIPFromRegistry();
                    infoInterfaceAvailable.prefix = getPrefix();
                    return infoInterfaceAvailable;
                } 
                else if (interfaceStat == interfaceStatus.INTERFACE_FOUND_BUT_DEACTIVATED)
                {
                    HotspotInfo infoInterfaceDeactivated = new HotspotInfo();

                    infoInterfaceDeactivated.error = 0;
                    infoInterfaceDeactivated.status = "wlan_interface_deactivated";
                    infoInterfaceDeactivated.wifiDirectMode = true;
                    infoInterfaceDeactivated.ip = GetHotspotIPFromRegistry();
                    infoInterfaceDeactivated.prefix = getPrefix();
                    return infoInterfaceDeactivated;
                } else
                {
                    HotspotInfo infoNoInterfaceFound = new HotspotInfo();

                    infoNoInterfaceFound.error = 0;
                    infoNoInterfaceFound.status = "wlan_hosted_network_unavailable";
                    infoNoInterfaceFound.wifiDirectMode = true;
                    infoNoInterfaceFound.ip = GetHotspotIPFromRegistry();
                    infoNoInterfaceFound.prefix = getPrefix();
                    return infoNoInterfaceFound;
                }
            } else
            {
                logger.Debug("No Wifi-Direct API Available or forced off => using traditional Hotspot Mode");
                HotspotInfo info = GetInstance().HealthCheck(true);
                info.prefix = getPrefix();
                // This branch is reached only when isWifiDirectAPIAvailable() returned false, so
                // the call here returns false again, unless forceHotspotMode or API availability
                // changes in between.
                info.wifiDirectMode = isWifiDirectAPIAvailable();

                // A HealthCheck failure, such as the WLAN feature being unavailable, ends the call
                // with that error info.
                if (info.error != ERROR_SUCCESS)
                {
                    return info;
                }

                GetInstance().GetStatus(ref info);
                // info.status holds the enum name written by GetStatus, so this compares against
                // the idle state's name; a network that is already active is not restarted.
                if ("wlan_hosted_network_idle".Equals(info.status))
                {
                    GetInstance().Start(ref info);
                }

                if (info.error == ERROR_SUCCESS)
                {
                    GetInstance().GetStatus(ref info);
                    GetInstance().GetSSID(ref info);
                    info.ip = GetHotspotIPFromRegistry();
                    info.port = hotspotDefaultPort;
                    GetInstance().GetCurrentPassword(ref info);
                }
                return info;
            }
        }

        /// <summary>
        /// Finding any adapter lifts the result to INTERFACE_FOUND_BUT_DEACTIVATED. An adapter
        /// whose first PHY reports both hardware and software radio on lifts it to
        /// ACTIVE_INTERFACE_FOUND, and no later adapter lowers it again. For example, one adapter
        /// switched on and a second switched off give ACTIVE_INTERFACE_FOUND in either order. With
        /// no adapters the loop never runs and the result stays NO_INTERFACE_FOUND.
        /// </summary>
        public static interfaceStatus scanInterfaces()
        {
            interfaceStatus interfaceStat = interfaceStatus.NO_INTERFACE_FOUND;
            // The client is disposed when the scan ends, so nothing is held between calls.
            using (WlanClient client = new WlanClient())
            {
                foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
                {
                    logger.Debug("found wlan interface: name=" + wlanIface.InterfaceName + " softwareradiostate="+ wlanIface.RadioState.PhyRadioState[0].dot11SoftwareRadioState + " hardwareradiostate="+ wlanIface.RadioState.PhyRadioState[0].dot11HardwareRadioState + " state="+wlanIface.InterfaceState + " desc="+wlanIface.InterfaceDescription);
                    if (interfaceStat == interfaceStatus.NO_INTERFACE_FOUND)
                    {
                        interfaceStat = interfaceStatus.INTERFACE_FOUND_BUT_DEACTIVATED;
                    }
                    if (wlanIface.RadioState.PhyRadioState[0].dot11HardwareRadioState.Equals(Wlan.Dot11RadioState.On) && wlanIface.RadioState.PhyRadioState[0].dot11SoftwareRadioState.Equals(Wlan.Dot11RadioState.On))
                    {
                        interfaceStat = interfaceStatus.ACTIVE_INTERFACE_FOUND;
                    }
                }
            }
            return interfaceStat;
        }

        /// <summary>
        /// Uses the same refresh steps as the end of RequireHotspot's hosted-network path, but
        /// never starts the network and runs whether or not Wi-Fi Direct is available.
        /// </summary>
        public static HotspotInfo GetAllInfos()
        {
            logger.Debug("Hotspot GetAllInfos()");

            HotspotInfo info = GetInstance().HealthCheck(true);

            if (info.error != ERROR_SUCCESS)
            {
                return info;
            }

            GetInstance().GetStatus(ref info);
            GetInstance().GetSSID(ref info);
            info.ip = GetHotspotIPFromRegistry();
            info.prefix = getPrefix();
            info.port = hotspotDefaultPort;
            info.wifiDirectMode = isWifiDirectAPIAvailable();
            GetInstance().GetCurrentPassword(ref info);
            return info;
        }

        /// <summary>
        /// HealthCheck may configure SSID and password before the start, and the instance Start it
        /// calls force-stops the network before force-starting it.
        /// </summary>
        public static HotspotInfo Start()
        {
            logger.Debug("Hotspot Start()");
            HotspotInfo info = GetInstance().HealthCheck(true);

            if (info.error != ERROR_SUCCESS)
            {
                return info;
            }

            GetInstance().Start(ref info);
            return info;
        }

        /// <summary>
        /// Also goes through HealthCheck, so stopping can first trigger setup or a registry IP
        /// rewrite.
        /// </summary>
        public static HotspotInfo Stop()
        {
            logger.Debug("Hotspot Stop()");
            HotspotInfo info = GetInstance().HealthCheck(true);

            if (info.error != ERROR_SUCCESS)
            {
                return info;
            }

            GetInstance().Stop(ref info);
            return info;
        }

        /// <summary>
        /// A non-null ssid replaces DefaultSSID, with #host# expanded by its setter, while null
        /// keeps the current one. Unlike the other entry points this skips HealthCheck, so a failed
        /// Init is not retried here.
        /// </summary>
        public static HotspotInfo Setup(String ssid)
        {
            logger.Debug("Hotspot Setup(" + ssid + ")");
            if (ssid != null) { DefaultSSID = ssid; }
            HotspotInfo info = new HotspotInfo();
            GetInstance().Setup(DefaultSSID, ref info);
            return info;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while notifications
        /// change the live list.
        /// </summary>
        public static List<Peer> GetPeers()
        {
            logger.Debug("Hotspot GetPeers()");
            return GetInstance().GetJoinedPeers();
        }

        /// <summary>
        /// Only peersCount is filled; the other fields keep their defaults.
        /// </summary>
        public static HotspotInfo GetJoinedPeersCount()
        {
            logger.Debug("Hotspot GetJoinedPeersCount()");
            return new HotspotInfo
            {
                peersCount = GetInstance().GetPeersCount()
            };
        }

        /// <summary>
        /// Writes DEFAULT_IP into the shared-access service parameters as the standalone DHCP
        /// address; HealthCheck calls this whenever the reported IP differs from it.
        /// </summary>
        public static void SetDefaultHotspotIP()
        {
            logger.Debug("Hotspot SetDefaultHotspotIP()");
            Microsoft.Win32.Registry.SetValue(REG_KEY_NAME, REG_VALUE_NAME, DEFAULT_IP, RegistryValueKind.String);
        }

        /// <summary>
        /// The registry value is returned only when isDefaultIP finds DEFAULT_IP on a wireless
        /// adapter; otherwise FALLBACK_IP is returned, whatever the registry holds. So after
        /// SetDefaultHotspotIP, HealthCheck still sees FALLBACK_IP until an adapter actually
        /// carries DEFAULT_IP, and it rewrites the registry value on each check until then.
        /// </summary>
        private static string GetHotspotIPFromRegistry()
        {
            logger.Debug("Hotspot GetHotspotIPFromRegistry()");
            object regValue = Microsoft.Win32.Registry.GetValue(REG_KEY_NAME, REG_VALUE_NAME, null);
            String value = regValue != null ? regValue.ToString() : null;
            return isDefaultIP() ? value : FALLBACK_IP;
        }

        /// <summary>
        /// Reapplies the stored hashed password as the hotspot key; HealthCheck runs first and may
        /// already have set it during setup.
        /// </summary>
        public static HotspotInfo ResetHotspotPassword()
        {
            logger.Debug("Hotspot ResetHotspotPassword()");
            HotspotInfo info = GetInstance().HealthCheck(true);

            if (info.error != ERROR_SUCCESS)
            {
                return info;
            }

            GetInstance().ResetPwd(ref info);
            return info;
        }

        /// <summary>
        /// Init's result is discarded here; a failure shows only through featureNotAvailable, which
        /// HealthCheck acts on.
        /// </summary>
        public Hotspot()
        {
            Init();
        }

        /// <summary>
        /// Creates the instance lazily without locking; the first caller pays for opening the WLAN
        /// handle.
        /// </summary>
        private static Hotspot GetInstance()
        {
            if (hotspot == null)
            {
                hotspot = new Hotspot();
            }
            return hotspot;
        }

        /// <summary>
        /// Returns null once the handle is open, notifications are registered and stored settings
        /// are initialised, and returns a HotspotInfo carrying the failure reason otherwise. The
        /// callback field is set before registration. After a settings failure the handle is closed
        /// and featureNotAvailable is set, so HealthCheck reopens it later.
        /// </summary>
        private HotspotInfo Init()
        {
            logger.Debug("Hotspot Init()");
            wlanNotificationCallback = OnWlanNotification;
            try
            {
                // A true result from WlanOpenHandle counts as failure and returns before
                // notifications are registered.
                featureNotAvailable = WlanOpenHandle(WLAN_CLIENT_VERSION, IntPtr.Zero, out negotiatedVersion, out clientHandle);

                if (featureNotAvailable)
                {
                    return new HotspotInfo
                    {
                        error = (int)WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_feature_not_available,
                        message = WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_feature_not_available.ToString()
                    };
                }

                RegisterNotification(true, wlanNotificationCallback);

                WLAN_HOSTED_NETWORK_REASON reason;
                // Loads the stored hosted-network settings; both the return code and the reason
                // must signal success.
                uint result = WlanHostedNetworkInitSettings(clientHandle, out reason, IntPtr.Zero);

                if (result != ERROR_SUCCESS || reason != WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_success)
                {
                    featureNotAvailable = true;
                    WlanCloseHandle(clientHandle, IntPtr.Zero);
                    return new HotspotInfo
                    {
                        error = (int)reason,
                        message = "Init hotspot failed: " + reason.ToString()
                    };
                }
            }
            catch (Exception e)
            {
                featureNotAvailable = true;
                // The handle may not have been opened when the exception occurred, so cleanup is
                // skipped for a zero handle.
                if (clientHandle != IntPtr.Zero)
                {
                    RegisterNotification(false, wlanNotificationCallback);
                    WlanCloseHandle(clientHandle, IntPtr.Zero);
                }
                return new HotspotInfo
                {
                    error = (int)WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_service_unavailable,
                    message = "Init hotspot failed with exception: " + e.Message
                };
            }

            return null;
        }

        /// <summary>
        /// Stop() here is the static method, which health-checks the shared instance and
        /// force-stops the network before this instance's handle is closed.
        /// </summary>
        public void Dispose()
        {
            Stop();
            if (clientHandle != IntPtr.Zero)
            {
                WlanCloseHandle(clientHandle, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Registering passes a fixed nonzero mask and unregistering passes zero, which clears it;
        /// the previous mask the API returns is ignored.
        /// </summary>
        private void RegisterNotification(bool register, WLAN_NOTIFICATION_CALLBACK callback)
        {
            int prevNotifTypes;
            int notifTypes = register ? 128 : 0;
            WlanRegisterNotification(clientHandle, notifTypes, true, callback, IntPtr.Zero, IntPtr.Zero, out prevNotifTypes);
        }

        /// <summary>
        /// With retry set, a failed feature triggers one more Init, and that Init's info is
        /// returned if it fails again. Otherwise SSID and password are read, and if either is
        /// missing the network is set up with the default SSID. Then the hotspot IP registry value
        /// is checked, and prefix, port and error are filled in. Past the retry, the returned error
        /// is always 0, whatever the earlier steps wrote.
        /// </summary>
        private HotspotInfo HealthCheck(bool retry)
        {
            HotspotInfo info = new HotspotInfo();

            if (featureNotAvailable && retry)
            {
                info = Init();
                if (featureNotAvailable)
                {
                    return info;
                }
            }

            GetInstance().GetSSID(ref info);
            GetInstance().GetCurrentPassword(ref info);
            // Passing null makes Setup fall back to GetDefaultSSID.
            if (info.ssid == null || info.password == null)
            {
                GetInstance().Setup(null, ref info);
            }
            info.ip = GetHotspotIPFromRegistry();
            // Compared with what GetHotspotIPFromRegistry reports, which is FALLBACK_IP while no
            // wireless adapter has DEFAULT_IP.
            if (!DEFAULT_IP.Equals(info.ip))
            {
                SetDefaultHotspotIP();
                info.ip = GetHotspotIPFromRegistry();
            }
            info.prefix = getPrefix();
            info.port = hotspotDefaultPort;
            info.error = 0;
            return info;
        }

        /// <summary>
        /// Copy taken under the lock.
        /// </summary>
        private List<Peer> GetJoinedPeers()
        {
            lock (joinedPeers) return new List<Peer>(joinedPeers);
        }

        private int GetPeersCount()
        {
            lock (joinedPeers) return joinedPeers.Count;
        }

        /// <summary>
        /// A null info is replaced by a new one through the ref parameter. The native status buffer
        /// is marshalled, its state name is stored, and the buffer is released with WlanFreeMemory.
        /// </summary>
        private void GetStatus(ref HotspotInfo info)
        {
            if (info == null)
                info = new HotspotInfo();

            IntPtr pWlanHostedNetworkStatus = IntPtr.Zero;
            WlanHostedNetworkQueryStatus(clientHandle, out pWlanHostedNetworkStatus, IntPtr.Zero);
            // If the query fails and returns a zero pointer, PtrToStructure is still called on it.
            WLAN_HOSTED_NETWORK_STATUS networkStatus = (WLAN_HOSTED_NETWORK_STATUS)Marshal.PtrToStructure(pWlanHostedNetworkStatus, typeof(WLAN_HOSTED_NETWORK_STATUS));
            info.status = networkStatus.HostedNetworkState.ToString();

            if (pWlanHostedNetworkStatus != IntPtr.Zero)
            {
                WlanFreeMemory(pWlanHostedNetworkStatus);
            }
        }

        /// <summary>
        /// Only the SSID from QueryConnectionSettings is kept, and no error is written into info.
        /// </summary>
        private void GetSSID(ref HotspotInfo info)
        {
            String ssid;
            QueryConnectionSettings(clientHandle, out ssid);
            info.ssid = ssid;
        }

        /// <summary>
        /// Clears the peer list, then calls the static Stop, which runs HealthCheck and force-stops
        /// the network, before force-starting it. Only the return code is checked; on failure info
        /// receives the reason.
        /// </summary>
        private void Start(ref HotspotInfo info)
        {
            ResetHotspotService();
            Stop();

            uint result; WLAN_HOSTED_NETWORK_REASON reason;
            result = WlanHostedNetworkForceStart(clientHandle, out reason, IntPtr.Zero);

            if (result != ERROR_SUCCESS)
            {
                info.error = (int)reason;
                info.message = reason.ToString();
            }
        }

        /// <summary>
        /// Only the return code is checked here, while Setup and ResetPwd also require a success
        /// reason.
        /// </summary>
        private void Stop(ref HotspotInfo info)
        {
            ResetHotspotService();
            uint result; WLAN_HOSTED_NETWORK_REASON reason;
            result = WlanHostedNetworkForceStop(clientHandle, out reason, IntPtr.Zero);

            if (result != ERROR_SUCCESS)
            {
                info.error = (int)reason;
                info.message = reason.ToString();
            }
        }

        /// <summary>
        /// Two native steps run in order: enable the hosted network, then write the connection
        /// settings and the key. A failed enable leaves SSID and key untouched. The key is written
        /// only if the settings write succeeded, and the final check looks at the reason from
        /// whichever call ran last.
        /// </summary>
        private void Setup(String ssid, ref HotspotInfo info)
        {
            ResetHotspotService();
            if (ssid == null)
            {
                ssid = GetDefaultSSID();
            }
            uint result; WLAN_HOSTED_NETWORK_REASON reason;
            // The bool is copied into unmanaged memory because the property API takes a pointer
            // and a size; the buffer is freed right after the call.
            IntPtr pBool = Marshal.AllocHGlobal(Marshal.SizeOf(true));
            Marshal.StructureToPtr(true, pBool, false);
            result = WlanHostedNetworkSetProperty(clientHandle, WLAN_HOSTED_NETWORK_OPCODE.wlan_hosted_network_opcode_enable, (uint)Marshal.SizeOf(true), pBool, out reason, IntPtr.Zero);
            Marshal.FreeHGlobal(pBool);

            if (result != ERROR_SUCCESS || reason != WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_success)
            {
                info.error = (int)reason;
                info.message = reason.ToString();
            }
            else
            {
                uint size = (uint)Marshal.SizeOf(typeof(WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS));
                IntPtr pConSettingsBuffer = Marshal.AllocHGlobal((int)size);
                WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS conSettings = new WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS();
                // Allows at most 100 peers; the SSID length is the string's character count.
                conSettings.dwMaxNumberOfPeers = 100;
                conSettings.hostedNetworkSSID.ucSSID = ssid;
                conSettings.hostedNetworkSSID.uSSIDLength = ssid.Length;
                Marshal.StructureToPtr(conSettings, pConSettingsBuffer, false);
                result = WlanHostedNetworkSetProperty(clientHandle, WLAN_HOSTED_NETWORK_OPCODE.wlan_hosted_network_opcode_connection_settings, size, pConSettingsBuffer, out reason, IntPtr.Zero);
                Marshal.FreeHGlobal(pConSettingsBuffer);

                if (result == ERROR_SUCCESS)
                {
                    // The secondary key is passed with a trailing NUL, and its length counts that
                    // NUL, here as in ResetPwd.
                    String pwd = hotspotDefaultPassword + '\0';
                    result = WlanHostedNetworkSetSecondaryKey(clientHandle, (uint)pwd.Length, pwd, true, true, out reason, IntPtr.Zero);
                }

                if (result != ERROR_SUCCESS || reason != WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_success)
                {
                    info.error = (int)reason;
                    info.message = reason.ToString();
                }
                else
                    info.error = 0;
            }
        }

        /// <summary>
        /// Fails with bad_parameters when no default password has been set; otherwise the hotspot
        /// key is set to the stored hashed password.
        /// </summary>
        private void ResetPwd(ref HotspotInfo info)
        {
            if (hotspotDefaultPassword == null)
            {
                info.error = (int)WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_bad_parameters;
                info.message = "reset password failed: password is null";
                return;
            }

            uint result; WLAN_HOSTED_NETWORK_REASON reason;
            String pwd = hotspotDefaultPassword + '\0';
            result = WlanHostedNetworkSetSecondaryKey(clientHandle, (uint)pwd.Length, pwd, true, true, out reason, IntPtr.Zero);

            if (result != ERROR_SUCCESS || reason != WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_success)
            {
                info.error = (int)reason;
                info.message = reason.ToString();
            }
            else
            {
                info.error = 0;
            }
        }

        /// <summary>
        /// The key is copied into info.password even when the query fails, and HealthCheck runs
        /// Setup whenever the password it receives is null.
        /// </summary>
        private void GetCurrentPassword(ref HotspotInfo info)
        {
            uint result; WLAN_HOSTED_NETWORK_REASON reason;
            uint keyLength; String key; Boolean isPassPhrase; Boolean isPersistent;
            result = WlanHostedNetworkQuerySecondaryKey(clientHandle, out keyLength, out key, out isPassPhrase, out isPersistent, out reason, IntPtr.Zero);

            if (result != ERROR_SUCCESS)
            {
                info.error = (int)reason;
                info.message = "query secondary key failed: " + reason.ToString();
            }
            info.password = key;
        }

        /// <summary>
        /// Clears only the in-memory peer list. It is called before start, stop and setup so peers
        /// from an earlier session do not linger, and join notifications rebuild the list.
        /// </summary>
        private void ResetHotspotService()
        {
            lock (joinedPeers) joinedPeers.Clear();
        }

        /// <summary>
        /// Returns DefaultSSID when one is set; otherwise it joins a fixed prefix to the local host
        /// name.
        /// </summary>
        private static string GetDefaultSSID()
        {
            if (DefaultSSID != null) { return DefaultSSID; }
            return "selteno@" + Dns.GetHostEntry("localhost").HostName;
        }

        /// <summary>
        /// The #id# token becomes six letters derived from the MAC address of the first interface
        /// that is up, so a machine gets the same password each run while that interface stays
        /// first. The MAC string is hashed with SHA-256 as UTF-16, and the 32 hash bytes fold into
        /// six slots by index modulo 6: slots 0 and 1 get six bytes, slots 2 to 5 five. A byte is
        /// skipped if adding it would pass 255, so a slot at 200 ignores a next 60 but takes a next
        /// 55.
        /// </summary>
        private static string HashPwd(string configuredPwd)
        {
            UnicodeEncoding uniEncoding = new UnicodeEncoding();
            SHA256Managed sha = new SHA256Managed();
            // FirstOrDefault picks the first interface reported as up, in the order the system
            // lists them.
            string mac = (from nic in NetworkInterface.GetAllNetworkInterfaces()
                          where nic.OperationalStatus == OperationalStatus.Up
                          select nic.GetPhysicalAddress().ToString()).FirstOrDefault();
            byte[] result = sha.ComputeHash(uniEncoding.GetBytes(mac));
            byte[] sum = new byte[6];
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < result.Length; i++)
            {
                if (sum[i % 6] + result[i] <= 255)
                {
                    sum[i % 6] += result[i];
                }
            }
            for (int i = 0; i < sum.Length; i++)
            {
                // Each folded byte picks one letter from a 21-letter alphabet by value modulo 21,
                // so the #id# token is always exactly six lowercase letters. For example a slot
                // value of 200 gives 200 % 21 = 11, the twelfth letter.
                s.Append("abcdefghkmnprstuvwxyz"[sum[i] % "abcdefghkmnprstuvwxyz".Length]);
            }
            return configuredPwd.Replace("#id#", s.ToString());
        }

        /// <summary>
        /// Reads the connection-settings property into a native buffer, copies out the SSID, frees
        /// the buffer and returns the value type reported by the API.
        /// </summary>
        private static WLAN_OPCODE_VALUE_TYPE QueryConnectionSettings(IntPtr handle, out string ssid)
        {
            uint len;
            IntPtr val;
            WLAN_OPCODE_VALUE_TYPE opcode;
            WlanHostedNetworkQueryProperty(handle, WLAN_HOSTED_NETWORK_OPCODE.wlan_hosted_network_opcode_connection_settings,
                                   out len, out val, out opcode, IntPtr.Zero);
            var settings =
                (WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS)Marshal.PtrToStructure(val,
                                                                                typeof(
                                                                                WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS));
            ssid = settings.hostedNetworkSSID.ucSSID;
            WlanFreeMemory(val);
            return opcode;
        }

        /// <summary>
        /// Called back by the WLAN service rather than on the caller's thread. For code 4096 the
        /// payload is read as a hosted-network state change and sent to the started, stopped,
        /// disabled or unavailable handler. For 4097 it is read as a peer state change, and 4098 is
        /// accepted and ignored. A payload is read only when its size and pointer are both nonzero.
        /// </summary>
        private void OnWlanNotification(ref WLAN_NOTIFICATION_DATA data, IntPtr context)
        {
            switch (data.notificationCode)
            {
                // see http://msdn.microsoft.com/en-gb/library/windows/desktop/dd440819.aspx
                case 4096:

                    if (data.dataSize > 0 && data.pData != IntPtr.Zero)
                    {
                        WLAN_HOSTED_NETWORK_STATE_CHANGE change =
                            (WLAN_HOSTED_NETWORK_STATE_CHANGE)Marshal.PtrToStructure(data.pData,
                                typeof(WLAN_HOSTED_NETWORK_STATE_CHANGE));
                        switch (change.NewState)
                        {
                            case WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_active:
                                OnHostedNetworkStarted();
                                break;

                            case WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_idle:
                                OnHostedNetworkStopped();
                                break;

                            case WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_unavailable:

                                // Losing the network while it was active is reported as disabled;
                                // reaching unavailable from any other state is reported as
                                // unavailable.
                                if (change.OldState == WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_active)
                                {
                                    OnHostedNetworkDisabled();
                                }
                                else
                                {
                                    OnHostedNetworkUnavailable();
                                }
                                break;
                        }
                    }
                    break;

                case 4097:
                    if (data.dataSize > 0 && data.pData != IntPtr.Zero)
                    {
                        WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE change = (WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE)Marshal.PtrToStructure(data.pData, typeof(WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE));

                        // Authenticated peers are added, peers moving to the invalid state are
                        // removed, and any other state only raises a generic peer message.
                        if (change.NewState.PeerAuthState == WLAN_HOSTED_NETWORK_PEER_AUTH_STATE.wlan_hosted_network_peer_state_authenticated)
                        {
                            OnPeerJoin(change.NewState);
                        }
                        else if (change.NewState.PeerAuthState == WLAN_HOSTED_NETWORK_PEER_AUTH_STATE.wlan_hosted_network_peer_state_invalid)
                        {
                            OnPeerLeave(change.NewState);
                        }
                        else
                        {
                            OnPeerOtherChange(change.reason);
                        }
                    }
                    else
                    {
                        // A peer notification without a payload is still reported, with an unknown
                        // reason.
                        OnPeerOtherChange(WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_unknown);
                    }
                    break;

                case 4098:
                    break;
            }
        }

        private void OnHostedNetworkStarted()
        {
            HotspotMessenger.Notify(HotspotMessenger.MESSAGE_TYPE.WLAN_HOSTED_NETWORK_EVENT_STARTED);
        }

        private void OnHostedNetworkStopped()
        {
            HotspotMessenger.Notify(HotspotMessenger.MESSAGE_TYPE.WLAN_HOSTED_NETWORK_EVENT_STOPPED);
        }

        private void OnHostedNetworkUnavailable()
        {
            HotspotMessenger.Notify(HotspotMessenger.MESSAGE_TYPE.WLAN_HOSTED_NETWORK_EVENT_UNAVAILABLE);
        }

        private void OnHostedNetworkDisabled()
        {
            HotspotMessenger.Notify(HotspotMessenger.MESSAGE_TYPE.WLAN_HOSTED_NETWORK_EVENT_DISABLED);
        }

        /// <summary>
        /// Adds without a duplicate check, so a MAC that joins twice without leaving appears twice.
        /// </summary>
        private void OnPeerJoin(WLAN_HOSTED_NETWORK_PEER_STATE state)
        {
            Peer joined = new Peer { macAddress = IPUtils.MacToString(state.PeerMacAddress) };
            logger.Debug(joined.macAddress + " join");
            lock (joinedPeers) joinedPeers.Add(joined);
        }

        /// <summary>
        /// Removes the first entry with a matching MAC. Breaking right after Remove ends the
        /// enumeration before the changed list is stepped again, which would otherwise throw. An
        /// unknown MAC changes nothing.
        /// </summary>
        private void OnPeerLeave(WLAN_HOSTED_NETWORK_PEER_STATE state)
        {
            string mac = IPUtils.MacToString(state.PeerMacAddress);
            lock (joinedPeers)
            {
                foreach (Peer peer in joinedPeers)
                {
                    if (peer.macAddress.Equals(mac))
                    {
                        joinedPeers.Remove(peer);
                        logger.Debug(mac + " leave");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The reason is not used; every such change produces the same generic message.
        /// </summary>
        private void OnPeerOtherChange(WLAN_HOSTED_NETWORK_REASON reason)
        {
            HotspotMessenger.Notify(HotspotMessenger.MESSAGE_TYPE.WLAN_HOSTED_NETWORK_EVENT_PEER_UNKNOWN);
        }

        /// <summary>
        /// Returns the IPv4 address of the first address-table row whose interface index appears in
        /// GetHotspotIPIndex, or null when none does. The first GetIpAddrTable call, made without a
        /// buffer, only obtains the required size; the second fills the allocated buffer, which is
        /// freed in finally.
        /// </summary>
        private static string GetHotspotIPFromIPTable()
        {
            int[] hotspotIPIndex = GetHotspotIPIndex();
            if (hotspotIPIndex.Length < 1) return null;

            IntPtr pBuffer = IntPtr.Zero;
            int buffer_size = 0;

            WlanApi.GetIpAddrTable(IntPtr.Zero, ref buffer_size, false);
            pBuffer = Marshal.AllocHGlobal(buffer_size);
            try
            {
                int ret = WlanApi.GetIpAddrTable(pBuffer, ref buffer_size, false);
                if (ret != ERROR_SUCCESS) throw new Win32Exception(ret);

                int rowSize = Marshal.SizeOf(typeof(MIB_IPADDRROW));
                // The table starts with a 32-bit row count followed by the rows.
                int rowNum = Marshal.ReadInt32(pBuffer);
                IntPtr rowBegin = pBuffer + sizeof(int);

                for (int i = 0; i < rowNum; i++)
                {
                    IntPtr pRow = rowBegin + i * rowSize;
                    MIB_IPADDRROW row = (MIB_IPADDRROW)Marshal.PtrToStructure(pRow, typeof(MIB_IPADDRROW));

                    // The address is stored in network byte order; converting to host order puts
                    // the first octet in the high byte, which IPToString prints first.
                    String ip = IPToString(IPAddress.NetworkToHostOrder(row._address));

                    foreach (int index in hotspotIPIndex)
                    {
                        if (row._index == index)
                        {
                            return ip;
                        }
                    }

                }
            }
            finally
            {
                if (pBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pBuffer);
                }
            }
            return null;
        }

        /// <summary>
        /// Collects the IPv4 interface indexes of adapters whose description contains the virtual
        /// miniport text, skipping adapters without IPv4. The result is empty when nothing matches,
        /// and GetHotspotIPFromIPTable then returns null at once.
        /// </summary>
        private static int[] GetHotspotIPIndex()
        {
            ArrayList indexarray = new ArrayList();

            NetworkInterface[] niArr = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface ni in niArr)
            {
                if (!ni.Supports(NetworkInterfaceComponent.IPv4))
                    continue;

                IPInterfaceProperties ipProps = ni.GetIPProperties();
                IPv4InterfaceProperties ipv4Props = ipProps.GetIPv4Properties();
                if (ipv4Props == null) continue;

                if (ni.Description.Contains("Microsoft Virtual WiFi Miniport Adapter"))
                {
                    indexarray.Add(ipv4Props.Index);
                }
            }

            int[] index = new int[indexarray.Count];
            indexarray.CopyTo(index);
            return index;
        }
        /// <summary>
        /// Prints the high byte first; for example 0x01020304 becomes 1.2.3.4.
        /// </summary>
        private static string IPToString(int ipaddr)
        {
            return string.Format("{0}.{1}.{2}.{3}", (ipaddr >> 24) & 0xff, (ipaddr >> 16) & 0xff, (ipaddr >> 8) & 0xff, ipaddr & 0xff);
        }

        /// <summary>
        /// Blocks until a key is pressed on the console, without echoing it.
        /// </summary>
        private static void waitForKey()
        {
            Console.Write("\nPress any key to exit . . . ");
            Console.ReadKey(true);
        }

        /// <summary>
        /// Logs nothing for success, the fixed no-option text for no_options and the reason name
        /// for anything else.
        /// </summary>
        private static void printErr(WLAN_HOSTED_NETWORK_REASON reason)
        {
            if (reason == WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_no_options)
            {
                logger.Debug("ERROR:" + ERR_NO_OPTION);
            }
            else if (reason != WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_success)
            {
                logger.Debug("ERROR:" + reason);
            }
        }

        /// <summary>
        /// True when any 802.11 adapter has an IPv4 address equal to DEFAULT_IP; every adapter is
        /// still scanned after a match.
        /// </summary>
        private static bool isDefaultIP()
        {
            bool isDefaultIP = false;
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                {
                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            isDefaultIP = isDefaultIP || ip.Address.ToString().Equals(DEFAULT_IP);
                        }
                    }
                }
            }
            return isDefaultIP;
        }


        /// <summary>
        /// Maps DefaultPort to a two-letter code, with one of two codes per port depending on
        /// isDefaultIP. For example, port 18447 gives eo when a wireless adapter holds DEFAULT_IP
        /// and ep otherwise. hotspotDefaultPort must be set before this is called.
        /// </summary>
        private static string getPrefix()
        {
            if (isDefaultIP())
            {
                if (hotspotDefaultPort.Equals("8447"))
                {
                    return "em";
                }
                else if (hotspotDefaultPort.Equals("18447"))
                {
                    return "eo";
                }
                else if (hotspotDefaultPort.Equals("28447"))
                {
                    return "eq";
                }
                else if (hotspotDefaultPort.Equals("38447"))
                {
                    return "es";
                } else if (hotspotDefaultPort.Equals("48447"))
                {
                    return "eu";
                }
            }

            // Reached when no wireless adapter has DEFAULT_IP, or when one does but the port
            // matched none of the cases above.
            if (hotspotDefaultPort.Equals("8447"))
            {
                return "en";
            } else if (hotspotDefaultPort.Equals("18447"))
            {
                return "ep";
            }
           else if (hotspotDefaultPort.Equals("28447"))
            {
                return "er";
            } else if (hotspotDefaultPort.Equals("38447"))
            {
                return "et";
            }
            else if (hotspotDefaultPort.Equals("48447"))
            {
                return "ev";
            }
            // An unknown port yields this text instead of a code; isDefaultIP is evaluated again,
            // so it shows the current adapter state.
            return "error: DefaultIP " +isDefaultIP() + "@" + hotspotDefaultPort; 
        }

    }
}
