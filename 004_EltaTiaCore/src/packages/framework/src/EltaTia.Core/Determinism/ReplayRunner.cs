/*
 * Rebuilds a finished game by checking a recorded replay against the supplied card database, board
 * layout and extensions, then creating an engine from the replay's rules, decks and seed and
 * feeding it each recorded step in order. Every failure surfaces as a ReplayMismatchException
 * carrying the step index, or -1 when the problem concerns the replay as a whole rather than a
 * single step. The custom action keys used by the decks' cards are collected by two mutually
 * recursive CustomKeys walkers and checked against the effect registry before the engine is
 * created, so an unregistered key stops the replay up front instead of partway through.
 */
using System;
using System.Linq;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using EltaTia.Core.Extensions;

namespace EltaTia.Core.Determinism
{
    /// <summary>
    /// Re-executes a recorded game from its seed and command log.
    ///
    /// A replay in hash format 2 carries the card and layout hashes it was recorded with, so it
    /// can refuse data that differs from its own instead of replaying against a database that
    /// merely happens to load. A recorded <see cref="EndMatch"/> ends the match through the engine
    /// rather than being submitted as a player command. When a recorded hash is present, the
    /// replayed state is hashed after each applied step and a difference fails.
    /// </summary>
    public static class ReplayRunner
    {
        /// <summary>Replays into a finished engine or throws <see cref="ReplayMismatchException"/>.</summary>
        public static GameEngine Run(Replay replay, CardDatabase cards, BoardLayout layout, EngineExtensions extensions = null)
        {
            // Required fields are checked one at a time, so only the first missing one is
            // reported, always with index -1.
            if (replay == null)
            {
                throw new ReplayMismatchException(-1, "replay is missing.");
            }
            if (replay.Rules == null)
            {
                throw new ReplayMismatchException(-1, "field 'rules' is missing.");
            }
            if (replay.Deck1 == null)
            {
                throw new ReplayMismatchException(-1, "field 'deck1' is missing.");
            }
            if (replay.Deck2 == null)
            {
                throw new ReplayMismatchException(-1, "field 'deck2' is missing.");
            }
            if (replay.Steps == null)
            {
                throw new ReplayMismatchException(-1, "field 'steps' is missing.");
            }

            // The seed is parsed whatever the hash format, so a malformed seed fails even for an
            // unpinned replay.
            ulong seed = ParseHex(replay.Seed, "seed");
            // Only format 2 is pinned; any other value skips both content-hash checks below and
            // every per-step state-hash check.
            bool pinned = replay.HashFormat == 2;

            // The recorded hash is parsed before comparing, so a malformed cardDataHash fails
            // through ParseHex rather than being reported as a data difference.
            if (pinned &&
                ParseHex(replay.CardDataHash, "cardDataHash") != cards.ContentHash)
            {
                throw new ReplayMismatchException(-1,
                    "card data differs from the data the replay was recorded with.");
            }
            if (pinned &&
                ParseHex(replay.LayoutHash, "layoutHash") != layout.ContentHash)
            {
                throw new ReplayMismatchException(-1,
                    "board layout differs from the layout the replay was recorded with.");
            }

            var deck1 = replay.Deck1.Select(id => new CardId(id)).ToList();
            var deck2 = replay.Deck2.Select(id => new CardId(id)).ToList();
            // Both decks are checked together; a card appearing in both is examined once because
            // CheckCustomActions removes duplicate ids.
            CheckCustomActions(cards, deck1.Concat(deck2), extensions);

            GameEngine engine;
            try
            {
                // Validation errors from creation are rewrapped, so a caller of Run only needs to
                // catch ReplayMismatchException for data problems.
                engine = GameEngine.Create(cards, layout, replay.Rules, deck1, deck2, seed, extensions);
            }
            catch (DataValidationException error)
            {
                throw new ReplayMismatchException(-1,
                    $"the recorded game cannot be created: {error.Message}");
            }

            for (int i = 0; i < replay.Steps.Count; i++)
            {
                ReplayStep step = replay.Steps[i];
                if (step == null)
                {
                    throw new ReplayMismatchException(i, "step is missing.");
                }
                // The player index is validated even for EndMatch steps, where it is not otherwise
                // used.
                if (step.Player != 0 && step.Player != 1)
                {
                    throw new ReplayMismatchException(i,
                        $"field 'player' must be 0 or 1, was {step.Player}.");
                }

                Command command;
                try
                {
                    command = CommandJson.FromJson(step.Command);
                }
                catch (FormatException error)
                {
                    throw new ReplayMismatchException(i, $"malformed command: {error.Message}");
                }

                SubmitResult result;
                try
                {
                    // EndMatch goes straight to the engine with its recorded winner and reason;
                    // every other command is submitted as the player at the step's index.
                    result = command is EndMatch endMatch
                        ? engine.EndMatch(endMatch.Winner, endMatch.Reason)
                        : engine.Submit(PlayerId.FromIndex(step.Player), command);
                }
                catch (ArgumentException error)
                {
                    throw new ReplayMismatchException(i, $"invalid command: {error.Message}");
                }
                // A rejection stops the replay at that step; for example, a rejected fourth step
                // reports index 3.
                if (!result.Accepted)
                {
                    throw new ReplayMismatchException(i,
                        $"command was rejected with {result.Rejection}.");
                }

                // Steps without a recorded hash are applied unchecked, so a pinned replay may
                // verify only some of its steps.
                if (step.Hash != null && pinned)
                {
                    // The comparison is exact string equality, so the recorded hash must match the
                    // HexFormat.ToHex output character for character.
                    string digest = HexFormat.ToHex(engine.StateHash);
                    if (digest != step.Hash)
                    {
                        throw new ReplayMismatchException(i,
                            $"state hash {digest} differs from recorded {step.Hash}.");
                    }
                }
            }
            return engine;
        }

        /// <summary>
        /// Turns a parse failure of the three listed exception types into a whole-replay mismatch
        /// naming the field; any other exception passes through unchanged.
        /// </summary>
        private static ulong ParseHex(string? text, string field)
        {
            try
            {
                return HexFormat.Parse(text);
            }
            catch (Exception error) when (error is FormatException
                                          || error is ArgumentException
                                          || error is OverflowException)
            {
                throw new ReplayMismatchException(-1, $"field '{field}' is not a valid hex value.");
            }
        }

        private static void CheckCustomActions(
            CardDatabase cards, System.Collections.Generic.IEnumerable<CardId> deck, EngineExtensions? extensions)
        {
            // Without extensions a fresh registry is used, so only actions known to it without
            // added registrations count as registered.
            EffectRegistry registry = extensions?.Effects ?? new EffectRegistry();
            foreach (CardId id in deck.Distinct())
            {
                // Ids the database does not know are skipped here, since this check concerns only
                // custom action keys.
                if (!cards.TryGet(id, out CardDefinition? card) || card == null)
                {
                    continue;
                }
                // Each key is checked once per card, even when several of its effects use it.
                var keys = card.Effects.SelectMany(CustomKeys).Distinct();
                foreach (string key in keys)
                {
                    if (!registry.TryGetAction(key, out _))
                    {
                        throw new ReplayMismatchException(-1,
                            $"custom action '{key}' used by {id} is not registered.");
                    }
                }
            }
        }

        /// <summary>
        /// Collects custom keys from an effect's cost and resolve actions and from effects nested
        /// inside a continuous keyword grant; a null effect yields none.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> CustomKeys(EffectDefinition? effect)
        {
            if (effect == null)
            {
                yield break;
            }
            foreach (ActionSpec action in effect.Cost.Concat(effect.Resolve))
            {
                foreach (string key in CustomKeys(action))
                {
                    yield return key;
                }
            }
            if (effect.Continuous?.GrantKeyword != null)
            {
                foreach (EffectDefinition nested in effect.Continuous.GrantKeyword.Effects)
                {
                    foreach (string key in CustomKeys(nested))
                    {
                        yield return key;
                    }
                }
            }
        }

        /// <summary>
        /// Yields the action's own key if it is a custom action, or recurses into the actions and
        /// effects it wraps; any other action kind yields nothing.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> CustomKeys(ActionSpec action)
        {
            switch (action)
            {
                case CustomAction custom:
                    yield return custom.Key;
                    yield break;
                // Both branches are searched, because a replay may take either one.
                case IfAction branch:
                    foreach (ActionSpec nested in branch.Then.Concat(branch.Else))
                    {
                        foreach (string key in CustomKeys(nested))
                        {
                            yield return key;
                        }
                    }
                    yield break;
                case GrantEffectAction grant:
                    foreach (string key in CustomKeys(grant.Effect))
                    {
                        yield return key;
                    }
                    yield break;
                case GrantKeywordAction grant:
                    foreach (EffectDefinition nested in grant.Effects)
                    {
                        foreach (string key in CustomKeys(nested))
                        {
                            yield return key;
                        }
                    }
                    yield break;
                case SpotEffectAction spot:
                    foreach (EffectDefinition nested in spot.Effects)
                    {
                        foreach (string key in CustomKeys(nested))
                        {
                            yield return key;
                        }
                    }
                    yield break;
            }
        }
    }
}
