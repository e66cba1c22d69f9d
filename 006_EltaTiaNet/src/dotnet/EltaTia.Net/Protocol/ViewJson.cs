/*
 * Converts a per-viewer PlayerView to a Newtonsoft JObject and back. ToJson walks the view from
 * the top, handing each player's side to Side, each card to Card and each grant to GrantView,
 * while the IIdWriter maps internal card ids to wire ids and decides which cards' effect text may
 * be written. FromJson mirrors it key for key through ReadSide, ReadCard and ReadGrantView, with
 * an IIdReader mapping wire ids back. The two halves must stay in step: every key written must be
 * read under the same name, and optional parts (window, battle, choice, card status, empty card
 * fields) go out as JSON null and come back as null. Readers pass a path-like name such as
 * "cascade[2]" to the Wire helpers so a bad token can be reported by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Effects;
using EltaTia.Core.Views;
using Newtonsoft.Json.Linq;

namespace EltaTia.Net.Protocol
{
    /// <summary>
    /// Stateless: all id mapping and visibility come from the IIdWriter or IIdReader passed into
    /// each call, so one class serves every viewer.
    /// </summary>
    public static class ViewJson
    {
        // ---- write ----

        /// <summary>The structured per-viewer render: hidden state masked, effect text only on cards the
        /// viewer may know.</summary>
        public static JObject ToJson(PlayerView v, IIdWriter ids) => new JObject
        {
            ["viewer"] = v.Viewer.Index,
            ["step"] = v.Step.ToString(),
            ["turn"] = v.TurnNumber,
            ["turnPlayer"] = v.TurnPlayer.Index,
            ["playerA"] = Wire.Player(v.PlayerA),
            ["pending"] = Wire.Decision(v.Pending),
            ["winner"] = Wire.Player(v.Winner),
            ["endReason"] = Wire.Enum(v.EndReason),
            ["escalationRank"] = Wire.Int(v.EscalationRankDue),
            ["lastActionPlayer"] = Wire.Player(v.LastActionPlayer),
            ["lastActionKind"] = Wire.Str(v.LastActionKind),
            ["self"] = Side(v.Self, ids),
            ["opponent"] = Side(v.Opponent, ids),
            ["stack"] = CardList(v.Stack, ids),
            ["cascade"] = new JArray(v.Cascade.Select(e =>
                (JToken)new JObject
                {
                    // The entry's card goes through Card, which writes JSON null for a null card.
                    // Known then checks the same card, so effect and effectKey are null whenever
                    // the card is null or the writer says the viewer may not know it. Targets,
                    // controller and negated are written either way.
                    ["card"] = Card(e.Card, ids),
                    ["kind"] = e.Kind.ToString(),
                    ["controller"] = e.Controller.Index,
                    // effect-dependent text hidden on an unseen entry's card
                    ["effect"] = Known(e.Card, ids) ? Wire.Str(e.EffectId) : JValue.CreateNull(),
                    ["effectKey"] = Known(e.Card, ids) ? Wire.Str(e.EffectKey) : JValue.CreateNull(),
                    ["targets"] = Wire.Targets(e.Targets),
                    ["negated"] = e.Negated,
                })),
            ["window"] = v.Window == null ? JValue.CreateNull() : (JToken)new JObject
            {
                // Enum fields here and elsewhere are written with ToString, so the wire carries
                // the member's name and renaming a member changes the text FromJson must parse.
                ["kind"] = v.Window.Kind.ToString(),
                ["priority"] = v.Window.Priority.Index,
                ["passes"] = v.Window.ConsecutivePasses,
                ["responses"] = v.Window.ResponsesAdded,
            },
            ["battle"] = v.Battle == null ? JValue.CreateNull() : (JToken)new JObject
            {
                // Attacker and target are written with Wire.Card(ids, ...), not the local Card
                // helper. They are read back with Wire.ReadCard, the same reader used for a full
                // card's "id" key, so battle refers to cards by id instead of embedding card
                // objects.
                ["attacker"] = Wire.Card(ids, v.Battle.Attacker),
                ["attackerPlayer"] = v.Battle.AttackerPlayer.Index,
                ["attackerSlot"] = v.Battle.AttackerSlot.Value,
                ["targetKind"] = v.Battle.TargetKind.ToString(),
                ["targetPlayer"] = v.Battle.TargetPlayer.Index,
                ["targetSlot"] = v.Battle.TargetSlot.Value,
                ["target"] = Wire.Card(ids, v.Battle.Target),
                ["stage"] = v.Battle.Stage.ToString(),
                ["countsAsAttack"] = v.Battle.CountsAsAttack,
                ["viaEffect"] = v.Battle.ViaEffect,
            },
            ["choice"] = v.PendingChoice == null ? JValue.CreateNull() : (JToken)new JObject
            {
                // optionCards keeps null apart from an empty list. FromJson tests for null before
                // calling ReadCardList, so a choice without option cards reads back as null, not
                // as an empty list.
                ["kind"] = v.PendingChoice.Kind.ToString(),
                ["player"] = v.PendingChoice.Player.Index,
                ["purpose"] = Wire.Str(v.PendingChoice.Purpose),
                ["optionCount"] = v.PendingChoice.OptionCount,
                ["options"] = Wire.Options(ids, v.PendingChoice.Options),
                ["optionCards"] = v.PendingChoice.OptionCards == null
                    ? JValue.CreateNull() : CardList(v.PendingChoice.OptionCards, ids),
            },
            ["triggers"] = new JArray(v.OfferedTriggers.Select(t =>
                (JToken)new JObject
                {
                    // Carrier is an id, not a VisibleCard, so ids.MayKnow is called on it directly
                    // instead of going through Known. An unknown carrier still appears, but its
                    // effect id is written as null.
                    ["effect"] = ids.MayKnow(t.Carrier) ? Wire.Str(t.EffectId) : JValue.CreateNull(),
                    ["carrier"] = Wire.Card(ids, t.Carrier),
                    ["controller"] = t.Controller.Index,
                    ["usable"] = t.Usable,
                })),
        };

        // ---- read ----

        public static PlayerView FromJson(JObject o, IIdReader ids)
        {
            // The optional sub-objects are fetched first. A null here makes the matching view
            // property null below, which matches how ToJson writes a missing window, battle or
            // choice.
            JObject window = Wire.ObjOrNull(o, "window");
            JObject battle = Wire.ObjOrNull(o, "battle");
            JObject choice = Wire.ObjOrNull(o, "choice");
            // Properties are read in the order ToJson writes them. Pending gets its raw token plus
            // the key name, because Wire.ReadDecision takes a token and not a parent object.
            return new PlayerView
            {
                Viewer = Wire.ReadPlayer(o, "viewer"),
                Step = Wire.ReadEnum<Step>(o, "step"),
                TurnNumber = Wire.ReadInt(o, "turn"),
                TurnPlayer = Wire.ReadPlayer(o, "turnPlayer"),
                PlayerA = Wire.ReadPlayerOrNull(o, "playerA"),
                Pending = Wire.ReadDecision(o["pending"], "pending"),
                Winner = Wire.ReadPlayerOrNull(o, "winner"),
                EndReason = Wire.ReadEnumOrNull<EndReason>(o, "endReason"),
                EscalationRankDue = Wire.ReadIntOrNull(o, "escalationRank"),
                LastActionPlayer = Wire.ReadPlayerOrNull(o, "lastActionPlayer"),
                LastActionKind = Wire.ReadStrOrNull(o, "lastActionKind"),
                Self = ReadSide(Wire.Obj(o["self"], "self"), ids),
                Opponent = ReadSide(Wire.Obj(o["opponent"], "opponent"), ids),
                Stack = ReadCardList(o, "stack", ids),
                Cascade = Wire.Arr(o, "cascade").Select((t, i) =>
                {
                    // The index goes into the field name so a malformed entry is reported as, say,
                    // "cascade[2]". A null targets value is turned into an empty array, so entries
                    // never carry null Targets.
                    JObject entry = Wire.Obj(t, $"cascade[{i}]");
                    return new CascadeEntryView
                    {
                        Card = ReadCard(entry["card"], "card", ids),
                        Kind = Wire.ReadEnum<StackEntryKind>(entry, "kind"),
                        Controller = Wire.ReadPlayer(entry, "controller"),
                        EffectId = Wire.ReadStrOrNull(entry, "effect"),
                        EffectKey = Wire.ReadStrOrNull(entry, "effectKey"),
                        Targets = Wire.ReadTargets(entry, "targets") ?? Array.Empty<TargetRef>(),
                        Negated = Wire.ReadBool(entry, "negated"),
                    };
                }).ToList(),
                Window = window == null ? null : new WindowView
                {
                    Kind = Wire.ReadEnum<WindowKind>(window, "kind"),
                    Priority = Wire.ReadPlayer(window, "priority"),
                    ConsecutivePasses = Wire.ReadInt(window, "passes"),
                    ResponsesAdded = Wire.ReadInt(window, "responses"),
                },
                Battle = battle == null ? null : new BattleView
                {
                    Attacker = Wire.ReadCard(ids, battle, "attacker"),
                    AttackerPlayer = Wire.ReadPlayer(battle, "attackerPlayer"),
                    AttackerSlot = Wire.ReadSlot(battle, "attackerSlot"),
                    TargetKind = Wire.ReadEnum<TargetKind>(battle, "targetKind"),
                    TargetPlayer = Wire.ReadPlayer(battle, "targetPlayer"),
                    TargetSlot = Wire.ReadSlot(battle, "targetSlot"),
                    Target = Wire.ReadCard(ids, battle, "target"),
                    Stage = Wire.ReadEnum<BattleStage>(battle, "stage"),
                    CountsAsAttack = Wire.ReadBool(battle, "countsAsAttack"),
                    ViaEffect = Wire.ReadBool(battle, "viaEffect"),
                },
                PendingChoice = choice == null ? null : new ChoiceView
                {
                    Kind = Wire.ReadEnum<ChoiceKind>(choice, "kind"),
                    Player = Wire.ReadPlayer(choice, "player"),
                    Purpose = Wire.ReadStrOrNull(choice, "purpose"),
                    OptionCount = Wire.ReadInt(choice, "optionCount"),
                    Options = Wire.ReadOptions(ids, choice, "options"),
                    OptionCards = Wire.IsNull(choice["optionCards"]) ? null : ReadCardList(choice, "optionCards", ids),
                },
                OfferedTriggers = Wire.Arr(o, "triggers").Select((t, i) =>
                {
                    // Same pattern as cascade: each element must be an object, named "triggers[i]"
                    // for errors. A null effect id, written for a carrier the viewer may not know,
                    // stays null here.
                    JObject trigger = Wire.Obj(t, $"triggers[{i}]");
                    return new TriggerView
                    {
                        EffectId = Wire.ReadStrOrNull(trigger, "effect"),
                        Carrier = Wire.ReadCard(ids, trigger, "carrier"),
                        Controller = Wire.ReadPlayer(trigger, "controller"),
                        Usable = Wire.ReadBool(trigger, "usable"),
                    };
                }).ToList(),
            };
        }

        /// <summary>
        /// Writes one player's side. The deck is sent only as a count. handCount is sent next to
        /// the hand list, and the count is read back on its own, not worked out from the list.
        /// Single card fields such as eventSlot and leaderChoice go through Card and may be JSON
        /// null.
        /// </summary>
        private static JObject Side(PlayerSideView s, IIdWriter ids) => new JObject
        {
            ["player"] = s.Player.Index,
            ["deck"] = s.DeckCount,
            ["handCount"] = s.HandCount,
            ["hand"] = CardList(s.Hand, ids),
            ["elysium"] = CardList(s.Elysium, ids),
            ["exile"] = CardList(s.Exile, ids),
            ["eventSlot"] = Card(s.EventSlot, ids),
            ["soulSlots"] = new JArray(s.SoulSlots.Select(slot => (JToken)new JObject
            {
                // For each soul slot, hidden ambushes appear only as hiddenAmbushes, while the
                // ambushes list holds the ambush cards the view itself carries. Spot grants use
                // the same GrantView shape as card status grants.
                ["slot"] = slot.Slot.Value,
                ["maxRank"] = slot.MaxRank,
                ["proactive"] = slot.Proactive,
                ["frontLine"] = slot.FrontLine,
                ["soul"] = Card(slot.Soul, ids),
                ["armament"] = Card(slot.Armament, ids),
                ["ambushes"] = CardList(slot.Ambushes, ids),
                // only the count of hidden ambushes — no cards
                ["hiddenAmbushes"] = slot.HiddenAmbushCount,
                ["spotGrants"] = new JArray(slot.SpotGrants.Select(g => GrantView(g))),
            })),
            ["realmSlots"] = new JArray(s.RealmSlots.Select(slot => (JToken)new JObject
            {
                // Realm slots carry only the slot number, its maxRank and the realm card, which
                // may be null when the slot is empty.
                ["slot"] = slot.Slot.Value,
                ["maxRank"] = slot.MaxRank,
                ["realm"] = Card(slot.Realm, ids),
            })),
            ["hasChosenLeader"] = s.HasChosenLeader,
            ["leaderChoice"] = Card(s.LeaderChoice, ids),
            ["hasSubmittedMulligan"] = s.HasSubmittedMulligan,
            ["mulliganChoice"] = CardList(s.MulliganChoice, ids),
            ["deckedOutTurns"] = Wire.Int(s.DeckedOutTurns),
            ["escalationDone"] = s.EscalationDone,
            ["recruitedThisTurn"] = s.RecruitedThisTurn,
        };

        /// <summary>
        /// Mirror of Side. Single card fields use ReadCard, which accepts JSON null. Card lists use
        /// ReadCardList, which does not. DeckedOutTurns is read as a nullable int to match Wire.Int
        /// on the write side.
        /// </summary>
        private static PlayerSideView ReadSide(JObject o, IIdReader ids) => new PlayerSideView
        {
            Player = Wire.ReadPlayer(o, "player"),
            DeckCount = Wire.ReadInt(o, "deck"),
            HandCount = Wire.ReadInt(o, "handCount"),
            Hand = ReadCardList(o, "hand", ids),
            Elysium = ReadCardList(o, "elysium", ids),
            Exile = ReadCardList(o, "exile", ids),
            EventSlot = ReadCard(o["eventSlot"], "eventSlot", ids),
            SoulSlots = Wire.Arr(o, "soulSlots").Select((t, i) =>
            {
                // Each soul slot must be a JSON object, and errors name it "soulSlots[i]". Its
                // spot grants are checked the same way as "spotGrants[j]".
                JObject slot = Wire.Obj(t, $"soulSlots[{i}]");
                return new SoulSlotView
                {
                    Slot = Wire.ReadSlot(slot, "slot"),
                    MaxRank = Wire.ReadInt(slot, "maxRank"),
                    Proactive = Wire.ReadBool(slot, "proactive"),
                    FrontLine = Wire.ReadBool(slot, "frontLine"),
                    Soul = ReadCard(slot["soul"], "soul", ids),
                    Armament = ReadCard(slot["armament"], "armament", ids),
                    Ambushes = ReadCardList(slot, "ambushes", ids),
                    HiddenAmbushCount = Wire.ReadInt(slot, "hiddenAmbushes"),
                    SpotGrants = Wire.Arr(slot, "spotGrants").Select((g, j) =>
                        ReadGrantView(Wire.Obj(g, $"spotGrants[{j}]"))).ToList(),
                };
            }).ToList(),
            RealmSlots = Wire.Arr(o, "realmSlots").Select((t, i) =>
            {
                // Realm slots follow the same indexed-object rule as soul slots.
                JObject slot = Wire.Obj(t, $"realmSlots[{i}]");
                return new RealmSlotView
                {
                    Slot = Wire.ReadSlot(slot, "slot"),
                    MaxRank = Wire.ReadInt(slot, "maxRank"),
                    Realm = ReadCard(slot["realm"], "realm", ids),
                };
            }).ToList(),
            HasChosenLeader = Wire.ReadBool(o, "hasChosenLeader"),
            LeaderChoice = ReadCard(o["leaderChoice"], "leaderChoice", ids),
            HasSubmittedMulligan = Wire.ReadBool(o, "hasSubmittedMulligan"),
            MulliganChoice = ReadCardList(o, "mulliganChoice", ids),
            DeckedOutTurns = Wire.ReadIntOrNull(o, "deckedOutTurns"),
            EscalationDone = Wire.ReadBool(o, "escalationDone"),
            RecruitedThisTurn = Wire.ReadBool(o, "recruitedThisTurn"),
        };

        // A card the viewer may not know omits effect-dependent text rather than serializing it.
        private static bool Known(VisibleCard c, IIdWriter ids) => c != null && ids.MayKnow(c.Id);

        // ---- shared sub-shapes ----

        private static JToken CardList(IReadOnlyList<VisibleCard> cards, IIdWriter ids) =>
            new JArray(cards.Select(c => Card(c, ids)));

        /// <summary>
        /// Every list entry must be a card object. A JSON null at, for example, hand[3] throws
        /// Wire.Bad with the path "hand[3]" and "must not be null". Single-card fields accept null.
        /// </summary>
        private static IReadOnlyList<VisibleCard> ReadCardList(JObject o, string name, IIdReader ids) =>
            Wire.Arr(o, name).Select((t, i) =>
                ReadCard(t, $"{name}[{i}]", ids) ?? throw Wire.Bad($"{name}[{i}]", "must not be null")).ToList();

        /// <summary>
        /// Writes one VisibleCard as an object, or JSON null for a null card, which is how empty
        /// slots and hidden choices are sent. The id is mapped through ids.Write, while the card's
        /// definition id (CardId.Value), owner and controller go out as plain values.
        /// </summary>
        private static JToken Card(VisibleCard c, IIdWriter ids)
        {
            // The null check must come first, since every line below dereferences c.
            if (c == null) return JValue.CreateNull();
            // Stats and current hp go through Wire helpers that allow them to be missing. Damage
            // and faceUp are always written as plain values.
            return new JObject
            {
                ["id"] = ids.Write(c.Id),
                ["card"] = c.CardId.Value,
                ["owner"] = c.Owner.Index,
                ["controller"] = c.Controller.Index,
                ["zone"] = c.Zone.ToString(),
                ["slot"] = Wire.Slot(c.Slot),
                ["faceUp"] = c.FaceUp,
                ["damage"] = c.Damage,
                ["stats"] = Wire.Stats(c.Stats),
                ["hp"] = Wire.Int(c.CurrentHp),
                ["status"] = c.Status == null ? JValue.CreateNull() : (JToken)new JObject
                {
                    // Status is an optional nested object. It is null when the card has no status
                    // and holds keywords, bonus stats, two restriction flags, negation and the
                    // active grants.
                    ["keywords"] = Wire.Strings(c.Status.Keywords),
                    ["bonus"] = Wire.Stats(c.Status.Bonus),
                    ["cannotAttack"] = c.Status.CannotAttack,
                    ["cannotRecruitUnderlings"] = c.Status.CannotRecruitUnderlings,
                    ["negated"] = c.Status.Negated,
                    ["grants"] = new JArray(c.Status.Grants.Select(g => GrantView(g))),
                },
            };
        }

        /// <summary>
        /// Reverse of Card. The field name is used only for error messages from Wire.Obj.
        /// </summary>
        private static VisibleCard ReadCard(JToken t, string field, IIdReader ids)
        {
            // A JSON null or missing token gives a null card instead of an error. This check must
            // come before Wire.Obj, which requires an object.
            if (Wire.IsNull(t)) return null;
            // Status is optional. Inside it, the keywords value may be null and is then replaced
            // with an empty array, so a read status never has null Keywords.
            JObject o = Wire.Obj(t, field);
            JObject st = Wire.ObjOrNull(o, "status");
            // The wire id goes back through ids via Wire.ReadCard, the inverse of ids.Write in
            // Card. CardId is read separately as the definition id.
            return new VisibleCard
            {
                Id = Wire.ReadCard(ids, o, "id"),
                CardId = Wire.ReadCardId(o, "card"),
                Owner = Wire.ReadPlayer(o, "owner"),
                Controller = Wire.ReadPlayer(o, "controller"),
                Zone = Wire.ReadEnum<Zone>(o, "zone"),
                Slot = Wire.ReadSlotOrNull(o, "slot"),
                FaceUp = Wire.ReadBool(o, "faceUp"),
                Damage = Wire.ReadInt(o, "damage"),
                Stats = Wire.ReadStatsOrNull(o, "stats"),
                CurrentHp = Wire.ReadIntOrNull(o, "hp"),
                Status = st == null ? null : new CardStatusView
                {
                    Keywords = Wire.ReadStrings(st, "keywords") ?? Array.Empty<string>(),
                    Bonus = Wire.ReadStats(st["bonus"], "bonus"),
                    CannotAttack = Wire.ReadBool(st, "cannotAttack"),
                    CannotRecruitUnderlings = Wire.ReadBool(st, "cannotRecruitUnderlings"),
                    Negated = Wire.ReadBool(st, "negated"),
                    Grants = Wire.Arr(st, "grants").Select((g, j) =>
                        ReadGrantView(Wire.Obj(g, $"grants[{j}]"))).ToList(),
                },
            };
        }

        /// <summary>
        /// Shared grant shape for card status grants and soul slot spot grants. Duration is written
        /// by enum name. The keyword may be null, while expiresAfterTurn is always a plain number.
        /// </summary>
        private static JObject GrantView(GrantView g) => new JObject
        {
            ["keyword"] = Wire.Str(g.Keyword),
            ["stats"] = Wire.Stats(g.Stats),
            ["cannotAttack"] = g.CannotAttack,
            ["cannotRecruitUnderlings"] = g.CannotRecruitUnderlings,
            ["duration"] = g.Duration.ToString(),
            ["expiresAfterTurn"] = g.ExpiresAfterTurn,
            ["onSpot"] = g.OnSpot,
            ["controller"] = g.Controller.Index,
        };

        /// <summary>
        /// Inverse of GrantView. Callers have already checked through Wire.Obj that the token is an
        /// object, so this only reads keys. Keyword may come back null, while stats and every other
        /// key go through the non-null readers.
        /// </summary>
        private static GrantView ReadGrantView(JObject o) => new GrantView
        {
            Keyword = Wire.ReadStrOrNull(o, "keyword"),
            Stats = Wire.ReadStats(o["stats"], "stats"),
            CannotAttack = Wire.ReadBool(o, "cannotAttack"),
            CannotRecruitUnderlings = Wire.ReadBool(o, "cannotRecruitUnderlings"),
            Duration = Wire.ReadEnum<EffectDuration>(o, "duration"),
            ExpiresAfterTurn = Wire.ReadInt(o, "expiresAfterTurn"),
            OnSpot = Wire.ReadBool(o, "onSpot"),
            Controller = Wire.ReadPlayer(o, "controller"),
        };
    }
}
