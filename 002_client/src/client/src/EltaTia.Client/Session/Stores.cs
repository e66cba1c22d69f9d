using System;

namespace EltaTia.Client.Session
{
    /// <summary>Where the local game's autosave lives: one text, written whole.</summary>
    public interface IAutosaveStore
    {
        void Save(string json);

        /// <summary>The saved text, or null when there is none.</summary>
        string Load();

        void Delete();
    }

    /// <summary>What the client keeps between runs about its online match: the server and the seat's reconnect token.</summary>
    public interface IOnlineMemory
    {
        string Server { get; set; }
        string Token { get; set; }
    }

    /// <summary>A saved game that cannot be read or restored.</summary>
    public sealed class SaveGameException : Exception
    {
        public SaveGameException(string message) : base(message) { }
        public SaveGameException(string message, Exception inner) : base(message, inner) { }
    }
}
