/*
 * Requests the engine receives as immutable records; an IActionRestriction can reject one by its
 * type and fields before it is carried out.
 */
using System.Collections.Generic;
using EltaTia.Core.Effects;

namespace EltaTia.Core.Commands
{
    /// <summary>A player's (or the host's) request to the engine. CommandJson gives the wire form.</summary>
    public abstract record Command;

    public sealed record ChooseLeader(InstanceId Card) : Command;
    public sealed record Mulligan(IReadOnlyList<InstanceId> Cards) : Command;
    public sealed record MulliganPick(InstanceId Card) : Command;
    public sealed record RecruitSoul(InstanceId Card, SlotId Slot) : Command;
    public sealed record ChooseProactiveSlot(SlotId Slot) : Command;
    public sealed record CastEvent(InstanceId Card, SlotId CasterSlot, IReadOnlyList<TargetRef>? Targets) : Command;
    public sealed record InvokeRealm(InstanceId Card, SlotId RealmSlot) : Command;
    public sealed record EquipArmament(InstanceId Card, SlotId Slot) : Command;
    public sealed record LayAmbush(InstanceId Card, SlotId Slot) : Command;
    public sealed record SetOffAmbush(SlotId Slot, InstanceId Ambush, IReadOnlyList<TargetRef>? Targets) : Command;
    /// <summary>
    /// Targets may not be null here, unlike on CastEvent and SetOffAmbush.
    /// </summary>
    public sealed record ActivateEffect(InstanceId Source, string EffectKey, IReadOnlyList<TargetRef> Targets) : Command;
    public sealed record DeclareAttack(SlotId AttackerSlot, TargetKind TargetKind, SlotId TargetSlot) : Command;
    public sealed record PassPriority() : Command;
    public sealed record EndPhase() : Command;
    public sealed record Concede() : Command;
    /// <summary>
    /// Carries the same winner and reason that GameEnded stores; the winner is null for an abort.
    /// </summary>
    public sealed record EndMatch(PlayerId? Winner, EndReason Reason) : Command;
    public sealed record UseTrigger(int Index, IReadOnlyList<TargetRef> Targets) : Command;
    /// <summary>
    /// Option is the index that ChoiceMade records for the pending choice.
    /// </summary>
    public sealed record MakeChoice(int Option) : Command;
}
