/*
 * The network adapters of this computer, the one the client's direct-internet option would use,
 * and the adapter the client's service actually went out through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace PrilaVia
{
    internal sealed class CardAdapter
    {
        public string Name;
        public NetworkInterfaceType Type;
    }

    internal sealed class NativeWrongCardOps
    {
        private readonly Action<string> log;

        internal NativeWrongCardOps(Action<string> log)
        {
            this.log = log;
        }

        internal List<CardAdapter> Adapters() { throw new NotImplementedException(); }
    }

    internal static class MilelixCardSelection
    {
        internal static CardAdapter Pick(List<CardAdapter> adapters, out IPAddress chosen) { throw new NotImplementedException(); }
        internal static string Describe(CardAdapter card, bool picked) { throw new NotImplementedException(); }
    }

    internal static class MilelixWrongCard
    {
        /// <summary>
        /// The lines of the files written since that time, oldest file first, at most maxBytes
        /// from each file's end; a line cut by that limit is left out. A file that cannot be read
        /// is skipped.
        /// </summary>
        internal static List<string> ReadLines(IEnumerable<FileInfo> files, DateTime since, int maxBytes)
        {
            var lines = new List<string>();
            foreach (FileInfo file in files.Where(f => f.LastWriteTime >= since).OrderBy(f => f.LastWriteTime))
            {
                try
                {
                    using (var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        long start = Math.Max(0L, stream.Length - maxBytes);
                        stream.Seek(start, SeekOrigin.Begin);
                        var bytes = new byte[stream.Length - start];
                        int read = 0;
                        int n;
                        while (read < bytes.Length && (n = stream.Read(bytes, read, bytes.Length - read)) > 0)
                        {
                            read += n;
                        }
                        string[] split = new UTF8Encoding(false, false).GetString(bytes, 0, read).Split('\n');
                        lines.AddRange(split.Skip(start > 0 ? 1 : 0).Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0));
                    }
                }
                catch (Exception)
                {
                }
            }
            return lines;
        }
        internal static string Detect(NativeWrongCardOps ops) { throw new NotImplementedException(); }
    }
}
