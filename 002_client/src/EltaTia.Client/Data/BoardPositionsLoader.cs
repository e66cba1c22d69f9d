/*
 * Turns board-positions JSON into a BoardPositions object and checks it against a BoardLayout.
 * Load fails at once only when the text cannot be parsed. After that it keeps reading and collects
 * every schema, slot, zone and point problem into one list, then throws them together. Slot keys
 * must match the layout's soul and realm slot ids exactly. Zone keys must match every ClientZone
 * value.
 */
using System;
using System.Collections.Generic;
using EltaTia.Core;
using EltaTia.Core.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EltaTia.Client.Data
{
    public static class BoardPositionsLoader
    {
        public const int SchemaVersion = 1;

        public static BoardPositions Load(string json, BoardLayout layout)
        {
            var errors = new List<string>();
            JObject root = null;
            try { root = JObject.Parse(json); }
            catch (JsonException ex) { errors.Add("board positions: invalid JSON: " + ex.Message); }
            // Without a root object, none of the later checks can run, so parse failure is the one
            // error thrown on its own.
            if (root == null) throw new DataValidationException(errors);

            // A missing schemaVersion reads as null, which never equals SchemaVersion, so it is
            // reported like a wrong number.
            if ((int?)root["schemaVersion"] != SchemaVersion)
                errors.Add("board positions: schemaVersion must be " + SchemaVersion + ".");

            var name = (string)root["name"] ?? "";
            var cardSize = ReadPoint(root["cardSize"], "cardSize", errors);

            // The point sets the layouts themselves demand: every slot/zone
            // exactly once. Unknown keys are errors too — a stale entry is a
            // silent no-op otherwise, i.e. an unvalidated rename.
            var slotIds = new HashSet<SlotId>();
            foreach (var s in layout.SoulSlots) slotIds.Add(s.Id);
            foreach (var s in layout.RealmSlots) slotIds.Add(s.Id);

            var slots = new Dictionary<SlotId, Vec2>();
            var jSlots = root["slots"] as JObject;
            if (jSlots != null)
            {
                foreach (var p in jSlots.Properties())
                {
                    var id = new SlotId(p.Name);
                    if (!slotIds.Contains(id)) errors.Add("board positions: unknown slot '" + p.Name + "'.");
                    else slots[id] = ReadPoint(p.Value, "slots." + p.Name, errors);
                }
            }
            else errors.Add("board positions: 'slots' must be an object.");
            // The reverse check finds layout slots with no entry, so a JSON file that covers only
            // part of the layout is rejected.
            foreach (var id in slotIds)
                if (!slots.ContainsKey(id)) errors.Add("board positions: missing slot '" + id.Value + "'.");

            var zones = new Dictionary<ClientZone, Vec2>();
            var jZones = root["zones"] as JObject;
            if (jZones != null)
            {
                foreach (var p in jZones.Properties())
                {
                    ClientZone z;
                    // TryParse also accepts numeric names such as "7" for values that do not
                    // exist, and IsDefined rejects those. Matching is case-sensitive.
                    if (!Enum.TryParse(p.Name, false, out z) || !Enum.IsDefined(typeof(ClientZone), z))
                    {
                        errors.Add("board positions: unknown zone '" + p.Name + "'.");
                        continue;
                    }
                    zones[z] = ReadPoint(p.Value, "zones." + p.Name, errors);
                }
            }
            else errors.Add("board positions: 'zones' must be an object.");
            foreach (ClientZone z in Enum.GetValues(typeof(ClientZone)))
                if (!zones.ContainsKey(z)) errors.Add("board positions: missing zone '" + z + "'.");

            // A caller sees every problem from one load, not only the first.
            if (errors.Count > 0) throw new DataValidationException(errors);
            return new BoardPositions(name, cardSize, slots, zones);
        }

        private static Vec2 ReadPoint(JToken token, string ctx, List<string> errors)
        {
            var arr = token as JArray;
            if (arr != null && arr.Count == 2 && IsNumber(arr[0]) && IsNumber(arr[1]))
                return new Vec2((float)arr[0], (float)arr[1]);
            errors.Add("board positions: '" + ctx + "' must be [x, y].");
            // The zero point is a placeholder that lets the other checks go on. Load never returns
            // it, because the recorded error makes Load throw.
            return new Vec2();
        }

        /// <summary>
        /// JSON integers and floats both count as numbers. Numeric strings such as "3" do not.
        /// </summary>
        private static bool IsNumber(JToken t) { return t.Type == JTokenType.Integer || t.Type == JTokenType.Float; }
    }
}
