/*
 * Runs one match behind a single object: Create checks the rules and both decks, builds a
 * GameState with every card instance already in its owner's deck, and starts a replay header.
 * Submit checks each command for legality, then Execute dispatches it and advances turn flow
 * inside one GameContext. Each accepted command appends a replay step when a replay exists.
 * FromState, Clone and Determinize build engines with no replay, so their commands are never
 * logged. SubmitResult tells the host whether a command ran and carries its events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Decisions;
using EltaTia.Core.Determinism;
using EltaTia.Core.Diagnostics;
using EltaTia.Core.Effects;
using EltaTia.Core.Events;
using EltaTia.Core.Extensions;
using EltaTia.Core.Flow;
using EltaTia.Core.Rules;
using EltaTia.Core.Views;

namespace EltaTia.Core
{
    /// <summary>
    /// The engine facade: the one object a host (server, AI, UI sandbox) talks to.
    /// </summary>
    public sealed class GameEngine
    {
        /// <summary>Embedded in every replay.</summary>
        public const string Version = "0.2.0";

        public GameState State { get; }
        public EngineExtensions Extensions { get; }
        public Replay Replay { get; }

        private GameEngine(GameState state, EngineExtensions extensions, Replay replay)
        {
            State = state;
            Extensions = extensions ?? new EngineExtensions();
            Replay = replay;
            // Runs after Extensions has been resolved, so a null argument still gives the state
            // the modifier source of the fresh EngineExtensions.
            State.StatModifierSource = Extensions.StatModifierSource;
        }

        /// <summary>New game. The rules and both decks are validated against the supplied
        /// database first; the rules are cloned into the state.</summary>
        public static GameEngine Create(CardDatabase cards, BoardLayout layout, RulesConfig rules,
            IReadOnlyList<CardId> deck1, IReadOnlyList<CardId> deck2, UInt64 seed, EngineExtensions extensions = null)
        {
            if (cards == null) throw new ArgumentNullException(nameof(cards));
            if (layout == null) throw new ArgumentNullException(nameof(layout));
            if (rules == null) throw new ArgumentNullException(nameof(rules));
            // Validation, the state and the replay all work from Clone results rather than the
            // caller's object; the replay takes a second Clone.
            RulesConfig config = rules.Clone();
            // Every problem is collected before throwing, each tagged with its source, e.g.
            // "rules: …" or "deck P2: …", so one exception reports all of them.
            List<String> problems = new List<String>();
            problems.AddRange(config.Validate().Select(e => "rules: " + e));
            problems.AddRange(DeckValidator.Validate(deck1, cards, config).Select(e => "deck P1: " + e));
            problems.AddRange(DeckValidator.Validate(deck2, cards, config).Select(e => "deck P2: " + e));
            if (problems.Count > 0) throw new DataValidationException(problems);

            // P1's cards are created before P2's, and each deck keeps its list order.
            GameState state = new GameState(cards, layout, config, seed);
            AddDeck(state, PlayerId.P1, deck1);
            AddDeck(state, PlayerId.P2, deck2);

            // The header stores the content hashes of the card data and the layout, the seed as
            // hex and the raw card id values.
            Replay replay = new Replay
            {
                EngineVersion = Version,
                HashFormat = Replay.CurrentHashFormat,
                Rules = config.Clone(),
                CardDataHash = cards.ContentHash.ToHex(),
                LayoutHash = layout.ContentHash.ToHex(),
                Seed = seed.ToHex(),
                Deck1 = deck1.Select(c => c.Value).ToList(),
                Deck2 = deck2.Select(c => c.Value).ToList(),
            };
            return new GameEngine(state, extensions, replay);
        }

        /// <summary>Wraps an already-built state. No replay is recorded.</summary>
        internal static GameEngine FromState(GameState state, EngineExtensions extensions = null)
        {
            return new GameEngine(state, extensions, null);
        }

        /// <summary>What the engine is waiting for. Pure function of the state.</summary>
        public PendingDecision PendingDecision => DecisionRules.Compute(State);

        /// <summary>
        /// Recomputed from the whole state on every read.
        /// </summary>
        public UInt64 StateHash => StateHasher.Compute(State);

        public IReadOnlyList<Commands.Command> GetLegalCommands(PlayerId player)
        {
            // Uses the same action restrictions as Submit's legality check.
            return CommandEnumerator.Enumerate(State, player, Extensions.ActionRestrictions);
        }

        /// <summary>Validates the command and, if accepted, executes it and appends a replay step.
        /// A rejected command changes nothing.</summary>
        public SubmitResult Submit(PlayerId player, Commands.Command command)
        {
            RejectionCode? rejection = Legality.Check(State, player, command, Extensions.ActionRestrictions);
            if (rejection.HasValue)
            {
                // Handles a null command, which Legality.Check may reject, without calling GetType
                // on it.
                String detail = $"{((command == null) ? "null" : command.GetType().Name)} by {player} rejected: {rejection.Value}";
                return SubmitResult.Rejected(rejection.Value, detail);
            }
            return Execute(player, command);
        }

        /// <summary>Host-initiated termination: a disconnect timeout, or an abort.</summary>
        public SubmitResult EndMatch(PlayerId? winner, EndReason reason)
        {
            if (State.IsGameOver) return SubmitResult.Rejected(RejectionCode.GameOver, "EndMatch rejected: the game is over.");
            // Only two pairs pass: Disconnected with a winner, or Aborted without one. Aborted
            // with winner P1, or any other reason, throws.
            if (!((reason == EndReason.Disconnected) ? winner.HasValue
                  : (reason == EndReason.Aborted) && !winner.HasValue))
                throw new ArgumentException($"EndMatch needs a winner for {nameof(EndReason.Disconnected)} and none for" +
                    $" {nameof(EndReason.Aborted)}, got {reason} / {winner}.");
            // Skips Legality.Check. The acting player is the winner's opponent, or P1 when there
            // is no winner.
            return Execute(winner.HasValue ? winner.Value.Opponent : PlayerId.P1, new Commands.EndMatch(winner, reason));
        }

        private SubmitResult Execute(PlayerId player, Commands.Command command)
        {
            // Events emitted during this command collect in the context and are returned on
            // success.
            GameContext context = new GameContext(State, Extensions);
            try
            {
                // Emitted before dispatch, so it is the first event of every accepted command.
                context.Emit(new ActionPerformed(player, command.GetType().Name));
                CommandDispatcher.Execute(context, player, command);
                TurnFlow.Advance(context);
                // The loop guard list is cleared only once no choice is left pending.
                if (State.PendingChoice == null) State.LoopGuardList.Clear();
            }
            catch (Exception capture)
            {
                // Any failure in dispatch or flow is wrapped with a repro bundle of state, replay,
                // player and command. The throw comes before the replay step is added, so the
                // failing command is never logged.
                throw new EngineFailureException(ReproBundle.Create(State, Replay, player, command, capture), capture);
            }
            // Replay is null for engines from FromState, Clone and Determinize.
            if (Replay != null)
                Replay.Steps.Add(new ReplayStep
                {
                    Player = player.Index,
                    Command = Determinism.CommandJson.ToJson(command),
                    Hash = State.Rules.ComputeStateHash ? StateHash.ToHex() : null,
                });
            return SubmitResult.Ok(context.Events);
        }

        public GameEngine Clone()
        {
            // The state is cloned, but the clone shares this engine's Extensions instance.
            return new GameEngine(State.Clone(), Extensions, null);
        }

        /// <summary>Information-set determinization from the observer's point of view.
        /// No replay log.</summary>
        public GameEngine Determinize(PlayerId observer, UInt64 seed, Boolean checkInvariants = false)
        {
            // The observer's view and the seed drive the determinized state; the result shares
            // Extensions and has no replay.
            return new GameEngine(Determinizer.Determinize(State, observer, seed, checkInvariants),
                Extensions, null);
        }

        /// <summary>Build the hidden-information-filtered view for a player.</summary>
        public PlayerView GetView(PlayerId viewer)
        {
            return ViewBuilder.Build(State, viewer);
        }

        /// <summary>Redact engine events for a viewer.</summary>
        public IReadOnlyList<GameEvent> FilterEvents(IReadOnlyList<GameEvent> events, PlayerId viewer)
        {
            // Builds a new list with each event's RedactFor result, in the same order.
            return events.Select(e => e.RedactFor(viewer)).ToList();
        }

        private static void AddDeck(GameState state, PlayerId player, IReadOnlyList<CardId> deck)
        {
            foreach (CardId handle in deck)
            {
                CardInstance instance = state.CreateInstance(handle, player);
                // Only the instance id goes into the deck list; the instance itself is created by
                // the state.
                state.Player(player).DeckList.Add(instance.Id);
            }
        }
    }

    /// <summary>
    /// Either accepted, with Rejection and Detail null, or rejected, with a code, a detail and no
    /// events.
    /// </summary>
    public sealed class SubmitResult
    {
        public Boolean Accepted { get; }
        public RejectionCode? Rejection { get; }
        public String Detail { get; }
        public IReadOnlyList<GameEvent> Events { get; }

        private SubmitResult(Boolean accepted, RejectionCode? rejection, String detail, IReadOnlyList<GameEvent> events)
        {
            Accepted = accepted;
            Rejection = rejection;
            Detail = detail;
            Events = events;
        }

        internal static SubmitResult Ok(IReadOnlyList<GameEvent> events) => new SubmitResult(true, null, null, events);
        /// <summary>
        /// A rejection carries an empty event array, never null, so hosts can iterate Events either
        /// way.
        /// </summary>
        internal static SubmitResult Rejected(RejectionCode code, String detail) =>
            new SubmitResult(false, code, detail, Array.Empty<GameEvent>());
    }
}
