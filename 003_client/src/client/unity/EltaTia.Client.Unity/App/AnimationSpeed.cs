namespace EltaTia.Client.Unity.App;

/// <summary>Tempo of incidental motion.</summary>
public enum AnimationSpeed
{
    Normal,
    Fast,
    Instant
}
