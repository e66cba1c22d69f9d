namespace EltaTia.Core.Effects
{
    /// <summary>A chosen target: a soul, realm, captured soul or soul spot on a player's slot.</summary>
    public sealed record TargetRef(TargetSpecKind Kind, PlayerId Player, SlotId Slot);
}
