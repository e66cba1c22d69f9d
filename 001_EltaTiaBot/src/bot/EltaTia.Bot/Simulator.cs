/*
 * Rolls a cloned engine forward after a candidate command until the game ends or the pending
 * decision is one the simulation stops at, so the position can be scored. PlayOut submits the
 * command and then calls Settle. Settle answers each non-quiet decision for its first listed
 * player, using fixed shortcuts and SimpleChoice, or using QuickChoice in quick mode. QuickChoice
 * tries each legal option on a further clone, settles that clone outside quick mode, and keeps the
 * best-evaluated option. Every submission goes through TrySubmit, which adds to Submits.
 */
using System;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Decisions;

namespace EltaTia.Bot;

/// <summary>
/// Plays a copy of the engine forward to a quiet stopping point with a SIMPLE policy.
/// </summary>
internal sealed class Simulator
{
    private readonly BotSettings _settings;
    private readonly PositionEvaluator _eval;

    public Simulator(BotSettings settings, PositionEvaluator eval)
    {
        _settings = settings;
        _eval = eval;
    }

    /// <summary>
    /// Counts every submission made through this instance, on any engine copy.
    /// </summary>
    public long Submits { get; set; }

    public static bool IsQuiet(Command c)
        => c is EndPhase or PassPriority or PassSetupRecruit or MulliganDone;

    private static readonly Command Pass = new PassPriority();
    private static readonly Command FirstOption = new MakeChoice(0);

    /// <summary>
    /// These are the decisions the simulation stops at instead of answering: no pending decision,
    /// the setup steps, the main phase, keeping cards and choosing a target.
    /// </summary>
    public static bool IsQuietDecision(PendingDecision? d)
        => d is null
           || d.Kind == DecisionKind.ChooseLeader
           || d.Kind == DecisionKind.Mulligan
           || d.Kind == DecisionKind.MainPhase
           || d.Kind == DecisionKind.KeepCards
           || d.Kind == DecisionKind.SetupRecruit
           || d.Kind == DecisionKind.ChooseTarget;

    /// <summary>Resolve one command on the copy, then auto-play it until a quiet decision
    /// (or the settle limit). Returns false if a command was rejected or failed.</summary>
    public bool PlayOut(GameEngine copy, PlayerId player, Command command, bool quick)
    {
        // Any exception other than out-of-memory during the playout counts as a failed line
        // instead of ending the search.
        try
        {
            if (!TrySubmit(copy, player, command)) return false;
            return Settle(copy, _settings.SettleLimit, quick);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    private bool Settle(GameEngine copy, int limit, bool quick)
    {
        // Reaching the limit still returns true, so a long chain of forced answers is treated as
        // settled.
        for (var i = 0; i < limit; i++)
        {
            if (copy.State.IsGameOver) return true;
            var pending = copy.PendingDecision;
            if (IsQuietDecision(pending)) return true;
            // A non-quiet decision must list at least one player; only the first one answers.
            var actor = pending!.Players[0];
            // Quick mode skips the shortcuts. Otherwise Priority passes, card, number, slot and
            // effect-order choices take option 0, and other kinds fall through to a chosen
            // command.
            if (quick || !TrySimpleShortcut(copy, actor, pending))
            {
                var simple = quick ? QuickChoice(copy, actor) : SimpleChoice(copy, actor);
                if (simple is null || !TrySubmit(copy, actor, simple)) return false;
            }
        }
        return true;
    }

    private bool TrySimpleShortcut(GameEngine engine, PlayerId player, PendingDecision pending)
    {
        switch (pending.Kind)
        {
            case DecisionKind.Priority:
                // A rejected pass returns false, which makes Settle fall back to SimpleChoice for
                // this decision.
                return TrySubmit(engine, player, Pass);
            case DecisionKind.ChooseCards:
            case DecisionKind.ChooseNumber:
            case DecisionKind.ChooseSlot:
            case DecisionKind.OrderEffects:
                return TrySubmit(engine, player, FirstOption);
        }
        return false;
    }

    /// <summary>Quiet options win: EndPhase, PassPriority, PassSetupRecruit, MulliganDone.
    /// Otherwise the FIRST legal non-concede option. Never picks Concede.</summary>
    public static Command? SimpleChoice(GameEngine engine, PlayerId player)
    {
        var legal = engine.GetLegalCommands(player);
        Command? first = null;
        foreach (var c in legal)
        {
            if (c is Concede) continue;
            if (IsQuiet(c)) return c;
            first ??= c;
        }
        return first;
    }

    private Command? QuickChoice(GameEngine engine, PlayerId player)
    {
        var legal = engine.GetLegalCommands(player).Where(c => c is not Concede).ToList();
        // A single option is returned without simulating. No options, or more than
        // QuickMaxOptions, defers to SimpleChoice, which returns null if only Concede was legal.
        if (legal.Count <= 1 || legal.Count > _settings.QuickMaxOptions) return legal.Count == 1 ? legal[0] : SimpleChoice(engine, player);
        Command? best = null;
        var bestScore = double.NegativeInfinity;
        foreach (var command in legal)
        {
            // Each option runs on its own clone, so trials do not affect one another or the engine
            // passed in.
            var copy = engine.Clone();
            double score;
            try
            {
                if (!TrySubmit(copy, player, command) || !Settle(copy, _settings.QuickSettleLimit, quick: false)) continue;
                score = _eval.Evaluate(copy, player);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { continue; }
            // The first option that succeeds always becomes best. On equal scores a quiet option
            // replaces a non-quiet one; otherwise the earlier option stays.
            if (best is null || score > bestScore || (score == bestScore && IsQuiet(command) && !IsQuiet(best)))
            {
                best = command;
                bestScore = score;
            }
        }
        // If every option was rejected or threw, this falls back to SimpleChoice.
        return best ?? SimpleChoice(engine, player);
    }

    private bool TrySubmit(GameEngine engine, PlayerId player, Command command)
    {
        Submits++;
        return engine.Submit(player, command).Accepted;
    }
}
