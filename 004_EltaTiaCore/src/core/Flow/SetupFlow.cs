using System;
using System.Linq;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Events;

namespace EltaTia.Core.Flow
{
    /// <summary>
    /// The setup sequence (GDD §2.3): the leader choice, the player order flip,
    /// the deck shuffle, the opening hands, the keep selection or mulligan, and
    /// the Setup Recruit step.
    /// </summary>
    internal static class SetupFlow
    {
        // ---------------------------------------------------------------------
        // Commands accepted during their step.

        public static void ChooseLeader(GameContext ctx, PlayerId p, ChooseLeader cmd)
        {
            ctx.Emit(new LeaderChoiceCommitted(p, cmd.Card));
        }

        public static void SubmitMulligan(GameContext ctx, PlayerId p, Mulligan cmd)
        {
            ctx.Emit(new MulliganSubmitted(p, cmd.Cards.ToList()));
        }

        /// <summary>Declining the setup Recruit: the recruit order moves on.</summary>
        public static void PassSetupRecruit(GameContext ctx, PlayerId p)
        {
            ctx.Emit(new SetupRecruitPassed(p));
            ctx.Emit(new SetupRecruitAdvanced(ctx.State.SetupRecruitIndex + 1));
        }

        public static void SetupRecruit(GameContext ctx, PlayerId p, RecruitSoul cmd)
        {
            ctx.Emit(new SoulRecruited(p, cmd.Card, cmd.Slot, Cost: 0, FromHand: false));
            ctx.Emit(new SetupRecruitAdvanced(ctx.State.SetupRecruitIndex + 1));
        }

        // ---------------------------------------------------------------------
        // Automatic setup beats.

        /// <summary>
        /// Dispatches the required setup beats. Returns <c>true</c> if it emitted
        /// events, so <see cref="TurnFlow.Advance"/> keeps going.
        /// </summary>
        public static bool TryAdvance(GameContext ctx)
        {
            GameState s = ctx.State;
            RulesConfig r = s.Rules;

            switch (s.Step)
            {
                case Step.LeaderSelection:
                    // Both players pick a Leader (GDD §2.3) — revealed only once
                    // both have chosen.
                    if (!PlayerId.Both.All(p => s.Player(p).LeaderChoice != null))
                        return false;
                    // Both Leaders are revealed and placed on the Layout first.
                    foreach (PlayerId p in PlayerId.Both)
                        ctx.Emit(new LeaderPlaced(p, s.Player(p).LeaderChoice!.Value,
                            s.Layout.LeaderSlot));
                    ctx.Emit(new PlayerOrderDetermined(
                        s.Rng.NextInt(2) == 0 ? PlayerId.P1 : PlayerId.P2));
                    Shuffle(ctx, s.PlayerA);
                    Shuffle(ctx, s.PlayerB);
                    if (r.Setup == SetupVariant.ClassicChallenge)
                    {
                        Draw(ctx, s.PlayerA, r.InitialDrawPlayerA);
                        Draw(ctx, s.PlayerB, r.InitialDrawPlayerB);
                        ctx.Emit(new StepEntered(Step.SetupRecruit));
                    }
                    else
                    {
                        Draw(ctx, s.PlayerA, r.Section2_3DrawCount);
                        Draw(ctx, s.PlayerB, r.Section2_3DrawCount);
                        ctx.Emit(new StepEntered(Step.KeepSelection));
                    }
                    return true;

                case Step.KeepSelection:
                    // Each player's chosen cards go back into the deck (GDD §2.3).
                    if (!PlayerId.Both.All(p => s.Player(p).MulliganSubmitted))
                        return false;
                    ReturnChosenCards(ctx, s.PlayerA, redraw: false);
                    ReturnChosenCards(ctx, s.PlayerB, redraw: false);
                    ctx.Emit(new StepEntered(Step.SetupRecruit));
                    return true;

                case Step.SetupRecruit:
                    if (s.SetupRecruitIndex < Rules.TurnRules.SetupRecruitOrder(s).Count)
                        return false;
                    if (r.Setup == SetupVariant.ClassicChallenge)
                        ctx.Emit(new StepEntered(Step.Mulligan));
                    else
                        TurnFlow.StartTurn(ctx, 1);
                    return true;

                case Step.Mulligan:
                    if (!PlayerId.Both.All(p => s.Player(p).MulliganSubmitted))
                        return false;
                    ReturnChosenCards(ctx, s.PlayerA, redraw: true);
                    ReturnChosenCards(ctx, s.PlayerB, redraw: true);
                    TurnFlow.StartTurn(ctx, 1);
                    return true;
            }
            return false;
        }

        public static void Shuffle(GameContext ctx, PlayerId p)
        {
            var order = ctx.State.Player(p).Deck.ToList();
            ctx.State.Rng.Shuffle(order);
            ctx.Emit(new DeckShuffled(p, order));
        }

        /// <summary>Top-card draws, in order. Stops if the deck runs dry.</summary>
        public static void Draw(GameContext ctx, PlayerId p, int count)
        {
            for (int i = 0; i < count; i++)
            {
                var deck = ctx.State.Player(p).Deck;
                if (deck.Count == 0) return;
                ctx.Emit(new CardDrawn(p, deck[0]));
            }
        }

        private static void ReturnChosenCards(GameContext ctx, PlayerId p, bool redraw)
        {
            var chosen = ctx.State.Player(p).MulliganChoice.ToList();
            if (chosen.Count == 0) return;
            foreach (var c in chosen)
                ctx.Emit(new CardReturnedToDeck(p, c));
            Shuffle(ctx, p);
            if (redraw)
                Draw(ctx, p, chosen.Count);
        }
    }
}
