/*
 * Gives each test its own copy of the built program and of the files it reads, then runs it and
 * watches it. The constructor copies the build output into a fresh temporary folder, writes the
 * adapter file and turns off setup in the copied config. Start writes the Registry dictionary to
 * disk, launches the program through a runner with environment variables pointing at that folder's
 * files, and collects stdout and stderr into one buffer. WaitFor and Until poll that buffer, Stop
 * ends the program through its console, Get queries its HTTP service on Port, and Dispose kills it
 * and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A temporary place for one run of the programs: a copy of the build output, its own registry,
    /// adapter file, firewall rules file and a free service port.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Four folders up from the test output folder, where the BribeVio build output and the
        /// stubs folder are looked up.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "hotspot-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort();
        public readonly Dictionary<string, object> Registry = new Dictionary<string, object>();
        private readonly StringBuilder output = new StringBuilder();
        private Process process;

        public Host(string adapter = "")
        {
            // CreateDirectory also creates Dir here, so this copy must come before the Adapter
            // write below, which needs Dir to exist.
            CopyDirectory(Path.Combine(Root, "BribeVio/bin/Debug/net48"), Bin);
            Adapter = adapter;
            // Only held in memory until Start writes it, so a test can change Registry entries at
            // any point before Start.
            Registry["HotspotWindowsServicePort"] = Port;
            Config("setup", "false");
        }

        /// <summary>Reads a setting of the copy's BribeVio.exe.config, or sets it when a value is given.</summary>
        public string Config(string key, string value = null)
        {
            string file = Path.Combine(Bin, "BribeVio.exe.config");
            var config = XDocument.Load(file);
            // Takes the first add element whose key matches, and throws InvalidOperationException
            // if none does.
            var setting = config.Descendants("add").First(e => (string)e.Attribute("key") == key).Attribute("value");
            if (value != null)
            {
                setting.Value = value;
                config.Save(file);
            }
            return setting.Value;
        }

        public string Bin { get { return Path.Combine(Dir, "bin"); } }
        public string Adapter
        {
            get { return File.ReadAllText(Path.Combine(Dir, "adapter.txt")); }
            set { File.WriteAllText(Path.Combine(Dir, "adapter.txt"), value); }
        }
        public string Output { get { lock (output) return output.ToString(); } }
        /// <summary>The program's user and system time so far, in clock ticks (a hundredth of a second).</summary>
        public long CpuTicks { get { return File.ReadAllText("/proc/" + process.Id + "/stat").Split(' ').Skip(13).Take(2).Sum(long.Parse); } }
        public string Url { get { return "http://localhost:" + Port + "/hotspot"; } }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped so the program can
            // bind it later.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (string folder in Directory.GetDirectories(from))
            {
                CopyDirectory(folder, Path.Combine(to, Path.GetFileName(folder)));
            }
        }

        /// <summary>Mono's registry keeps the values of a key in values.xml under its lower-cased path.</summary>
        public string RegistryFile
        {
            get { return Path.Combine(Dir, "registry/LocalMachine/software/norvofen/seltenooffline/values.xml"); }
        }

        private void WriteRegistry()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RegistryFile));
            // Int values are typed int and any other value is written as string through its
            // ToString.
            File.WriteAllText(RegistryFile, "<values>" + string.Concat(Registry.Select(v => string.Format(
                "<value name=\"{0}\" type=\"{1}\">{2}</value>", v.Key, v.Value is int ? "int" : "string", v.Value))) + "</values>");
        }

        /// <summary>Starts a program of the build output (BribeVio.exe unless named) with these arguments, as the README does.</summary>
        public Host Start(string arguments, string runner = "mono", string exe = "BribeVio.exe")
        {
            WriteRegistry();
            lock (output) output.Clear();
            // The added space guarantees two parts: "mono" gives "mono" and "", and "mono --debug"
            // gives "mono" and "--debug ", so the program path always follows the runner's own
            // arguments.
            string[] command = (runner + " ").Split(new[] { ' ' }, 2);
            var info = new ProcessStartInfo(command[0], command[1] + Path.Combine(Bin, exe) + " " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Dir
            };
            // Points the program at this Host's files, so runs never share a registry, adapter
            // file or rules file.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["WIFI_ADAPTER"] = Path.Combine(Dir, "adapter.txt");
            info.EnvironmentVariables["NETSH_RULES"] = Path.Combine(Dir, "netsh-rules.txt");
            // Puts the repository's stubs folder first on the Unix-style PATH, so its programs are
            // found before system ones.
            info.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            process = Process.Start(info);
            // One handler serves both streams, so they interleave in arrival order; the lock
            // guards against both events firing at once.
            DataReceivedEventHandler append = (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return this;
        }

        /// <summary>Waits until the output holds the text.</summary>
        public void WaitFor(string text, int seconds = 30)
        {
            Until(() => Output.Contains(text), seconds, () => "no '" + text + "' in:\n" + Output);
        }

        public static void Until(Func<bool> condition, int seconds, Func<string> message)
        {
            // Checks the condition every 200 ms and fails the test with the message once the
            // deadline has passed.
            for (var end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(200))
            {
                Assert.True(DateTime.Now < end, message());
            }
        }

        /// <summary>Waits for the program to end and returns its exit code.</summary>
        public int Exit(int seconds = 30)
        {
            Assert.True(process.WaitForExit(seconds * 1000), "still running:\n" + Output);
            // The wait without a timeout also lets the asynchronous output reading finish, so
            // Output is complete after Exit.
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>Presses ENTER in the console and waits for the end.</summary>
        public void Stop()
        {
            process.StandardInput.WriteLine();
            // The program prints ::stopped after ENTER; Exit then also checks that it really ends.
            WaitFor("::stopped");
            Exit();
        }

        /// <summary>GETs a route of the service and returns the JSON answer as dictionaries and lists.</summary>
        public dynamic Get(string route)
        {
            using (var client = new WebClient())
            {
                string json = client.DownloadString(Url + route);
                // An empty body or "null" gives null; otherwise JSON objects come back as
                // dictionaries keyed by string.
                return json.Length == 0 || json == "null" ? null : new JavaScriptSerializer().DeserializeObject(json);
            }
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited)
            {
                process.Kill();
            }
            try
            {
                // An IOException, such as a file still held open, is ignored and leaves the folder
                // behind.
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
