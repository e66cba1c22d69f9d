namespace EltaTia.Client.Session
{
    /// <summary>Autosave kept in memory instead of a file. For the tests, which must not touch the player's home directory.</summary>
    public sealed class MemoryAutosaveStore : IAutosaveStore
    {
        private string _json;

        /// <summary>How often the autosave has been written.</summary>
        public int Saves { get; private set; }

        public void Save(string json)
        {
            _json = json;
            Saves++;
        }

        public string Load() => _json;

        public void Delete() => _json = null;
    }
}
