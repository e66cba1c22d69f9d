using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using EltaTia.Core.Extensions;
using EltaTia.Creator.Validation;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Testing
{
    /// <summary>
    /// What a test game needs, and how to find it: the snapshot turned into
    /// a CardDatabase, a deck pair that carries the tested card, and a seed at
    /// which it is drawn. The game itself is run by the engine.
    /// </summary>
    public static class TestGameBuilder
    {
        public const string TestIdPrefix = "test:";
        public const string TestNameSuffix = " (Test)";

        /// <summary>
        /// Every card set that is not broken, with the keyword library, loaded
        /// into one database. A broken keyword file or card data that does not
        /// validate stops the test with an InvalidOperationException.
        /// </summary>
        public static (CardDatabase Cards, KeywordLibrary Keywords) LoadCards(WorkspaceSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (snapshot.Keywords.IsBroken)
                throw new InvalidOperationException("The keyword file is broken: " + snapshot.Keywords.LoadError);
            try
            {
                var keywords = KeywordLibrary.Load(snapshot.Keywords.Root.ToString(Newtonsoft.Json.Formatting.None));
                var cards = CardDatabaseLoader.Load(
                    snapshot.CardSets
                        .Where(s => !s.IsBroken)
                        .Select(s => s.Root.ToString(Newtonsoft.Json.Formatting.None))
                        .ToList(),
                    keywords,
                    out _);
                return (cards, keywords);
            }
            catch (DataValidationException ex)
            {
                throw new InvalidOperationException("The card data does not load: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Deck 1 is the first deck whose leader shares the tested card's
        /// attribute, else the first deck. Deck 2 is another deck, or deck 1
        /// again when there is no other.
        /// </summary>
        public static TestGameOptions DefaultOptions(CardDatabase cards, IReadOnlyList<DeckList> decks, CardId tested)
        {
            if (cards == null) throw new ArgumentNullException(nameof(cards));
            if (decks == null) throw new ArgumentNullException(nameof(decks));
            var options = new TestGameOptions { TestedCard = tested };
            if (decks.Count == 0) return options;
            // A deck led by the tested card's attribute, failing that the first.
            DeckList own = null;
            if (cards.TryGet(tested, out var definition))
                own = decks.FirstOrDefault(d => LeaderOf(d, cards)?.Attribute == definition.Attribute);
            options.Deck1 = own ?? decks[0];
            // The opponent is another deck; only when there is none is deck 1 reused.
            options.Deck2 = decks.FirstOrDefault(d => !ReferenceEquals(d, options.Deck1)) ?? options.Deck1;
            return options;
        }

        /// <summary>
        /// The chosen deck with the tested card in it: a leader takes the
        /// leader slot, any other card replaces cards from the end up to the
        /// copy limit. The result is validated against the rules, and the
        /// problems come back rather than an exception.
        /// </summary>
        public static DeckList BuildTestDeck(DeckList baseDeck, CardId tested, CardDatabase cards,
                                             RulesConfig rules, out IReadOnlyList<string> problems)
        {
            if (baseDeck == null) throw new ArgumentNullException(nameof(baseDeck));
            if (cards == null) throw new ArgumentNullException(nameof(cards));
            if (rules == null) throw new ArgumentNullException(nameof(rules));

            var cardIds = baseDeck.Cards.ToList();
            if (!cards.TryGet(tested, out var definition))
            {
                problems = new[] { "unknown card '" + tested.Value + "'." };
                return new DeckList(TestIdPrefix + baseDeck.Id, baseDeck.Name + TestNameSuffix, cardIds);
            }

            if (definition.IsLeader)
            {
                // A deck that already holds the tested leader stays as it is;
                // otherwise the tested leader takes the first leader's slot.
                if (!cardIds.Contains(tested))
                {
                    var slot = cardIds.FindIndex(c => IsLeader(c, cards));
                    if (slot >= 0) cardIds[slot] = tested;
                }
            }
            else
            {
                // Other cards: replace non-leader cards from the end until the
                // copy limit is reached. Copies already in the deck count
                // toward the limit.
                var copies = cardIds.Count(c => c == tested);
                for (var i = cardIds.Count - 1; i >= 0 && copies < rules.MaxCopiesPerCard; i--)
                {
                    if (cardIds[i] == tested || IsLeader(cardIds[i], cards)) continue;
                    cardIds[i] = tested;
                    copies++;
                }
            }

            problems = DeckValidator.Validate(cardIds, cards, rules);
            return new DeckList(TestIdPrefix + baseDeck.Id, baseDeck.Name + TestNameSuffix, cardIds);
        }

        /// <summary>
        /// The first seed from zero at which, once both players have chosen
        /// their leaders, the tested card is in player 1's hand. A leader needs
        /// no search. The scan stops at maxTries and reports failure then.
        /// </summary>
        public static (ulong Seed, bool Found) FindSeed(CardDatabase cards, BoardLayout layout, RulesConfig rules,
                                                        DeckList deck1, DeckList deck2, CardId tested,
                                                        int maxTries = 1000)
        {
            if (cards == null) throw new ArgumentNullException(nameof(cards));
            if (cards.TryGet(tested, out var definition) && definition.IsLeader) return (0UL, true);

            var quiet = rules.Clone();
            quiet.ComputeStateHash = false;
            quiet.CheckInvariants = false;
            var leader1 = LeaderChoice(deck1, tested, cards);
            var leader2 = LeaderChoice(deck2, tested, cards);

            for (var i = 0; i < maxTries; i++)
            {
                var seed = (ulong)i;
                var engine = GameEngine.Create(cards, layout, quiet, deck1.Cards, deck2.Cards, seed);
                if (Choose(engine, PlayerId.P1, leader1) && Choose(engine, PlayerId.P2, leader2)
                    && engine.State.Player(PlayerId.P1).Hand.Any(h => engine.State.Instance(h).CardId.Equals(tested)))
                    return (seed, true);
            }
            return (0UL, false);
        }

        /// <summary>
        /// Everything a run needs, or the reasons it cannot start. The
        /// workspace is never written.
        /// </summary>
        public static TestGamePlan Plan(WorkspaceSnapshot snapshot, BoardLayout layout, RulesConfig rules,
                                        TestGameOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            var (cards, keywords) = LoadCards(snapshot);
            var plan = new TestGamePlan { Cards = cards, Keywords = keywords };
            var problems = new List<string>();
            if (options.Deck1 == null || options.Deck2 == null)
            {
                problems.Add("no deck selected.");
                plan.Problems = problems;
                return plan;
            }

            plan.Deck1 = BuildTestDeck(options.Deck1, options.TestedCard, cards, rules, out var p1);
            // With BothPlayers, deck 2 carries the tested card as well;
            // otherwise it is used as chosen and only validated.
            IReadOnlyList<string> p2;
            if (options.BothPlayers)
            {
                plan.Deck2 = BuildTestDeck(options.Deck2, options.TestedCard, cards, rules, out p2);
            }
            else
            {
                plan.Deck2 = options.Deck2;
                p2 = DeckValidator.Validate(options.Deck2.Cards, cards, rules);
            }
            problems.AddRange(p1.Select(m => "deck 1: " + m));
            problems.AddRange(p2.Select(m => "deck 2: " + m));
            plan.Problems = problems;
            if (problems.Count > 0) return plan;

            var (seed, found) = FindSeed(cards, layout, rules, plan.Deck1, plan.Deck2, options.TestedCard);
            plan.Seed = seed;
            plan.SeedFound = found;
            return plan;
        }

        private static bool IsLeader(CardId id, CardDatabase cards) => cards.TryGet(id, out var d) && d.IsLeader;

        private static CardDefinition LeaderOf(DeckList deck, CardDatabase cards)
        {
            foreach (var id in deck.Cards)
                if (cards.TryGet(id, out var d) && d.IsLeader) return d;
            return null;
        }

        /// <summary>
        /// The leader a player picks: the tested card when it is a leader in
        /// this deck, else the deck's first leader.
        /// </summary>
        private static CardId LeaderChoice(DeckList deck, CardId tested, CardDatabase cards)
        {
            if (IsLeader(tested, cards) && deck.Cards.Contains(tested)) return tested;
            var leader = LeaderOf(deck, cards);
            return leader != null ? leader.Id : default(CardId);
        }

        private static bool Choose(GameEngine engine, PlayerId player, CardId leader)
        {
            var choice = engine.GetLegalCommands(player)
                .OfType<ChooseLeader>()
                .FirstOrDefault(c => engine.State.Instance(c.Card).CardId.Equals(leader));
            return choice != null && engine.Submit(player, choice).Accepted;
        }
    }
}
