/*
 * The client's servers: the built-in ID and relay lists, the live lists fetched from the
 * server-list address, and the client's option files that may name other servers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PrilaVia
{
    internal sealed class LiveServers
    {
        public List<string> Rendezvous = new List<string>();
        public List<string> Relays = new List<string>();
    }

    internal static class MilelixServers
    {
        internal static readonly string OpenRule = "";
        internal static LiveServers FetchLive(int timeoutMs) { throw new NotImplementedException(); }
        internal static bool IsKnownFiltered(string ip) { throw new NotImplementedException(); }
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
                new AppConfigLocation { Label = "user", Path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MilelixDesk", "config", OptionFile) },
                new AppConfigLocation { Label = "service (SYSTEM)", Service = true, Path = System.IO.Path.Combine(windows, @"System32\config\systemprofile\AppData\Roaming\MilelixDesk\config", OptionFile) },
                new AppConfigLocation { Label = "service (LocalService)", Service = true, Path = System.IO.Path.Combine(windows, @"ServiceProfiles\LocalService\AppData\Roaming\MilelixDesk\config", OptionFile) }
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
