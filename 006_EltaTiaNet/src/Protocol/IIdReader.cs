using EltaTia.Core;

namespace EltaTia.Net.Protocol {
    /// <summary>Turns an instance id as it arrived on the wire into one in this view.</summary>
    public interface IIdReader {
        InstanceId Read(int wire);
    }
}
