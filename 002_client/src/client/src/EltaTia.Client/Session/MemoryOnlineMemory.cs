namespace EltaTia.Client.Session
{
    /// <summary>Online memory kept in memory instead of one file per server. For the tests, which must not touch the player's home directory.</summary>
    public sealed class MemoryOnlineMemory : IOnlineMemory
    {
        public string Server { get; set; }
        public string Token { get; set; }
    }
}
