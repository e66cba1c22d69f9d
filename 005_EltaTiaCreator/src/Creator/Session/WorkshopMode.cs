namespace EltaTia.Creator.Session;

/// <summary>The file kinds a workshop exists for.</summary>
public enum WorkshopMode
{
    Cards,
    Keywords,
}
