/*
 * Exposes hotspot and Wi-Fi Direct control as a single-instance WCF service, forwarding each
 * operation to static Hotspot methods. Most query and control calls log the route and the
 * JSON-serialized result. They turn exceptions into a result with error -1 and the stack trace
 * instead of throwing. The Wi-Fi Direct start, stop, activate and deactivate calls rethrow
 * instead, and the setters and peer queries have no handler.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Web;
using System.ServiceModel;
using System.Web.Script.Serialization;

namespace CaltaVan
{
    /// <summary>
    /// Single means one Service object serves every call, so the logger and serializer are shared
    /// by all requests.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class Service : IService
    {
        private readonly ILog logger = log4net.LogManager.GetLogger("service");

        /// <summary>
        /// Used only to render results for the debug log.
        /// </summary>
        private JavaScriptSerializer ser = new JavaScriptSerializer();
        public HotspotInfo RequireHotspot()
        {
            logger.Debug("/requirehotspot");
            try
            {
                HotspotInfo res = Hotspot.RequireHotspot();
                // Serialization happens inside the try, so if it throws, the caller gets an error
                // even though the hotspot call succeeded.
                logger.Debug("/requirehotspot returns "+ser.Serialize(res));
                return res;
            } catch(Exception e)
            {
                return makeError(e);
            }
        }
        

        public void DeactivateWifiDirect()
        {
            // The stop runs before the flag is cleared, so the flag stays set if stopping throws.
            StopWifiDirect();
            Hotspot.setWifiDirectActive(false);
        }

        public void ActivateWifiDirect()
        {
            // Setting the flag first and clearing it on failure leaves it false after a failed
            // start; the exception still reaches the caller.
            Hotspot.setWifiDirectActive(true);
            try
            {
                StartWifiDirect();
            }
            catch (Exception)
            {
                Hotspot.setWifiDirectActive(false);
                throw;
            }
        }

        public HotspotInfo GetAllInfos()
        {
            logger.Debug("/allinfos");
            try
            {
                HotspotInfo res = Hotspot.GetAllInfos();
                logger.Debug("/allinfos returns " + ser.Serialize(res));
                return res;
            }
            catch (Exception e)
            {
                return makeError(e);
            }
        }

        public HotspotInfo makeError(Exception exp)
        {
            logger.Error(exp.Message + ":" + exp.StackTrace);
            // Error -1 marks failure; the exception message goes only to the log, while the client
            // receives just the stack trace.
            return new HotspotInfo() { error = -1, trace = exp.StackTrace };
        }

        public HotspotInfo Start()
        {
            logger.Debug("/start");
            try
            {
                HotspotInfo res = Hotspot.Start();
                logger.Debug("/start returns " + ser.Serialize(res));
                return res;
            }
            catch (Exception e)
            {
                return makeError(e);
            }
        }

        public HotspotInfo SetupWifiDirectID(string wifidirectid, string wifidirectname)
        {
            logger.Debug("/wifidirect/setup?id=" + wifidirectid + "&name="+wifidirectname);
            try
            {
                Hotspot.SetupWifiDirectID(wifidirectid, wifidirectname);
            }
            catch (Exception e)
            {
                return makeError(e);
            }
            // Null on success, so clients tell success from failure by an empty result versus
            // error -1.
            return null;
        }


        public HotspotInfo TerminateConnection()
        {
            logger.Debug("/wifidirect/terminate");
            try
            {
                Hotspot.terminateConnection();
            }
            catch (Exception e)
            {
                return makeError(e);
            }
            return null;
        }


        public void StopWifiDirect()
        {
            logger.Debug("/wifidirect/stop");
            try
            {
                Hotspot.StopWifiDirect();
            }
            catch (Exception e)
            {
                // Logged at Debug and rethrown, so WCF turns the exception into a fault for the
                // client.
                logger.Debug(e.StackTrace);
                throw;
            }
        }

        public void StartWifiDirect()
        {
            logger.Debug("/wifidirect/start");
            try
            {
                Hotspot.StartWifiDirect();
            }
            catch (Exception e)
            {
                logger.Debug(e.StackTrace);
                throw;
            }
        }

        public WifiDirectInfo GetWifiDirectInfo()
        {
            logger.Debug("/wifidirect/status");
            try
            {
                WifiDirectInfo res = Hotspot.GetWifiDirectInfo();
                logger.Debug("/wifidirect/status returns " + ser.Serialize(res));
                return res;
            }
            catch (Exception e)
            {
                // Builds the same error shape as makeError, by hand, because makeError returns a
                // HotspotInfo and not a WifiDirectInfo.
                logger.Error("/wifidirect/status error " + e.Message + ":" + e.StackTrace);
                WifiDirectInfo res = new WifiDirectInfo();
                res.error = -1;
                res.trace = e.StackTrace;
                return res;
            }
        }
        public HotspotInfo Stop()
        {
            logger.Debug("/stop");
            try
            {
                HotspotInfo res = Hotspot.Stop();
                logger.Debug("/stop returns " + ser.Serialize(res));
                return res;
            }
            catch (Exception e)
            {
                return makeError(e);
            }
        }
        public HotspotInfo Setup(string ssid)
        {
            logger.Debug("/setup?ssid=" + ssid);
            try
            {
                HotspotInfo res = Hotspot.Setup(ssid);
                logger.Debug("/setup returns " + ser.Serialize(res));
                return res;
            }
            catch (Exception e)
            {
                return makeError(e);
            }
        }

        public void SetHotspotDefaultPassword(string pwd)
        {
            // Only the route is logged, not the password itself.
            logger.Debug("/setpwd");
            Hotspot.HotspotDefaultPassword = pwd;
        }

        public void SetHotspotDefaultSSID(string ssid)
        {
            logger.Debug("SetHotspotDefaultSSID ssid=" + ssid);
            Hotspot.DefaultSSID = ssid;
        }

        public void SetForceHotspotMode(bool forceHotspotMode)
        {
            logger.Debug("SetForceHotspotMode forceHotspotMode=" + forceHotspotMode);
            Hotspot.ForceHotspotMode = forceHotspotMode;
        }

        public void SetHotspotDefaultPort(string port)
        {
            logger.Debug("SetHotspotDefaultPort port=" + port);
            Hotspot.DefaultPort = port;
        }

        public void ResetHotspotPassword()
        {
            logger.Debug("/resetpwd");
            Hotspot.ResetHotspotPassword();
        }

        public  List<Peer> GetPeers()
        {
            logger.Debug("/GetPeers");
            // No try/catch here, so a failure in Hotspot.GetPeers or in serializing its result
            // reaches WCF as a fault.
            List<Peer> res = Hotspot.GetPeers();
            logger.Debug("/GetPeers returns " + ser.Serialize(res));
            return res;
        }

        public HotspotInfo GetConnectedPeersCount()
        {
            logger.Debug("/peersCount");
            // Also unguarded, so an exception here is not turned into an error -1 result.
            HotspotInfo res = Hotspot.GetJoinedPeersCount();
            logger.Debug("/peersCount returns " + ser.Serialize(res));
            return res;
        }
    }
}
