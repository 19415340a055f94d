// Stand-in for the Wi-Fi adapter itself: the plain text file named by the WIFI_ADAPTER environment
// variable (see README), read by the Windows Runtime and Managed Wifi API stand-ins. Without it
// there is no interface, no peer and no station.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StandIn
{
    public static class Adapter
    {
        private static readonly object fileLock = new object();

        private static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("WIFI_ADAPTER"); }
        }

        /// <summary>The fields (split on '|') of every line of the given kind.</summary>
        public static List<string[]> Read(string kind)
        {
            var result = new List<string[]>();
            lock (fileLock)
            {
                if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
                {
                    return result;
                }
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string text = line.Split('#')[0].Trim();
                    if (text.StartsWith(kind + " "))
                    {
                        result.Add(text.Substring(kind.Length + 1).Split('|').Select(f => f.Trim()).ToArray());
                    }
                }
            }
            return result;
        }

        /// <summary>Marks the peer with this id paired (1) or unpaired (0) in the file.</summary>
        public static void SetPaired(string id, bool paired)
        {
            lock (fileLock)
            {
                string[] lines = File.ReadAllLines(FilePath);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] fields = lines[i].Split('#')[0].Trim().Split('|');
                    if (fields.Length == 3 && fields[0].Trim() == "peer " + id)
                    {
                        lines[i] = "peer " + id + "|" + fields[1].Trim() + "|" + (paired ? "1" : "0");
                    }
                }
                File.WriteAllLines(FilePath, lines);
            }
        }
    }
}
