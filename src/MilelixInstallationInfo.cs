/*
 * The client's installations as the Uninstall registry keys list them, and what Windows knows of
 * the client beside them: its service's executable and the firewall profiles.
 * Registry values read: Services\<name> ImagePath and DisplayName; FirewallPolicy\<profile>
 * EnableFirewall, DefaultOutboundAction and Logging\LogFilePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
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

        /// <summary>
        /// The name with its version as the entry states it, as rows show it; the name alone when
        /// the entry has no version.
        /// </summary>
        public string DisplayText
        {
            get
            {
                string name = (DisplayName ?? string.Empty).Trim();
                return string.IsNullOrWhiteSpace(DisplayVersion) ? name : name + " " + DisplayVersion.Trim();
            }
        }

        /// <summary>
        /// InstallLocation as a usable folder: quotes and spaces trimmed, environment variables
        /// expanded; null when the entry names none.
        /// </summary>
        internal string Folder
        {
            get
            {
                return string.IsNullOrWhiteSpace(InstallLocation) ? null
                    : Environment.ExpandEnvironmentVariables(InstallLocation.Trim().Trim('"'));
            }
        }
    }

    internal static class UnifiedInstalled
    {
        // A browser that installs a site as an app registers an Uninstall entry under the site's
        // name whose uninstall command runs the browser itself with the app's id.
        private static readonly Regex BrowserUninstall = new Regex(
            @"--uninstall-app-id|\\(chrome|msedge|brave|vivaldi|opera|firefox|browser)(_proxy)?\.exe",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// True for a browser's web-app shortcut of the product: it carries the product's name but
        /// is not the client, so it must neither count as an installation nor be uninstalled.
        /// </summary>
        internal static bool WebAppEntry(string displayName, string uninstallString)
        {
            return BrowserUninstall.IsMatch(uninstallString ?? string.Empty);
        }
    }

    internal static class MilelixMsiRegistration
    {
        internal const string AppFile = "dorsandesk.exe";

        /// <summary>
        /// An entry that can be judged: it names its install folder, or it is a Windows Installer
        /// product, whose files go to the client's fixed folder under Program Files.
        /// </summary>
        internal static bool Eligible(MilelixInstallationInfo info)
        {
            return info != null && (info.Folder != null || info.WindowsInstaller);
        }

        /// <summary>
        /// Whether the client's executable is in the folder.
        /// </summary>
        internal static bool FolderHasApp(string folder)
        {
            return !string.IsNullOrWhiteSpace(folder) && File.Exists(Path.Combine(folder, AppFile));
        }

        /// <summary>
        /// True when Windows lists the entry but its executable is gone: from its install folder,
        /// or, for a Windows Installer product that names no folder, from every Program Files
        /// location it could have gone to.
        /// </summary>
        internal static bool FilesGone(MilelixInstallationInfo info, Func<string, bool> folderHasApp)
        {
            if (info.Folder != null) return !folderHasApp(info.Folder);
            if (!info.WindowsInstaller) return false;
            foreach (Environment.SpecialFolder root in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string path = Environment.GetFolderPath(root);
                if (!string.IsNullOrEmpty(path) && folderHasApp(Path.Combine(path, "dorsandesk"))) return false;
            }
            return true;
        }
    }

    internal sealed class NativeMilelixServiceSetup
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        private static readonly Regex ProductName = new Regex(@"(?i)milelix[\s_-]*desk|dorsandesk");
        private readonly Action<string> log;

        internal NativeMilelixServiceSetup(Action<string> log)
        {
            this.log = log;
        }

        /// <summary>
        /// The client's executable as its Windows service's ImagePath names it; unless serviceOnly,
        /// then as an installation's folder holds it. Null when none names an existing file.
        /// </summary>
        internal string FindExecutable(bool serviceOnly)
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey services = machine.OpenSubKey(ServicesKey))
            {
                foreach (string name in services == null ? new string[0] : services.GetSubKeyNames())
                {
                    try
                    {
                        using (RegistryKey service = services.OpenSubKey(name))
                        {
                            if (service == null || !ProductName.IsMatch(name + " " + service.GetValue("DisplayName"))) continue;
                            string image = Convert.ToString(service.GetValue("ImagePath"));
                            string path = ImageFile(image);
                            log("Service " + name + ": ImagePath=" + image);
                            if (path != null && File.Exists(path)) return path;
                        }
                    }
                    catch (Exception ex)
                    {
                        // One unreadable service key must not hide the others.
                        log("Service " + name + ": " + ex.Message);
                    }
                }
            }
            if (serviceOnly) return null;
            foreach (MilelixInstallationInfo installation in DiagnosticEngine.FindInstalledApplications(null))
            {
                if (MilelixMsiRegistration.FolderHasApp(installation.Folder))
                {
                    log("Installation " + installation.DisplayText + ": " + installation.Folder);
                    return Path.Combine(installation.Folder, MilelixMsiRegistration.AppFile);
                }
            }
            return null;
        }

        /// <summary>
        /// The executable of a service command line: the quoted part, or up to ".exe" when the
        /// path is unquoted (it may hold spaces, as under Program Files).
        /// </summary>
        private static string ImageFile(string image)
        {
            if (string.IsNullOrWhiteSpace(image)) return null;
            image = Environment.ExpandEnvironmentVariables(image.Trim());
            Match match = Regex.Match(image, @"^""([^""]+)""|^(.+?\.exe)\b", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value + match.Groups[2].Value : image;
        }
    }

    internal sealed class FirewallProfileState
    {
        private const string PolicyKey = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy";

        public string Name;
        public bool Enabled;
        public bool OutboundBlock;
        public string LogFile;

        /// <summary>
        /// The Domain, Private and Public profiles as the firewall policy keys hold them; a
        /// profile whose key is missing is left out. Windows keeps the Private profile under the
        /// name StandardProfile.
        /// </summary>
        internal static List<FirewallProfileState> ReadRegistry()
        {
            var profiles = new List<FirewallProfileState>();
            string[,] names = { { "Domain", "DomainProfile" }, { "Private", "StandardProfile" }, { "Public", "PublicProfile" } };
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey policy = machine.OpenSubKey(PolicyKey))
            {
                if (policy == null) return profiles;
                for (int i = 0; i < names.GetLength(0); i++)
                {
                    using (RegistryKey key = policy.OpenSubKey(names[i, 1]))
                    using (RegistryKey logging = key == null ? null : key.OpenSubKey("Logging"))
                    {
                        if (key == null) continue;
                        profiles.Add(new FirewallProfileState
                        {
                            Name = names[i, 0],
                            // Without the value Windows keeps the profile on and outbound allowed.
                            Enabled = Convert.ToInt32(key.GetValue("EnableFirewall", 1)) != 0,
                            OutboundBlock = Convert.ToInt32(key.GetValue("DefaultOutboundAction", 0)) == 1,
                            LogFile = logging == null ? null : Convert.ToString(logging.GetValue("LogFilePath"))
                        });
                    }
                }
            }
            return profiles;
        }
    }
}
