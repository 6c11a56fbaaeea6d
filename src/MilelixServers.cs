/*
 * The client's servers: the built-in ID and relay lists, the live lists fetched from the
 * server-list address, and the client's option files that may name other servers.
 * Settings: "ServerListUrl", the address of the live lists, which answers with JSON
 * {"rendezvous":["host" or "host:port", ...],"relays":[...]}.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PrilaVia
{
    /// <summary>
    /// The live server lists as the server-list address sends them.
    /// </summary>
    [DataContract]
    internal sealed class LiveServers
    {
        [DataMember(Name = "rendezvous")]
        public List<string> Rendezvous = new List<string>();
        [DataMember(Name = "relays")]
        public List<string> Relays = new List<string>();
    }

    internal static class MilelixServers
    {
        /// <summary>
        /// What a firewall must let out for the client, as the rows name it.
        /// </summary>
        internal static readonly string OpenRule = "اتصال خروجی TCP به درگاه‌های 21115، 21116 و 21117 سرورهای درسان";

        /// <summary>
        /// The address of the live lists; a field, so a run can aim it elsewhere.
        /// </summary>
        internal static string ListUrl = MilelixNetworkSettings.Setting("ServerListUrl", "https://dorsandesk.example/api/servers");

        // The ID and relay servers the client knows without the live lists; the three that do both
        // stand in each list. Every address goes through the AddressMap setting.
        private static readonly string[] IdCodes = { "203.0.113.1", "203.0.113.2", "203.0.113.3", "203.0.113.4", "203.0.113.5", "203.0.113.6", "203.0.113.10", "203.0.113.11", "203.0.113.12", "203.0.113.13" };
        private static readonly string[] RelayCodes = { "203.0.113.7", "203.0.113.8", "203.0.113.9", "203.0.113.11", "203.0.113.12", "203.0.113.13" };

        // Addresses that some internet providers filter from outside.
        private static readonly string[] FilteredCodes = { "203.0.113.5", "203.0.113.6" };

        /// <summary>The built-in ID servers, through AddressMap.</summary>
        internal static List<string> BuiltInIds()
        {
            return IdCodes.Select(MilelixNetworkSettings.Address).ToList();
        }

        /// <summary>The built-in relay servers, through AddressMap.</summary>
        internal static List<string> BuiltInRelays()
        {
            return RelayCodes.Select(MilelixNetworkSettings.Address).ToList();
        }

        /// <summary>
        /// The live lists, or null when they do not arrive within the time or cannot be read.
        /// </summary>
        internal static LiveServers FetchLive(int timeoutMs)
        {
            string url = ListUrl;
            Task<LiveServers> fetch = Task.Factory.StartNew(delegate
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                using (WebResponse response = request.GetResponse())
                using (Stream body = response.GetResponseStream())
                {
                    // The serializer skips the field initialisers, so a missing list comes as null.
                    LiveServers live = (LiveServers)new DataContractJsonSerializer(typeof(LiveServers)).ReadObject(body);
                    live.Rendezvous = live.Rendezvous ?? new List<string>();
                    live.Relays = live.Relays ?? new List<string>();
                    return live;
                }
            });
            try
            {
                // A name lookup is not bound by the request's timeout, so the wait bounds it all.
                return fetch.Wait(timeoutMs) ? fetch.Result : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Whether some internet providers filter the address.</summary>
        internal static bool IsKnownFiltered(string ip)
        {
            return FilteredCodes.Select(MilelixNetworkSettings.Address).Contains(ip);
        }
    }

    internal sealed class AppConfigLocation
    {
        public string Path;
        public string Label;
        public bool Service;
    }

    /// <summary>
    /// The client's option file MilelixDesk2.toml: the user's copy under
    /// ApplicationData/MilelixDesk/config and the copies in the service profiles (SYSTEM and
    /// LocalService). Options stand in its [options] table as `name = 'value'`.
    /// </summary>
    internal static class MilelixAppConfig
    {
        internal const string OptionFile = "MilelixDesk2.toml";

        /// <summary>
        /// Every place the client keeps its option file; existing or not.
        /// </summary>
        internal static List<AppConfigLocation> SystemLocations()
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return new List<AppConfigLocation>
            {
                new AppConfigLocation { Label = "user", Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MilelixDesk", "config", OptionFile) },
                new AppConfigLocation { Label = "service (SYSTEM)", Service = true, Path = Path.Combine(windows, @"System32\config\systemprofile\AppData\Roaming\MilelixDesk\config", OptionFile) },
                new AppConfigLocation { Label = "service (LocalService)", Service = true, Path = Path.Combine(windows, @"ServiceProfiles\LocalService\AppData\Roaming\MilelixDesk\config", OptionFile) }
            };
        }

        /// <summary>
        /// The value of `name = 'value'` (or "value") in the [options] table, or null.
        /// </summary>
        internal static string GetOption(string text, string name)
        {
            bool inOptions = false;
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal))
                {
                    inOptions = line == "[options]";
                    continue;
                }
                Match match = Regex.Match(line, @"^(?:'([^']*)'|""([^""]*)""|([\w.-]+))\s*=\s*(?:'([^']*)'|""((?:[^""\\]|\\.)*)"")");
                if (inOptions && match.Success && (match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value) == name)
                {
                    return match.Groups[4].Success ? match.Groups[4].Value : Regex.Unescape(match.Groups[5].Value);
                }
            }
            return null;
        }

        /// <summary>
        /// The file's text. Plain TOML is returned with secured false; a file that is not plain
        /// UTF-8 text cannot be read here and throws, so the caller logs it.
        /// </summary>
        internal static string Decode(byte[] bytes, byte[] machineKey, out bool secured)
        {
            secured = false;
            if (Array.IndexOf(bytes, (byte)0) >= 0)
            {
                throw new InvalidDataException("not a plain-text option file");
            }
            return new UTF8Encoding(false, true).GetString(bytes);
        }

        /// <summary>
        /// This machine's id (MachineGuid), or null where Windows does not keep one.
        /// </summary>
        internal static byte[] MachineKey()
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                string guid = key == null ? null : key.GetValue("MachineGuid") as string;
                return guid == null ? null : Encoding.UTF8.GetBytes(guid);
            }
        }
    }
}
