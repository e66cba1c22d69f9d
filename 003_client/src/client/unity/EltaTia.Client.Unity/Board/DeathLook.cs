namespace EltaTia.Client.Unity.Board;

/// <summary>Visible end state rendered before a card reaches a grave:
/// None = plain exit, Captured = defeat mark, Shattered = fragment
/// burst.</summary>
public enum DeathLook
{
    None,
    Captured,
    Shattered
}
