/*
 * Parses one board JSON document into a BoardLayout of soul slots and realm slots, gathering every
 * problem before failing. Load reads the root fields, then each soul and realm slot through ReadId
 * and ReadRank, which append to a shared error list instead of throwing. ValidateTree then checks
 * that the loaded soul slots form a single tree under one leader slot. Unknown members only
 * produce warnings. Any gathered error makes Load throw all of them together in one
 * DataValidationException; otherwise the layout is returned with its warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace EltaTia.Core.Data
{
    /// <summary>Loads one board layout document into a <see cref="BoardLayout"/>.</summary>
    public static class BoardLayoutLoader
    {
        /// <summary>
        /// Only documents whose schemaVersion equals this value load; any other number is reported
        /// as an error.
        /// </summary>
        public const int SchemaVersion = 1;

        /// <summary>
        /// Member names expected on the root, on a soul slot and on a realm slot; any other member
        /// is passed to WarnUnknown and yields a warning, not an error.
        /// </summary>
        private static readonly HashSet<string> RootFields = new HashSet<string>
        {
            "schemaVersion", "name", "soulSlots", "realmSlots"
        };
        private static readonly HashSet<string> SoulFields = new HashSet<string>
        {
            "id", "maxRank", "parent", "isLeaderSlot"
        };
        private static readonly HashSet<string> RealmFields = new HashSet<string>
        {
            "id", "maxRank"
        };

        /// <summary>
        /// Convenience overload that discards the warnings; errors still throw.
        /// </summary>
        public static BoardLayout Load(string json)
        {
            IReadOnlyList<string> warnings;
            return Load(json, out warnings);
        }

        public static BoardLayout Load(string json, out IReadOnlyList<string> warnings)
        {
            var errors = new List<string>();
            var warn = new List<string>();

            JObject root = JsonRead.ParseRoot(json, "board", errors);
            // Without a root object nothing else can be read, so the errors gathered so far are
            // thrown at once.
            if (root == null) throw new DataValidationException(errors);

            JsonRead.WarnUnknown(root, RootFields, "board", warn);

            int? schema = JsonRead.ReadInt(root, "schemaVersion", "board", errors, required: true);
            if (schema.HasValue && schema.Value != SchemaVersion)
                errors.Add(string.Format("{0}: unsupported schemaVersion {1} (expected {2}).",
                    "board", schema.Value, SchemaVersion));

            string name = JsonRead.ReadString(root, "name", "board", errors, required: true);
            JArray soulArr = JsonRead.ReadArray(root, "soulSlots", "board", errors, required: true);
            JArray realmArr = JsonRead.ReadArray(root, "realmSlots", "board", errors, required: true);

            // Ordinal set of every slot id seen so far. It is passed to ReadId for both arrays, so
            // an id repeated anywhere is rejected, even between a soul slot and a realm slot.
            var soulIds = new HashSet<string>(StringComparer.Ordinal);
            var souls = new List<SoulSlotDefinition>();
            var realms = new List<RealmSlotDefinition>();

            if (soulArr != null)
            {
                for (int i = 0; i < soulArr.Count; i++)
                {
                    string ctx = "board soulSlots[" + i + "]";
                    JObject o = soulArr[i] as JObject;
                    if (o == null) { errors.Add(ctx + ": must be an object."); continue; }
                    JsonRead.WarnUnknown(o, SoulFields, ctx, warn);

                    // Errors added while reading this slot are detected by comparing counts, and
                    // the slot is built only when the count did not grow.
                    int errBefore = errors.Count;
                    string id = ReadId(o, ctx, soulIds, errors);
                    int? maxRank = ReadRank(o, ctx, errors);
                    // parent: absent or null means no parent; otherwise it must be a string.
                    string parent = null;
                    JToken parentTok = o["parent"];
                    if (parentTok != null && parentTok.Type != JTokenType.Null)
                    {
                        if (parentTok.Type == JTokenType.String) parent = (string)parentTok;
                        else errors.Add(ctx + ": 'parent' must be a string or null.");
                    }
                    bool leader = JsonRead.ReadBool(o, "isLeaderSlot", ctx, errors, required: false) ?? false;

                    if (errors.Count > errBefore)
                        continue;
                    souls.Add(new SoulSlotDefinition(
                        new SlotId(id), maxRank.Value,
                        parent == null ? (SlotId?)null : new SlotId(parent),
                        leader));
                }
            }

            if (realmArr != null)
            {
                // An empty realmSlots array is reported here. Soul slots have no such minimum,
                // though ValidateTree still demands exactly one leader.
                if (realmArr.Count == 0) errors.Add("board: at least one realm slot is required.");

                for (int i = 0; i < realmArr.Count; i++)
                {
                    string ctx = "board realmSlots[" + i + "]";
                    JObject o = realmArr[i] as JObject;
                    if (o == null) { errors.Add(ctx + ": must be an object."); continue; }
                    JsonRead.WarnUnknown(o, RealmFields, ctx, warn);

                    int errBefore = errors.Count;
                    string id = ReadId(o, ctx, soulIds, errors);
                    int? maxRank = ReadRank(o, ctx, errors);
                    if (errors.Count > errBefore)
                        continue;
                    realms.Add(new RealmSlotDefinition(new SlotId(id), maxRank.Value));
                }
            }

            // ValidateTree runs even after earlier errors, on only the soul slots that loaded, so
            // tree problems are reported in the same pass.
            ValidateTree(souls, errors);
            if (errors.Count > 0) throw new DataValidationException(errors);

            // Warnings are assigned only on success; on failure the exception carries the errors
            // and the warnings are not returned.
            warnings = warn;
            return new BoardLayout(name, souls, realms);
        }

        /// <summary>
        /// Returns the id only if it is present, not blank after trimming and not yet in ids,
        /// adding it to the set; otherwise it returns null. A blank id such as "  " is rejected
        /// before it reaches the set, so it cannot trigger a later duplicate report.
        /// </summary>
        private static string ReadId(JObject obj, string ctx, HashSet<string> ids, List<string> errors)
        {
            string id = JsonRead.ReadString(obj, "id", ctx, errors, required: true);
            if (id == null) return null;
            if (id.Trim().Length == 0) { errors.Add(ctx + ": 'id' must not be empty."); return null; }
            // Soul and realm slot ids share one namespace.
            if (!ids.Add(id)) { errors.Add(ctx + ": duplicate slot id '" + id + "'."); return null; }
            return id;
        }

        /// <summary>
        /// maxRank must lie in 0..3; a value such as 4 or -1 adds an error and returns null, so the
        /// caller skips that slot.
        /// </summary>
        private static int? ReadRank(JObject obj, string ctx, List<string> errors)
        {
            int? rank = JsonRead.ReadInt(obj, "maxRank", ctx, errors, required: true);
            if (rank.HasValue && (rank.Value < 0 || rank.Value > 3))
            {
                errors.Add(string.Format("{0}: maxRank {1} is outside 0..3.",
                    ctx, rank.Value));
                return null;
            }
            return rank;
        }

        /// <summary>Exactly one leader slot, every other has a parent, that parent exists, no cycles.</summary>
        private static void ValidateTree(List<SoulSlotDefinition> souls, List<string> errors)
        {
            // Counting covers only the slots that loaded, so a leader slot dropped for its own
            // errors shows up here as zero leaders.
            int leaders = souls.Count(s => s.IsLeaderSlot);
            if (leaders != 1)
                errors.Add(string.Format("board: expected exactly one leader slot, found {0}.", leaders));

            // ReadId already refused duplicate ids, so ToDictionary cannot meet the same key
            // twice.
            var byId = souls.ToDictionary(s => s.Id.Value, StringComparer.Ordinal);
            // Only the errors added by the loop below decide whether the walk runs, so earlier
            // slot-level errors do not stop it.
            int before = errors.Count;
            foreach (SoulSlotDefinition s in souls)
            {
                // Parent presence must agree with leader flag, otherwise the walk below is meaningless.
                if (s.IsLeaderSlot && s.Parent != null)
                    errors.Add(string.Format("board: leader slot '{0}' must not have a parent.", s.Id));
                if (!s.IsLeaderSlot && s.Parent == null)
                    errors.Add(string.Format("board: soul slot '{0}' must have a parent.", s.Id));
                if (s.Parent != null && !byId.ContainsKey(s.Parent.Value.Value))
                    errors.Add(string.Format("board: soul slot '{0}' has unknown parent '{1}'.", s.Id, s.Parent.Value));
            }

            // Every soul slot must be connected to the leader by walking parents (no orphans, no loops).
            if (errors.Count > before || leaders != 1)
                return;
            // Each slot follows Parent links until it reaches the leader. Returning early on link
            // errors guarantees that every non-leader has a parent present in byId, so the lookup
            // cannot fail. hops is capped at the slot count. With leader L and slots B->C and C->B
            // (3 slots), the walk from B visits C, B and C, and the fourth hop exceeds 3, so B is
            // reported; C is reported the same way.
            foreach (SoulSlotDefinition start in souls)
            {
                SoulSlotDefinition cur = start;
                int hops = 0;
                while (!cur.IsLeaderSlot)
                {
                    if (++hops > souls.Count)
                    {
                        errors.Add(string.Format(
                            "board: soul slot '{0}' is not connected to the leader slot (cycle).", start.Id));
                        break;
                    }
                    cur = byId[cur.Parent.Value.Value];
                }
            }
        }
    }
}
