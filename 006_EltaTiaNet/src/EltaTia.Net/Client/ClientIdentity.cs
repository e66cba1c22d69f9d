using EltaTia.Core;
using EltaTia.Net.Protocol;

namespace EltaTia.Net.Client {
    /// <summary>
    /// What a client says about itself: its name, its build and the game data it holds.
    /// </summary>
    public sealed class ClientIdentity {
        public string? Name;

        /// <summary>Which build this is.</summary>
        public string Build = "dev";

        public int DataVersion;
        public string? DataHash;
    }
}
