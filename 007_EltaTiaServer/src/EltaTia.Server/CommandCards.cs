using System.Collections.Generic;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Determinism;
using Newtonsoft.Json.Linq;

namespace EltaTia.Server;

/// <summary>
/// Names the cards a command refers to. It serializes the command and reads
/// the card fields of its JSON form.
/// </summary>
static class CommandCards
{
    // A single card field is only read when it holds an integer token, so the
    // check is type-first.
    public static IEnumerable<InstanceId> Of(Command c)
    {
        var j = CommandJson.ToJson(c);
        foreach (var f in new[] { "card", "ambush", "source" })
            if (j[f] != null && j[f].Type == JTokenType.Integer)
                yield return new InstanceId((int)j[f]);
        if (j["cards"] is JArray cs)
            foreach (var t in cs)
                yield return new InstanceId((int)t);
    }
}
