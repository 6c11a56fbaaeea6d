/*
 * The client's servers: the built-in ID and relay lists, the live lists fetched from the
 * server-list address, and the client's option files that may name other servers.
 */
using System;
using System.Collections.Generic;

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

    internal static class MilelixAppConfig
    {
        internal static List<AppConfigLocation> SystemLocations() { throw new NotImplementedException(); }
        internal static string GetOption(string text, string name) { throw new NotImplementedException(); }
        internal static string Decode(byte[] bytes, byte[] machineKey, out bool secured) { throw new NotImplementedException(); }
        internal static byte[] MachineKey() { throw new NotImplementedException(); }
    }
}
