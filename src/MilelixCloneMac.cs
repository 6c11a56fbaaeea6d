/*
 * The network card address that the client's ID is made from and the ID stored in its config file.
 * NativeCloneMacOps lists the cards (not loopback or tunnel, with a six-byte address) and reads the
 * NetworkAddress value under the network class key, which overrides a card's address by hand
 * (the subkey whose NetCfgInstanceId is the card's Id). The client takes the first card that is
 * up (else the first card) and makes its ID from the address's last four bytes as one big-endian
 * number masked with 0x1FFFFFFF, in decimal. MilelixStoredId reads `id = '...'` before any table
 * of the client's main config file MilelixDesk.toml, beside its option file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PrilaVia
{
    internal sealed class DiagnosticResultText
    {
        public string Finding;
        public string Solution;
    }

    internal sealed class MacCard
    {
        public string Name;
        public string MacText;
        public byte[] Address;
        public bool Up;
        /// <summary>
        /// The NetworkAddress value that sets the card's address by hand; null when there is none.
        /// </summary>
        public string Override;
    }

    internal sealed class CloneMacState
    {
        public bool Applies;
        public MacCard Card;
        public string Id;
        public string Override;
        public string VmModel;
    }

    internal sealed class NativeCloneMacOps
    {
        private const string NetClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
        private readonly Action<string> log;

        internal NativeCloneMacOps(Action<string> log)
        {
            this.log = log;
        }

        /// <summary>
        /// The cards in the order the system lists them.
        /// </summary>
        internal List<MacCard> Cards()
        {
            Dictionary<string, string> overrides = Overrides();
            var cards = new List<MacCard>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                byte[] address = nic.GetPhysicalAddress().GetAddressBytes();
                if (address.Length != 6 || address.All(b => b == 0)) continue;
                string value;
                overrides.TryGetValue(nic.Id, out value);
                var card = new MacCard { Name = nic.Name, MacText = BitConverter.ToString(address), Address = address, Up = nic.OperationalStatus == OperationalStatus.Up, Override = value };
                log("Card: " + card.Name + "; MAC=" + card.MacText + "; Up=" + card.Up + "; NetworkAddress=" + (value ?? "-"));
                cards.Add(card);
            }
            return cards;
        }

        /// <summary>
        /// NetworkAddress by NetCfgInstanceId, for the subkeys that set it.
        /// </summary>
        private Dictionary<string, string> Overrides()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(NetClass))
                {
                    if (root == null) return map;
                    foreach (string name in root.GetSubKeyNames())
                    {
                        // Windows denies the Properties subkey; the card subkeys beside it still count.
                        try
                        {
                            using (RegistryKey key = root.OpenSubKey(name))
                            {
                                string id = key == null ? null : key.GetValue("NetCfgInstanceId") as string;
                                string value = key == null ? null : key.GetValue("NetworkAddress") as string;
                                if (id != null && !string.IsNullOrWhiteSpace(value)) map[id] = value.Trim();
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log("Network class key unreadable: " + ex.Message);
            }
            return map;
        }
    }

    internal static class MilelixCloneMac
    {
        // Vendor prefixes of the virtual machines' network cards.
        private static readonly Dictionary<string, string> Vendors = new Dictionary<string, string>
        {
            { "000569", "VMware" }, { "000C29", "VMware" }, { "001C14", "VMware" }, { "005056", "VMware" },
            { "00155D", "Hyper-V" }, { "080027", "VirtualBox" }, { "525400", "QEMU/Proxmox" }, { "BC2411", "QEMU/Proxmox" },
            { "001C42", "Parallels" }, { "00163E", "Xen" }
        };

        /// <summary>Judges the cards of this computer.</summary>
        internal static CloneMacState Assess(NativeCloneMacOps ops)
        {
            return Assess(ops.Cards());
        }

        /// <summary>
        /// Judges the card the ID is made from; Applies is false when there is no card.
        /// </summary>
        internal static CloneMacState Assess(List<MacCard> cards)
        {
            MacCard card = cards.FirstOrDefault(c => c.Up) ?? cards.FirstOrDefault();
            if (card == null) return new CloneMacState();
            string vendor;
            Vendors.TryGetValue(BitConverter.ToString(card.Address, 0, 3).Replace("-", ""), out vendor);
            return new CloneMacState { Applies = true, Card = card, Id = Id(card.Address), Override = card.Override, VmModel = vendor };
        }

        /// <summary>
        /// The ID the client makes from this address.
        /// </summary>
        internal static string Id(byte[] address)
        {
            int at = address.Length - 4;
            uint number = (uint)address[at] << 24 | (uint)address[at + 1] << 16 | (uint)address[at + 2] << 8 | address[at + 3];
            return (number & 0x1FFFFFFF).ToString(CultureInfo.InvariantCulture);
        }
    }

    internal static class MilelixStoredId
    {
        /// <summary>
        /// The first ID found in the config files, service copies first; null when none is.
        /// </summary>
        internal static string Read(Action<string> log)
        {
            foreach (KeyValuePair<string, string> file in NativeIncomingOps.Read(t => log(DiagnosticEngine.SafePath(t)), "MilelixDesk.toml"))
            {
                foreach (string line in file.Value.Split('\n'))
                {
                    if (line.TrimStart().StartsWith("[", StringComparison.Ordinal)) break;
                    Match match = Regex.Match(line, @"^\s*id\s*=\s*(?:'([^']*)'|""([^""]*)"")");
                    string id = (match.Groups[1].Value + match.Groups[2].Value).Trim();
                    if (id.Length == 0) continue;
                    log("Stored ID read from " + DiagnosticEngine.SafePath(file.Key));
                    return id;
                }
            }
            return null;
        }
    }

    internal static class MilelixIdReset
    {
        /// <summary>
        /// A hint when the stored ID is made of digits but from no card of this computer, as when the
        /// config or the whole Windows was copied from another computer; null otherwise. An ID with
        /// other characters was chosen by hand and says nothing.
        /// </summary>
        internal static DiagnosticResultText CloneHint(string stored, CloneMacState assessed, List<MacCard> cards)
        {
            if (stored == null || assessed == null || assessed.Id == null || !Regex.IsMatch(stored, @"^\d+$")) return null;
            if (stored == assessed.Id || (cards != null && cards.Any(c => MilelixCloneMac.Id(c.Address) == stored))) return null;
            return new DiagnosticResultText
            {
                Finding = "شناسهٔ ذخیره‌شدهٔ درسان‌دسک (" + stored + ") از هیچ کارت شبکهٔ این رایانه ساخته نشده است؛ کارت «" + assessed.Card.Name
                    + "» شناسهٔ " + assessed.Id + " را می‌دهد. شاید تنظیمات درسان‌دسک یا کل ویندوز از رایانهٔ دیگری کپی شده باشد و آن رایانه هم همین شناسه را داشته باشد.",
                Solution = "اگر رایانهٔ دیگری همین شناسه را نشان می‌دهد، «ابزارها ← تغییر شناسه (برای رایانهٔ کپی‌شده)» را بزنید تا شناسهٔ تازه از کارت همین رایانه ساخته شود؛ اگر شناسه یکتاست، اقدامی لازم نیست."
            };
        }
    }
}
