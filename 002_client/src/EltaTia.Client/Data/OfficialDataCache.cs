using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EltaTia.Net.Protocol;

namespace EltaTia.Client.Data
{
    /// <summary>
    /// The official signed data of each host, versioned on disk.
    /// Old versions stay valid for games
    /// already running.
    ///
    /// Layout: {root}/{serverKey}/{version}-{hash}/ — a DataPackage folder each;
    /// serverKey is host_port so two servers on one machine never share.
    /// Keeps the newest 3 versions per host, never pruning anything a running
    /// game is bound to — not even after a reconnect.
    /// </summary>
    public sealed class OfficialDataCache
    {
        public const int Keep = 3;

        private readonly string _root;

        public OfficialDataCache(string root)
        {
            _root = root;
        }

        /// <summary>Host, plus "_port" for a non-default port, lower-cased — so
        /// two servers on one machine never share a slot.</summary>
        public static string ServerKey(Uri server)
        {
            // Builder/bot runs have no host — their own scope, so their first
            // host download can't read another machine's cache slot.
            if (server == null) return "local";
            // Example: a host "Example.org" on port 9000 gives "example.org_9000"; on its default
            // port it gives "example.org".
            return (server.IsDefaultPort ? server.Host : server.Host + "_" + server.Port)
                .ToLowerInvariant();
        }

        private string Folder(string server)
        {
            return Path.Combine(_root, server);
        }

        private static string Name(DataPackage p)
        {
            // Invariant culture, so Entries can parse the version back on any locale.
            return p.Version.ToString(CultureInfo.InvariantCulture) + "-" + p.Hash;
        }

        /// <summary>The cached version folders of one host: version, hash and
        /// path. Folders not named {version}-{hash} are skipped.</summary>
        private IEnumerable<Tuple<int, string, string>> Entries(string server)
        {
            var folder = Folder(server);
            if (!Directory.Exists(folder)) yield break;
            foreach (var dir in Directory.GetDirectories(folder))
            {
                var name = Path.GetFileName(dir);
                // A ".tmp" folder is a write in progress or an interrupted one, never a finished
                // version.
                if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                var dash = name.IndexOf('-');
                int version;
                // The hash is everything after the first dash; a name with no dash, or one
                // starting with a dash, is skipped.
                if (dash <= 0 || !int.TryParse(name.Substring(0, dash),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out version)) continue;
                yield return Tuple.Create(version, name.Substring(dash + 1), dir);
            }
        }

        /// <summary>Writes a verified package. A package seen twice is stored once.</summary>
        public void Store(string server, DataPackage package)
        {
            var folder = Path.Combine(Folder(server), Name(package));
            // An existing folder already holds this version and hash, so it is not rewritten.
            if (Directory.Exists(folder)) return;

            var tmp = folder + ".tmp";
            // Clears what an interrupted earlier write left behind before writing again.
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            package.WriteTo(tmp);

            // The game-process Client and an elevated builder/bot process can
            // store the same version at once; the loser's rename finds the
            // winner's folder and fails. The content is identical either way,
            // so retry a couple of beats and let Read take what's there.
            for (int attempt = 1; ; attempt++)
            {
                if (Directory.Exists(folder))
                {
                    try { Directory.Delete(tmp, true); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    break;
                }
                // Up to four failed moves are retried after 40, 80, 120 and 160 ms; a fifth
                // failure throws to the caller.
                try { Directory.Move(tmp, folder); break; }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < 5)
                { System.Threading.Thread.Sleep(40 * attempt); }
            }
            // Passing the stored version keeps it even when it is older than the newest three.
            Prune(server, new[] { package.Version });
        }

        public DataPackage Newest(string server)
        {
            // Newest *valid* entry: a damaged folder must not hide an older,
            // intact one — that would force a re-download the game didn't need.
            foreach (var e in Entries(server).OrderByDescending(e => e.Item1))
            {
                var p = Read(e);
                if (p != null) return p;
            }
            return null;
        }

        /// <summary>A cached version a running game is still bound to — exact
        /// version, and the hash as well when the host named one.</summary>
        public DataPackage Get(string server, int version, string hash = null)
        {
            // With no hash given, any hash of that version matches, and the first one that reads
            // back is returned.
            foreach (var e in Entries(server).Where(e => e.Item1 == version && (hash == null || e.Item2 == hash)))
            {
                var p = Read(e);
                if (p != null) return p;
            }
            return null;
        }

        /// <summary>Drops everything but the newest 3 and whatever `needed`
        /// still holds — a game-bound version is never removed, not even after
        /// a reconnect.</summary>
        public void Prune(string server, IEnumerable<int> needed)
        {
            var keep = new HashSet<int>(needed ?? Enumerable.Empty<int>());
            // Version folders are listed into a list before any delete. The three highest versions
            // always stay, then anything in `needed`. Two hashes of one version count as two
            // entries.
            foreach (var e in Entries(server).OrderByDescending(e => e.Item1).ToList().Skip(Keep).Where(e => !keep.Contains(e.Item1)))
            {
                try { Directory.Delete(e.Item3, true); }
                catch (IOException) { /* a running game reads it — next prune gets it */ }
            }
        }

        private static DataPackage Read(Tuple<int, string, string> e)
        {
            try
            {
                var p = DataPackage.FromFolder(e.Item3, e.Item1);
                // A folder whose content doesn't give the hash in its name can't be used for that
                // version.
                if (p.Hash == e.Item2) return p;
                // Damaged folder — drop it so a re-download can take the slot.
                Directory.Delete(e.Item3, true);
            }
            // Its file may still be locked or unreadable — skip the entry;
            // take it on a later read.
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            return null;
        }
    }
}
