using System;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Determinism;
using Newtonsoft.Json.Linq;

namespace EltaTia.Net.Protocol
{
    /// <summary>
    /// A <see cref="Command"/> on the wire: the engine's <see cref="CommandJson"/> form, with every
    /// card it names written as the number the seat was given for it.
    /// </summary>
    public static class CommandWire
    {
        /// <summary>The fields of the command form that name one card.</summary>
        private static readonly string[] CardFields = { "card", "ambush", "source" };

        public static JObject ToJson(Command command, IIdWriter ids)
        {
            JObject o = CommandJson.ToJson(command);
            foreach (string f in CardFields)
                if (o[f] != null) o[f] = ids.Write(new InstanceId((int)o[f]));
            if (o["cards"] is JArray cards)
                o["cards"] = new JArray(cards.Select(t => (object)ids.Write(new InstanceId((int)t))));
            return o;
        }

        /// <summary>A command read back; a malformed one is a <see cref="ProtocolException"/>.</summary>
        public static Command FromJson(JObject o, IIdReader ids)
        {
            if (o == null) throw new ProtocolException("command is missing.");
            JObject copy = (JObject)o.DeepClone();
            foreach (string f in CardFields)
                if (!Wire.IsNull(copy[f])) copy[f] = ids.Read(Wire.ReadInt(copy, f)).Value;
            if (!Wire.IsNull(copy["cards"]))
                copy["cards"] = new JArray(Wire.Arr(copy, "cards").Select((t, i) => (object)ids.Read(Wire.ReadInt(t, $"cards[{i}]")).Value));
            try
            {
                return CommandJson.FromJson(copy);
            }
            catch (FormatException e)
            {
                throw new ProtocolException("command: " + e.Message, e);
            }
        }
    }
}
