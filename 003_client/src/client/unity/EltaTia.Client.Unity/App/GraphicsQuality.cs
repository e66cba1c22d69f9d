namespace EltaTia.Client.Unity.App;

/// <summary>Graphics tier applied by GraphicsSetup.</summary>
public enum GraphicsQuality
{
    Low,
    Medium,
    High
}
