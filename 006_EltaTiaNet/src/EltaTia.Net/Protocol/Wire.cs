/*
 * Converts engine values to and from Newtonsoft JSON tokens for the protocol's message forms.
 * Writers return JSON null for an absent value and write enums and slots as strings. Readers look
 * up a named field, check its JSON type and throw the ProtocolException built by Bad, naming the
 * field; for array elements the name carries the index, such as "cards[2]". The composite readers
 * for stats, targets, decisions, options, contexts, stack entries, grants and usages are built
 * from the scalar readers. Card instances never appear as raw values: they pass through the seat's
 * IIdWriter on the way out and its IIdReader on the way in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using EltaTia.Core;
using EltaTia.Core.Data;
using EltaTia.Core.Decisions;
using EltaTia.Core.Effects;
using Newtonsoft.Json.Linq;

namespace EltaTia.Net.Protocol
{
    /// <summary>
    /// The small pieces every wire form is built from. Writers turn a value into a token (null
    /// stays null); readers take a named field and throw a <see cref="ProtocolException"/>
    /// naming it when the value has the wrong shape. Cards go through the seat's ids.
    /// </summary>
    public static class Wire
    {
        // ---- shapes ----

        public static ProtocolException Bad(string field, string why) =>
            new ProtocolException("field '" + field + "' " + why + ".");

        /// <summary>
        /// Treats an absent property, which the indexer returns as null, and an explicit JSON null
        /// alike, so every OrNull reader accepts either form as missing.
        /// </summary>
        public static bool IsNull(JToken t) => t == null || t.Type == JTokenType.Null;

        /// <summary>
        /// A null token fails the cast too, so an object field read through this is required.
        /// </summary>
        public static JObject Obj(JToken t, string field) => t as JObject ?? throw Bad(field, "must be an object");

        public static JObject ObjOrNull(JObject o, string name) => IsNull(o[name]) ? null : Obj(o[name], name);

        /// <summary>
        /// An absent field also fails the cast, which makes the array required.
        /// </summary>
        public static JArray Arr(JObject o, string name) => o[name] as JArray ?? throw Bad(name, "must be an array");

        /// <summary>
        /// An absent or null array reads as a null list, not an empty one, and every list reader
        /// passes that null through.
        /// </summary>
        private static JArray ArrOrNull(JObject o, string name) => IsNull(o[name]) ? null : Arr(o, name);

        /// <summary>
        /// A null list is written as JSON null rather than [], so a reader gets null back for null
        /// and an empty list for [].
        /// </summary>
        private static JToken Many<T>(IEnumerable<T> items, Func<T, JToken> write) =>
            items == null ? JValue.CreateNull() : new JArray(items.Select(write));

        // ---- plain values ----

        public static JToken Str(string s) => s == null ? JValue.CreateNull() : new JValue(s);

        public static JToken Int(int? v) => v.HasValue ? new JValue(v.Value) : JValue.CreateNull();

        /// <summary>
        /// Enums are written by member name, the form that ReadEnum parses back.
        /// </summary>
        public static JToken Enum<T>(T? v) where T : struct, System.Enum => v.HasValue ? new JValue(v.Value.ToString()) : JValue.CreateNull();

        public static JToken Strings(IReadOnlyList<string> list) => Many(list, Str);

        public static string ReadStr(JObject o, string name)
        {
            JToken t = o[name];
            // Only a JSON string passes; a number such as 5 is not converted to "5" but rejected.
            if (t == null || t.Type != JTokenType.String) throw Bad(name, "must be a string");
            return (string)t;
        }

        public static string ReadStrOrNull(JObject o, string name) => IsNull(o[name]) ? null : ReadStr(o, name);

        /// <summary>
        /// Each element must itself be a string, so a null element throws with its index, for
        /// example "names[1]".
        /// </summary>
        public static IReadOnlyList<string> ReadStrings(JObject o, string name) =>
            ArrOrNull(o, name)?.Select((t, i) => t.Type == JTokenType.String ? (string)t : throw Bad($"{name}[{i}]", "must be a string")).ToList();

        public static int ReadInt(JObject o, string name) => ReadInt(o[name], name);

        /// <summary>The token itself as an int.</summary>
        public static int ReadInt(JToken t, string name)
        {
            // Reading through a long first means that 3000000000, a valid integer token, is
            // reported as out of range rather than as the wrong type.
            long v = Long(t, name);
            if (v < int.MinValue || v > int.MaxValue) throw Bad(name, "is out of range");
            return (int)v;
        }

        public static int? ReadIntOrNull(JObject o, string name) => IsNull(o[name]) ? (int?)null : ReadInt(o, name);

        public static long ReadLong(JObject o, string name) => Long(o[name], name);

        private static long Long(JToken t, string name)
        {
            // A float token such as 1.0 has type Float and is rejected. Newtonsoft holds integers
            // beyond the long range as BigInteger, and these are refused here so Convert.ToInt64
            // cannot overflow.
            if (t == null || t.Type != JTokenType.Integer || ((JValue)t).Value is BigInteger) throw Bad(name, "must be an integer");
            return Convert.ToInt64(((JValue)t).Value, CultureInfo.InvariantCulture);
        }

        public static bool ReadBool(JObject o, string name)
        {
            JToken t = o[name];
            // Neither the string "true" nor the numbers 0 and 1 are accepted as booleans.
            if (t == null || t.Type != JTokenType.Boolean) throw Bad(name, "must be true or false");
            return (bool)t;
        }

        public static T ReadEnum<T>(JObject o, string name) where T : struct, System.Enum
        {
            string s = ReadStr(o, name);
            // The leading-letter check rejects numeric text such as "3", "-1" or " 3", which
            // Enum.TryParse would otherwise turn into a value. The parse is case-sensitive, and
            // IsDefined rejects a parsed combination such as "A, B" that matches no single member.
            if (s.Length == 0 || !char.IsLetter(s[0]) || !System.Enum.TryParse(s, false, out T value) || !System.Enum.IsDefined(typeof(T), value))
                throw Bad(name, "has an unknown value '" + s + "'");
            return value;
        }

        public static T? ReadEnumOrNull<T>(JObject o, string name) where T : struct, System.Enum =>
            IsNull(o[name]) ? (T?)null : ReadEnum<T>(o, name);

        // ---- players, slots, cards ----

        public static JToken Player(PlayerId p) => p.Index;

        public static JToken Player(PlayerId? p) => p.HasValue ? Player(p.Value) : JValue.CreateNull();

        public static JToken Players(IReadOnlyList<PlayerId> list) => Many(list, p => Player(p));

        public static PlayerId ReadPlayer(JObject o, string name) => PlayerOf(o[name], name);

        private static PlayerId PlayerOf(JToken t, string field)
        {
            int i = ReadInt(t, field);
            // Only indices 0 and 1 reach PlayerId.FromIndex; 2 or -1 throws here with the field's
            // name.
            if (i != 0 && i != 1) throw Bad(field, "must be 0 or 1");
            return PlayerId.FromIndex(i);
        }

        public static PlayerId? ReadPlayerOrNull(JObject o, string name) => IsNull(o[name]) ? (PlayerId?)null : ReadPlayer(o, name);

        public static IReadOnlyList<PlayerId> ReadPlayers(JObject o, string name) =>
            ArrOrNull(o, name)?.Select((t, i) => PlayerOf(t, $"{name}[{i}]")).ToList();

        /// <summary>
        /// A slot travels as its string value, and ReadSlot accepts any string, including an empty
        /// one, without further checks.
        /// </summary>
        public static JToken Slot(SlotId s) => Str(s.Value);

        public static JToken Slot(SlotId? s) => s.HasValue ? Slot(s.Value) : JValue.CreateNull();

        public static SlotId ReadSlot(JObject o, string name) => new SlotId(ReadStr(o, name));

        public static SlotId? ReadSlotOrNull(JObject o, string name) => IsNull(o[name]) ? (SlotId?)null : ReadSlot(o, name);

        /// <summary>A card's definition id; null when it is not known.</summary>
        public static CardId ReadCardId(JObject o, string name) => IsNull(o[name]) ? default(CardId) : new CardId(ReadStr(o, name));

        /// <summary>
        /// The number on the wire is whatever the seat's writer gives for the instance; with
        /// WireIds.Same it is the instance's own value.
        /// </summary>
        public static JToken Card(IIdWriter ids, InstanceId id) => ids.Write(id);

        public static JToken Card(IIdWriter ids, InstanceId? id) => id.HasValue ? Card(ids, id.Value) : JValue.CreateNull();

        public static JToken Cards(IIdWriter ids, IReadOnlyList<InstanceId> list) => Many(list, id => Card(ids, id));

        /// <summary>
        /// The int is type- and range-checked first, then mapped back to an instance by the seat's
        /// reader.
        /// </summary>
        public static InstanceId ReadCard(IIdReader ids, JObject o, string name) => ids.Read(ReadInt(o, name));

        public static InstanceId? ReadCardOrNull(IIdReader ids, JObject o, string name) =>
            IsNull(o[name]) ? (InstanceId?)null : ReadCard(ids, o, name);

        public static IReadOnlyList<InstanceId> ReadCards(IIdReader ids, JObject o, string name) =>
            ArrOrNull(o, name)?.Select((t, i) => ids.Read(ReadInt(t, $"{name}[{i}]"))).ToList();

        // ---- stats, targets, decisions ----

        public static JToken Stats(StatLine s) => new JObject { ["atk"] = s.Atk, ["def"] = s.Def, ["hp"] = s.Hp };

        public static JToken Stats(StatLine? s) => s.HasValue ? Stats(s.Value) : JValue.CreateNull();

        public static StatLine ReadStats(JToken t, string field)
        {
            // A null or non-object stats token throws here, and errors inside it name the inner
            // field, such as "atk", rather than a path.
            JObject o = Obj(t, field);
            return new StatLine(ReadInt(o, "atk"), ReadInt(o, "def"), ReadInt(o, "hp"));
        }

        public static StatLine? ReadStatsOrNull(JObject o, string name) => IsNull(o[name]) ? (StatLine?)null : ReadStats(o[name], name);

        /// <summary>
        /// Writes kind, player index and slot; ReadTarget needs all three, and a null target is
        /// written as JSON null.
        /// </summary>
        private static JToken Target(TargetRef t) => t == null ? JValue.CreateNull() : new JObject
        {
            ["kind"] = t.Kind.ToString(), ["player"] = t.Player.Index, ["slot"] = t.Slot.Value,
        };

        private static TargetRef ReadTarget(JToken t, string field)
        {
            if (IsNull(t)) return null;
            JObject o = Obj(t, field);
            return new TargetRef(ReadEnum<TargetSpecKind>(o, "kind"), ReadPlayer(o, "player"), ReadSlot(o, "slot"));
        }

        public static JToken Targets(IReadOnlyList<TargetRef> list) => Many(list, Target);

        public static IReadOnlyList<TargetRef> ReadTargets(JObject o, string name) =>
            ArrOrNull(o, name)?.Select((t, i) => ReadTarget(t, $"{name}[{i}]")).ToList();

        /// <summary>
        /// Only kind and player list are written, and ReadDecision rebuilds the decision from those
        /// two alone.
        /// </summary>
        public static JToken Decision(PendingDecision d) => d == null ? JValue.CreateNull() : new JObject
        {
            ["kind"] = d.Kind.ToString(), ["players"] = Players(d.Players),
        };

        public static PendingDecision ReadDecision(JToken t, string field)
        {
            if (IsNull(t)) return null;
            JObject o = Obj(t, field);
            // An absent or null players field gives a null list, not an empty one.
            return new PendingDecision(ReadEnum<DecisionKind>(o, "kind"), ReadPlayers(o, "players"));
        }

        // ---- choices ----

        public static JToken Option(IIdWriter ids, ChoiceOption c) => c == null ? JValue.CreateNull() : new JObject
        {
            ["card"] = Card(ids, c.Card), ["slot"] = Slot(c.Slot), ["player"] = Player(c.Player),
            ["target"] = Target(c.Target), ["number"] = c.Number,
        };

        public static JToken Options(IIdWriter ids, IReadOnlyList<ChoiceOption> list) => Many(list, c => Option(ids, c));

        /// <summary>An option rebuilt through the factory its fields belong to.</summary>
        public static ChoiceOption ReadOption(IIdReader ids, JToken t, string field)
        {
            if (IsNull(t)) return null;
            JObject o = Obj(t, field);
            // Errors inside the target are reported under "target", not under the option's indexed
            // path.
            TargetRef target = ReadTarget(o["target"], "target");
            // The factory is picked by which fields are present: a non-null target wins and the
            // other fields are ignored. Otherwise a slot means ForSlot with the required player,
            // and only then ForNumber with the required number and an optional card. For example,
            // {"target":null,"slot":"A1","player":1} gives ForSlot("A1", player 1).
            if (target != null) return ChoiceOption.ForTarget(target);
            SlotId? slot = ReadSlotOrNull(o, "slot");
            if (slot.HasValue) return ChoiceOption.ForSlot(slot.Value, ReadPlayer(o, "player"));
            return ChoiceOption.ForNumber(ReadInt(o, "number"), ReadCardOrNull(ids, o, "card"));
        }

        public static IReadOnlyList<ChoiceOption> ReadOptions(IIdReader ids, JObject o, string name) =>
            ArrOrNull(o, name)?.Select((t, i) => ReadOption(ids, t, $"{name}[{i}]")).ToList();

        // ---- resolution, stack, grants, usages ----

        public static JToken Context(IIdWriter ids, ResolutionContext c) => c == null ? JValue.CreateNull() : new JObject
        {
            ["effect"] = Str(c.EffectId), ["controller"] = Player(c.Controller),
            ["self"] = Card(ids, c.Self), ["selfTimestamp"] = c.SelfTimestamp, ["source"] = Card(ids, c.Source),
            ["caster"] = Card(ids, c.Caster), ["ambusher"] = Card(ids, c.Ambusher), ["wielder"] = Card(ids, c.Wielder),
            ["attacker"] = Card(ids, c.Attacker), ["attackTarget"] = Card(ids, c.AttackTarget),
            ["triggerSubject"] = Card(ids, c.TriggerSubject), ["targetNames"] = Strings(c.TargetNames),
            ["targets"] = Targets(c.Targets), ["triggeringEntry"] = Int(c.TriggeringEntry),
        };

        public static ResolutionContext ReadContext(IIdReader ids, JToken t, string field)
        {
            if (IsNull(t)) return null;
            JObject o = Obj(t, field);
            // Arguments must stay in the ResolutionContext constructor's order, with keys matching
            // those Context writes. Controller, self, selfTimestamp and source are required; the
            // other cards, effect, targetNames, targets and triggeringEntry may be null.
            return new ResolutionContext(ReadStrOrNull(o, "effect"), ReadPlayer(o, "controller"),
                ReadCard(ids, o, "self"), ReadLong(o, "selfTimestamp"), ReadCard(ids, o, "source"),
                ReadCardOrNull(ids, o, "caster"), ReadCardOrNull(ids, o, "ambusher"), ReadCardOrNull(ids, o, "wielder"),
                ReadCardOrNull(ids, o, "attacker"), ReadCardOrNull(ids, o, "attackTarget"),
                ReadCardOrNull(ids, o, "triggerSubject"), ReadStrings(o, "targetNames"),
                ReadTargets(o, "targets"), ReadIntOrNull(o, "triggeringEntry"));
        }

        public static JToken Entry(IIdWriter ids, StackEntry e) => e == null ? JValue.CreateNull() : new JObject
        {
            ["card"] = Card(ids, e.Card), ["kind"] = e.Kind.ToString(), ["controller"] = Player(e.Controller),
            ["slot"] = Slot(e.Slot), ["associatedSoul"] = Card(ids, e.AssociatedSoul),
            ["context"] = Context(ids, e.Context), ["negated"] = e.Negated,
        };

        public static StackEntry ReadEntry(IIdReader ids, JToken t, string field)
        {
            if (IsNull(t)) return null;
            JObject o = Obj(t, field);
            // Card, kind, controller, slot and negated are required; associatedSoul and the whole
            // context may be null.
            return new StackEntry(ReadCard(ids, o, "card"), ReadEnum<StackEntryKind>(o, "kind"), ReadPlayer(o, "controller"),
                ReadSlot(o, "slot"), ReadCardOrNull(ids, o, "associatedSoul"), ReadContext(ids, o["context"], "context"),
                ReadBool(o, "negated"));
        }

        public static JToken Grant(IIdWriter ids, Grant g) => g == null ? JValue.CreateNull() : new JObject
        {
            ["id"] = g.Id, ["target"] = Card(ids, g.Target), ["targetTimestamp"] = g.TargetTimestamp,
            ["spotPlayer"] = Player(g.SpotPlayer), ["spot"] = Slot(g.Spot), ["stats"] = Stats(g.Stats),
            ["keyword"] = Str(g.Keyword), ["effectIds"] = Strings(g.EffectIds), ["cannotAttack"] = g.CannotAttack,
            ["cannotRecruitUnderlings"] = g.CannotRecruitUnderlings, ["duration"] = g.Duration.ToString(),
            ["controller"] = Player(g.Controller), ["source"] = Card(ids, g.Source),
            ["sourceTimestamp"] = g.SourceTimestamp, ["expiresAfterTurn"] = g.ExpiresAfterTurn,
        };

        public static Grant ReadGrant(IIdReader ids, JToken t, string field)
        {
            if (IsNull(t)) return null;
            JObject o = Obj(t, field);
            // Target, spot, keyword, effectIds and source may be null, but stats must be an
            // object, and a JSON null there throws. The argument order follows the Grant
            // constructor, matching the keys Grant writes.
            return new Grant(ReadLong(o, "id"), ReadCardOrNull(ids, o, "target"), ReadLong(o, "targetTimestamp"),
                ReadPlayer(o, "spotPlayer"), ReadSlotOrNull(o, "spot"), ReadStats(o["stats"], "stats"),
                ReadStrOrNull(o, "keyword"), ReadStrings(o, "effectIds"), ReadBool(o, "cannotAttack"),
                ReadBool(o, "cannotRecruitUnderlings"), ReadEnum<EffectDuration>(o, "duration"),
                ReadPlayer(o, "controller"), ReadCardOrNull(ids, o, "source"), ReadLong(o, "sourceTimestamp"),
                ReadInt(o, "expiresAfterTurn"));
        }

        public static JToken Usage(IIdWriter ids, Usage u) => u == null ? JValue.CreateNull() : new JObject
        {
            ["card"] = Card(ids, u.Card), ["effect"] = Str(u.EffectId), ["timestamp"] = u.Timestamp,
            ["turn"] = u.Turn, ["turnCount"] = u.TurnCount, ["gameCount"] = u.GameCount,
        };

        public static Usage ReadUsage(IIdReader ids, JToken t, string field)
        {
            if (IsNull(t)) return null;
            JObject o = Obj(t, field);
            // The card and every count are required; only the effect id may be null.
            return new Usage(ReadCard(ids, o, "card"), ReadStrOrNull(o, "effect"), ReadLong(o, "timestamp"),
                ReadInt(o, "turn"), ReadInt(o, "turnCount"), ReadInt(o, "gameCount"));
        }
    }
}
