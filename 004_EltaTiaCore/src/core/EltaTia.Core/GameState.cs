/*
 * Holds the mutable state of one match: card instances addressed by InstanceId, the two players'
 * zones, turn and step, the stack, pending work and triggers, and the current Battle. CardMover
 * changes a card's zone in two stages. It first detaches the card from the list or slot that its
 * Zone and Slot point to, then sets the card's fields and adds it to the destination. Leaving the
 * field resets combat and ownership fields, and entering the field from off-field stamps a new
 * Timestamp from GameState.NextTimestamp. GameState.Clone deep-copies instances, players and the
 * Rng, and copies the other lists into new lists of the same entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Determinism;
using EltaTia.Core.Effects;
using EltaTia.Core.Extensions;

namespace EltaTia.Core
{
    /// <summary>The in-progress battle.</summary>
    public sealed class Battle
    {
        public InstanceId Attacker { get; }
        public PlayerId AttackerPlayer { get; }
        public SlotId AttackerSlot { get; }
        public TargetKind TargetKind { get; }
        public PlayerId TargetPlayer { get; }
        public SlotId TargetSlot { get; }
        public InstanceId Target { get; }
        public BattleStage Stage { get; }
        public Boolean CountsAsAttack { get; }
        public Boolean ViaEffect { get; }

        /// <summary>
        /// Unless the caller says otherwise, a battle starts at BattleStage.Declared, counts as an
        /// attack and is not marked as coming from an effect.
        /// </summary>
        public Battle(InstanceId attacker, PlayerId attackerPlayer, SlotId attackerSlot,
            TargetKind targetKind, PlayerId targetPlayer, SlotId targetSlot, InstanceId target,
            BattleStage stage = BattleStage.Declared, Boolean countsAsAttack = true,
            Boolean viaEffect = false)
        {
            Attacker = attacker;
            AttackerPlayer = attackerPlayer;
            AttackerSlot = attackerSlot;
            TargetKind = targetKind;
            TargetPlayer = targetPlayer;
            TargetSlot = targetSlot;
            Target = target;
            Stage = stage;
            CountsAsAttack = countsAsAttack;
            ViaEffect = viaEffect;
        }

        /// <summary>
        /// Battle has no setters, so advancing the stage builds a copy with every other field kept;
        /// the caller has to store the returned object, for example in GameState.Battle, or the
        /// change is lost.
        /// </summary>
        internal Battle WithStage(BattleStage stage) => new Battle(Attacker, AttackerPlayer, AttackerSlot,
            TargetKind, TargetPlayer, TargetSlot, Target, stage, CountsAsAttack, ViaEffect);
    }

    /// <summary>One physical card instance. Zone-internal order is encoded by list position.</summary>
    public sealed class CardInstance
    {
        public InstanceId Id { get; }
        public CardId CardId { get; internal set; }
        public PlayerId Owner { get; }
        public PlayerId Controller { get; internal set; }
        public Zone Zone { get; internal set; }
        public SlotId? Slot { get; internal set; }
        public Boolean FaceUp { get; internal set; }
        public Int32 Damage { get; internal set; }
        /// <summary>
        /// Null until something sets it; ResetVolatile clears it again whenever the card goes to
        /// hand, Elysium, exile or deck.
        /// </summary>
        public Int32? RecruitedOnTurn { get; internal set; }
        public Int32 AttacksDeclaredThisCombat { get; internal set; }
        public InstanceId? LaidBy { get; internal set; }
        /// <summary>
        /// A new instance holds 0, and NextTimestamp starts at 1, so every stamped card has a value
        /// of at least 1. Leaving the field does not clear it, and moving between field zones keeps
        /// it.
        /// </summary>
        public Int64 Timestamp { get; internal set; }
        /// <summary>
        /// Callers outside the assembly see only the read-only Modifiers view; Clone gives the copy
        /// its own list, so adding to the clone's modifiers leaves the original's list unchanged.
        /// </summary>
        internal List<StatModifier> ModifierList { get; }
        public IReadOnlyList<StatModifier> Modifiers => ModifierList;

        /// <summary>
        /// A new card starts in Zone.Deck, face down, slotless and controlled by its owner, but
        /// neither this constructor nor CreateInstance adds its id to the owner's DeckList.
        /// </summary>
        internal CardInstance(InstanceId id, CardId cardId, PlayerId owner)
        {
            Id = id;
            CardId = cardId;
            Owner = owner;
            Controller = owner;
            Zone = Zone.Deck;
            ModifierList = new List<StatModifier>();
        }

        private CardInstance(CardInstance other)
        {
            Id = other.Id;
            CardId = other.CardId;
            Owner = other.Owner;
            Controller = other.Controller;
            Zone = other.Zone;
            Slot = other.Slot;
            FaceUp = other.FaceUp;
            Damage = other.Damage;
            RecruitedOnTurn = other.RecruitedOnTurn;
            AttacksDeclaredThisCombat = other.AttacksDeclaredThisCombat;
            LaidBy = other.LaidBy;
            Timestamp = other.Timestamp;
            ModifierList = new List<StatModifier>(other.ModifierList);
        }

        internal CardInstance Clone() => new CardInstance(this);

        /// <summary>
        /// Prints the id, the card id and the zone, and adds "/" with the slot only when Slot has a
        /// value.
        /// </summary>
        public override String ToString() => $"{Id}:{CardId}@{Zone}{(Slot.HasValue ? "/" + Slot.Value : "")}";
    }

    /// <summary>
    /// Every zone change goes through Detach first, so a card's id sits in at most the one list or
    /// slot that its Zone and Slot describe after a move.
    /// </summary>
    internal static class CardMover
    {
        /// <summary>Remove the card from whatever it currently occupies (list + slot), clear its slot.</summary>
        public static void Detach(GameState s, CardInstance c)
        {
            // List zones such as deck, hand, Elysium and exile belong to the Owner, while field
            // zones are looked up on the Controller's board. Slot fields are cleared only if they
            // still hold this card's id, so a card whose slot was already taken cannot wipe the
            // newer occupant. Zone is left as it was for the caller to overwrite.
            Zone z = c.Zone;
            if (z == Zone.Deck) s.Player(c.Owner).DeckList.Remove(c.Id);
            else if (z == Zone.Hand) s.Player(c.Owner).HandList.Remove(c.Id);
            else if (z == Zone.Elysium) s.Player(c.Owner).ElysiumList.Remove(c.Id);
            else if (z == Zone.Exile) s.Player(c.Owner).ExileList.Remove(c.Id);
            else if (z == Zone.EventSlot)
            {
                if (s.Player(c.Controller).EventSlot == c.Id) s.Player(c.Controller).EventSlot = null;
            }
            else if (z == Zone.SoulSlot && c.Slot.HasValue)
            {
                if (s.Player(c.Controller).SoulSlot(c.Slot.Value).Soul == c.Id) s.Player(c.Controller).SoulSlot(c.Slot.Value).Soul = null;
            }
            else if (z == Zone.Armament && c.Slot.HasValue)
            {
                if (s.Player(c.Controller).SoulSlot(c.Slot.Value).Armament == c.Id) s.Player(c.Controller).SoulSlot(c.Slot.Value).Armament = null;
            }
            else if (z == Zone.Ambush && c.Slot.HasValue) s.Player(c.Controller).SoulSlot(c.Slot.Value).AmbushList.Remove(c.Id);
            else if (z == Zone.RealmSlot && c.Slot.HasValue)
            {
                if (s.Player(c.Controller).RealmSlot(c.Slot.Value).Realm == c.Id) s.Player(c.Controller).RealmSlot(c.Slot.Value).Realm = null;
            }
            // The slot is cleared even for zones that have none; card zones without a Slot value,
            // such as SoulSlot without a slot, remove nothing from the board.
            c.Slot = null;
        }

        /// <summary>
        /// The five board zones; Deck, Hand, Elysium and Exile count as off-field, which decides
        /// both the timestamp reset and the meaning of entered below.
        /// </summary>
        public static Boolean IsOnField(Zone z) =>
            z == Zone.SoulSlot || z == Zone.Armament || z == Zone.Ambush || z == Zone.RealmSlot || z == Zone.EventSlot;

        /// <summary>
        /// Only the moves to off-field zones call this, so a card that shifts between field zones
        /// keeps its damage, modifiers and controller. Timestamp, FaceUp and Zone are left for the
        /// caller.
        /// </summary>
        private static void ResetVolatile(CardInstance c)
        {
            c.Damage = 0;
            c.RecruitedOnTurn = null;
            c.AttacksDeclaredThisCombat = 0;
            c.LaidBy = null;
            c.ModifierList.Clear();
            c.Controller = c.Owner;
        }

        public static void ToHand(GameState s, CardInstance c)
        {
            Detach(s, c);
            ResetVolatile(c);
            c.Zone = Zone.Hand;
            c.FaceUp = false;
            // Appending to HandList makes the newest card the last one, since zone order is list
            // position.
            s.Player(c.Owner).HandList.Add(c.Id);
        }

        public static void ToElysium(GameState s, CardInstance c)
        {
            Detach(s, c);
            ResetVolatile(c);
            c.Zone = Zone.Elysium;
            c.FaceUp = true;
            s.Player(c.Owner).ElysiumList.Add(c.Id);
        }

        public static void ToExile(GameState s, CardInstance c)
        {
            Detach(s, c);
            ResetVolatile(c);
            c.Zone = Zone.Exile;
            c.FaceUp = true;
            s.Player(c.Owner).ExileList.Add(c.Id);
        }

        public static void ToDeckBottom(GameState s, CardInstance c)
        {
            Detach(s, c);
            ResetVolatile(c);
            c.Zone = Zone.Deck;
            c.FaceUp = false;
            // Appending puts the card at the end of DeckList, which this method treats as the
            // bottom of the deck.
            s.Player(c.Owner).DeckList.Add(c.Id);
        }

        public static void ToSoulSlot(GameState s, CardInstance c, PlayerId controller, SlotId slot)
        {
            // Checked before Zone is overwritten. For example, a card moved from Hand to a soul
            // slot gets a new timestamp, while one moved from one soul slot to another keeps its
            // old one. Whatever id the target slot held is overwritten, and that card is not moved
            // by this method.
            Boolean entered = !IsOnField(c.Zone);
            Detach(s, c);
            c.Controller = controller;
            c.Zone = Zone.SoulSlot;
            c.Slot = slot;
            c.FaceUp = true;
            s.Player(controller).SoulSlot(slot).Soul = c.Id;
            if (entered) c.Timestamp = s.NextTimestamp++;   // new zone => new object => timestamp resets
        }

        public static void ToArmament(GameState s, CardInstance c, PlayerId controller, SlotId slot)
        {
            Boolean entered = !IsOnField(c.Zone);
            Detach(s, c);
            c.Controller = controller;
            c.Zone = Zone.Armament;
            c.Slot = slot;
            c.FaceUp = true;
            s.Player(controller).SoulSlot(slot).Armament = c.Id;
            if (entered) c.Timestamp = s.NextTimestamp++;
        }

        /// <summary>Ambush is laid facedown.</summary>
        public static void ToAmbush(GameState s, CardInstance c, PlayerId controller, SlotId slot, InstanceId setter)
        {
            Boolean entered = !IsOnField(c.Zone);
            Detach(s, c);
            c.Controller = controller;
            c.Zone = Zone.Ambush;
            c.Slot = slot;
            c.FaceUp = false;
            c.LaidBy = setter;
            // AmbushList lets one soul slot hold several facedown cards; LaidBy records the setter
            // until ResetVolatile clears it when the card leaves the field.
            s.Player(controller).SoulSlot(slot).AmbushList.Add(c.Id);
            if (entered) c.Timestamp = s.NextTimestamp++;
        }

        public static void ToRealmSlot(GameState s, CardInstance c, PlayerId controller, SlotId slot)
        {
            Boolean entered = !IsOnField(c.Zone);
            Detach(s, c);
            c.Controller = controller;
            c.Zone = Zone.RealmSlot;
            c.Slot = slot;
            c.FaceUp = true;
            s.Player(controller).RealmSlot(slot).Realm = c.Id;
            if (entered) c.Timestamp = s.NextTimestamp++;
        }

        public static void ToEventSlot(GameState s, CardInstance c, PlayerId controller)
        {
            Boolean entered = !IsOnField(c.Zone);
            Detach(s, c);
            c.Controller = controller;
            c.Zone = Zone.EventSlot;
            c.FaceUp = true;
            // Each player has one event slot and it takes no SlotId; Detach later empties it only
            // if it still points at this card.
            s.Player(controller).EventSlot = c.Id;
            if (entered) c.Timestamp = s.NextTimestamp++;
        }
    }

    /// <summary>
    /// One engine instance: board state and all pending effects.
    /// </summary>
    public sealed class GameState
    {
        /// <summary>
        /// Indexed by PlayerId.Index, with P1 stored first and P2 second, for both construction and
        /// Clone.
        /// </summary>
        private readonly PlayerState[] _players;

        public CardDatabase Cards { get; }
        public BoardLayout Layout { get; }
        public RulesConfig Rules { get; internal set; }
        internal List<CardInstance> InstanceList { get; }
        public IReadOnlyList<CardInstance> Instances => InstanceList;

        public PlayerId PlayerA { get; internal set; }
        /// <summary>
        /// Always derived from PlayerA, so setting PlayerA also fixes PlayerB.
        /// </summary>
        public PlayerId PlayerB => PlayerA.Opponent;
        public Boolean OrderDetermined { get; internal set; }

        public Int32 TurnNumber { get; internal set; }
        public PlayerId TurnPlayer { get; internal set; }
        public Step Step { get; internal set; }
        public Int32 SetupRecruitIndex { get; internal set; }

        public PriorityWindow Window { get; internal set; }
        internal List<StackEntry> StackList { get; }
        public IReadOnlyList<StackEntry> Stack => StackList;

        public Battle Battle { get; internal set; }
        public Pcg32 Rng { get; }
        public Int64 NextTimestamp { get; internal set; } = 1;

        public PlayerId? Winner { get; internal set; }
        public EndReason? EndReason { get; internal set; }
        public Boolean IsGameOver => EndReason.HasValue;

        public PlayerId? LastActionPlayer { get; internal set; }
        public String LastActionKind { get; internal set; }
        public IStatModifierSource StatModifierSource { get; internal set; }
        internal List<Grant> GrantList { get; }
        public IReadOnlyList<Grant> Grants => GrantList;
        internal Int64 Version { get; set; }
        /// <summary>
        /// Starts at -1 while Version starts at 0, so on a new state the two values differ.
        /// </summary>
        internal Int64 ContinuousCacheVersion { get; set; } = -1L;
        internal Object ContinuousCache { get; set; }

        internal List<LoopGuard> LoopGuardList { get; }
        public IReadOnlyList<LoopGuard> LoopGuards => LoopGuardList;
        internal List<Usage> UsageList { get; }
        public IReadOnlyList<Usage> Usages => UsageList;
        internal List<WorkItem> WorkList { get; }
        public IReadOnlyList<WorkItem> Work => WorkList;
        internal List<PendingTrigger> TriggerQueueList { get; }
        public IReadOnlyList<PendingTrigger> TriggerQueue => TriggerQueueList;
        internal List<PendingTrigger> OfferedTriggerList { get; }
        public IReadOnlyList<PendingTrigger> OfferedTriggers => OfferedTriggerList;
        /// <summary>
        /// Returns a choice only when the last work item is an AwaitChoice; if the work list is
        /// empty or ends in any other item, the result is null.
        /// </summary>
        public Choice PendingChoice =>
            WorkList.Count > 0 && WorkList[WorkList.Count - 1] is AwaitChoice awaiting ? awaiting.Choice : null;

        /// <summary>
        /// Every list starts empty, both players get boards from the same layout, and play begins
        /// at Step.LeaderSelection. The Rng's second argument is a fixed constant, so two states
        /// built with the same seed get identical Rng arguments.
        /// </summary>
        internal GameState(CardDatabase cards, BoardLayout layout, RulesConfig rules, UInt64 seed)
        {
            Cards = cards;
            Layout = layout;
            Rules = rules;
            InstanceList = new List<CardInstance>();
            StackList = new List<StackEntry>();
            GrantList = new List<Grant>();
            WorkList = new List<WorkItem>();
            UsageList = new List<Usage>();
            LoopGuardList = new List<LoopGuard>();
            TriggerQueueList = new List<PendingTrigger>();
            OfferedTriggerList = new List<PendingTrigger>();
            _players = new[] { new PlayerState(PlayerId.P1, layout), new PlayerState(PlayerId.P2, layout) };
            Rng = new Pcg32(seed, 15726070495360670683UL);
            Step = Step.LeaderSelection;
        }

        /// <summary>
        /// Card instances, players and the Rng are cloned, so moves, damage and draws on the copy
        /// do not touch the original. Version, ContinuousCacheVersion and ContinuousCache are not
        /// copied, so the clone starts with 0, -1 and null.
        /// </summary>
        private GameState(GameState other)
        {
            Cards = other.Cards;
            Layout = other.Layout;
            Rules = other.Rules;
            InstanceList = new List<CardInstance>(other.InstanceList.Count);
            foreach (CardInstance instance in other.InstanceList)
            {
                InstanceList.Add(instance.Clone());
            }
            StackList = new List<StackEntry>(other.StackList);
            GrantList = new List<Grant>(other.GrantList);
            WorkList = new List<WorkItem>(other.WorkList);
            UsageList = new List<Usage>(other.UsageList);
            LoopGuardList = new List<LoopGuard>(other.LoopGuardList);
            TriggerQueueList = new List<PendingTrigger>(other.TriggerQueueList);
            OfferedTriggerList = new List<PendingTrigger>(other.OfferedTriggerList);
            NextTimestamp = other.NextTimestamp;
            _players = new[] { other._players[0].Clone(), other._players[1].Clone() };
            PlayerA = other.PlayerA;
            OrderDetermined = other.OrderDetermined;
            TurnNumber = other.TurnNumber;
            TurnPlayer = other.TurnPlayer;
            Step = other.Step;
            SetupRecruitIndex = other.SetupRecruitIndex;
            Window = other.Window;
            Battle = other.Battle;
            Rng = other.Rng.Clone();
            Winner = other.Winner;
            EndReason = other.EndReason;
            LastActionPlayer = other.LastActionPlayer;
            LastActionKind = other.LastActionKind;
            StatModifierSource = other.StatModifierSource;
        }

        public GameState Clone() => new GameState(this);

        public PlayerState Player(PlayerId id) => _players[id.Index];
        /// <summary>
        /// Works because CreateInstance gives each instance an id equal to its list index; an id
        /// outside the list makes the List indexer throw ArgumentOutOfRangeException.
        /// </summary>
        public CardInstance Instance(InstanceId id) => InstanceList[id.Value];
        public CardDefinition Definition(InstanceId id)
        {
            // Uses the instance's current CardId, which has an internal setter, so the definition
            // can change for the same instance id.
            return Cards.Get(InstanceList[id.Value].CardId);
        }

        internal CardInstance CreateInstance(CardId cardId, PlayerId owner)
        {
            // The id is the count before adding; with three instances already created, the new one
            // gets id 3 and lands at index 3.
            CardInstance instance = new CardInstance(new InstanceId(InstanceList.Count), cardId, owner);
            InstanceList.Add(instance);
            return instance;
        }
    }
}
