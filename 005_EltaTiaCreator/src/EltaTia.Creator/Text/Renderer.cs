/*
 * Builds English card text from card JSON held as Newtonsoft JObjects, returning `[?]` in place of
 * any part it cannot read. Card splits a card into keyword grants and effects. Keyword lines come
 * from the optional library's definitions. Effects fill the catalog's Effect template from
 * conditions, source, targets, cost and resolve, and actions become one sentence each through
 * ActionSentence and ActionFragment. Predicates go through Analyze into Atom lists, which
 * NounPhrase or ClauseText assemble; numbers go through Quantity or Expr, and references through
 * Ref. A TextContext carries card type, target bindings, pronouns and self alias down the calls,
 * while most sentences get a fresh Scope that records mentions and is finished once around that
 * sentence's text.
 */
using EltaTia.Creator.Catalog;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Text;

/// <summary>
/// Turns a predicate-language block into one English sentence.
///
/// Every function returns the text or `[?]` for the part it could not render — never
/// throws. A participant must be able to ask "what does this card do?" of a card
/// mid-edit, and a half-finished card is the normal case, not an error case: `If`
/// blocks sit empty until their conditions are filled in.
///
/// A name this renderer doesn't know renders as `[?]`.
/// </summary>
internal sealed class Renderer(JObject? library)
{
    /// <summary>
    /// Only Definition reads this, looking in its "keywords" array; with a null library every
    /// keyword lacks a definition and renders as its name plus any supplied params.
    /// </summary>
    private readonly JObject? _library = library;

    /// The catalog's text template for a block, or null.
    private static string? Template(BlockCategory category, string name) =>
        BlockCatalog.Find(category, name)?.TextTemplate;

    /// Strip an authored template's literal `is ` / `has ` / `in ` prefix, for a phrase
    /// embedded after its own verb (spec 4.8).
    private static string Strip(string text, string prefix) =>
        text.StartsWith(prefix, StringComparison.Ordinal) ? text[prefix.Length..] : text;

    // ---------------- Card -------------------------------------------------

    /// The card's text: its keyword-grants section, then its effects (spec 4.4).
    public string Card(JObject card)
    {
        // The context is built from the card's "type" string; EffectText later reads it back as
        // CardType to pick the kind suffix and the source label.
        TextContext ctx = TextContext.ForCard(TextUtil.Str(card["type"]));
        string? keywords = null;
        string? effects = null;
        // An absent key leaves the section null, a present non-array reads "[?]", and an empty
        // array also gives null. Each keyword use may yield several paragraphs, which are
        // flattened and joined by newlines.
        if (card["keywords"] is not null)
        {
            keywords = card["keywords"] is JArray g
                ? g.Count == 0 ? null : string.Join("\n", g.SelectMany(k => KeywordUseLines(k, ctx)))
                : "[?]";
        }
        if (card["effects"] is not null)
        {
            // Each effect contributes one string, which may itself hold several newline-separated
            // lines from the Effect template.
            effects = card["effects"] is JArray f
                ? f.Count == 0 ? null : string.Join("\n", f.Select(e => EffectText(e, ctx)))
                : "[?]";
        }
        // Maps the Card template's placeholders to the two sections; any other placeholder name
        // gets null.
        string value(string n) => n switch
        {
            "keywords" => keywords,
            "effects" => effects,
            _ => null,
        };
        // The section strings are handed to FillLines together with the Card template taken from
        // the catalog.
        return TextUtil.FillLines(Template(BlockCategory.Card, "Card")!, value);
    }

    // ---------------- Keywords (library-driven) ----------------------------

    /// A `giveKeyword` use's sentence(s): its keyword, with the use's other properties
    /// as that keyword's params.
    private IEnumerable<string> KeywordUseLines(JToken use, TextContext ctx)
    {
        // A use that is not an object still yields exactly one line, so the keyword section keeps
        // one slot per malformed entry.
        if (use is not JObject g)
        {
            return new[] { "[?]" };
        }
        // Copies every property except "keyword" into a fresh object that serves as the params.
        // For example, {"keyword":"Taunt","rank":2} gives the name "Taunt" and the values
        // {"rank":2}.
        JObject values = [];
        foreach (JProperty p in g.Properties().Where(p => p.Name != "keyword"))
        {
            values.Add(p.Name, p.Value.DeepClone());
        }
        // ForKeyword derives the context the keyword's text is rendered in, and KeywordLines then
        // adds the keyword's own target bindings to it.
        return KeywordLines(TextUtil.Str(g["keyword"]), values, ctx.ForKeyword());
    }

    /// The library's definition of a keyword, or null when the name, the library or
    /// the definition is missing.
    private JObject? Definition(string? name)
    {
        // Non-object entries are skipped, and the first definition whose "keyword" string equals
        // the name wins, so later duplicates are never seen.
        return name is not null && _library?["keywords"] is JArray keywords
            ? keywords.OfType<JObject>().FirstOrDefault(d => TextUtil.Str(d["keyword"]) == name)
            : null;
    }

    /// A keyword's sentence(s); each paragraph is its own string (spec 4.4). Without a
    /// `cardText` in the definition, the keyword's name reads alone or followed by its
    /// supplied params.
    private List<string> KeywordLines(string? name, JObject? values, TextContext kwCtx)
    {
        JObject? def = Definition(name);
        // The split name is the whole line when there is no cardText and no params, and the prefix
        // before ": " when there are params.
        string lead = TextUtil.SplitCamelCase(name);
        JObject? specs = def?["params"] as JObject;

        // ParamType reads the declared type from the definition's params; a param missing from the
        // definition gets a null type and ends in Param's default branch.
        string? ParamType(string p) => TextUtil.Str((specs?[p] as JObject)?["type"]);
        // A supplied value takes precedence over the definition's "default"; with neither, the
        // result is null, and Param renders that as `[?]`.
        JToken? ParamValue(string p) => values?[p] ?? (specs?[p] as JObject)?["default"];

        // Targets-typed params bind their targets for `t:` references.
        List<(string, string?)> targets = [];
        // Each targets-typed param adds its bindings in the definition's declared order, so a `t:`
        // reference in any other param resolves against them and gets the right ordinal.
        if (specs is not null)
        {
            foreach (JProperty p in specs.Properties().Where(p => ParamType(p.Name) == "targets"))
            {
                targets.AddRange(TargetsOf(ParamValue(p.Name)));
            }
        }
        kwCtx = kwCtx.WithTargets(targets);

        // Two paths follow: without cardText the name is followed by the supplied params, and with
        // cardText the text is filled in and unmentioned params become extra lines.
        string? cardText = TextUtil.Str(def?["cardText"]);
        Scope scope = new(this);
        if (cardText is null)
        {
            // Declared params with a supplied value come first, in declared order, then undeclared
            // supplied ones in their own order, with no repeats. For example, declared {a, b} with
            // supplied {b, c} gives [b, c].
            List<string> supplied = [];
            if (specs is not null)
            {
                supplied.AddRange(specs.Properties().Select(p => p.Name).Where(p => values?[p] is not null));
            }
            if (values is not null)
            {
                supplied.AddRange(values.Properties().Select(p => p.Name).Where(p => !supplied.Contains(p)));
            }
            // Nothing supplied returns the bare name without any Scope.Finish, which is what lets
            // KeywordRef recognise it as a bare name.
            if (supplied.Count == 0)
            {
                return [lead];
            }
            // The `values!` holds because a non-empty list can only come from supplied values.
            // Parts are joined by "; " after "name: ", so {a:1, b:2} reads "Lead: 1; 2", with each
            // part in the form Param gives it.
            List<string> parts = supplied.Select(p => Param(ParamType(p), values![p]!, kwCtx, scope)).ToList();
            return [scope.Finish(lead + ": " + string.Join("; ", parts))];
        }

        // Any declared param that is not a placeholder in cardText but has a supplied value cannot
        // be shown inline, so it becomes its own line(s). Where it lands is decided by the
        // definition property that holds its `$param` marker.
        HashSet<string> used = TextUtil.Placeholders(cardText).ToHashSet();
        List<string> extras = [];
        if (specs is not null)
        {
            foreach (string p in specs.Properties().Select(x => x.Name).Where(p => !used.Contains(p)))
            {
                if (values?[p] is not null)
                {
                    extras.AddRange(ExtraLines(p, Location(def!, p), ParamType(p), values[p]!, kwCtx));
                }
            }
        }

        // Unlike the extra lines, placeholders use ParamValue, so a declared default fills a
        // placeholder even when the card supplies nothing.
        string value(string p) => Param(ParamType(p), ParamValue(p)!, kwCtx, scope);
        // With no extras, the filled cardText is the keyword's only line.
        if (extras.Count == 0)
        {
            return [scope.Finish(TextUtil.Fill(cardText, value))];
        }
        // Picks the first cardText placeholder whose marker sits under a "resolve" property of the
        // definition's effects; the extras then go in front of that part.
        string? block = used.FirstOrDefault(p => Location(def!, p) == "resolve");
        if (block is null)
        {
            // With no resolve placeholder, the extras simply follow the filled cardText as
            // separate lines.
            return [scope.Finish(TextUtil.Fill(cardText, value)), .. extras];
        }

        // The supplied blocks are the card's own, so they print after what the spec
        // says about them: leading prose as its own paragraph, then an `Effect: ` one
        // when there is prose after them in the same sentence.
        int bi = cardText.IndexOf("{" + block + "}", StringComparison.Ordinal);
        // cardText is cut at the first occurrence of "{block}". The part before it becomes the
        // prose paragraph with trailing space trimmed, and the part from the placeholder on is
        // prefixed "Effect: ". An empty prose part is dropped.
        string prose = TextUtil.Fill(cardText[..bi], value).TrimEnd();
        string trail = scope.Finish("Effect: " + TextUtil.Fill(cardText[bi..], value));
        List<string> lines = [];
        if (prose.Length > 0)
        {
            lines.Add(prose);
        }
        lines.AddRange(extras);
        lines.Add(trail);
        return lines;
    }

    /// The property of the definition's effects that holds a param's `$name` marker,
    /// or null.
    private static string? Location(JObject def, string param)
    {
        // A definition without an effects array has no locations, so every extra param falls to
        // ExtraLines' default label form.
        if (def["effects"] is not JArray intrinsic)
        {
            return null;
        }
        string marker = "$" + param;
        // Walks every token depth-first and stops at the first string equal to the marker. A
        // marker inside an array is attributed to the property holding the array. For example,
        // {"resolve":["$x"]} gives "resolve", while {"resolve":[{"action":"$x"}]} gives "action".
        foreach (JToken node in intrinsic.DescendantsAndSelf())
        {
            if (TextUtil.Str(node) == marker)
            {
                // Only a marker whose container resolves to a JProperty yields a name; other
                // positions keep searching.
                JContainer? at = node.Parent is JArray ? node.Parent.Parent : node.Parent;
                if (at is JProperty property)
                {
                    return property.Name;
                }
            }
        }
        return null;
    }

    /// A supplied param the `cardText` doesn't mention, as its own line(s) by where
    /// the definition uses it (spec 4.4).
    private IEnumerable<string> ExtraLines(string param, string? location, string type, JToken value, TextContext ctx)
    {
        // Each extra param gets its own Scope, so its references are tracked apart from the
        // keyword's main sentence.
        Scope scope = new(this);
        // A targets location renders exactly as an effect's target lines, one line per selector.
        if (location == "targets")
        {
            return TargetLines(value, ctx);
        }
        switch (location)
        {
            // Cost and resolve params are action sequences; when they render to an empty string,
            // no line is produced at all.
            case "cost":
            {
                string costText = Actions(value, ctx);
                return costText.Length == 0 ? [] : ["Cost: " + costText];
            }
            case "resolve":
            {
                string resolveText = Actions(value, ctx);
                return resolveText.Length == 0 ? [] : ["Effect: " + resolveText];
            }
            // Condition and source params are predicates about the card itself, written as a
            // capitalised clause ending in a full stop.
            case "condition":
            case "source":
            {
                string node = Clause(value, "self", ctx, scope);
                return node.Length == 0 ? [] : [scope.Finish("Condition: " + TextUtil.Capitalize(node) + ".")];
            }
            default:
            {
                // Any other location labels the line with the param name, capitalised and
                // camel-case split, followed by ": " and the value rendered by its declared type.
                string node = Param(type, value, ctx, scope);
                return node.Length == 0 ? [] : [scope.Finish(TextUtil.SplitCamelCase(TextUtil.Capitalize(param)) + ": " + node)];
            }
        }
    }

    /// One param's value as text, by its declared type (spec 4.4).
    private string Param(string? type, JToken? value, TextContext ctx, Scope scope)
    {
        // The `$` test only looks at string values, so a real string that happens to start with
        // `$` also renders as `[?]`.
        if (value is null || TextUtil.Str(value)?.StartsWith("$", StringComparison.Ordinal) == true)
        {
            // A JSON null, or an `"$x"` marker that survived into rendering — the
            // sentence shape is unknown, so `[?]` (spec 4.10).
            return "[?]";
        }
        // The declared type picks the renderer. A null or unrecognised type, which includes every
        // undeclared param, goes to the default branch, where the value's shape decides.
        switch (type)
        {
            case "expr":
                return Quantity(value, ctx, scope);
            case "predicate":
                // A predicate param reads as a bare noun phrase headed by "Soul", capitalised.
                return TextUtil.Capitalize(
                    new NounPhrase(Analyze(value, ctx, scope), "Soul").Bare());
            case "actions":
                return Actions(value, ctx);
            case "targets":
                // Each target selector is rendered with the same Scope, and the phrases are joined
                // as a list.
                return value is JArray locs ? TextUtil.JoinList(locs.Select(t => TargetPhrase(t, ctx, scope)).ToList()) : "[?]";
            case "stats":
                return Stats(value, ctx, scope);
            case "list":
                // A list renders only when every item is a string; a single non-string item turns
                // the whole value into `[?]`.
                return value is JArray arr && arr.All(i => TextUtil.Str(i) is not null)
                    ? TextUtil.JoinList(arr.Select(i => TextUtil.Str(i)!).ToList())
                    : "[?]";
            default:
                // The default branch tries these in order: a numeric constant, then an array whose
                // first element is an object with an "action" key (read as actions), then a string
                // read as a reference; anything else is `[?]`.
                if (TextUtil.Const(value) is { } c)
                {
                    return TextUtil.Number(c);
                }
                return value is JArray actions && actions.FirstOrDefault() is JObject{ } step && step["action"] is not null
                    ? Actions(value, ctx)
                    : TextUtil.Str(value) is not null
                        ? Ref(TextUtil.Str(value), ctx, scope)
                        : "[?]";
        }
    }

    /// A granted keyword: its bare name when its sentence is nothing more, else its
    /// sentence in quotes (spec 4.4).
    private string KeywordRef(string? name, JObject? parameters, TextContext granted)
    {
        // All the keyword's paragraphs are joined by spaces. The result equals the split name only
        // when no params were supplied and there is no cardText; in every other case it is quoted
        // with its final full stop stripped.
        string sentence = string.Join(" ", KeywordLines(name, parameters, granted));
        return sentence == TextUtil.SplitCamelCase(name) ? sentence : "\"" + TextUtil.StripPeriod(sentence) + "\"";
    }

    // ---------------- Effects ----------------------------------------------

    /// Whether a card-kind auxiliary role has its own kind word (spec 4.8).
    private static bool IsKind(string? kind) =>
        kind is "Activated" or "Static" or "Timing" or "Instant";

    /// A targets array's `(name, kind)` pairs, for iteration bindings (spec 4.3).
    private static List<(string, string?)> TargetsOf(JToken? targets) =>
        targets is JArray { } locs
            ? locs.OfType<JObject>().Where(t => TextUtil.Str(t["name"]) is not null)
                .Select(t => (TextUtil.Str(t["name"])!, TextUtil.Str(t["kind"]))).ToList()
            : [];

    /// One effect from the `Effect` template: conditions, source, targets, cost and
    /// resolve, with a kind suffix `(Activated Effect)`, `(Fast Activated Effect)`,
    /// `(Static Effect)`, `(Timing Effect)` or `(Instant Effect)`; an Event or Ambush
    /// card's own effects carry none (spec 4.8).
    private string EffectText(JToken? token, TextContext outer, bool inline = false)
    {
        if (token is not JObject o)
        {
            return "[?]";
        }
        string? kind = TextUtil.Str(o["kind"]);
        // The effect's own targets are bound via WithTargets before anything is rendered, so `t:`
        // references in its conditions, cost and resolve can resolve.
        TextContext ctx = outer.WithTargets(TargetsOf(o["targets"]));
        // An inline effect, one granted by an action, is read as a Soul's effect. It therefore
        // always carries a kind suffix and never a source label.
        string role = inline ? "Soul" : outer.CardType;
        bool ambush = role == "Ambush";
        // Event and Ambush cards get no suffix. Otherwise, for example, kind "Activated" with fast
        // true gives " (Fast Activated Effect)", and an unknown kind gives " ([?])". The fast flag
        // only matters for Activated.
        string suffix = role is "Event" or "Ambush" ? ""
            : " (" + ((kind == "Activated" && TextUtil.Bool(o["fast"]) == true) ? "Fast " : "")
              + (IsKind(kind) ? kind + " Effect" : "[?]") + ")";
        // Static effects return here, so triggers, source, conditions, limits, targets and cost
        // are never rendered for them.
        if (kind == "Static")
        {
            return StaticText(o, ctx, suffix);
        }

        List<string> conditions = [];
        // A trigger is rendered only for Timing or Instant effects that have a "trigger" key; for
        // other kinds that key is ignored.
        bool when = kind is "Timing" or "Instant" && o["trigger"] is not null;
        string? trigger = when ? TriggerPhrase(o["trigger"], ctx, ambush) : null;
        // On an Ambush card the trigger becomes a condition sentence rather than a lead-in to the
        // resolve. A leading "When " is stripped, the rest capitalised and a full stop added.
        if (ambush && trigger is not null)
        {
            conditions.Add(TextUtil.Capitalize(Strip(trigger, "When ")) + ".");
        }
        // Only Event, Ambush and Armament cards have a source label; for any other role the source
        // is rendered as a condition instead.
        string? sourceLabel = role == "Event" ? "Caster" : ambush ? "Ambusher" : role == "Armament" ? "Wielder" : null;
        string? source = null;
        // With a label, the source is an "any …" noun phrase placed in the source slot; without
        // one, it is a clause about the card added to the conditions. A clause that renders empty
        // adds nothing.
        if (o["source"] is not null)
        {
            Scope sourceScope = new(this);
            if (sourceLabel is not null)
            {
                source = sourceScope.Finish(new NounPhrase(Analyze(o["source"], ctx, sourceScope), "Soul").Any() + ".");
            }
            else
            {
                string sourceNode = Clause(o["source"], "self", ctx, sourceScope);
                if (sourceNode.Length > 0)
                {
                    conditions.Add(sourceScope.Finish(TextUtil.Capitalize(sourceNode) + "."));
                }
            }
        }
        // The condition gets its own Scope, separate from the source's, so "its" decisions in one
        // do not affect the other.
        if (o["condition"] is not null)
        {
            Scope conditionScope = new(this);
            string conditionNode = Clause(o["condition"], "self", ctx, conditionScope);
            if (conditionNode.Length > 0)
            {
                conditions.Add(conditionScope.Finish(TextUtil.Capitalize(conditionNode) + "."));
            }
        }
        // Limits yields null when the object has neither key, and no sentence is added; a
        // non-object still adds `[?]`.
        if (o["limits"] is not null)
        {
            string? limits = Limits(o["limits"], kind);
            if (limits is not null)
            {
                conditions.Add(limits);
            }
        }
        // Target lines are rendered before cost and resolve. Each line finishes its own Scope.
        List<string> targetLines = TargetLines(o["targets"], ctx).ToList();
        // Instant effects never show a cost, and a cost that renders to an empty string is treated
        // as absent so the template gets null.
        string? cost = kind == "Instant" || o["cost"] is null ? null : Actions(o["cost"], ctx);
        if (cost is not null && cost.Length == 0)
        {
            cost = null;
        }
        string body = Actions(o["resolve"], ctx);

        string? resolve;
        // For non-Ambush triggered effects, the trigger is the lead-in to the resolve. A Timing
        // effect reads "<trigger>, you may activate this Effect: <body>", an Instant one reads
        // "<trigger>: <body>", and an empty body gives "<trigger>.".
        if (when && !ambush)
        {
            // A Timing effect is optional unless "optional" is explicitly false, so a missing or
            // non-boolean value counts as optional. Instant effects are never optional.
            bool optional = kind == "Timing" && (TextUtil.Bool(o["optional"]) ?? true);
            resolve = body.Length == 0 ? trigger + "."
                : trigger + (optional ? ", you may activate this Effect: " : ": ") + body;
        }
        else
        {
            resolve = body.Length == 0 ? null : body;
        }
        // The label only appears alongside a rendered source; every other placeholder maps to the
        // values built above.
        string? value(string n) => n switch
        {
            "condition" => conditions.Count > 0 ? string.Join(" ", conditions) : null,
            "sourceLabel" => source is null ? null : sourceLabel,
            "source" => source,
            "targets" => targetLines.Count > 0 ? string.Join("\n", targetLines) : null,
            "cost" => cost,
            "resolve" => resolve,
            "kind" => suffix,
            _ => null,
        };
        return TextUtil.FillLines(Template(BlockCategory.Effect, "Effect")!, value);
    }

    /// A Static block's sentence(s): its `while` condition and its `modify` sentence
    /// in the `Continuous` template (spec 4.8, 4.9).
    private string StaticText(JObject effect, TextContext ctx, string suffix)
    {
        // A missing or non-object "continuous" gives no while-condition and a modify of `[?]`.
        JObject? cont = effect["continuous"] as JObject;
        string? condition = null;
        if (cont?["while"] is not null)
        {
            Scope conditionScope = new(this);
            // The while-condition is a clause about the card itself, capitalised with a full stop;
            // an empty clause leaves the slot null.
            string node = Clause(cont["while"], "self", ctx, conditionScope);
            if (node.Length > 0)
            {
                condition = conditionScope.Finish(TextUtil.Capitalize(node) + ".");
            }
        }
        string? modify = cont is null ? "[?]" : ModifySentence(cont, ctx);
        string? value(string n) => n switch
        {
            "while" => condition,
            "modify" => modify,
            "kind" => suffix,
            _ => null,
        };
        return TextUtil.FillLines(Template(BlockCategory.Continuous, "Continuous")!, value);
    }

    /// A `when`'s trigger as its authored clause (spec 4.8).
    private string TriggerPhrase(JToken? trigger, TextContext ctx, bool ambush)
    {
        // The trigger's "event" names a Trigger entry in the catalog, whose template supplies the
        // clause; an unknown or missing event reads `[?]`.
        BlockSpec? spec = BlockCatalog.Find(BlockCategory.Trigger, TextUtil.Str(trigger?["event"]));
        if (spec is null)
        {
            return "[?]";
        }
        // The subject is the ambusher reference on Ambush cards and the card itself otherwise. It
        // is rendered without a Scope, so it records no mention.
        string subject = ambush ? Ref("ambusher", ctx, null) : Ref("self", ctx, null);
        return TextUtil.Fill(spec.TextTemplate, value => value == "subject" ? subject : null);
    }

    /// A caster's Limits as `Can only be activated or triggered…`, or null when no key
    /// is supplied (spec 4.8).
    private static string? Limits(JToken? limits, string? kind)
    {
        // A present but non-object value still adds a `[?]` sentence to the conditions, unlike an
        // object with no known keys.
        if (limits is not JObject limitsObject)
        {
            return "[?]";
        }
        List<string> parts = [];
        if (limitsObject["perGame"] is not null)
        {
            // Each key adds "Times(n) per Game" or "… per Turn" when its value is an integer and
            // `[?]` otherwise. Both parts are joined by " and ", game first.
            parts.Add((TextUtil.Int(limitsObject["perGame"]) is { } n ? TextUtil.Times(n) + " per Game" : "[?]"));
        }
        if (limitsObject["perTurn"] is not null)
        {
            parts.Add((TextUtil.Int(limitsObject["perTurn"]) is { } n ? TextUtil.Times(n) + " per Turn" : "[?]"));
        }
        if (parts.Count == 0)
        {
            return null;
        }
        // Instant effects are triggered rather than activated, so the template's {activated} word
        // follows the kind.
        string verb = kind == "Instant" ? "triggered" : "activated";
        return TextUtil.Fill(Template(BlockCategory.Limits, "Limits")!, value =>
            value == "activated" ? verb : value == "limits" ? string.Join(" and ", parts) : null);
    }

    /// The targets array's sentences — `Target: [?].` when the targets key is not an
    /// array (spec 4.10).
    private IEnumerable<string> TargetLines(JToken? targets, TextContext ctx)
    {
        if (targets is null)
        {
            return [];
        }
        if (targets is not JArray specs)
        {
            return ["Target: [?]."];
        }
        // Each selector gets its own Scope and its own line from the TargetSpec template, so `its`
        // decisions never carry from one target line to the next.
        string tmpl = Template(BlockCategory.TargetSpec, "TargetSpec")!;
        return specs.Select(t =>
        {
            Scope scope = new(this);
            return scope.Finish(TextUtil.Fill(tmpl, value => value == "target" ? TargetPhrase(t, ctx, scope) : null));
        }).ToList();
    }

    /// One target selector's description (spec 4.7).
    private string TargetPhrase(JToken? target, TextContext ctx, Scope scope)
    {
        if (target is not JObject t)
        {
            return "[?]";
        }
        string? side = TextUtil.Str(t["side"]);
        // Only "Own" and "Opponent" give a possessive; any other or missing side leaves the phrase
        // without an owner.
        string? controller = side == "Own" ? "your" : side == "Opponent" ? "your Opponent's" : null;
        // A missing filter gives no atoms, so the phrase is just the head noun, with its
        // possessive when there is one.
        List<Atom> filters = t["filter"] is null ? [] : Analyze(t["filter"], ctx, scope);
        switch (TextUtil.Str(t["kind"]))
        {
            case "Soul":
            {
                NounPhrase soul = new(filters, "Soul", controller);
                // A Soul target is limited to the Front Line unless "anyLine" is exactly true.
                if (TextUtil.Bool(t["anyLine"]) != true)
                {
                    soul.AddIn("the Front Line");
                }
                return soul.Any();
            }
            // A captured Soul gets the "captured" adjective and, unlike a plain Soul, no Front
            // Line limit.
            case "CapturedSoul":
            {
                NounPhrase captured = new(filters, "Soul", controller);
                captured.PrependAdjective("captured");
                return captured.Any();
            }
            case "Realm":
                return new NounPhrase(filters, "Realm", controller).Any();
            case "SoulSpot":
            {
                // For example, side "Own" with a filter reads "Any of your Soul Spots with
                // <indefinite Soul phrase> on it"; with no filter the phrase ends after "Soul
                // Spots".
                string place = controller is null ? "Any Soul Spot" : "Any of " + controller + " Soul Spots";
                return filters.Count > 0 ? place + " with " + new NounPhrase(filters, "Soul").Indefinite() + " on it" : place;
            }
            default:
                return "[?]";
        }
    }

    /// The participant's own text for a parameterized `modify` carrier (spec 4.9) —
    /// authored per mechanic, filled by parameter role.
    private string ModifySentence(JObject cont, TextContext ctx)
    {
        // `continuous.modify` is an object with only the mechanic key filled (the empty
        // `{}` reads as `[?].`).
        if (cont["modify"] is not JObject { Count: 1 } mod)
        {
            // A modify object with zero or with two or more properties reads `[?].`.
            return "[?].";
        }
        JProperty mechanic = mod.Properties().First();
        // The single property's name is the mechanic, looked up among the catalog's Modify
        // entries; its template drives the sentence.
        BlockSpec? spec = BlockCatalog.Find(BlockCategory.Modify, mechanic.Name);
        if (spec is null)
        {
            return "[?].";
        }
        // The raw value feeds stats, attackRule and restriction. The carrier is the same value
        // when it is an object, otherwise an empty object, so carrier lookups on a scalar value
        // give null.
        JToken value = mechanic.Value;
        JObject carrier = mechanic.Value as JObject ?? new JObject();
        // What the verb agrees with: the number of the `to` selector.
        Scope scope = new(this);
        string modifyTemplate = spec.TextTemplate;
        // The {to} text keeps its capital only when the template opens with it; elsewhere it is
        // decapitalised. The whole sentence is capitalised at the end anyway.
        bool toFirst = modifyTemplate.StartsWith("{to}", StringComparison.Ordinal);
        string? toText = null;
        bool plural = false;
        // The selector is only rendered when the template uses {to}, so `plural` stays false, and
        // verb agreement singular, for templates without it.
        if (TextUtil.Placeholders(modifyTemplate).Contains("to"))
        {
            (toText, plural) = Selector(cont["to"], subject: true, ctx, scope);
        }
        TextContext rctx = ctx;
        // For these two mechanics, the carrier's own radius and rank bounds are read with `self`
        // rebound. A missing "to" makes `self` read as a fixed phrase, and a "to" other than
        // "self" makes `self` alias that reference. Only the radius and rank-bound placeholders
        // use this context.
        if (mechanic.Name is "tauntProtection" or "immunity")
        {
            // The carrier binds its own recipient here (the rank or attributes whose
            // holders are meant, or "the affected Soul").
            string? to = TextUtil.Str(cont["to"]);
            if (to is null)
            {
                rctx = ctx.WithPronoun("self", mechanic.Name == "immunity" ? "the affected Soul" : "the protecting Soul");
            }
            else if (to != "self")
            {
                rctx = ctx.WithSelfAlias(to);
            }
            // A plural taunt-protection subject gets " each" appended so the sentence distributes
            // over it.
            if (mechanic.Name == "tauntProtection" && plural)
            {
                toText += " each";
            }
        }
        // The {s} and {is} placeholders follow the plurality of the {to} selector, for example
        // "Souls gain" versus "the Soul gains".
        string? placeholderValue(string n) => n switch
        {
            "to" => toFirst ? toText : TextUtil.Decapitalize(toText),
            "s" => plural ? "" : "s",
            "is" => plural ? "are" : "is",
            "stats" => Stats(value, ctx, scope),
            "keyword" => KeywordRef(TextUtil.Str(carrier["keyword"]), carrier["params"] as JObject, TextContext.Granted()),
            "attackRule" => AttackRule(value, plural),
            "restriction" => Restriction(value, plural),
            "radius" => new NounPhrase(Analyze(carrier["radius"], rctx, scope), "Soul").Bare(),
            "exceptTauntRankAtLeast" => RankBound(carrier["exceptTauntRankAtLeast"], "higher", rctx, scope),
            "from" => TextUtil.Str(carrier["from"]) switch
            {
                "opponent" when carrier["from"] is not null => "opposing ",
                "you" when carrier["from"] is not null => "your ",
                _ when carrier["from"] is null => "",
                _ => "[?] ",
            },
            "kinds" => carrier["kinds"] is JArray ks && ks.All(k => TextUtil.Str(k) is not null)
                ? TextUtil.JoinList(ks.Select(k => TextUtil.Str(k)!).ToList())
                : "[?]",
            "maxSourceRank" => RankBound(carrier["maxSourceRank"], "lower", rctx, scope),
            "of" => new NounPhrase(Analyze(carrier["of"], ctx, scope), "Card").All(false),
            "self" => Ref("self", ctx, scope),
            _ => null,
        };
        // The filled template is capitalised, given a full stop, and then passed through the Scope
        // once for the whole sentence.
        return scope.Finish(TextUtil.Capitalize(TextUtil.Fill(spec.TextTemplate, placeholderValue)) + ".");
    }

    /// The attackRule parameter's own structure as `attack sentence fragments`.
    private static string AttackRule(JToken rule, bool plural)
    {
        // Each recognised key adds a verb phrase and they are joined as a list. An object with no
        // recognised key, or with only false flags, reads `[?]`.
        if (rule is not JObject ar)
        {
            return "[?]";
        }
        List<string> parts = [];
        if (ar["attacksPerCombat"] is not null)
        {
            parts.Add(TextUtil.Int(ar["attacksPerCombat"]) is { } n ? "can attack " + TextUtil.Times(n) + " each Turn" : "[?]");
        }
        if (TextUtil.Bool(ar["ignoreTargetDef"]) == true)
        {
            // Only this phrase conjugates; the other phrases use "can", which needs no agreement.
            parts.Add((plural ? "deal" : "deals") + " attack damage that is not reduced by Shield");
        }
        if (TextUtil.Bool(ar["canAttackFromSecondLine"]) == true)
        {
            parts.Add("can attack from the Second Line");
        }
        return parts.Count > 0 ? TextUtil.JoinList(parts) : "[?]";
    }

    /// The restriction parameter's own structure as `verb phrases` (spec 4.9).
    private static string Restriction(JToken restriction, bool plural)
    {
        // Like AttackRule, only true flags contribute, and an object with none of them reads
        // `[?]`.
        if (restriction is not JObject r)
        {
            return "[?]";
        }
        List<string> parts = [];
        if (TextUtil.Bool(r["cannotAttack"]) == true)
        {
            parts.Add("cannot attack");
        }
        if (TextUtil.Bool(r["cannotRecruitUnderlings"]) == true)
        {
            parts.Add("cannot have Souls recruited as " + (plural ? "their" : "its") + " Underlings");
        }
        return parts.Count > 0 ? TextUtil.JoinList(parts) : "[?]";
    }

    /// Whether a reference reads as `its`: it is the `it` pronoun, or the only thing
    /// the scope has named so far.
    private static bool UseIts(string reference, TextContext ctx, Scope scope)
    {
        // A pronoun binding decides first, so a reference bound to any other pronoun never reads
        // "its". Otherwise "its" is used only when this reference, in canonical form, is the one
        // thing the Scope has mentioned.
        if (ctx.Pronouns.TryGetValue(reference, out string? pronoun))
        {
            return pronoun == "it";
        }
        return scope.OnlyMentioned(ctx.Canonical(reference));
    }

    /// A rank bound as `of Rank N or higher`/`lower`; a `rankOf` reference reads
    /// `of its Rank or …` when `its` names it, else against the named reference.
    private string RankBound(JToken? expr, string direction, TextContext ctx, Scope scope)
    {
        // A constant reads "of Rank <n> or higher/lower". A rankOf reference reads either "of its
        // Rank …" or as a comparison with the named reference. Any other expression goes through
        // Quantity.
        if (TextUtil.Const(expr) is { } n)
        {
            return "of Rank " + TextUtil.Number(n) + " or " + direction;
        }
        if (TextUtil.RankOf(expr) is { } reference)
        {
            if (UseIts(reference, ctx, scope))
            {
                // The "its" path records the mention explicitly, because it does not go through
                // Ref.
                scope.Mention(ctx.Canonical(reference));
                return "of its Rank or " + direction;
            }
            return "of the same or a " + direction + " Rank than " + Ref(reference, ctx, scope);
        }
        return "of Rank " + Quantity(expr, ctx, scope) + " or " + direction;
    }

    // ---------------- Actions ----------------------------------------------

    /// An action sequence's full text — one call's every sentence (spec 4.3–4.4).
    public string Actions(JToken? actions, TextContext ctx) =>
        string.Join(" ", ActionSentences(actions, ctx));

    /// An action sequence's sentences, one list element per action, null/empty →
    /// none, a non-array → `[?]` (spec 4.10).
    private List<string> ActionSentences(JToken? actions, TextContext ctx)
    {
        if (actions is null)
        {
            return [];
        }
        if (actions is not JArray seq)
        {
            return ["[?]"];
        }
        // Each element renders independently, so one malformed action gives `[?]` in its own slot
        // while the others still render.
        return seq.Select(a => ActionSentence(a, ctx)).ToList();
    }

    /// One action's sentence (spec 4.3, 4.4).
    private string ActionSentence(JToken? action, TextContext ctx)
    {
        if (action is not JObject o)
        {
            return "[?]";
        }
        string? name = TextUtil.Str(o["action"]);
        BlockSpec? spec = BlockCatalog.Find(BlockCategory.Action, name);
        if (spec is null)
        {
            // An action whose name has no Action entry in the catalog reads `[?]` as the whole
            // sentence.
            return "[?]";
        }
        // An If is handled before a Scope is created, because IfSentence builds its own Scope and
        // sentence shape.
        if (name == "If")
        {
            return IfSentence(o, ctx);
        }
        Scope scope = new(this);
        // Each action sentence has its own Scope, so a reference mentioned in one sentence never
        // changes the wording of the next.
        return scope.Finish(TextUtil.Capitalize(ActionFragment(name!, spec.TextTemplate, o, ctx, scope)) + ".");
    }

    /// One action's text as its template's sentence fragment — no capitalization,
    /// no final stop.
    private string ActionFragment(string name, string template, JObject o, TextContext ctx, Scope scope)
    {
        IReadOnlyList<string> placeholders = TextUtil.Placeholders(template);
        // A template that opens on a placeholder names its subject there; the verb
        // agrees with that subject.
        string? subjectField = template.StartsWith("{", StringComparison.Ordinal) ? placeholders[0] : null;
        string? subjectText = null;
        bool plural = false;
        if (subjectField is not null)
        {
            (subjectText, plural) = Selector(o[subjectField], subject: true, ctx, scope);
        }
        string? value(string n) => n switch
        {
            _ when n == subjectField => subjectText,
            "s" => plural ? "" : "s",
            "is" => plural ? "are" : "is",
            "target" when name == "Battle" =>
                (TextUtil.Str(o["target"]) is { } b && b == TextUtil.Str(o["attacker"]))
                    ? "itself" : Ref(TextUtil.Str(o["target"]), ctx, scope),
            "target" => Selector(o["target"], subject: false, ctx, scope).Text,
            "amount" => Quantity(o["amount"], ctx, scope),
            "toHand" => Quantity(o["toHand"], ctx, scope),
            "stats" => Stats(o["stats"], ctx, scope),
            "duration" => Duration(o["duration"], ctx),
            "count" => CardCount(o["count"], name == "Discard" ? o["filter"] : null, ctx, scope),
            "filter" => ((Func<string>)(() =>
            {
                NounPhrase draw = new(Analyze(o["filter"], ctx, scope), "Card");
                // A missing count means 1. Exactly the constant 1 reads as a capitalised
                // indefinite phrase; any other count goes through NounPhrase.Counted with the
                // quantity text.
                JToken count = o["count"] ?? 1;
                return Equals(TextUtil.Const(count), 1L) ? TextUtil.Capitalize(draw.Indefinite()) : draw.Counted(Quantity(count, ctx, scope), false);
            }))(),
            "keyword" => KeywordRef(TextUtil.Str(o["keyword"]), o["params"] as JObject, TextContext.Granted()),
            "effect" => ((Func<string>)(() =>
            {
                // A granted effect is rendered inline with the Granted context. A single-line
                // result loses its leading "Effect: " (8 characters), newlines become spaces, and
                // the text is quoted without its final full stop.
                string line = EffectText(o["effect"], TextContext.Granted(), true);
                if (!line.Contains('\n') && line.StartsWith("Effect: ", StringComparison.Ordinal))
                {
                    line = line[8..];
                }
                return "\"" + TextUtil.StripPeriod(line.Replace("\n", " ")) + "\"";
            }))(),
            "restriction" => Restriction(o["restriction"], plural),
            "isAttack" => TextUtil.Bool(o["isAttack"]) == true ? "attack " : "",
            "countsAsAttack" => TextUtil.Bool(o["countsAsAttack"]) == true ? " (this counts as an attack)" : "",
            "what" => TextUtil.Str(o["what"]) == "triggeringEffect" ? "that Effect" : "[?]",
            "spot" => TextUtil.Str(o["spot"]) is not null ? Ref("t:" + TextUtil.Str(o["spot"]), ctx, scope) : "[?]",
            "key" => TextUtil.Str(o["key"]) ?? "[?]",
            _ => null,
        };
        string result = TextUtil.Fill(template, value);
        // Draw/Discard name their `player`, so the opponent gets the necessary form:
        // `your Opponent draws 1 Card` / `your Opponent discards 1 Card` (spec 7.1).
        if (name is "Draw" or "Discard" && TextUtil.Str(o["player"]) == "opponent")
        {
            result = "your Opponent " + NounPhrase.ThirdPerson(result);
        }
        return result;
    }

    /// An `If`: `If …` over its then-branch with ` Otherwise…` over its else-branch,
    /// `Unless …` when only the else-branch is filled, or `…, nothing happens.` when
    /// neither is (spec 4.4).
    private string IfSentence(JObject o, TextContext ctx)
    {
        // One Scope covers the condition and each form's "if"/"unless" lead-in; the branch
        // sentences render with their own Scopes.
        Scope scope = new(this);
        string node = o["condition"] is null ? "" : Clause(o["condition"], "self", ctx, scope);
        // A lone referent in the condition is what each branch's `it` stands for.
        TextContext after = scope.Mentioned.Count == 1 ? ctx.WithPronoun(scope.Mentioned[0], "it") : ctx;
        List<string> yes = ActionSentences(o["then"], after);
        List<string> no = ActionSentences(o["else"], after);
        // An empty condition, whether missing or rendered empty, returns only the then-branch,
        // dropping the else-branch; with no then-actions it is an empty string.
        if (node.Length == 0)
        {
            return string.Join(" ", yes);
        }
        if (yes.Count == 0 && no.Count == 0)
        {
            return TextUtil.Capitalize(scope.Finish("if " + node)) + ", nothing happens.";
        }
        // A single branch sentence is joined with a comma and decapitalised; several are joined
        // after a colon. For example, then ["A."] gives "If c, a." and then ["A.", "B."] gives "If
        // c: A. B.".
        static string body(List<string> sentences) =>
            sentences.Count == 1 ? ", " + TextUtil.Decapitalize(sentences[0]) : ": " + string.Join(" ", sentences);
        if (yes.Count == 0)
        {
            // With only an else-branch, the condition is turned around into "Unless …" instead of
            // "If … Otherwise".
            return TextUtil.Capitalize(scope.Finish("unless " + node)) + body(no);
        }
        string text = TextUtil.Capitalize(scope.Finish("if " + node)) + body(yes);
        if (no.Count > 0)
        {
            text += " Otherwise" + body(no);
        }
        return text;
    }

    /// Draw/Discard's `count` (and a discard's `filter`) as `<n> <Card(s)>` /
    /// `<n> <filtered> <Card(s)>` (spec 4.3).
    private string CardCount(JToken? count, JToken? filter, TextContext ctx, Scope scope)
    {
        // Only a constant 1 counts as singular; an expression count is plural even if it may
        // evaluate to 1. For example, count 3 with no filter gives "<n> Cards".
        string n = Quantity(count, ctx, scope);
        bool singular = Equals(TextUtil.Const(count), 1L);
        return filter is null ? n + (singular ? " Card" : " Cards")
            : new NounPhrase(Analyze(filter, ctx, scope), "Card").Counted(n, singular);
    }

    /// Duration of an Increase: ` this Turn`, ` until the end of your Opponent's next
    /// Turn`, ` as long as this … is active`, or nothing when absent or
    /// `WhileOnField` (spec 4.3).
    private static string Duration(JToken? duration, TextContext ctx) =>
        duration is null ? "" : TextUtil.Str(duration) switch
        {
            "WhileOnField" => "",
            "ThisTurn" => " this Turn",
            "UntilEndOfOpponentsNextTurn" => " until the end of your Opponent's next Turn",
            "WhileSourceActive" => " as long as this " + ctx.SelfNoun + " is active",
            _ => " [?]",
        };

    /// A Selector's own text: a reference, or a card-derived plural noun phrase
    /// (spec 4.3).
    private (string Text, bool Plural) Selector(JToken? selector, bool subject, TextContext ctx, Scope scope)
    {
        // A string selector is a single reference and so singular. An object selector is a filter
        // read as "all … Cards", plural. Any other shape is singular `[?]`.
        if (TextUtil.Str(selector) is { } reference)
        {
            return (Ref(reference, ctx, scope), false);
        }
        if (selector is JObject)
        {
            return (new NounPhrase(Analyze(selector, ctx, scope), "Card").All(subject), true);
        }
        return ("[?]", false);
    }

    /// A `gainStats` delta's name (spec 4.3).
    private static string? StatGainName(string key) => key switch
    {
        "atk" => "Atk",
        "def" => "Shield",
        "hp" => "HP",
        _ => null,
    };

    /// A Modify's `stats` object, one delta clause per stat, and their conjunction
    /// (spec 4.3). A `mul` of a constant and a `count` reads as a per-card delta.
    private string Stats(JToken? stats, TextContext ctx, Scope scope)
    {
        // A non-object or an empty object reads `[?]`; otherwise each property adds one part, in
        // the object's order.
        if (stats is not JObject change || change.Count == 0)
        {
            return "[?]";
        }
        List<string> parts = [];
        foreach (JProperty p in change.Properties())
        {
            string? s = StatGainName(p.Name);
            if (s is null)
            {
                parts.Add("[?]");
            }
            else if (TextUtil.Const(p.Value) is { } n)
            {
                parts.Add(Signed(n) + " " + s);
            }
            else if (p.Value is JObject { Count: 1 } prop
                && prop["mul"] is JArray { Count: 2 } kids
                && (TextUtil.Const(kids[0]) ?? TextUtil.Const(kids[1])) is { } k
                && kids.OfType<JObject>().FirstOrDefault(x => x.Count == 1 && x["count"] is not null) is { } count)
            {
                parts.Add(Signed(k) + " " + s + " " + new NounPhrase(Analyze(count["count"], ctx, scope), "Card").ForEach());
            }
            else
            {
                // Any other expression reads with a fixed "+", whatever the value it computes.
                parts.Add("+" + Quantity(p.Value, ctx, scope) + " " + s);
            }
        }
        return TextUtil.JoinList(parts);
    }

    /// A signed delta's `+n`/`-n` annotation, from its magnitude (spec 4.3).
    private static string Signed(long n) => (n < 0 ? "-" : "+") + TextUtil.Number(Math.Abs(n));

    /// A numeric `amount` of Heal/Damage/Increase/Decrease (spec 4.3): a constant,
    /// else the scope's name for the expression.
    private string Quantity(JToken? expr, TextContext ctx, Scope scope)
    {
        if (TextUtil.Const(expr) is { } n)
        {
            return TextUtil.Number(n);
        }
        // A string is rejected here because references are not quantities; only non-string,
        // non-constant tokens reach the Scope.
        if (expr is null || TextUtil.Str(expr) is not null)
        {
            return "[?]"; // JSON null or a malformed string
        }
        // The Scope decides how the expression is named within the current sentence.
        return scope.Var(expr, ctx);
    }

    /// A `stat` reference's English name (spec 4.3).
    private static string? StatName(string? stat) => stat switch
    {
        "atk" => "Atk",
        "def" => "Shield",
        "hp" => "maximum HP",
        "maxHp" => "maximum HP",
        "currentHp" => "current HP",
        "rank" => "Rank",
        _ => null,
    };

    /// An expression's numeric text — shared vocabulary for every numeric slot
    /// (spec 4.3): a literal, a `stat` reference, an arithmetic composition or a
    /// `count` reference.
    public string Expr(JToken? expr, TextContext ctx, Scope scope)
    {
        // A plain integer token comes first. Then, in order, Expr accepts a lone "const", an exact
        // "stat"/"of" pair, or a single operator key; any other shape is `[?]`.
        if (TextUtil.Int(expr) is { } literal)
        {
            return TextUtil.Number(literal);
        }
        if (expr is not JObject o)
        {
            return "[?]";
        }
        if (o.Count == 1 && o["const"] is not null)
        {
            return TextUtil.Int(o["const"]) is { } c ? TextUtil.Number(c) : "[?]";
        }
        if (o.Count == 2 && o["stat"] is not null && o["of"] is not null)
        {
            string? name = StatName(TextUtil.Str(o["stat"]));
            string? of = TextUtil.Str(o["of"]);
            if (name is null || of is null)
            {
                return "[?]";
            }
            // When "its" applies, the stat reads "its <stat>" and skips the catalog's stat
            // template.
            if (UseIts(of, ctx, scope))
            {
                scope.Mention(ctx.Canonical(of));
                return "its " + name;
            }
            return TextUtil.Fill(Template(BlockCategory.Expression, "stat")!, value =>
                value == "stat" ? name : value == "of" ? Ref(of, ctx, scope) : null);
        }
        if (o.Count != 1)
        {
            return "[?]";
        }
        JProperty op = o.Properties().First();
        switch (op.Name)
        {
            case "count":
                return TextUtil.Fill(Template(BlockCategory.Expression, "count")!,
                    value => value == "count" ? new NounPhrase(Analyze(op.Value, ctx, scope), "Card").Bare() : null);
            case "add":
            case "mul":
            case "sub":
                // "sub" needs exactly two operands, while "add" and "mul" accept any non-empty
                // array.
                if (op.Value is not JArray ps
                    || ps.Count == 0
                    || (op.Name == "sub" && ps.Count != 2))
                {
                    return "[?]";
                }
                // A nested add or sub is parenthesised when it is an operand of mul or the
                // right-hand side of sub. For example, {"sub":[5,{"add":[1,2]}]} reads "5 minus (1
                // plus 2)", with each number as Number gives it.
                List<string> parts = ps.Select((item, i) =>
                {
                    string text = Expr(item, ctx, scope);
                    return item is JObject { Count: 1 } prop && (prop["add"] is not null || prop["sub"] is not null)
                        && (op.Name == "mul" || (op.Name == "sub" && i == 1))
                        ? "(" + text + ")" : text;
                }).ToList();
                // The joined operand texts fill the operator's own Expression template; mul uses "
                // × ".
                string joiner = op.Name == "add" ? " plus " : op.Name == "sub" ? " minus " : " × ";
                return TextUtil.Fill(Template(BlockCategory.Expression, op.Name)!, value =>
                    value == op.Name ? string.Join(joiner, parts) : null);
            default:
                return "[?]";
        }
    }

    // ---------------- References & referents -------------------------------

    /// A target reference's describing noun.
    private static string TargetNoun(string? kind) => kind switch
    {
        "Soul" or "CapturedSoul" => "Soul",
        "SoulSpot" => "Spot",
        "Realm" => "Realm",
        _ => "Card",
    };

    /// `third`-style ordinal of a 1-based position.
    private static string OrdinalWord(int n) => n switch
    {
        1 => "first",
        2 => "second",
        3 => "third",
        _ => TextUtil.Number(n) + "th",
    };

    /// A structural reference as prose (spec 4.3): the card, an action `t:`
    /// binding, a `soulOn:` or `directSuperior:` reference, or a catalog reference.
    public string Ref(string? reference, TextContext ctx, Scope? scope)
    {
        if (reference is null)
        {
            return "[?]";
        }
        // A `self` aliased to another reference renders as that reference.
        if (reference == "self" && ctx.SelfAlias is not null)
        {
            // Resolving the alias with the alias cleared means a `self` inside the aliased
            // reference reads as the card itself and cannot recurse again.
            return Ref(ctx.SelfAlias, ctx.WithSelfAlias(null), scope);
        }
        // The mention is recorded under the raw reference before any pronoun lookup, so a
        // reference that reads as a pronoun still counts as mentioned.
        scope?.Mention(reference);
        if (ctx.Pronouns.TryGetValue(reference, out string? pronoun))
        {
            return pronoun;
        }
        if (reference == "self")
        {
            return TextUtil.Fill(Template(BlockCategory.Reference, "self")!, value => value == "card" ? ctx.SelfNoun : null);
        }
        if (reference.StartsWith("t:", StringComparison.Ordinal))
        {
            string name = reference[2..];
            // The first binding with the name is used; an unbound name reads `[?]`.
            int i = ctx.Targets.ToList().FindIndex(t => t.Name == name);
            if (i < 0)
            {
                return "[?]";
            }
            // Ordinals count only bindings with the same noun. For example, with bindings (a,
            // Soul), (b, Realm) and (c, CapturedSoul), "t:c" reads "the second targeted Soul",
            // while "t:b" uses the `t:` template with "Realm".
            string noun = TargetNoun(ctx.Targets[i].Kind);
            List<(string Name, string? Kind)> same = ctx.Targets.ToList().Where(t => TargetNoun(t.Kind) == noun).ToList();
            return same.Count > 1
                ? "the " + OrdinalWord(same.FindIndex(t => t.Name == name) + 1) + " targeted " + noun
                : TextUtil.Fill(Template(BlockCategory.Reference, "t:")!, value => value == "kind" ? noun : null);
        }
        if (reference.StartsWith("soulOn:", StringComparison.Ordinal))
        {
            // Inner references here are rendered without the Scope, so only the full outer
            // reference string is recorded as mentioned.
            string spot = Ref("t:" + reference[7..], ctx, null);
            return TextUtil.Fill(Template(BlockCategory.Reference, "soulOn:")!, value => value == "target" ? spot : null);
        }
        if (reference.StartsWith("directSuperior:", StringComparison.Ordinal))
        {
            string of = Ref(reference[15..], ctx, null);
            return TextUtil.Fill(Template(BlockCategory.Reference, "directSuperior:")!, value => value == "of" ? of : null);
        }
        // Any other string must be a catalog Reference entry of Ref shape, whose template is used
        // as it stands; otherwise it reads `[?]`.
        BlockSpec? spec = BlockCatalog.Find(BlockCategory.Reference, reference);
        return spec is not null && spec.Shape == BlockShape.Ref ? spec.TextTemplate : "[?]";
    }

    /// A `clauseKey`'s inner predicate as a complete clause (spec 4.8): a bare
    /// clause when only clause atoms recur, else `Subject verb-phrase…` plus the clause
    /// atoms, conjoined.
    public string Clause(JToken? predicate, string subjectRef, TextContext ctx, Scope scope) =>
        ClauseText(Analyze(predicate, ctx, scope), subjectRef, ctx, scope);

    /// <summary>
    /// All non-clause atoms share one subject and become "&lt;subject&gt; &lt;joined verb
    /// phrases&gt;", and clause atoms are appended, all joined by " and ". With no atoms the result
    /// is empty, and callers treat an empty result as an absent sentence.
    /// </summary>
    private string ClauseText(List<Atom> atoms, string subjectRef, TextContext ctx, Scope scope)
    {
        List<string> verbs = atoms.Where(a => a.Role != AtomRole.Clause).Select(a => a.VerbPhrase!).ToList();
        List<string> sentences = [];
        if (verbs.Count > 0)
        {
            sentences.Add(Ref(subjectRef, ctx, scope) + " " + NounPhrase.JoinVerbPhrases(verbs));
        }
        sentences.AddRange(atoms.Where(a => a.Role == AtomRole.Clause).Select(a => a.Text!));
        return string.Join(" and ", sentences);
    }

    // ---------------- Predicate analysis ----------------------------------

    /// A predicate object as atoms (spec 4.6): total; unknown keys and shapes yield
    /// `AtomRole.Relative` atoms carrying `[?]`.
    public List<Atom> Analyze(JToken? predicate, TextContext ctx, Scope scope)
    {
        // Properties are analysed in object order. Any non-object, including null, gives a single
        // unknown atom, while an empty object gives no atoms at all.
        List<Atom> atoms = [];
        if (predicate is JObject o)
        {
            foreach (JProperty p in o.Properties())
            {
                AnalyzeKey(p.Name, p.Value, ctx, scope, atoms);
            }
        }
        else
        {
            atoms.Add(UnknownAtom);
        }
        return atoms;
    }

    /// <summary>
    /// A new atom is built on each access, so atoms never share an instance.
    /// </summary>
    private static Atom UnknownAtom => new(AtomRole.Relative, "[?]", "[?]", null);

    private void AnalyzeKey(string key, JToken? v, TextContext ctx, Scope scope, List<Atom> atoms)
    {
        // A key must be a Predicate entry in the catalog before the switch is even tried; a
        // catalog key with no case below still becomes an unknown atom.
        BlockSpec? spec = BlockCatalog.Find(BlockCategory.Predicate, key);
        if (spec is null)
        {
            atoms.Add(UnknownAtom);
            return;
        }
        // Every placeholder in the key's template gets the same value, which suits the
        // single-placeholder predicate templates used below.
        string simple(string value) => TextUtil.Fill(spec.TextTemplate, _ => value);
        switch (key)
        {
            // The operands of "and" are flattened into the same list, so a nested "and" reads
            // exactly like its keys written side by side.
            case "and":
            {
                if (v is not JArray operands)
                {
                    atoms.Add(UnknownAtom);
                    return;
                }
                foreach (JToken item in operands)
                {
                    atoms.AddRange(Analyze(item, ctx, scope));
                }
                return;
            }
            case "controller":
            {
                string? controller = TextUtil.Str(v);
                if (controller != "you" && controller != "opponent")
                {
                    atoms.Add(UnknownAtom);
                    return;
                }
                // A controller becomes a determiner ("your" or "your Opponent's") for noun
                // phrases, and its verb phrase fills the template with "you" or "your Opponent".
                atoms.Add(new Atom(AtomRole.Determiner, controller == "you" ? "your" : "your Opponent's",
                    simple(controller == "you" ? "you" : "your Opponent"), null));
                return;
            }
            case "type":
            {
                string? type = TextUtil.Str(v);
                if (type is null)
                {
                    atoms.Add(UnknownAtom);
                    return;
                }
                // A type is the head noun; its verb phrase uses an article from TextUtil.Article
                // before the type name.
                atoms.Add(new Atom(AtomRole.Noun, type, simple(TextUtil.Article(type) + " " + type), null));
                return;
            }
            case "attribute":
            {
                string? name = TextUtil.Str(v);
                if (name is null)
                {
                    atoms.Add(UnknownAtom);
                    return;
                }
                atoms.Add(new Atom(AtomRole.Adjective, name, simple(name), null));
                return;
            }
            // These flags must be booleans. False gives the negated template as a relative clause.
            // True gives a role-specific atom whose noun-phrase text is the template with its
            // leading "is in ", "has " or "is " stripped; validAttackTarget stays a relative
            // clause.
            case "frontLine" or "active" or "captured" or "isLeader" or "validAttackTarget" or "hasNoCapturedUnderlings":
            {
                bool? flag = TextUtil.Bool(v);
                string tmpl = spec.TextTemplate;
                if (flag is null)
                {
                    atoms.Add(UnknownAtom);
                    return;
                }
                if (flag == false)
                {
                    atoms.Add(new Atom(AtomRole.Relative, null, NounPhrase.NegateVerbPhrase(tmpl), null));
                    return;
                }
                atoms.Add(key switch
                {
                    "isLeader" => new Atom(AtomRole.Adjective, "Leader", tmpl, null),
                    "frontLine" => new Atom(AtomRole.In, Strip(tmpl, "is in "), tmpl, null),
                    "hasNoCapturedUnderlings" => new Atom(AtomRole.With, Strip(tmpl, "has "), tmpl, null),
                    "validAttackTarget" => new Atom(AtomRole.Relative, null, tmpl, null),
                    _ => new Atom(AtomRole.Adjective, Strip(tmpl, "is "), tmpl, null),
                });
                return;
            }
            case "lineAtLeast":
            {
                if (TextUtil.Int(v) is not { } n)
                {
                    atoms.Add(UnknownAtom);
                    return;
                }
                // The line number is given as an ordinal to the template, and the leading "is in "
                // is stripped for the noun-phrase form.
                string phrase = simple(TextUtil.Ordinal(n));
                atoms.Add(new Atom(AtomRole.In, Strip(phrase, "is in "), phrase, null));
                return;
            }
            case "rankAtMost" or "rankEquals" or "rankAtLeast" or "rankLessThan":
                atoms.Add(RankAtom(key, v, spec, ctx, scope));
                return;
            // Excluding `self` gives its own role, distinct from excluding another reference,
            // whose rendered text the atom keeps.
            case "notRef":
            {
                string? reference = TextUtil.Str(v);
                string target = Ref(reference, ctx, scope);
                string phrase = simple(target);
                atoms.Add(reference == "self"
                    ? new Atom(AtomRole.OtherSelf, null, phrase, null)
                    : new Atom(AtomRole.OtherThan, target, phrase, null));
                return;
            }
            case "attributeSameAs" or "attributeOppositeOf":
            {
                string phrase = simple(Ref(TextUtil.Str(v), ctx, scope));
                atoms.Add(new Atom(AtomRole.With, Strip(phrase, "has "), phrase, null));
                return;
            }
            case "superiorOf" or "directUnderlingOf" or "underlingOf":
            {
                string target = Ref(TextUtil.Str(v), ctx, scope);
                string phrase = simple(target);
                // The relation noun is the template with "is an "/"is a " stripped, cut before the
                // first " of ". For example, "is a Superior of {x}" gives "Superior"; without " of
                // " the cut falls at 0 and the noun is empty.
                string relation = Strip(Strip(spec.TextTemplate, "is an "), "is a ");
                string noun = relation[..Math.Max(0, relation.IndexOf(" of ", StringComparison.Ordinal))];
                atoms.Add(new Atom(AtomRole.Relation, noun, phrase, target));
                return;
            }
            // These two keys have no noun-phrase form: one is only a relative clause, the other
            // only a standalone clause.
            case "sameDirectSuperiorAs":
                atoms.Add(new Atom(AtomRole.Relative, null, simple(Ref(TextUtil.Str(v), ctx, scope)), null));
                return;
            case "topOfCascadeTargets":
                atoms.Add(new Atom(AtomRole.Clause, simple(Ref(TextUtil.Str(v), ctx, scope)), null, null));
                return;
            case "compare":
            {
                if (v is not JObject co)
                {
                    atoms.Add(UnknownAtom);
                    return;
                }
                // Both sides go through Expr rather than Quantity, so literals, stats and
                // arithmetic read alike. An unknown operator reads `[?]`.
                string left = Expr(co["left"], ctx, scope);
                string op = CompareOp(TextUtil.Str(co["op"]));
                string right = Expr(co["right"], ctx, scope);
                atoms.Add(new Atom(AtomRole.Clause, TextUtil.Fill(spec.TextTemplate, value =>
                    value == "left" ? left : value == "op" ? op : value == "right" ? right : null), null, null));
                return;
            }
            // A nested "self" predicate becomes a full clause about the card, kept as one clause
            // atom.
            case "self":
                atoms.Add(new Atom(AtomRole.Clause, Clause(v, "self", ctx, scope), null, null));
                return;
            case "on":
            {
                if (v is not JObject on)
                {
                    atoms.Add(UnknownAtom);
                    return;
                }
                // "on" states its "is" predicate as a clause about its "ref" reference, which may
                // be any reference Ref understands.
                atoms.Add(new Atom(AtomRole.Clause, Clause(on["is"], TextUtil.Str(on["ref"]), ctx, scope), null, null));
                return;
            }
            case "or":
            {
                if (v is not JArray alternatives)
                {
                    atoms.Add(UnknownAtom);
                    return;
                }
                // Each alternative's verb phrases are joined without a subject and its clause
                // atoms are prefixed "if ". The alternatives are joined by " or " into one
                // relative atom, so the whole "or" shares the outer subject.
                List<string> alternativeTexts = alternatives.Select(item =>
                {
                    List<Atom> itemAtoms = Analyze(item, ctx, scope);
                    List<string> verbs = itemAtoms.Where(a => a.Role != AtomRole.Clause).Select(a => a.VerbPhrase!).ToList();
                    List<string> texts = [];
                    if (verbs.Count > 0)
                    {
                        texts.Add(NounPhrase.JoinVerbPhrases(verbs));
                    }
                    texts.AddRange(itemAtoms.Where(a => a.Role == AtomRole.Clause).Select(a => "if " + a.Text));
                    return string.Join(" and ", texts);
                }).ToList();
                atoms.Add(new Atom(AtomRole.Relative, null, string.Join(" or ", alternativeTexts), null));
                return;
            }
            case "not":
            {
                // "the negation of a conjunction holds when any conjunct fails"
                // (spec 4.6) — one verb phrase, else an if-clause.
                List<Atom> inner = Analyze(v, ctx, scope);
                // With no clause atoms, one inner atom is negated directly, and several read as
                // "is not" plus their combined indefinite noun phrase. Any clause atom switches to
                // the "it is not the case that" form, with the card as subject.
                if (inner.All(a => a.Role != AtomRole.Clause))
                {
                    string negated = inner.Count == 1
                        ? NounPhrase.NegateVerbPhrase(inner[0].VerbPhrase!)
                        : "is not " + new NounPhrase(inner, "Card").Indefinite();
                    atoms.Add(new Atom(AtomRole.Relative, null, negated, null));
                }
                else
                {
                    atoms.Add(new Atom(AtomRole.Clause, "it is not the case that " + ClauseText(inner, "self", ctx, scope), null, null));
                }
                return;
            }
            default:
                atoms.Add(UnknownAtom);
                return;
        }
    }

    private Atom RankAtom(string key, JToken? v, BlockSpec spec, TextContext ctx, Scope scope)
    {
        // A constant takes precedence; a rankOf reference is only looked for when there is no
        // constant.
        long? constant = TextUtil.Const(v);
        string? reference = constant is null ? TextUtil.RankOf(v) : null;
        string? text;
        if (constant is { } n)
        {
            // An exact constant rank is an adjective ("Rank n"), unlike the other bounds, which
            // are "of …" phrases.
            if (key == "rankEquals")
            {
                return new Atom(AtomRole.Adjective, "Rank " + TextUtil.Number(n),
                    TextUtil.Fill(spec.TextTemplate, _ => TextUtil.Number(n)), null);
            }
            // `rankLessThan n` reads as `Rank n-1 or lower`.
            string phrase = key == "rankLessThan" && n >= 1
                ? "is of Rank " + TextUtil.Number(n - 1) + " or lower"
                : TextUtil.Fill(spec.TextTemplate, _ => TextUtil.Number(n));
            return new Atom(AtomRole.Of, Strip(phrase, "is of "), phrase, null);
        }
        if (reference is not null)
        {
            // A reference bound becomes a "has …" comparison against the referenced card's Rank,
            // with wording chosen per key; rankAtLeast is the default arm.
            string target = Ref(reference, ctx, scope);
            string relative = key switch
            {
                "rankEquals" => "the same Rank as " + target,
                "rankLessThan" => "a lower Rank than " + target,
                "rankAtMost" => "the same or a lower Rank than " + target,
                _ => "the same or a higher Rank than " + target,
            };
            return new Atom(AtomRole.With, relative, "has " + relative, null);
        }
        // Any other expression is filled in through Quantity and stays an "of …" atom.
        text = TextUtil.Fill(spec.TextTemplate, _ => Quantity(v, ctx, scope));
        return new Atom(AtomRole.Of, Strip(text, "is of "), text, null);
    }

    /// <summary>
    /// Any operator outside the five listed reads `[?]` in the compare clause.
    /// </summary>
    private static string CompareOp(string? op) => op switch
    {
        "<" => "less than",
        "<=" => "at most",
        "=" => "exactly",
        ">=" => "at least",
        ">" => "more than",
        _ => "[?]",
    };
}
