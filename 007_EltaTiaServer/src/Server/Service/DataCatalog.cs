using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Determinism;
using EltaTia.Core.Extensions;
using EltaTia.Net.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EltaTia.Server
{
    /// <summary>
    /// Every data version the server can hold, the one it is serving, and the one it has been
    /// asked for. A requested version is swapped in only when it loads.
    /// </summary>
    public sealed class DataCatalog
    {
        /// <summary>
        /// Used only when the catalog was opened on a root; a catalog from Single has a null root
        /// and never reads the disk.
        /// </summary>
        private readonly string _root;
        private readonly IServerLog _log;
        private readonly Dictionary<int, GameData> _versions = new Dictionary<int, GameData>();
        private readonly object _gate = new object();
        private int _requested;
        /// <summary>
        /// Volatile so threads reading Current without the lock see the latest swapped-in version.
        /// </summary>
        private volatile GameData _current;

        public GameData Current
        {
            get => _current;
            private set => _current = value;
        }

        /// <summary>A catalog over a single data version that can never be updated.</summary>
        public static DataCatalog Single(GameData data)
        {
            // A null root makes CheckForUpdate always return false and Get return only the held
            // version.
            return new DataCatalog(null, null)
            {
                _versions = { [data.Version] = data },
                Current = data,
            };
        }

        /// <summary>
        /// Opens the catalog at <paramref name="root"/>, importing <paramref name="seed"/> as
        /// version 1 when it is empty. Throws when the catalog is empty and there is nothing to
        /// start with, or when nothing in it can be loaded.
        /// </summary>
        public static DataCatalog Open(string root, DataPackage seed, IServerLog log)
        {
            var catalog = new DataCatalog(root, log);
            Directory.CreateDirectory(Path.Combine(root, "versions"));
            if (!catalog.AvailableVersions().Any())
            {
                if (seed == null) throw new InvalidOperationException("The data catalog is empty and there is no data to start with.");
                // A fresh catalog starts with the seed as version 1, and the current file names
                // it, so the update check below loads it like any other version.
                seed.WithVersion(1).WriteTo(catalog.VersionFolder(1));
                File.WriteAllText(Path.Combine(root, "current"), "1");
            }
            // Current is null here only when the version the current file names did not load, was
            // missing, or could not be read.
            if (!catalog.CheckForUpdate() && catalog.Current == null)
            {
                // The requested version is broken; serve the newest one that loads.
                foreach (int version in catalog.AvailableVersions().OrderByDescending(v => v))
                {
                    var data = catalog.Get(version);
                    if (data != null) { catalog.Current = data; catalog._log.Info($"data: falling back to version {version}"); break; }
                }
                if (catalog.Current == null) throw new InvalidOperationException("No data version in the catalog can be loaded.");
                // Errors are cleared, but the status still reports the requested version beside
                // the active fallback.
                catalog.WriteStatus(null);
            }
            return catalog;
        }

        private DataCatalog(string root, IServerLog log)
        {
            _root = root;
            _log = log ?? NullLog.Instance;
        }

        /// <summary>The version with that number, or null when it is missing or does not load.</summary>
        public GameData Get(int version)
        {
            lock (_gate)
            {
                // The lock guards only the dictionary. Loading runs outside it, so two callers can
                // load the same version; the later store replaces the earlier.
                if (_versions.TryGetValue(version, out var held)) return held;
            }
            if (_root == null || !Directory.Exists(VersionFolder(version))) return null;
            var errors = Load(version, out var data);
            if (errors.Count > 0)
            {
                _log.Error($"data: version {version} does not load: {string.Join("; ", errors)}");
                return null;
            }
            lock (_gate) _versions[version] = data;
            return data;
        }

        /// <summary>
        /// Looks at the current file once and switches when it names a new version that loads.
        /// A version that does not load is reported and the current one stays.
        /// </summary>
        public bool CheckForUpdate()
        {
            if (_root == null) return false;
            string path = Path.Combine(_root, "current");
            if (!File.Exists(path)) return false;
            if (!int.TryParse(File.ReadAllText(path).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int wanted)) return false;
            // The requested number is remembered before loading, so a version that fails is tried
            // once per change of the file, not on every poll.
            if (wanted == _requested) return false;
            _requested = wanted;
            // A request for the version already being served needs no reload.
            if (Current != null && wanted == Current.Version) return false;
            if (!Directory.Exists(VersionFolder(wanted)))
            {
                WriteStatus(new[] { $"version {wanted} does not exist." });
                return false;
            }
            var errors = Load(wanted, out var data);
            if (errors.Count > 0)
            {
                _log.Error($"data: version {wanted} rejected: {string.Join("; ", errors)}");
                WriteStatus(errors);
                return false;
            }
            lock (_gate) _versions[wanted] = data;
            Current = data;
            _log.Info($"data: switched to version {wanted} ({data.Package.Hash})");
            WriteStatus(null);
            return true;
        }

        /// <summary>
        /// Forgets the loaded data of versions no surviving match uses and that are not current.
        /// </summary>
        public void Release(IEnumerable<int> inUse)
        {
            // The current version is kept even when no match uses it. Current must be set, which
            // Open and Single ensure.
            var keep = new HashSet<int>(inUse) { Current.Version };
            lock (_gate)
            {
                // The keys are copied first, because removing from a dictionary while enumerating
                // it throws.
                foreach (int v in _versions.Keys.Where(v => !keep.Contains(v)).ToList()) _versions.Remove(v);
            }
        }

        private List<string> Load(int version, out GameData data)
        {
            try
            {
                return Validate(DataPackage.FromFolder(VersionFolder(version), version), out data);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                data = null;
                return new List<string> { ex.Message };
            }
        }

        /// <summary>
        /// Everything wrong with a package the server would not serve: the content errors of
        /// <see cref="DataPackage.Load"/>, and a load under the engine that fails or plays out
        /// badly. The latter would kill every match that uses the version.
        /// </summary>
        public static List<string> Validate(DataPackage package, out GameData data)
        {
            data = package.Load(out var errors);
            if (data == null) return errors;
            try
            {
                var decks = data.Decks;
                // A fixed seed makes the same package play the same probe every time. With one
                // deck, that deck plays both sides; with none, the index throws and the probe is
                // reported as failed.
                var engine = GameEngine.Create(data.Cards, data.Layout, data.Rules,
                    decks[0].Cards, decks[decks.Count > 1 ? 1 : 0].Cards, 20261014UL);
                var random = new Pcg32(7, 11);
                int steps = 0;
                while (!engine.State.IsGameOver)
                {
                    // This bounds a game that never ends, which would otherwise hang validation.
                    if (steps > 20000)
                    {
                        errors.Add("the probe game did not end within 20000 commands.");
                        break;
                    }
                    var player = engine.PendingDecision.Players[0];
                    // Conceding is left out so the probe plays the game rather than ending it at
                    // once.
                    var candidates = engine.GetLegalCommands(player).Where(c => !(c is Concede)).ToList();
                    var passes = candidates.Where(c => c is PassPriority || c is EndPhase).ToList();
                    // Mostly passing, so the game ends in bounded time; the rest is whatever the player would do.
                    var command = passes.Count > 0 && random.NextInt(100) < 35
                        ? passes[random.NextInt(passes.Count)]
                        : candidates[random.NextInt(candidates.Count)];
                    var result = engine.Submit(player, command);
                    if (!result.Accepted)
                    {
                        errors.Add($"the probe game rejected a legal command {command}: {result.Rejection}.");
                        break;
                    }
                    steps++;
                }
            }
            catch (Exception ex) { errors.Add($"the probe game failed: {ex.Message}"); }
            // Data is returned only when the package passes both the content check and the probe.
            if (errors.Count > 0) data = null;
            return errors;
        }

        private IEnumerable<int> AvailableVersions()
        {
            return Directory.GetDirectories(Path.Combine(_root, "versions"))
                .Select(d => { int v; return int.TryParse(Path.GetFileName(d), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0; })
                .Where(v => v > 0);
        }

        private string VersionFolder(int version) => Path.Combine(_root, "versions", version.ToString(CultureInfo.InvariantCulture));

        private void WriteStatus(IReadOnlyList<string> errors)
        {
            var status = new JObject
            {
                ["requested"] = _requested,
                ["active"] = Current?.Version ?? 0,
                ["hash"] = Current?.Package?.Hash,
                ["errors"] = new JArray((errors ?? Array.Empty<string>()).Select(e => (object)e).ToArray()),
            };
            AtomicFile.Write(Path.Combine(_root, "data-status.json"), status.ToString(Formatting.Indented));
        }
    }

    /// <summary>Write to a temporary file and move it into place, so a reader never sees half a file.</summary>
    public static class AtomicFile
    {
        public static void Write(string path, string content)
        {
            string temp = path + ".tmp";
            File.WriteAllText(temp, content);
            // File.Replace needs an existing destination, so the first write moves the file
            // instead.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }
}
