using EltaTia.Core;

namespace EltaTia.Net.Protocol {
    /// <summary>Turns an instance id in this view into the number sent on the wire.</summary>
    public interface IIdWriter {
        int Write(InstanceId id);
        bool MayKnow(InstanceId id);
    }
}
