using EltaTia.Core;

namespace EltaTia.Net.Protocol
{
    /// <summary>Card identities written and read as they are held: number n is instance n.</summary>
    public sealed class WireIds : IIdWriter, IIdReader
    {
        /// <summary>The one identity mapping; every card may be known.</summary>
        public static readonly WireIds Same = new WireIds();

        private WireIds() { }

        public int Write(InstanceId id) => id.Value;

        public bool MayKnow(InstanceId id) => true;

        public InstanceId Read(int wire) => new InstanceId(wire);
    }
}
