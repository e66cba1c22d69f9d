/*
 * Holds a running match as a MatchRecord and turns it into compact JSON and back, so the two
 * IMatchStore implementations can keep it as text. MemoryMatchStore keeps that JSON in a
 * dictionary keyed by match code. FileMatchStore keeps one file per code under matches/. Save
 * overwrites the match's current entry each time it is called. Finish writes an archive copy
 * carrying the outcome, then removes the running entry. LoadRunning rebuilds every stored record,
 * and FileMatchStore moves any file that fails to read into archive/, where PruneArchive later
 * deletes files by age.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Determinism;
using EltaTia.Net.Protocol;

namespace EltaTia.Server
{
    /// <summary>
    /// What a running match is made of: who is seated, which decks they brought,
    /// and the replay of the match.
    /// </summary>
    public sealed class SeatRecord
    {
        public string Name;
        public string DeckId;
        public string Computer;
        public string TokenHash;
    }

    public sealed class MatchRecord
    {
        public string Code;
        public MatchSettings Settings = new MatchSettings();
        public SeatRecord[] Seats = new SeatRecord[2];
        public int DataVersion;
        public string EngineVersion;
        public Replay Replay;
        public DateTime StartedAt;

        /// <summary>
        /// The record needs a non-null Replay and non-null seats. The time limit is written as its
        /// enum name so FromJson's Enum.Parse reads it back. The replay's own JSON is parsed first,
        /// so it nests as an object rather than as an escaped string.
        /// </summary>
        public string ToJson()
        {
            return new JObject
            {
                ["code"] = Code,
                ["timeLimit"] = Settings.TimeLimit.ToString(),
                ["dataVersion"] = DataVersion,
                ["engine"] = EngineVersion,
                ["startedAt"] = StartedAt.ToString("o", CultureInfo.InvariantCulture),
                ["seats"] = new JArray(Seats.Select(s => (object)new JObject
                {
                    ["name"] = s.Name, ["deck"] = s.DeckId, ["computer"] = s.Computer, ["token"] = s.TokenHash
                }).ToArray()),
                ["replay"] = JObject.Parse(Replay.ToJson()),
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// A missing "seats" or "replay" key, a missing number or an unknown time-limit name makes
        /// this throw; FileMatchStore.LoadRunning depends on that to set such files aside. Seats
        /// gets as many entries as the JSON array holds, not a fixed two.
        /// </summary>
        public static MatchRecord FromJson(string json)
        {
            var o = JObject.Parse(json);
            var seats = (JArray)o["seats"];
            return new MatchRecord
            {
                Code = (string)o["code"],
                Settings = new MatchSettings { TimeLimit = (TimeLimit)Enum.Parse(typeof(TimeLimit), (string)o["timeLimit"]) },
                DataVersion = (int)o["dataVersion"],
                EngineVersion = (string)o["engine"],
                StartedAt = DateTime.Parse((string)o["startedAt"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                Seats = seats.Select(t => new SeatRecord
                {
                    Name = (string)t["name"], DeckId = (string)t["deck"], Computer = (string)t["computer"], TokenHash = (string)t["token"],
                }).ToArray(),
                Replay = Replay.FromJson(o["replay"].ToString(Formatting.None)),
            };
        }
    }

    /// <summary>The server's memory of its matches: one record per match code.</summary>
    public interface IMatchStore
    {
        void Save(MatchRecord record);
        void Finish(MatchRecord record, string outcome);
        /// <param name="problem">called for a stored record that would not read</param>
        IReadOnlyList<MatchRecord> LoadRunning(Action<string> problem);
    }

    /// <summary>Kept in memory of the current process, for the tests.</summary>
    public sealed class MemoryMatchStore : IMatchStore
    {
        private readonly Dictionary<string, string> _running = new Dictionary<string, string>();
        public List<string> Finished { get; } = new List<string>();
        /// <summary>
        /// A second Save with the same code replaces the first.
        /// </summary>
        public void Save(MatchRecord record) { _running[record.Code] = record.ToJson(); }
        /// <summary>
        /// Each Finished entry reads as code, a colon, then the outcome, for example "AB12: draw".
        /// </summary>
        public void Finish(MatchRecord record, string outcome) { _running.Remove(record.Code); Finished.Add(record.Code + ": " + outcome); }
        public IReadOnlyList<MatchRecord> LoadRunning(Action<string> problem) => _running.Values.Select(MatchRecord.FromJson).ToList();
        public bool Has(string code) => _running.ContainsKey(code);
    }

    /// <summary>One JSON file per running match in matches/;
    /// a finished match leaves matches/ and goes to archive/ for 30 days.</summary>
    public sealed class FileMatchStore : IMatchStore
    {
        public static readonly TimeSpan ArchiveDays = TimeSpan.FromDays(30);
        private readonly string _matches, _archive;

        public FileMatchStore(string root)
        {
            _matches = Path.Combine(root, "matches");
            _archive = Path.Combine(root, "archive");
            Directory.CreateDirectory(_matches);
            Directory.CreateDirectory(_archive);
        }

        /// <summary>
        /// The file name comes only from the code, so each save of a match replaces its previous
        /// file.
        /// </summary>
        public void Save(MatchRecord record) => AtomicFile.Write(Path.Combine(_matches, record.Code + ".json"), record.ToJson());

        public void Finish(MatchRecord record, string outcome)
        {
            // The outcome is added to a copy of the record's JSON, so MatchRecord itself has no
            // outcome field.
            var o = JObject.Parse(record.ToJson());
            o["outcome"] = outcome;
            // The UTC timestamp prefix lets the same code be archived more than once. For example,
            // code AB12 becomes "<yyyyMMdd-HHmmss>-AB12.json".
            var archived = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + record.Code + ".json";
            AtomicFile.Write(Path.Combine(_archive, archived), o.ToString(Formatting.None));
            // The archive copy is written before the running file is deleted. A failure in between
            // leaves the match in matches/ instead of losing it.
            var current = Path.Combine(_matches, record.Code + ".json");
            // The existence check lets Finish run for a match that was never saved.
            if (File.Exists(current)) File.Delete(current);
        }

        public IReadOnlyList<MatchRecord> LoadRunning(Action<string> problem)
        {
            var loaded = new List<MatchRecord>();
            foreach (var file in Directory.GetFiles(_matches, "*.json"))
            {
                try { loaded.Add(MatchRecord.FromJson(File.ReadAllText(file))); }
                catch (Exception e)
                {
                    if (problem != null) problem(Path.GetFileName(file) + ": " + e.Message);
                    try
                    {
                        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                        // The {1:N} GUID is 32 hex digits without hyphens. It keeps two broken
                        // files moved in the same second from colliding. The name still ends in
                        // .json, so PruneArchive removes it after the archive period.
                        var kept = string.Format("broken-{0}-{1:N}-{2}", stamp, Guid.NewGuid(), Path.GetFileName(file));
                        File.Move(file, Path.Combine(_archive, kept));
                    }
                    catch (Exception m) { if (problem != null) problem(Path.GetFileName(file) + " could not be moved aside: " + m.Message); }
                }
            }
            return loaded;
        }

        public void PruneArchive(DateTime now)
        {
            foreach (var file in Directory.GetFiles(_archive, "*.json"))
            {
                // now is compared with a UTC write time, so it should be UTC too. Because the test
                // is strict, a file written exactly 30 days earlier is kept and one written 31
                // days earlier is deleted. Delete failures are ignored and retried on the next
                // prune.
                try { if (now - File.GetLastWriteTimeUtc(file) > ArchiveDays) File.Delete(file); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
