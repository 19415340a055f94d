/*
 * Runs a WCF host for CaltaVan.Service as a Windows service, and from the command line installs
 * it, uninstalls it or runs it in a console. Main parses the arguments into static fields. Install
 * and Uninstall later read these fields when they register the service through ProjectInstaller
 * and add or delete a netsh firewall rule. OnStart reads the port, password, SSID template and
 * force flag from the registry, falls back to app settings, hands the values to the service
 * object, opens the host and creates the process kept in Hotspot.pythonProcess. OnStop tears these
 * down and then shuts down log4net.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.ServiceProcess;
using System.Collections;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using Microsoft.Win32;
using CaltaVan;

namespace BribeVio
{
    /// <summary>
    /// Serves both as the service process and as the command-line tool: the static members handle
    /// installation from Main, while the instance members run only inside the service or
    /// RunInConsole.
    /// </summary>
    public class BribeVio : ServiceBase
    {
        /// <summary>
        /// The service's name: InitializeComponent gives it to the service, ProjectInstaller
        /// registers it and IsInstalled looks the service up by it.
        /// </summary>
        public const string SeltenoServiceHostName = "BribeVio";
        private const string REG_ROOT = "HKEY_LOCAL_MACHINE";
        private const string REG_SUB_KEY = "\\SOFTWARE\\norvoFen\\selteNoOffline";
        /// <summary>
        /// Full key path in the form Registry.GetValue expects, root name included. GetValue
        /// returns null when the key or a value under it is missing, and each reader below turns
        /// that into a default or an exception.
        /// </summary>
        private const string REG_KEY_NAME = REG_ROOT + REG_SUB_KEY;
        /// <summary>
        /// Value names under REG_KEY_NAME that OnStart reads; Main also reads the port during
        /// install when no serviceport= is given.
        /// </summary>
        private const string REG_NAME_SERVICE_PORT = "HotspotWindowsServicePort";
        private const string REG_NAME_FORCE_HOTSPOT_MODE = "ForceHotspotMode";
        private const string REG_NAME_HOTSPOT_SSID_TEMPLATE = "HotspotWindowsServiceSSIDTemplate";
        private const string REG_NAME_HOTSPOT_PASSWORD_TEMPLATE = "HotspotWindowsServicePasswordTemplate";
        private const string REG_NAME_PATH = "PathHotspot";
        private const string REG_PYTHON_ROOT = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Python\\PythonCore\\2.7\\InstallPath";
        private const string REG_PYTHON_64_ROOT = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Python\\PythonCore\\2.7\\InstallPath";

        /// <summary>
        /// Kept across OnStart calls so that a host left from an earlier start can be closed before
        /// a new one is built; OnStop closes it and sets it back to null.
        /// </summary>
        private ServiceHost serviceHost;
        private CaltaVan.Service seltenoHotspotService;
        /// <summary>
        /// Held so OnStop can close the log file explicitly before shutting down the log4net
        /// repository.
        /// </summary>
        private FileAppender fileAppender;
        private ILog logger = LogManager.GetLogger("host");

        public BribeVio()
        {
            // Configures logging and sets ServiceName; both the service path and the console path
            // create an instance, so both go through here.
            InitializeComponent();
        }

        public static int Main(string[] args)
        {
            // Flags are ORed, so their order in args doesn't matter, except removefirewall, which
            // is only honored when uninstall came earlier: "uninstall removefirewall" sets it,
            // "removefirewall uninstall" leaves it false.
            bool install = false, uninstall = false, testing = false, help = false;
            foreach (string parameter in args)
            {
                removeFirewall |= (uninstall && parameter.StartsWith("removefirewall"));
                install |= parameter.Equals("install");
                uninstall |= parameter.Equals("uninstall");
                testing |= parameter.Equals("test");
                help |= parameter.Equals("help");
                // Key=value options go into static fields for Install to read; a repeated option
                // keeps its last value.
                if (parameter.StartsWith("serviceport="))
                {
                    servicePort = parameter.Substring("serviceport=".Length);
                }
                else if (parameter.StartsWith("allowport="))
                {
                    seltenoApplicationPort = parameter.Substring("allowport=".Length);
                }
                else if (parameter.StartsWith("allowprogram="))
                {
                    seltenoApplicationPath = parameter.Substring("allowprogram=".Length);
                }
                else if (parameter.StartsWith ("hotspotpassword="))
                {
                    hotspotPassword = parameter.Substring ("hotspotpassword=".Length );
                }
            }
            // Modes are checked in a fixed priority (help, test, install, uninstall), so "install
            // test" runs console mode; with none of these words the process runs under the service
            // control manager.
            if (help)
            {
                Console.WriteLine ("\n++++++++++ Usage 1: install as service ++++++++++\n");
                Console.WriteLine ("BribeVio install serviceport=1339 allowport=1337 allowprogram=C:\\selteno\\xxx.exe");
                Console.WriteLine ("serviceport (optional): the port the service should be listening. Default: 1339");
                Console.WriteLine ("allowport (optional): the port (selteno web server port) should be allowed in firewall rule. Default: all ports are allowed");
                Console.WriteLine ("allowprogramm (optional): the program (selteno web server) which should be allowed in firewall rule. Default all programs will be allowed");
                Console.WriteLine ("\n++++++++++ Usage 2: uninstall the service ++++++++++\n");
                Console.WriteLine ("BribeVio uninstall");
                Console.WriteLine ("\n++++++++++ Usage 3: Start service in Console without to install it as service ++++++++++\n");
                Console.WriteLine ("BribeVio test");
            }
            else if (testing)
            {
                RunInConsole();
            }
            else if (install)
            {
                try
                {
                    if (servicePort != null)
                    {
                        //test parameter
                        Convert.ToInt32(servicePort);
                        // The Convert.ToInt32 call above only validates: a non-numeric serviceport
                        // throws FormatException, and the catch returns -1. The port is written
                        // into baseAddress in the exe config, where OnStart reads it when the
                        // registry has no port.
                        var cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                        cfg.AppSettings.Settings["baseAddress"].Value = "http://localhost:" + servicePort + "/hotspot";
                        // hotspotpassword= is saved only on this branch, that is, only together
                        // with serviceport=.
                        if (hotspotPassword != null)
                        {
                            cfg.AppSettings.Settings["hotspotPassword"].Value = hotspotPassword;
                        }
                        cfg.Save(ConfigurationSaveMode.Modified);
                    }
                    else
                    {
                        // A missing value makes GetValue return null, so the unboxing cast throws
                        // and install stops with "Invalid port" and -1; a string-typed value
                        // throws InvalidCastException the same way.
                        int port = (int) Microsoft.Win32.Registry.GetValue(REG_KEY_NAME, REG_NAME_SERVICE_PORT, null);
                        var cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                        cfg.AppSettings.Settings["baseAddress"].Value = "http://localhost:" + port + "/hotspot";
                        cfg.Save(ConfigurationSaveMode.Modified);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Invalid port: " + ex.Message);
                    return -1;
                }
                // Runs only after the config is saved, so the service that ProjectInstaller starts
                // right after installation sees the new baseAddress.
                Install();
            }
            else if (uninstall)
            {
                Uninstall();
            }
            else
            {
                ServiceBase.Run(new ServiceBase[] { new BribeVio() });
            }
            // Install and Uninstall print their own errors and don't pass them back, so these
            // modes return 0 even when they fail.
            return 0;
        }

        private static void RunInConsole()
        {
            // Drives the same OnStart/OnStop pair as the service, without the service control
            // manager; OnStart ignores its null args.
            BribeVio service = new BribeVio();
            Console.WriteLine(string.Format("{0}::starting...", service.GetType().FullName));
            service.OnStart(null);
            Console.WriteLine(string.Format("{0}::ready (ENTER to exit)", service.GetType().FullName));
            // Blocks until ENTER. OnStop then shuts down log4net, so nothing is logged after it.
            Console.ReadLine();
            service.OnStop();
            Console.WriteLine(string.Format("{0}::stopped", service.GetType().FullName));
        }

        private void InitializeComponent()
        {
            PatternLayout patternLayout = new PatternLayout();
            patternLayout.ConversionPattern = "%-13logger %-6level [%thread] %utcdate - %message%newline";
            patternLayout.ActivateOptions();
            fileAppender = new FileAppender();
            fileAppender.File = "hotspot.log"; // this configure the name of the hotspot log file and the location relative to the service execution directory (%windir%\system32 by default)
            fileAppender.Layout = patternLayout;
            fileAppender.ImmediateFlush = true;
            fileAppender.LockingModel = new FileAppender.MinimalLock(); // this allows the file to be accessed even when trying to use it
            fileAppender.ActivateOptions();
            ConsoleAppender consoleAppender = new ConsoleAppender();
            consoleAppender.Layout = patternLayout;
            consoleAppender.ActivateOptions();
            var appenders = new IAppender[] { fileAppender, consoleAppender };
            BasicConfigurator.Configure(appenders);
            ServiceName = SeltenoServiceHostName;
            logger.Debug("InitializeComponent");
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        protected override void OnStart(string[] args)
        {
            logger.Debug("OnStart");
            logger.Debug("Windows version " + Environment.OSVersion);
            // force close in case the service is still running
            if (serviceHost != null)
            {
                serviceHost.Close();
            }
            // A new service object is built on each start, so settings from an earlier start are
            // not carried over.
            seltenoHotspotService = new CaltaVan.Service();
            string baseAddress = null;
            string defaultPassword = null;
            string ssidTemplate = null;
            bool forceHotspotMode = false;
            try
            {
                // Convert.ToBoolean(null) returns false, so a missing value leaves the flag off
                // without reaching the catch. A DWORD 1 gives true, while a string such as "1"
                // throws FormatException and is only logged.
                object forceValue = Microsoft.Win32.Registry.GetValue(REG_KEY_NAME, REG_NAME_FORCE_HOTSPOT_MODE, null);
                forceHotspotMode = Convert.ToBoolean(forceValue);
            }
            catch (Exception ex)
            {
                logger.Debug(ex.Message + " => forcehotspotmode not set");
            }
            // Passed to SetHotspotDefaultPort when the registry has no port. In that case
            // baseAddress comes from app settings, and its port is not parsed back into this
            // variable.
            int port = 8447;
            try
            {
                // baseAddress is set only when the cast succeeds; a null or non-DWORD value throws
                // and leaves it null for the settings fallback below.
                port = (int) Microsoft.Win32.Registry.GetValue(REG_KEY_NAME, REG_NAME_SERVICE_PORT, null);
                baseAddress = "http://localhost:" + port + "/hotspot";
            }
            catch (Exception ex)
            {
                logger.Debug(ex.Message + " => Set service port from settings file");
            }
            try
            {
                // ToString on a null result throws, so a missing value lands in the catch and
                // defaultPassword stays null.
                defaultPassword = Microsoft.Win32.Registry.GetValue(REG_KEY_NAME, REG_NAME_HOTSPOT_PASSWORD_TEMPLATE, null).ToString();
            }
            catch (Exception ex)
            {
                logger.Debug(ex.Message + " => Set default hotspot password from settings file!");
            }
            try
            {
                ssidTemplate = Microsoft.Win32.Registry.GetValue(REG_KEY_NAME, REG_NAME_HOTSPOT_SSID_TEMPLATE, null).ToString();
            }
            catch (Exception ex)
            {
                logger.Debug(ex.Message + " => Set default ssid internal");
            }
            // Registry values win and app settings fill only the gaps; the SSID template and the
            // force flag have no settings fallback.
            if (baseAddress == null)
            {
                baseAddress = ConfigurationManager.AppSettings["baseAddress"];
            }
            if (defaultPassword == null)
            {
                defaultPassword = ConfigurationManager.AppSettings["hotspotPassword"];
            }
            // The Uri constructor throws if baseAddress is still null or malformed; this happens
            // before the helper process exists, so there is nothing to kill yet.
            serviceHost = new ServiceHost(seltenoHotspotService, new Uri[] { new Uri(baseAddress) });
            seltenoHotspotService.SetHotspotDefaultPassword(defaultPassword);
            seltenoHotspotService.SetHotspotDefaultPort(port.ToString());
            seltenoHotspotService.SetForceHotspotMode(forceHotspotMode);
            Hotspot.initWifiDirect();
            logger.Debug("URI=" + baseAddress);
            if (ssidTemplate != null)
            {
                seltenoHotspotService.SetHotspotDefaultSSID(ssidTemplate);
            }
            // Created before the host opens, so any failure from here on must end this process,
            // which is what the catch below does.
            Hotspot.pythonProcess = Hotspot.createPythonProcess();
            try
            {
                serviceHost.Open();
                // One-time setup: Setup runs once the host is open, and the setting is then saved
                // as "false" so later starts skip it. Only the exact string "true" triggers it.
                if ("true".Equals(ConfigurationManager.AppSettings["setup"]))
                {
                    seltenoHotspotService.Setup(null);
                    var cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    cfg.AppSettings.Settings["setup"].Value = "false";
                    cfg.Save(ConfigurationSaveMode.Modified);
                }
            }
            catch (Exception)
            {
                // OnStop does not run after a failed start, so the helper process ends here.
                if (Hotspot.pythonProcess != null && !Hotspot.pythonProcess.HasExited)
                {
                    Hotspot.pythonProcess.Kill();
                }
                // Rethrowing makes the start fail as seen by the service control manager.
                throw;
            }
        }

        protected override void OnStop()
        {
            logger.Debug("OnStop");
            // The host closes first so that no calls reach the service object while it is being
            // stopped.
            if (serviceHost != null)
            {
                serviceHost.Close();
                serviceHost = null;
            }
            if (seltenoHotspotService != null)
            {
                seltenoHotspotService.Stop();
                seltenoHotspotService = null;
            }
            // HasExited is checked because Kill throws on a process that has already ended.
            if (Hotspot.pythonProcess != null && !Hotspot.pythonProcess.HasExited)
            {
                Hotspot.pythonProcess.Kill();
            }
            // Failures here are only logged, so the logger shutdown below still runs.
            try
            {
                Hotspot.StopWifiDirect();
            }
            catch (Exception ex)
            {
                logger.Debug(ex.ToString());
            }
            logger.Debug("Logger shutdown");
            // Logging ends last; after these two calls nothing more reaches hotspot.log.
            fileAppender.Close();
            logger.Logger.Repository.Shutdown();
        }

        private static void Install()
        {
            // An existing registration is removed first. Uninstall swallows its own errors, so a
            // failed removal shows up as a failure of the install below.
            if (IsInstalled()) Uninstall();
            try
            {
                Console.WriteLine("Start to install BribeVio");
                // AssemblyInstaller runs each RunInstaller(true) class in this assembly, here
                // ProjectInstaller. Install and Commit share savedState so that Rollback can undo
                // a partial install.
                using (AssemblyInstaller installer = new AssemblyInstaller(typeof(BribeVio).Assembly, null))
                {
                    IDictionary savedState = new Hashtable();
                    installer.UseNewContext = true;
                    try
                    {
                        installer.Install(savedState);
                        installer.Commit(savedState);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex.Message);
                        try
                        {
                            installer.Rollback(savedState);
                        }
                        catch (Exception exr)
                        {
                            Console.Error.WriteLine(exr.StackTrace);
                        }
                        // The rethrow reaches the outer catch, so a failed install adds no
                        // firewall rule.
                        throw;
                    }
                }
                // Without allowport= and allowprogram= the rule allows all ports and programs.
                Firewall("add rule name=\"" + SeltenoServiceHostName + "\" dir=in action=allow"
                    + (seltenoApplicationPort != null ? " protocol=TCP localport=" + seltenoApplicationPort : "")
                    + (seltenoApplicationPath != null ? " program=\"" + seltenoApplicationPath + "\"" : ""));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }

        private static void Firewall(string rule)
        {
            // Runs netsh synchronously and ignores its exit code. For example, Install with
            // allowport=1337 and allowprogram=C:\x.exe passes: add rule name="BribeVio" dir=in
            // action=allow protocol=TCP localport=1337 program="C:\x.exe".
            Process.Start(new ProcessStartInfo("netsh", "advfirewall firewall " + rule) { UseShellExecute = false }).WaitForExit();
        }

        /// <summary>
        /// Uses the same installer set as Install. On failure it rolls back and rethrows to the
        /// outer catch, which prints the message and skips deleting the firewall rule.
        /// </summary>
        private static void Uninstall()
        {
            try
            {
                Console.WriteLine("Start to uninstall BribeVio");
                using (AssemblyInstaller installer = new AssemblyInstaller(typeof(BribeVio).Assembly, null))
                {
                    IDictionary savedState = new Hashtable();
                    installer.UseNewContext = true;
                    try
                    {
                        installer.Uninstall(savedState);
                    }
                    catch
                    {
                        try
                        {
                            installer.Rollback(savedState);
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine(ex.StackTrace);
                        }
                        throw;
                    }
                }
                // True only when Main saw removefirewall after uninstall; otherwise the firewall
                // rule stays in place.
                if (removeFirewall)
                {
                    Firewall("delete rule name=\"" + SeltenoServiceHostName + "\"");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }

        private static bool IsInstalled()
        {
            // ServiceController.Status throws InvalidOperationException for an unregistered name,
            // so any exception here counts as not installed.
            using (ServiceController controller = new ServiceController(SeltenoServiceHostName))
            {
                try
                {
                    ServiceControllerStatus status = controller.Status;
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Filled by Main from the command line and read by Install and Uninstall; null means the
        /// option was not given.
        /// </summary>
        private static string servicePort = null;
        public static string seltenoApplicationPort = null;
        public static bool removeFirewall = false;
        public static string seltenoApplicationPath = null;
        public static string hotspotPassword = null;
    }

    /// <summary>
    /// RunInstaller(true) is what lets AssemblyInstaller in Install and Uninstall find this class.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private readonly ServiceProcessInstaller serviceProcessInstaller;
        private readonly ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            serviceProcessInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();
            // Service will run under system account
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            // Must equal the ServiceName set in BribeVio.InitializeComponent so that the
            // registration, IsInstalled and the running service agree.
            serviceInstaller.ServiceName = BribeVio.SeltenoServiceHostName;
            serviceInstaller.DisplayName = "selteNo hotspot service";
            serviceInstaller.Description = "This selteNo service could be used to start and stop windows hosted network (hotspot)";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            // Subscribe to the AfterInstall event, that could be used,
            // to start the service right after the installation
            serviceInstaller.AfterInstall += AfterInstallEventHandler;
            // Install runs the two installers in this order and Uninstall runs them in reverse.
            Installers.AddRange(new Installer[] { serviceProcessInstaller, serviceInstaller });
        }

        private void AfterInstallEventHandler(object sender, InstallEventArgs e)
        {
            using (ServiceController sc = new ServiceController(serviceInstaller.ServiceName))
            {
                // Only requests the start and doesn't wait for OnStart, so OnStart runs with the
                // config that Main saved before calling Install.
                sc.Start();
            }
        }
    }
}
