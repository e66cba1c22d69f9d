using System;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Decisions;
using EltaTia.Net.Protocol;

namespace EltaTia.Server;

/// <summary>
/// The match's turn clock. Three nested windows:
/// setup (60s), decision (30s per individual decision),
/// and main-phase banking (90s per-player turn bank).
/// </summary>
public sealed class MatchClock
{
    public static readonly TimeSpan TurnBank = TimeSpan.FromSeconds(90);
    public static readonly TimeSpan Decision = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan Setup = TimeSpan.FromSeconds(60);

    public bool Enabled { get; }
    public bool Paused { get; private set; }
    /// <summary>Timeouts counted per player index.</summary>
    public int[] Timeouts { get; } = new int[2];

    readonly DateTime?[] _deadline = new DateTime?[2];
    readonly TimeSpan[] _bank = { TurnBank, TurnBank };
    readonly bool[] _onBank = new bool[2];
    // Remaining time per player while paused.
    readonly TimeSpan?[] _frozen = new TimeSpan?[2];
    int _bankTurn = -1;
    EltaTia.Core.Step _step;

    public MatchClock(TimeLimit limit) => Enabled = limit == TimeLimit.Normal;

    /// <summary>Arm/re-arm the window for the current decision.</summary>
    public void Update(GameEngine engine, DateTime now)
    {
        if (!Enabled) return;

        if (Paused)
        {
            // While paused, re-arm against the thawed deadlines and freeze again.
            Resume(now); Update(engine, now); Pause(now);
            return;
        }

        var state = engine.State;
        var d = engine.PendingDecision;

        // Measure the bank at the transition, before re-arming.
        for (int i = 0; i < 2; i++)
            if (_onBank[i] && _deadline[i] is { } ed) _bank[i] = Max(TimeSpan.Zero, ed - now);

        if (state.TurnNumber != _bankTurn)
        {
            _bankTurn = state.TurnNumber;
            _bank[0] = _bank[1] = TurnBank;
        }

        var setup = state.Step == _step && IsSetup(d);
        _step = state.Step;

        foreach (var pid in PlayerId.Both)
        {
            int i = pid.Index;
            bool waiting = d != null && d.Players.Contains(pid);
            _onBank[i] = false;

            if (!waiting) { _deadline[i] = null; continue; }

            if (IsSetup(d))
            {
                // The setup window is not reset within the same step.
                if (!setup || _deadline[i] == null)
                    _deadline[i] = now + Setup;
                continue;
            }

            if (d.Kind == DecisionKind.MainPhase)
            {
                // Resume the running bank rather than refilling it.
                _onBank[i] = true;
                _deadline[i] = now + _bank[i];
            }
            else
            {
                _deadline[i] = now + Decision; // 30s each, reset per decision
            }
        }
    }

    /// <summary>Which participant's window ran out, if any.</summary>
    public PlayerId? Expired(DateTime now)
    {
        if (!Enabled || Paused) return null;
        foreach (var pid in PlayerId.Both)
            if (_deadline[pid.Index] is { } dl && now >= dl) return pid;
        return null;
    }

    public void Pause(DateTime now)
    {
        if (!Enabled || Paused) return;
        Paused = true;
        for (int i = 0; i < 2; i++)
            _frozen[i] = _deadline[i] is { } dl ? Max(TimeSpan.Zero, dl - now) : null;
    }

    public void Resume(DateTime now)
    {
        if (!Enabled || !Paused) return;
        Paused = false;
        for (int i = 0; i < 2; i++)
            _deadline[i] = _frozen[i] is { } f ? now + f : null;
    }

    /// <summary>The <see cref="ClockState"/> broadcast to one receiver: their own
    /// window if it is running, otherwise the opponent's.</summary>
    public ClockState StateFor(PlayerId receiver, DateTime now)
    {
        if (!Enabled) return null;
        var running = _deadline[receiver.Index] != null ? (PlayerId?)receiver :
                      _deadline[receiver.Opponent.Index] != null ? receiver.Opponent : null;
        int seconds = 0;
        if (running is { } r)
        {
            var left = Paused ? (_frozen[r.Index] ?? TimeSpan.Zero) : _deadline[r.Index].Value - now;
            seconds = (int)Math.Ceiling(Max(TimeSpan.Zero, left).TotalSeconds);
        }
        return new ClockState { Running = running, SecondsLeft = seconds, Timeouts = new[] { Timeouts[0], Timeouts[1] } };
    }

    static bool IsSetup(PendingDecision? d) => d != null && (
        d.Kind == DecisionKind.ChooseLeader ||
        d.Kind == DecisionKind.KeepCards ||
        d.Kind == DecisionKind.Mulligan ||
        d.Kind == DecisionKind.SetupRecruit);

    static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
}
