namespace EltaTia.Core;

/// <summary>The old Land slot, renamed to Realm (one card).</summary>
public sealed class RealmSlotState
{
    internal RealmSlotState(SlotId id)
    {
        Id = id;
    }

    internal RealmSlotState Clone()
    {
        return new RealmSlotState(Id) { Realm = Realm };
    }

    public SlotId Id { get; }

    public InstanceId? Realm { get; internal set; }
}
