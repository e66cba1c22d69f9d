using System.Collections.Generic;
using EltaTia.Core.Determinism;

namespace EltaTia.Core.Effects;

/// <summary>One pending step of the effect machine (GameState.Work, a stack: the last item runs next).</summary>
public abstract record WorkItem
{
    internal abstract void Hash(Fnv1a64 h);

    private protected static void Add(Fnv1a64 h, IReadOnlyList<PendingTrigger> triggers)
    {
        h.Add(triggers.Count);
        foreach (var t in triggers) t.Hash(h);
    }

    private protected static void Add(Fnv1a64 h, ChoiceOption? chosen)
    {
        h.Add(chosen != null);
        chosen?.Hash(h);
    }
}

/// <summary>A work item that resumes with the option the player picked.</summary>
public interface IChoiceReceiver
{
    WorkItem WithChoice(ChoiceOption picked);
}

/// <summary>Waits on the player's MakeChoice; the item beneath it receives the answer.</summary>
public sealed record AwaitChoice(Choice Choice) : WorkItem
{
    internal override void Hash(Fnv1a64 h) { h.Add("await"); Choice.Hash(h); }
}

/// <summary>Ends the top stack entry, resolved or not.</summary>
public sealed record FinishEntry(bool Resolved) : WorkItem
{
    internal override void Hash(Fnv1a64 h) { h.Add("finish"); h.Add(Resolved); }
}

/// <summary>Runs action <see cref="Index"/> of the list at <see cref="Path"/> ("cost", "resolve", ".../n/then").</summary>
public sealed record RunActions(ResolutionContext Context, string Path, int Index) : WorkItem
{
    internal override void Hash(Fnv1a64 h) { h.Add("actions"); Context.Hash(h); h.Add(Path); h.Add(Index); }
}

public sealed record ResolveInstant(PendingTrigger Trigger) : WorkItem
{
    internal override void Hash(Fnv1a64 h) { h.Add("instant"); Trigger.Hash(h); }
}

/// <summary>Offers the optional triggers in a Cascade window.</summary>
public sealed record OpenCascadeWindow(IReadOnlyList<PendingTrigger> Optional) : WorkItem
{
    internal override void Hash(Fnv1a64 h) { h.Add("window"); Add(h, Optional); }
}

public sealed record ShuffleDeck(PlayerId Player) : WorkItem
{
    internal override void Hash(Fnv1a64 h) { h.Add("shuffle"); h.Add(Player.Index); }
}

public sealed record BattleFight : WorkItem
{
    internal override void Hash(Fnv1a64 h) => h.Add("fight");
}

public sealed record BattleCapture : WorkItem
{
    internal override void Hash(Fnv1a64 h) => h.Add("capture");
}

public sealed record BattleAftermath : WorkItem
{
    internal override void Hash(Fnv1a64 h) => h.Add("aftermath");
}

public sealed record BattleEnd : WorkItem
{
    internal override void Hash(Fnv1a64 h) => h.Add("battleEnd");
}

/// <summary>The player picks which of their instants resolves next.</summary>
public sealed record OrderInstants(PlayerId Player, IReadOnlyList<PendingTrigger> Triggers, ChoiceOption? Chosen = null)
    : WorkItem, IChoiceReceiver
{
    public WorkItem WithChoice(ChoiceOption picked) => this with { Chosen = picked };
    internal override void Hash(Fnv1a64 h) { h.Add("order"); h.Add(Player.Index); Add(h, Triggers); Add(h, Chosen); }
}

/// <summary>The player picks which of their mandatory triggers goes on the Cascade next.</summary>
public sealed record PlaceTriggers(PlayerId Player, IReadOnlyList<PendingTrigger> Triggers, ChoiceOption? Chosen = null)
    : WorkItem, IChoiceReceiver
{
    public WorkItem WithChoice(ChoiceOption picked) => this with { Chosen = picked };
    internal override void Hash(Fnv1a64 h) { h.Add("place"); h.Add(Player.Index); Add(h, Triggers); Add(h, Chosen); }
}

/// <summary>Picks a trigger's targets one at a time, then places it on the Cascade or resolves it.</summary>
public sealed record ChooseTriggerTargets(PendingTrigger Trigger, ResolutionContext Context, bool PlaceOnCascade,
    ChoiceOption? Chosen = null) : WorkItem, IChoiceReceiver
{
    public WorkItem WithChoice(ChoiceOption picked) => this with { Chosen = picked };
    internal override void Hash(Fnv1a64 h)
    {
        h.Add("targets"); Trigger.Hash(h); Context.Hash(h); h.Add(PlaceOnCascade); Add(h, Chosen);
    }
}

/// <summary>Discards one card at a time for the Discard action at <see cref="ActionPath"/>.</summary>
public sealed record DiscardCards(ResolutionContext Context, string ActionPath, PlayerId Player, int Remaining,
    ChoiceOption? Chosen = null) : WorkItem, IChoiceReceiver
{
    public WorkItem WithChoice(ChoiceOption picked) => this with { Chosen = picked };
    internal override void Hash(Fnv1a64 h)
    {
        h.Add("discard"); Context.Hash(h); h.Add(ActionPath); h.Add(Player.Index); h.Add(Remaining); Add(h, Chosen);
    }
}

/// <summary>Takes one card at a time from the deck for the Enlist action at <see cref="ActionPath"/>.</summary>
public sealed record EnlistCards(ResolutionContext Context, string ActionPath, PlayerId Player, int Remaining,
    ChoiceOption? Chosen = null) : WorkItem, IChoiceReceiver
{
    public WorkItem WithChoice(ChoiceOption picked) => this with { Chosen = picked };
    internal override void Hash(Fnv1a64 h)
    {
        h.Add("enlist"); Context.Hash(h); h.Add(ActionPath); h.Add(Player.Index); h.Add(Remaining); Add(h, Chosen);
    }
}

/// <summary>Looked-at cards still to place: <see cref="ToHand"/> more go to the hand, the rest to the deck bottom.</summary>
public sealed record LookAtTopPick(PlayerId Player, IReadOnlyList<InstanceId> Remaining, int ToHand,
    ChoiceOption? Chosen = null) : WorkItem, IChoiceReceiver
{
    public WorkItem WithChoice(ChoiceOption picked) => this with { Chosen = picked };
    internal override void Hash(Fnv1a64 h)
    {
        h.Add("look"); h.Add(Player.Index); HashIds.Add(h, Remaining); h.Add(ToHand); Add(h, Chosen);
    }
}

public sealed record TeleportSoul(ResolutionContext Context, InstanceId Soul, ChoiceOption? Chosen = null)
    : WorkItem, IChoiceReceiver
{
    public WorkItem WithChoice(ChoiceOption picked) => this with { Chosen = picked };
    internal override void Hash(Fnv1a64 h) { h.Add("teleport"); Context.Hash(h); h.Add(Soul.Value); Add(h, Chosen); }
}

/// <summary>Asks how many more times a repeating trigger may run.</summary>
public sealed record ChooseLoopCount(PendingTrigger Trigger, ChoiceOption? Chosen = null) : WorkItem, IChoiceReceiver
{
    public WorkItem WithChoice(ChoiceOption picked) => this with { Chosen = picked };
    internal override void Hash(Fnv1a64 h) { h.Add("loop"); Trigger.Hash(h); Add(h, Chosen); }
}
