using System.Collections.Generic;
using System.Linq;
using EltaTia.Creator.Catalog;
using Newtonsoft.Json.Linq;

namespace EltaTia.Client.Unity.Creator.Blocks;

/// <summary>
/// The starting points the "new effect" menu offers: one effect of each kind, built through the
/// catalog so that what the card or keyword at hand cannot hold is conformed away.
/// </summary>
internal static class EffectTemplates
{
    // Each template by id; "key" is filled in when one is made.
    private static readonly (string Id, string Json)[] Templates =
    {
        ("activatedTarget", "{ 'kind': 'Activated', 'targets': [ { 'name': 't', 'kind': 'Soul', 'side': 'Opponent' } ], "
            + "'resolve': [ { 'action': 'DealDamage', 'target': 't:t', 'amount': 10 } ] }"),
        ("staticAura", "{ 'kind': 'Static', 'continuous': { 'to': 'self', 'modify': { 'stats': { 'atk': 10 } } } }"),
        ("timingTrigger", "{ 'kind': 'Timing', 'trigger': { 'event': 'SelfRecruited' }, "
            + "'resolve': [ { 'action': 'Draw', 'count': 1 } ] }"),
        ("instantTrigger", "{ 'kind': 'Instant', 'trigger': { 'event': 'SelfRecruited' }, "
            + "'resolve': [ { 'action': 'Heal', 'target': 'self', 'amount': 10 } ] }"),
        ("empty", "{ 'kind': 'Activated', 'resolve': [] }"),
    };

    private static BlockSpec Effect => BlockCatalog.Find(BlockCategory.Effect, "Effect");

    /// <summary>
    /// The templates whose kind the place allows, in menu order; the empty one always, as it takes
    /// the first kind allowed.
    /// </summary>
    public static IEnumerable<string> Offered(BlockContext ctx)
    {
        FieldSpec kind = Effect.Field("kind");
        return Templates
            .Where(t => t.Id == "empty" || ctx.IsChoiceAllowed(kind, (string)JObject.Parse(t.Json)["kind"]))
            .Select(t => t.Id);
    }

    /// <summary>The text key of a template's menu entry.</summary>
    public static string LabelKey(string id) => "creator.effects.template." + id;

    /// <summary>A new effect from the template, its key unique among <paramref name="takenKeys"/>.</summary>
    public static JObject Create(string id, BlockContext ctx, IEnumerable<string> takenKeys)
    {
        var effect = JObject.Parse(Templates.First(t => t.Id == id).Json);
        effect.AddFirst(new JProperty("key", BlockValues.UniqueName(takenKeys, "effect", "")));
        return (JObject)BlockEditing.CreateFor(Effect, effect, ctx);
    }
}
