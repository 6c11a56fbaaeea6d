/*
 * The client's installations as the Uninstall registry keys list them, and what Windows knows of
 * the client beside them: its service's executable and the firewall profiles.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace PrilaVia
{
    internal sealed class MilelixInstallationInfo
    {
        public string DisplayName;
        public string DisplayVersion;
        public Version ParsedVersion;
        public string UninstallString;
        public string QuietUninstallString;
        public string ProductCode;
        public string InstallLocation;
        public bool WindowsInstaller;
        public string RegistrySource;
        public RegistryHive RegistryHive;
        public RegistryView RegistryView;
        public string RegistryKeyName;

        public string DisplayText
        {
            get { throw new NotImplementedException(); }
        }
    }

    internal static class UnifiedInstalled
    {
        internal static bool WebAppEntry(string displayName, string uninstallString) { throw new NotImplementedException(); }
    }

    internal static class MilelixMsiRegistration
    {
        internal static bool Eligible(MilelixInstallationInfo info) { throw new NotImplementedException(); }
        internal static bool FolderHasApp(string folder) { throw new NotImplementedException(); }
        internal static bool FilesGone(MilelixInstallationInfo info, Func<string, bool> folderHasApp) { throw new NotImplementedException(); }
    }

    internal sealed class NativeMilelixServiceSetup
    {
        private readonly Action<string> log;

        internal NativeMilelixServiceSetup(Action<string> log)
        {
            this.log = log;
        }

        internal string FindExecutable(bool serviceOnly) { throw new NotImplementedException(); }
    }

    internal sealed class FirewallProfileState
    {
        public string Name;
        public bool Enabled;
        public bool OutboundBlock;
        public string LogFile;

        internal static List<FirewallProfileState> ReadRegistry() { throw new NotImplementedException(); }
    }
}
