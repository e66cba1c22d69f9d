namespace EltaTia.Bot;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Determinism;
using EltaTia.Core.Decisions;
using EltaTia.Core.Data;
using EltaTia.Core.Views;

/// <summary>
/// The computer opponent: flat Monte Carlo search over determinized worlds.
/// Returns a legal <see cref="Command"/>.
/// </summary>
public sealed class ComputerPlayer
{
    // Stream id for the bot's random choices; fixed so that a game is a
    // pure function of (seeds, commands) - the replay property.
    private const ulong Sequence = 0xB07_C0DE_5EEDul;

    private readonly BotSettings _settings;
    private readonly PositionEvaluator _eval;
    private readonly Simulator _sim;

    public BotSettings Settings => _settings;
    public PositionEvaluator Evaluator => _eval;

    public ComputerPlayer(BotLevel level)
        : this(BotSettings.For(level))
    {
    }

    public ComputerPlayer(BotSettings settings, EvalWeights? weights = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _eval = new PositionEvaluator(weights);
        _sim = new Simulator(_settings, _eval);
    }

    /// <summary>
    /// Choose a command for <paramref name="seat"/> from the live engine state.
    /// Never mutates the engine: everything runs on determinized clones.
    /// </summary>
    public Command Decide(GameEngine engine, PlayerId seat, ulong seed)
    {
        if (engine is null)
        {
            throw new ArgumentNullException(nameof(engine));
        }

        var pending = engine.PendingDecision;
        if (pending is null || !pending.Players.Contains(seat))
        {
            throw new InvalidOperationException($"{seat} has nothing to decide ({pending?.ToString() ?? "game over"}).");
        }

        var legal = engine.GetLegalCommands(seat)
            .Where(c => c is not Concede)             // conceding loses immediately; never a search pick
            .ToList();
        if (legal.Count == 0)
        {
            throw new InvalidOperationException($"{seat} has no legal command ({pending}).");
        }

        if (legal.Count == 1)
        {
            return legal[0];                          // declines, forced picks, windows: nothing to search
        }

        switch (pending.Kind)
        {
            case DecisionKind.ChooseLeader:
                return SetupPolicy.ChooseLeader(engine, legal);
            case DecisionKind.Mulligan:
                return SetupPolicy.Mulligan(engine, seat, legal, keepSelection: false, _settings.Mulligan);
            case DecisionKind.KeepCards:
                return SetupPolicy.Mulligan(engine, seat, legal, keepSelection: true, enabled: true);
        }

        var rng = new Pcg32(seed, Sequence);
        var quiet = legal.FirstOrDefault(Simulator.IsQuiet);

        // A long action run in one phase buys nothing but machine time -
        // past the per-phase cap, the bot takes the quiet action.
        if (pending.Kind == DecisionKind.MainPhase && quiet is not null
            && CountPhaseAction(engine.State, seat) > _settings.MaxActionsPerPhase)
        {
            return quiet;
        }

        // Occasionally take a uniformly random (still legal) action instead.
        if (_settings.RandomPercent > 0 && rng.NextInt(100) < _settings.RandomPercent)
        {
            return legal[rng.NextInt(legal.Count)];
        }

        return Search(engine, seat, pending, legal, quiet, rng);
    }

    /// <summary>
    /// The scored root candidates for a decision, in candidate order: a
    /// diagnostic surface that exposes the search's scores without picking.
    /// </summary>
    internal IReadOnlyList<(Command Command, double Score)> Score(GameEngine engine, PlayerId seat, ulong seed)
    {
        var pending = engine.PendingDecision!;
        var legal = engine.GetLegalCommands(seat).Where(c => c is not Concede).ToList();
        var quiet = legal.FirstOrDefault(Simulator.IsQuiet);
        var candidates = Trim(legal, quiet);
        var scores = ScoreAll(engine, seat, pending, candidates, new Pcg32(seed, Sequence));
        return candidates.Select((c, i) => (c, scores[i])).ToList();
    }

    private int CountPhaseAction(GameState s, PlayerId seat)
    {
        var ph = (s.TurnNumber, s.Step, seat);
        if (ph != _phase)
        {
            _phase = ph;
            _phaseActions = 0;
        }

        return ++_phaseActions;
    }

    private (int Turn, Step Step, PlayerId Seat) _phase = (-1, Step.LeaderSelection, PlayerId.P1);
    private int _phaseActions;

    private Command Search(GameEngine engine, PlayerId seat, PendingDecision pending, List<Command> legal, Command? quiet, Pcg32 rng)
    {
        var candidates = Trim(legal, quiet);
        var scores = ScoreAll(engine, seat, pending, candidates, rng);

        int pick = 0;
        for (int i = 1; i < candidates.Count; i++)
        {
            if (scores[i] > scores[pick])
            {
                pick = i;
            }
        }

        // A score wash quiets: whenever the quiet action scores within
        // QuietMargin of the best, the bot plays the quiet one.
        if (quiet is not null)
        {
            int qi = candidates.IndexOf(quiet);
            if (qi >= 0 && scores[pick] <= scores[qi] + _settings.QuietMargin)
            {
                pick = qi;
            }
        }

        if (_settings.NoiseMargin > 0)
        {
            double floor = scores[pick] - _settings.NoiseMargin;
            var among = Enumerable.Range(0, candidates.Count).Where(i => scores[i] >= floor && !double.IsNegativeInfinity(scores[i])).ToList();
            if (among.Count > 1)
            {
                return candidates[among[rng.NextInt(among.Count)]];
            }
        }

        return candidates[pick];
    }

    /// <summary>
    /// Sample-outer loop: for each sample, determinize once and put every
    /// finalist through its playout on a fresh clone of that SAME world,
    /// so each candidate is scored against the same opponent cards (variance
    /// cut where it counts - relative ranking).
    /// </summary>
    private double[] ScoreAll(GameEngine engine, PlayerId seat, PendingDecision? pending, List<Command> candidates, Pcg32 rng)
    {
        bool mainPhase = pending is not null && pending.Kind == DecisionKind.MainPhase;
        var scores = new double[candidates.Count];
        var sw = _settings.TimeBudgetMs > 0 ? Stopwatch.StartNew() : null;
        int samplesRun = 0;
        _sim.Submits = 0;

        var finalists = Enumerable.Range(0, candidates.Count).ToList();
        for (int s = 0; s < Math.Max(1, _settings.Samples); s++)
        {
            // Budget guards: the FIRST sample always completes; later ones
            // stop at the submit budget or the soft wall clock.
            if (s > 0 && (_settings.SubmitBudget > 0 && _sim.Submits > _settings.SubmitBudget
                || (sw is not null && s > 0 && sw.ElapsedMilliseconds > _settings.TimeBudgetMs)))
            {
                break;
            }

            if (s == 1)
            {
                finalists = Finalists(candidates, scores);   // keep the best of the first sample for the rest
            }

            ulong worldSeed = rng.NextUInt() | ((ulong)rng.NextUInt() << 32);
            var world = engine.Determinize(seat, worldSeed);
            foreach (int ci in finalists)
            {
                var cmd = candidates[ci];
                double value;
                // Settle-skip: a quiet action in the main phase changes
                // nothing, so evaluate the determinized world directly instead
                // of paying a clone and a settle rollout.
                if (mainPhase && Simulator.IsQuiet(cmd))
                {
                    value = SafeEvaluate(world, seat);
                }
                else
                {
                    var copy = world.Clone();
                    value = _sim.PlayOut(copy, seat, cmd, _settings.QuickFollowUps) ? SafeEvaluate(copy, seat) : double.NegativeInfinity;
                }

                scores[ci] += value;
            }

            samplesRun++;
        }

        for (int i = 0; i < scores.Length; i++)
        {
            scores[i] = finalists.Contains(i) ? scores[i] / samplesRun : double.NegativeInfinity;
        }

        return scores;
    }

    internal long LastSubmits => _sim.Submits;

    // A determinized world the evaluator cannot handle is simply a bad world
    // to be in for this candidate: it scores -inf rather than taking the batch
    // down with it. Memory exhaustion still propagates.
    private double SafeEvaluate(GameEngine copy, PlayerId seat)
    {
        try
        {
            return _eval.Evaluate(copy, seat);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return double.NegativeInfinity;
        }
    }

    // Keep the best candidates by first-sample score (never a failed one),
    // capped at Finalists. The quiet action is always admitted, so the
    // quiet-margin rule sees a real score for it.
    private List<int> Finalists(List<Command> candidates, double[] firstScores)
    {
        var kept = Enumerable.Range(0, candidates.Count)
            .Where(i => !double.IsNegativeInfinity(firstScores[i]))
            .OrderByDescending(i => firstScores[i])
            .ThenBy(i => i)
            .Take(Math.Max(1, _settings.Finalists))
            .ToList();
        int quiet = candidates.FindIndex(Simulator.IsQuiet);
        if (quiet >= 0 && !kept.Contains(quiet))
        {
            kept.Add(quiet);
        }

        kept.Sort();
        return kept;
    }

    private List<Command> Trim(List<Command> legal, Command? quiet)
    {
        int cap = _settings.MaxCandidates;
        if (legal.Count <= cap)
        {
            return legal;
        }

        var kept = legal
            .Select((c, i) => (Command: c, Index: i))
            .OrderByDescending(x => PreScore(x.Command))
            .ThenBy(x => x.Index)
            .Take(cap)
            .OrderBy(x => x.Index)
            .Select(x => x.Command)
            .ToList();
        if (quiet is not null && !kept.Contains(quiet))
        {
            kept.Add(quiet);
        }

        return kept;
    }

    private static int PreScore(Command c) => c switch
    {
        // Attacks and recruits first.
        DeclareAttack or RecruitSoul => 3,
        CastEvent or EquipArmament or ActivateEffect or SetOffAmbush or UseTrigger or InvokeRealm => 2,
        // Everything else, including the quiet action, last.
        _ => 1,
    };
}
