/*
 * Converts each game command to and from a flat JSON object keyed by a "type" string. ToJson
 * matches on the command's runtime type, writes ids as raw ints or slot strings and enums as
 * member names, and uses WithTargets to append an optional "targets" array. FromJson switches on
 * "type" and rebuilds the command through small readers (Str, Int, Slot, EnumValue, Targets). Each
 * reader throws FormatException naming the offending field, so one bad field rejects the whole
 * command. ToJson throws ArgumentException instead when it meets a command type it does not
 * handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using EltaTia.Core.Commands;
using EltaTia.Core.Effects;
using Newtonsoft.Json.Linq;

namespace EltaTia.Core.Determinism
{
    /// <summary>
    /// Stable <see cref="Command"/> JSON for replays or wire clients.
    /// </summary>
    public static class CommandJson
    {
        public static JObject ToJson(Command command)
        {
            switch (command)
            {
                case ChooseLeader a: return new JObject { ["type"] = "ChooseLeader", ["card"] = a.Card.Value };
                // Cards are written as a plain array of raw int values, in list order.
                case Mulligan a: return new JObject { ["type"] = "Mulligan", ["cards"] = new JArray(a.Cards.Select(i => (object)i.Value).ToArray()) };
                case PassSetupRecruit _: return new JObject { ["type"] = "PassSetupRecruit" };
                case MulliganPick a: return new JObject { ["type"] = "MulliganPick", ["card"] = a.Card.Value };
                case MulliganDone _: return new JObject { ["type"] = "MulliganDone" };
                case RecruitSoul a: return new JObject { ["type"] = "RecruitSoul", ["card"] = a.Card.Value, ["slot"] = a.Slot.Value };
                case ChooseProactiveSlot a: return new JObject { ["type"] = "ChooseProactiveSlot", ["slot"] = a.Slot.Value };
                // With null or empty targets no "targets" key is written, and FromJson then reads
                // the targets back as null.
                case CastEvent a: return WithTargets(new JObject { ["type"] = "CastEvent", ["card"] = a.Card.Value, ["casterSlot"] = a.CasterSlot.Value }, a.Targets);
                case InvokeRealm a: return new JObject { ["type"] = "InvokeRealm", ["card"] = a.Card.Value, ["realmSlot"] = a.RealmSlot.Value };
                case EquipArmament a: return new JObject { ["type"] = "EquipArmament", ["card"] = a.Card.Value, ["slot"] = a.Slot.Value };
                case LayAmbush a: return new JObject { ["type"] = "LayAmbush", ["card"] = a.Card.Value, ["slot"] = a.Slot.Value };
                case SetOffAmbush a: return WithTargets(new JObject { ["type"] = "SetOffAmbush", ["slot"] = a.Slot.Value, ["ambush"] = a.Ambush.Value }, a.Targets);
                // always: true forces a "targets" array even when there are no targets, giving
                // "targets": [].
                case ActivateEffect a: return WithTargets(new JObject { ["type"] = "ActivateEffect", ["source"] = a.Source.Value, ["effect"] = a.EffectKey }, a.Targets, always: true);
                case DeclareAttack a: return new JObject { ["type"] = "DeclareAttack", ["attackerSlot"] = a.AttackerSlot.Value, ["targetKind"] = a.TargetKind.ToString(), ["targetSlot"] = a.TargetSlot.Value };
                case PassPriority _: return new JObject { ["type"] = "PassPriority" };
                case EndPhase _: return new JObject { ["type"] = "EndPhase" };
                case Concede _: return new JObject { ["type"] = "Concede" };
                // The winner is written as the player index, or as JSON null when Winner has no
                // value; OptionalPlayer accepts both forms when reading.
                case EndMatch a: return new JObject { ["type"] = "EndMatch", ["winner"] = a.Winner.HasValue ? (JToken)a.Winner.Value.Index : JValue.CreateNull(), ["reason"] = a.Reason.ToString() };
                case UseTrigger a: return WithTargets(new JObject { ["type"] = "UseTrigger", ["index"] = a.Index }, a.Targets, always: true);
                case MakeChoice a: return new JObject { ["type"] = "MakeChoice", ["option"] = a.Option };
                // A null command also lands here; the null-conditional keeps building the message
                // from throwing and leaves the type name blank.
                default: throw new ArgumentException("Unknown command type " + command?.GetType().Name + ".", "command");
            }
        }

        /// <exception cref="FormatException">Unknown type or malformed field (-> InvalidCommand in the wire layer).</exception>
        public static Command FromJson(JObject o)
        {
            // A null object is reported as FormatException, the documented failure, rather than
            // surfacing as a NullReferenceException.
            if (o == null) throw new FormatException("command is missing.");
            var type = Str(o, "type");
            switch (type)
            {
                case "ChooseLeader": return new ChooseLeader(Instance(o, "card"));
                // Each element is checked on its own so errors name its position, e.g. "cards[2]";
                // an empty array yields an empty list.
                case "Mulligan": return new Mulligan(Array(o, "cards").Select((t, i) => new InstanceId(IntToken(t, "cards[" + i + "]"))).ToList());
                case "PassSetupRecruit": return new PassSetupRecruit();
                case "MulliganPick": return new MulliganPick(Instance(o, "card"));
                case "MulliganDone": return new MulliganDone();
                case "RecruitSoul": return new RecruitSoul(Instance(o, "card"), Slot(o, "slot"));
                case "ChooseProactiveSlot": return new ChooseProactiveSlot(Slot(o, "slot"));
                case "CastEvent": return new CastEvent(Instance(o, "card"), Slot(o, "casterSlot"), Targets(o));
                case "InvokeRealm": return new InvokeRealm(Instance(o, "card"), Slot(o, "realmSlot"));
                case "EquipArmament": return new EquipArmament(Instance(o, "card"), Slot(o, "slot"));
                case "LayAmbush": return new LayAmbush(Instance(o, "card"), Slot(o, "slot"));
                case "SetOffAmbush": return new SetOffAmbush(Slot(o, "slot"), Instance(o, "ambush"), Targets(o));
                case "ActivateEffect":
                    var source = Instance(o, "source");
                    var effectKey = Str(o, "effect");
                    // A missing or null "targets" becomes an empty array here, whereas CastEvent
                    // and SetOffAmbush receive null from Targets.
                    var effectTargets = Targets(o) ?? new TargetRef[0];
                    return new ActivateEffect(source, effectKey, effectTargets);
                case "DeclareAttack": return new DeclareAttack(Slot(o, "attackerSlot"), EnumValue<TargetKind>(o, "targetKind"), Slot(o, "targetSlot"));
                case "PassPriority": return new PassPriority();
                case "EndPhase": return new EndPhase();
                case "Concede": return new Concede();
                case "EndMatch": return new EndMatch(OptionalPlayer(o, "winner"), EnumValue<EndReason>(o, "reason"));
                case "UseTrigger":
                    var index = Int(o, "index");
                    var useTargets = Targets(o) ?? new TargetRef[0];
                    return new UseTrigger(index, useTargets);
                case "MakeChoice": return new MakeChoice(Int(o, "option"));
                default: throw new FormatException("field 'type': unknown command type '" + type + "'.");
            }
        }

        // Legacy commands written field-for-field the way callers always did, so this change is
        // invisible to existing replay hashes and the pinned wire fixtures.
        private static JObject WithTargets(JObject o, IReadOnlyList<TargetRef> targets, bool always = false)
        {
            // For example, CastEvent with zero targets gets no key, while ActivateEffect with zero
            // targets gets an empty array.
            if (!always && (targets == null || targets.Count == 0)) return o;
            // The null-coalesce matters only when always is true, where null targets must still
            // produce an empty array.
            o["targets"] = new JArray((targets ?? new TargetRef[0]).Select(t => (object)new JObject
            {
                ["kind"] = t.Kind.ToString(),
                ["player"] = t.Player.Index,
                ["slot"] = t.Slot.Value,
            }).ToArray());
            return o;
        }

        private static IReadOnlyList<TargetRef> Targets(JObject o)
        {
            // An absent key and an explicit JSON null both mean "no targets" and return null; any
            // other non-array value throws in Array.
            if (o["targets"] == null || o["targets"].Type == JTokenType.Null) return null;
            return Array(o, "targets").Select((t, i) =>
            {
                var obj = t as JObject;
                if (obj == null) throw new FormatException("field 'targets[" + i + "]' must be an object.");
                var player = Int(obj, "player");
                // Only player indices 0 and 1 are accepted before calling FromIndex.
                if (player != 0 && player != 1)
                    throw new FormatException("field 'targets[" + i + "].player' must be 0 or 1.");
                return new TargetRef(EnumValue<TargetSpecKind>(obj, "kind"),
                    EltaTia.Core.PlayerId.FromIndex(player), Slot(obj, "slot"));
            }).ToList();
        }

        private static JArray Array(JObject o, string name) =>
            o[name] as JArray ?? throw new FormatException("field '" + name + "' must be an array.");
        private static string Str(JObject o, string name)
        {
            var t = o[name];
            // Numbers, booleans and null are not coerced to text; only a JSON string token passes.
            if (t == null || t.Type != JTokenType.String) throw new FormatException("field '" + name + "' must be a string.");
            return (string)t;
        }
        private static int Int(JObject o, string name) => IntToken(o[name], name);
        private static int IntToken(JToken t, string name)
        {
            // Only JSON integer tokens pass, so 1.5 or the string "1" are rejected.
            if (t == null || t.Type != JTokenType.Integer) throw new FormatException("field '" + name + "' must be an integer.");
            var raw = ((JValue)t).Value;
            // Newtonsoft holds integers too large for long as BigInteger, and can hold them as
            // ulong; rejecting these first means Convert.ToInt64 below only sees values that fit
            // in a long.
            if (raw is BigInteger || (raw is ulong && (ulong)raw > long.MaxValue))
                throw new FormatException("field '" + name + "' is out of range.");
            var value = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
            // For example, 3000000000 fits in a long but exceeds int.MaxValue (2147483647), so it
            // is reported as out of range instead of wrapping on the cast.
            if (value < int.MinValue || value > int.MaxValue) throw new FormatException("field '" + name + "' is out of range.");
            return (int)value;
        }
        private static T EnumValue<T>(JObject o, string name) where T : struct
        {
            var s = Str(o, name);
            T value;
            // Enum.TryParse also accepts numeric text such as "1" or "-1", and checking the first
            // character rejects those. The ignoreCase argument false makes names case-sensitive.
            // IsDefined rejects parsed values that match no declared member.
            if (s.Length == 0 || char.IsDigit(s[0]) || s[0] == '-' || !Enum.TryParse(s, false, out value) || !Enum.IsDefined(typeof(T), value))
                throw new FormatException("field '" + name + "': unknown value '" + s + "'.");
            return value;
        }
        private static PlayerId? OptionalPlayer(JObject o, string name)
        {
            var t = o[name];
            // An absent or null field yields no winner; any other value must be an integer 0 or 1.
            if (t == null || t.Type == JTokenType.Null) return null;
            var i = Int(o, name);
            if (i != 0 && i != 1) throw new FormatException("field '" + name + "' must be 0 or 1.");
            return EltaTia.Core.PlayerId.FromIndex(i);
        }
        private static InstanceId Instance(JObject o, string name) => new InstanceId(Int(o, name));
        /// <summary>
        /// Slot ids are kept as the raw string, with no further parsing.
        /// </summary>
        private static SlotId Slot(JObject o, string name) => new SlotId(Str(o, name));
    }
}
