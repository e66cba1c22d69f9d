namespace EltaTia.Bot;

using System;

/// <summary>
/// Tunable knobs for a <see cref="ComputerPlayer"/>. The three difficulty
/// levels come from <see cref="For"/>. The underlying collaborators (settle loop,
/// candidate trim, noise) are exposed as well, so an evaluation harness
/// can drive the bot without going through a level.
/// </summary>
public sealed class BotSettings
{
    /// <summary>
    /// The named difficulty tiers.
    /// </summary>
    public static BotSettings For(BotLevel level)
    {
        return level switch
        {
            // Single sample, heavy noise, occasional random moves, no follow-ups, no mulligan.
            BotLevel.Easy => new BotSettings
            {
                Samples = 1,
                NoiseMargin = 60,                // ~equal-scoring actions go either way
                RandomPercent = 15,
                QuickFollowUps = false,
                Mulligan = false,
            },
            // Default play with plausible feints.
            BotLevel.Medium => new BotSettings
            {
                Samples = 2,
                NoiseMargin = 8,                 // near-ties pick randomly -> feints
            },
            // Largest sample budget; no noise, deterministic.
            BotLevel.Hard => new BotSettings
            {
                Samples = 4,
            },
            _ => throw new ArgumentOutOfRangeException(nameof(level)),
        };
    }
    /// <summary>Determinization samples per candidate command.</summary>
    public int Samples = 2;
    /// <summary>Candidates carried into the later samples (by first-sample score).</summary>
    public int Finalists = 6;
    /// <summary>Whether playouts let the bot take its quick follow-up actions.</summary>
    public bool QuickFollowUps = true;
    /// <summary>Run the mulligan policy; off means keep-everything.</summary>
    public bool Mulligan = true;
    /// <summary>Hard cap on candidates scored per decision.</summary>
    public int MaxCandidates = 160;
    /// <summary>Settle-loop cap on follow-up commands per playout.</summary>
    public int SettleLimit = 40;
    /// <summary>Settle-loop cap for the quick follow-up window (effects rarely chain long).</summary>
    public int QuickSettleLimit = 20;
    /// <summary>Cap on options considered at quick follow-up windows.</summary>
    public int QuickMaxOptions = 24;
    /// <summary>
    /// How many score points the best candidate may lead the quiet action by
    /// and still count as "a wash": at such windows the bot quiets, so it
    /// only ever acts on a plainly better offer.
    /// </summary>
    public double QuietMargin = 1.0;
    /// <summary>More main-phase actions than this in one phase and the bot takes the quiet action.</summary>
    public int MaxActionsPerPhase = 30;
    /// <summary>
    /// Per-decision submit budget: samples after the first stop once this
    /// many candidate submits have been spent. It stays deterministic and
    /// platform-independent; the soft wall clock remains as a second cap.
    /// The first sample always runs fully. 0 disables.
    /// </summary>
    public long SubmitBudget = 1500;
    /// <summary>Soft wall-clock budget per decision in milliseconds (0 = off). A value > 0 makes replay nondeterministic.</summary>
    public int TimeBudgetMs = 0;
    /// <summary>Candidates within this many score points of the pick are chosen among at random.</summary>
    public int NoiseMargin = 0;
    /// <summary>Percent chance per decision to take a uniformly random legal command instead of searching.</summary>
    public int RandomPercent = 0;
}
