/*
 * Turns card JSON into validated EffectDefinition objects. ParseCard expands each keyword instance
 * through the keyword library into effect objects, then parses the card's own effects. Both go
 * through ParseEffect, which descends into targets, predicates, expressions, actions and
 * continuous modifiers. A per-effect Scope carries the card type, trigger and declared target
 * names, so each reference is checked against what that effect provides. Data problems go to the
 * shared error sink instead of being thrown. Effects, targets, actions and continuous specs
 * snapshot the sink's count and return null if it grew, and each surviving effect is also stored
 * in the shared registry under a path-shaped id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using EltaTia.Core.Data;

namespace EltaTia.Core.Effects
{
    /// <summary>
    /// Classify and link:
    /// keywords expand first (their templates are already validated and generate effects that go through
    /// the same classifier); every reference is scope-checked; the Instant wrap is applied here.
    /// </summary>
    internal sealed class EffectParser
    {
        /// <summary>
        /// Keyword templates looked up by name and instantiated with parameters. ExpandKeyword uses
        /// it for card keyword instances and for keywords granted by GrantKeyword, SpotEffect and
        /// continuous grantKeyword.
        /// </summary>
        private readonly KeywordLibrary _keywords;
        /// <summary>
        /// Every parse step reports here. Whether a result is kept is decided by comparing the
        /// sink's Count before and after parsing it, so those comparisons rely on the count only
        /// growing while a card is parsed.
        /// </summary>
        private readonly DataErrorSink _errors;
        /// <summary>
        /// Caller-owned map that every successfully parsed effect is written into by id, including
        /// effects nested inside GrantEffect, GrantKeyword and SpotEffect actions; a later effect
        /// with the same id replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<string, EffectDefinition> _registry;

        /// <summary>
        /// Only stores the three collaborators; the sink and registry stay shared with the caller,
        /// who reads them after parsing.
        /// </summary>
        public EffectParser(KeywordLibrary keywords, DataErrorSink errors, Dictionary<string, EffectDefinition> registry)
        {
            _keywords = keywords;
            _errors = errors;
            _registry = registry;
        }

        /// <summary>Parse all keyword instantiations and effects of one card document.</summary>
        public List<EffectDefinition> ParseCard(JObject card, string cardId, CardType type, DataContext ctx, out List<string> keywordNames)
        {
            // Keyword-generated effects are appended directly, so the key set only ever receives
            // keys of the card's own "effects" entries.
            var effects = new List<EffectDefinition>();
            keywordNames = new List<string>();
            var keys = new HashSet<string>(StringComparer.Ordinal);

            // A null result means there is no usable array, and keyword handling is skipped
            // entirely.
            var keywords = JsonRead.ReadArray(card, "keywords", ctx, _errors, false);
            if (keywords != null)
            {
                for (int i = 0; i < keywords.Count; i++)
                {
                    var ictx = ctx.Index("keywords", i);
                    // A non-object entry is reported and skipped; later instances are still
                    // processed so one card can report every bad entry at once.
                    if (!(keywords[i] is JObject instJ))
                    {
                        _errors.Add(ictx, "must be an object.");
                        continue;
                    }
                    var name = JsonRead.ReadString(instJ, "keyword", ictx, _errors, true);
                    // With no usable keyword name there is nothing to look up, so the instance
                    // contributes neither effects nor a name.
                    if (name == null) continue;
                    // Every property except "keyword" becomes a template parameter, deep-copied
                    // from the card document: {"keyword":"K","amount":2} yields the parameters
                    // {"amount":2}.
                    var parameters = new JObject();
                    foreach (var prop in instJ.Properties())
                        if (prop.Name != "keyword") parameters[prop.Name] = prop.Value.DeepClone();
                    // The prefix records where the effects came from: card "c1", entry 0 gives
                    // "c1#keywords[0]", and ExpandKeyword appends ":K[n]" per generated effect.
                    var expanded = ExpandKeyword(name, parameters, $"{cardId}#keywords[{i}]", ictx, type);
                    // Null means an unknown keyword or a failed instantiation. A non-null list can
                    // still be shorter than the template if some generated effects failed to
                    // parse; the name is recorded in that case too.
                    if (expanded != null)
                    {
                        keywordNames.Add(name);
                        effects.AddRange(expanded);
                    }
                }
            }

            // The card's own effects are parsed after the keywords, so they come later in the
            // returned list.
            var own = JsonRead.ReadArray(card, "effects", ctx, _errors, false);
            if (own != null)
            {
                for (int i = 0; i < own.Count; i++)
                {
                    // Ids follow array position: entry 2 of card "c1" gets "c1#effects[2]", and
                    // its cost actions get "c1#effects[2].cost[0]" and so on.
                    var ed = ParseEffect(own[i], $"{cardId}#effects[{i}]", ctx.Index("effects", i), type, null);
                    if (ed == null) continue;
                    // The first effect with a given key wins. A later duplicate is reported at its
                    // own position and left out of the result.
                    if (!keys.Add(ed.Key))
                        _errors.Add(ctx.Index("effects", i), $"duplicate effect key '{ed.Key}'.", ".key");
                    else
                        effects.Add(ed);
                }
            }
            // Keyword-generated effects come first, in keyword order, then the card's own effects
            // in array order.
            return effects;
        }

        /// <summary>
        /// Returns null for an unknown keyword or when instantiation reports any error; otherwise
        /// returns the generated effects that parsed, each tagged with the keyword name.
        /// </summary>
        private List<EffectDefinition> ExpandKeyword(string name, JObject parameters, string idPrefix, DataContext ctx, CardType type)
        {
            if (!_keywords.TryGet(name, out var template))
            {
                _errors.Add(ctx, $"unknown keyword '{name}'.", ".keyword");
                return null;
            }
            // Snapshot so that errors raised inside Instantiate can be told apart from errors
            // recorded earlier for this card.
            int before = _errors.Count;
            var instantiated = _keywords.Instantiate(template, parameters, ctx, _errors);
            // A template that fails to instantiate with these parameters is abandoned as a whole;
            // none of its effects are parsed.
            if (_errors.Count > before) return null;
            var list = new List<EffectDefinition>();
            // Errors in generated effects are reported against the template's position, not the
            // card's, since the offending JSON came from the template.
            var skeletonCtx = ctx.IntoTemplate(name, template.Index);
            for (int i = 0; i < instantiated.Count; i++)
            {
                // With prefix "c1#keywords[0]" and keyword "K", the second generated effect gets
                // id "c1#keywords[0]:K[1]". It is parsed with the card's own type, so the
                // card-type rules apply to it as well.
                var ed = ParseEffect(instantiated[i], $"{idPrefix}:{name}[{i}]", skeletonCtx.Child("", $".effects[{i}]"), type, name);
                // A failed generated effect is dropped alone; its errors stay in the sink, and the
                // remaining effects of the keyword are kept.
                if (ed != null) list.Add(ed);
            }
            return list;
        }

        /// <summary>
        /// Reads fields in dependency order: kind and trigger first, then the scope, then targets,
        /// then everything that may refer to targets, and finally the cross-field rules for kind
        /// and card type.
        /// </summary>
        private EffectDefinition ParseEffect(JToken token, string id, DataContext ctx, CardType cardType, string keywordName)
        {
            if (!(token is JObject o))
            {
                _errors.Add(ctx, "effect must be an object.");
                return null;
            }
            // Everything below, including nested targets, predicates, actions and continuous
            // specs, reports into the same sink, so this one snapshot decides whether the whole
            // effect survives.
            int before = _errors.Count;

            // Unknown fields are reported but do not stop parsing, so the remaining fields are
            // still checked and their errors reported too.
            foreach (var prop in o.Properties())
            {
                if (!EffectVocabulary.EffectFields.Contains(prop.Name))
                    _errors.Add(ctx, $"unknown field '{prop.Name}'.", DataPath.Prop(prop.Name));
            }

            var key = JsonRead.ReadString(o, "key", ctx, _errors, true);
            var kindText = JsonRead.ReadString(o, "kind", ctx, _errors, true);
            // Activated is only a starting value. A present but unparsable kind records an error,
            // so the effect is discarded whatever value ends up in kind.
            var kind = EffectKind.Activated;
            if (kindText != null && !JsonRead.TryParseEnumName<EffectKind>(kindText, out kind))
                _errors.Add(ctx, $"unknown kind '{kindText}'.", ".kind");

            bool fast = JsonRead.ReadBool(o, "fast", ctx, _errors, false) ?? false;
            // When "optional" is absent, Timing effects default to optional and every other kind
            // to mandatory; the Instant rule below can still override an explicit true.
            bool optional = JsonRead.ReadBool(o, "optional", ctx, _errors, false) ?? (kind == EffectKind.Timing);

            TriggerEvent? trigger = null;
            // The trigger is an object whose "event" names a TriggerEvent; it must be known before
            // the scope is built, because refs such as attacker and triggerSubject depend on it.
            var trigJ = JsonRead.ReadObject(o, "trigger", ctx, _errors, false);
            if (trigJ != null)
            {
                var text = JsonRead.ReadString(trigJ, "event", ctx.Sub("trigger"), _errors, true);
                if (text != null)
                {
                    if (JsonRead.TryParseEnumName<TriggerEvent>(text, out var ev)) trigger = ev;
                    else _errors.Add(ctx, $"unknown trigger '{text}'.", ".trigger.event");
                }
            }

            // The scope is created once per effect. Nested GrantEffect and keyword expansions
            // build their own, so the targets declared here are not visible inside them.
            var scope = new Scope { CardType = cardType, Trigger = trigger };

            // Both limits stay null when the "limits" object or the individual field is absent.
            int? perTurn = null, perGame = null;
            var limits = JsonRead.ReadObject(o, "limits", ctx, _errors, false);
            if (limits != null)
            {
                perTurn = JsonRead.ReadInt(limits, "perTurn", ctx.Sub("limits"), _errors, false);
                perGame = JsonRead.ReadInt(limits, "perGame", ctx.Sub("limits"), _errors, false);
            }

            // Targets before conditions and effect parts: their predicates and refs resolve against these names.
            var targets = new List<TargetSpec>();
            var targetsArr = JsonRead.ReadArray(o, "targets", ctx, _errors, false);
            if (targetsArr != null)
            {
                for (int i = 0; i < targetsArr.Count; i++)
                {
                    // The target is parsed before its name is added to the scope, so its filter
                    // can only refer to earlier targets. With targets [a, b], b's filter may use
                    // "t:a", but a's filter may not use "t:b" or "t:a".
                    var spec = ParseTarget(targetsArr[i], ctx.Index("targets", i), scope);
                    if (spec == null) continue;
                    // The first declaration of a name wins; a repeated name is reported and the
                    // later target is not added.
                    if (scope.Targets.ContainsKey(spec.Name))
                        _errors.Add(ctx, $"duplicate target '{spec.Name}'.", $".targets[{i}].name");
                    else
                    {
                        scope.Targets[spec.Name] = spec.Kind;
                        targets.Add(spec);
                    }
                }
            }

            // Both predicates are optional and are parsed only after all targets are in scope, so
            // they may reference any declared target.
            Predicate condition = o["condition"] != null ? ParsePredicate(o["condition"], ctx.Sub("condition"), scope) : null;
            Predicate source = o["source"] != null ? ParsePredicate(o["source"], ctx.Sub("source"), scope) : null;

            // Absent cost or resolve becomes an empty list, so the kind rules below can test
            // cost.Count without a null check.
            var cost = o["cost"] != null ? ParseActions(o["cost"], ctx.Sub("cost"), scope, id + ".cost") : new List<ActionSpec>();
            var resolve = o["resolve"] != null ? ParseActions(o["resolve"], ctx.Sub("resolve"), scope, id + ".resolve") : new List<ActionSpec>();
            ContinuousSpec continuous = o["continuous"] != null ? ParseContinuous(o["continuous"], ctx.Sub("continuous"), scope, id + ".continuous") : null;

            // The kind and card-type rules run only when a kind was given. A missing kind skips
            // them, and an unparsable kind has already recorded an error that discards the effect.
            if (kindText != null)
            {
                switch (kind)
                {
                    case EffectKind.Instant:
                        if (cost.Count > 0) _errors.Add(ctx, "Instant effects must not have a cost.", ".cost");
                        if (trigger == null) _errors.Add(ctx, "Instant effects require a trigger.");
                        // Instant effects are always mandatory, overriding an explicit "optional":
                        // true.
                        optional = false;
                        break;
                    case EffectKind.Timing:
                        if (trigger == null) _errors.Add(ctx, "Timing effects require a trigger.");
                        break;
                    case EffectKind.Activated:
                        if (trigger != null) _errors.Add(ctx, "Activated effects must not have a trigger.", ".trigger");
                        break;
                    case EffectKind.Static:
                        if (continuous == null) _errors.Add(ctx, "Static effects require 'continuous'.");
                        // This tests the raw JSON fields, not the parsed lists, so even an empty
                        // "resolve" or "cost" array is rejected on a Static effect.
                        if (o["resolve"] != null || o["cost"] != null || trigger != null)
                            _errors.Add(ctx, "Static effects must not have resolve, cost or trigger.");
                        break;
                }
                // SelfTargetedByEffect translates a damage effect, so a mandatory Timing effect would be
                // forced to pay the trigger's large cost for nothing and a zero-cost one would be a free loop;
                // only Ambush, which has a resolving player to decline, may answer damage mandatorily.
                if (kind == EffectKind.Timing && trigger == TriggerEvent.SelfTargetedByEffect && !optional && cardType != CardType.Ambush)
                    _errors.Add(ctx, "Timing effects responding to SelfTargetedByEffect must be optional.");
                // Together with the Static case above, this ties "continuous" to Static in both
                // directions.
                if (kind != EffectKind.Static && continuous != null)
                    _errors.Add(ctx, "only Static effects may have 'continuous'.", ".continuous");
                // Card-type rules: Event allows only Activated, Armament allows only Static, and
                // Ambush (below) allows only Activated or Timing.
                if (cardType == CardType.Event && kind != EffectKind.Activated)
                    _errors.Add(ctx, "Event effects must be Activated.", ".kind");
                if (cardType == CardType.Armament && kind != EffectKind.Static)
                    _errors.Add(ctx, "Armament effects must be Static.", ".kind");
                if (cardType == CardType.Ambush)
                {
                    // Only Activated and Timing are left for Ambush effects, and a Timing one must
                    // respond to SelfTargetedByEffect.
                    if (kind == EffectKind.Static || kind == EffectKind.Instant)
                        _errors.Add(ctx, "Ambush effects must be Player-Initiated.", ".kind");
                    if (kind == EffectKind.Timing && trigger != TriggerEvent.SelfTargetedByEffect)
                        _errors.Add(ctx, "Ambush Timing effects must use the response trigger SelfTargetedByEffect.");
                    fast = true;  // the whole point of an Ambush (Economy.md §5.2)
                }
            }

            // Any error recorded for this effect or its parts since the snapshot discards it, even
            // if the error came from a deeply nested predicate.
            if (_errors.Count > before) return null;
            var ed = new EffectDefinition(id, key, kind, fast, optional, trigger, condition, source,
                perTurn, perGame, targets, cost, resolve, continuous, keywordName);
            // Registration happens only on success, and the same id overwrites an earlier entry.
            _registry[id] = ed;
            return ed;
        }

        /// <summary>
        /// Returns null on any error in the target, including its filter. Otherwise kind defaults
        /// to Soul, side to Any and anyLine to false when those fields are absent.
        /// </summary>
        private TargetSpec ParseTarget(JToken token, DataContext ctx, Scope scope)
        {
            if (!(token is JObject o)) { _errors.Add(ctx, "target must be an object."); return null; }
            int before = _errors.Count;
            var name = JsonRead.ReadString(o, "name", ctx, _errors, true);
            var kindText = JsonRead.ReadString(o, "kind", ctx, _errors, true);
            var kind = TargetSpecKind.Soul;
            if (kindText != null && !JsonRead.TryParseEnumName<TargetSpecKind>(kindText, out kind))
                _errors.Add(ctx, $"unknown target kind '{kindText}'.", ".kind");
            var sideText = JsonRead.ReadString(o, "side", ctx, _errors, false);
            var side = TargetSide.Any;
            if (sideText != null && !JsonRead.TryParseEnumName<TargetSide>(sideText, out side))
                _errors.Add(ctx, $"unknown side '{sideText}'.", ".side");
            bool anyLine = JsonRead.ReadBool(o, "anyLine", ctx, _errors, false) ?? false;
            // The filter sees the scope as it is before this target is added, so it can reference
            // earlier targets only.
            Predicate filter = o["filter"] != null ? ParsePredicate(o["filter"], ctx.Sub("filter"), scope) : null;
            if (_errors.Count > before) return null;
            return new TargetSpec(name, kind, side, anyLine, filter);
        }

        // ---------------- references ----------------

        private EffectRef ParseRef(JToken token, DataContext ctx, Scope scope)
        {
            // Missing tokens and non-string tokens (numbers, objects) are both rejected here,
            // before the text grammar is tried.
            if (token == null || token.Type != JTokenType.String)
            {
                _errors.Add(ctx, "reference must be a string.");
                return null;
            }
            return ParseRefText((string)token, ctx, scope);
        }

        /// <summary>
        /// Accepted forms are "t:&lt;target&gt;", "soulOn:&lt;SoulSpot target&gt;",
        /// "directSuperior:&lt;any ref&gt;", and the bare names in EffectVocabulary.RefNames. Each
        /// form is checked against the scope at load time.
        /// </summary>
        private EffectRef ParseRefText(string t, DataContext ctx, Scope scope)
        {
            // Text starting with '$' is reported as an unresolved placeholder, not as an unknown
            // reference.
            if (t.StartsWith("$", StringComparison.Ordinal))
            {
                _errors.Add(ctx, $"unresolved placeholder '{t}'.");
                return null;
            }
            // "t:x" is valid only if a target named x was declared earlier in this effect's
            // targets array; the comparison is ordinal, so case must match.
            if (t.StartsWith("t:", StringComparison.Ordinal))
            {
                var name = t.Substring(2);
                if (!scope.Targets.ContainsKey(name))
                {
                    _errors.Add(ctx, $"undeclared target '{name}'.");   // scope-checked, pre-load
                    return null;
                }
                return new EffectRef(RefKind.Target, name);
            }
            // "soulOn:s" needs more than a declared target: s must also have been declared with
            // kind SoulSpot.
            if (t.StartsWith("soulOn:", StringComparison.Ordinal))
            {
                var name = t.Substring("soulOn:".Length);
                if (!scope.Targets.TryGetValue(name, out var tk))
                {
                    _errors.Add(ctx, $"undeclared target '{name}'.");
                    return null;
                }
                if (tk != TargetSpecKind.SoulSpot)
                {
                    _errors.Add(ctx, $"'soulOn:{name}' requires a SoulSpot target.");
                    return null;
                }
                return new EffectRef(RefKind.SoulOn, name);
            }
            // The prefix wraps any other reference recursively: "directSuperior:t:a" wraps Target
            // a, and "directSuperior:directSuperior:self" nests twice. An error in the inner text
            // makes the whole ref null.
            if (t.StartsWith("directSuperior:", StringComparison.Ordinal))
            {
                var inner = ParseRefText(t.Substring("directSuperior:".Length), ctx, scope);
                return inner != null ? new EffectRef(RefKind.DirectSuperior, null, inner) : null;
            }
            // Membership is checked before the switch, so an unknown name produces a data error
            // instead of reaching the exception below.
            if (!EffectVocabulary.RefNames.Contains(t))
            {
                _errors.Add(ctx, $"unknown reference '{t}'.");
                return null;
            }
            switch (t)
            {
                case "self": return new EffectRef(RefKind.Self);
                // These names depend on context. caster, ambusher and wielder are tied to the card
                // type, attacker and attackTarget to a combat trigger, and triggerSubject to
                // having any trigger.
                case "caster": return Require(scope.CardType == CardType.Event, "caster", "on Event cards", ctx, RefKind.Caster);
                case "ambusher": return Require(scope.CardType == CardType.Ambush, "ambusher", "on Ambush cards", ctx, RefKind.Ambusher);
                case "wielder": return Require(scope.CardType == CardType.Armament, "wielder", "on Armament cards", ctx, RefKind.Wielder);
                case "attacker": return Require(IsCombatTrigger(scope.Trigger), "attacker", "for combat triggers", ctx, RefKind.Attacker);
                case "attackTarget": return Require(IsCombatTrigger(scope.Trigger), "attackTarget", "for combat triggers", ctx, RefKind.AttackTarget);
                case "triggerSubject": return Require(scope.Trigger != null, "triggerSubject", "for triggered effects", ctx, RefKind.TriggerSubject);
                default:
                    // Reached only if EffectVocabulary.RefNames lists a name this switch lacks, so
                    // a mismatch between the two fails loudly instead of being reported as bad
                    // data.
                    throw new InvalidOperationException($"Reference '{t}' is in EffectVocabulary.RefNames but not handled by the parser.");
            }
        }

        /// <summary>
        /// Records an error naming the reference and where it is allowed, and returns null, when
        /// the context check fails.
        /// </summary>
        private EffectRef Require(bool ok, string name, string where, DataContext ctx, RefKind kind)
        {
            if (!ok) { _errors.Add(ctx, $"'{name}' is only available {where}."); return null; }
            return new EffectRef(kind);
        }

        /// <summary>
        /// A null trigger matches none of the three events, so an untriggered effect cannot use
        /// attacker or attackTarget.
        /// </summary>
        private static bool IsCombatTrigger(TriggerEvent? t) =>
            t == TriggerEvent.SelfAttacked || t == TriggerEvent.SelfBattled || t == TriggerEvent.SelfCapturedSoulInBattle;

        // ---------------- selectors, expressions ----------------

        private Selector ParseSelector(JToken token, DataContext ctx, Scope scope)
        {
            // A selector is either a single reference (string) or a predicate (object) describing
            // a set of candidates.
            if (token == null) { _errors.Add(ctx, "missing target."); return null; }
            if (token.Type == JTokenType.String)
            {
                var r = ParseRef(token, ctx, scope);
                return r != null ? new Selector(r) : null;
            }
            // Any non-string token goes to the predicate parser, which reports numbers and arrays
            // as "predicate must be an object."
            var p = ParsePredicate(token, ctx, scope);
            return p != null ? new Selector(p) : null;
        }

        private Expr ParseExpr(JToken token, DataContext ctx, Scope scope)
        {
            // Expressions are integer literals or one-key objects ({"const"}, {"count"}, {"add"},
            // {"mul"}, {"sub"}), plus the two-key stat form; a missing token is an error.
            if (token == null) { _errors.Add(ctx, "missing expression."); return null; }
            // A bare integer is shorthand for {"const": n}, so 3 and {"const": 3} parse alike.
            if (token.Type == JTokenType.Integer) return new ConstExpr((int)(long)token);
            // No string is a valid expression; the message also names unresolved placeholders,
            // since those arrive as strings.
            if (token.Type == JTokenType.String)
            {
                _errors.Add(ctx, $"unresolved placeholder or invalid expression '{(string)token}'.");
                return null;
            }
            if (!(token is JObject o)) { _errors.Add(ctx, "expression must be a number or an object."); return null; }

            // {"stat": "X", "of": <ref>}
            if (o["stat"] != null)
            {
                // {"stat":"Rank","of":"self"} becomes StatExpr(Rank, Self). When "stat" is
                // present, keys other than "stat" and "of" are not checked, which is why this form
                // sits before the one-key rule.
                var sj = o["stat"];
                if (sj.Type != JTokenType.String || !JsonRead.TryParseEnumName<StatName>((string)sj, true, out var stat))
                {
                    _errors.Add(ctx, $"unknown stat '{sj}'.", ".stat");
                    return null;
                }
                var of = ParseRef(o["of"], ctx.Dot("of"), scope);
                return of != null ? new StatExpr(stat, of) : null;
            }
            // Every other form must have exactly one key, so {"const":1,"count":{}} is rejected
            // rather than silently picking one.
            if (o.Count != 1)
            {
                _errors.Add(ctx, "expression object must have exactly one key.");
                return null;
            }
            var prop = o.Properties().First();
            if (!EffectVocabulary.ExpressionKeys.Contains(prop.Name))
            {
                _errors.Add(ctx, $"unknown expression '{prop.Name}'.", DataPath.Prop(prop.Name));
                return null;
            }
            switch (prop.Name)
            {
                case "const":
                    if (prop.Value.Type != JTokenType.Integer)
                    {
                        _errors.Add(ctx, "'const' must be an integer.", ".const");
                        return null;
                    }
                    return new ConstExpr((int)(long)prop.Value);
                case "count":
                    {
                        var pred = ParsePredicate(prop.Value, ctx.Sub("count"), scope);
                        return pred != null ? new CountExpr(pred) : null;
                    }
                case "add":
                case "mul":
                    {
                        // An empty or non-array operand list is rejected. Otherwise each item is
                        // parsed, so every bad item is reported, and a single failure makes the
                        // whole expression null.
                        if (!(prop.Value is JArray arr) || arr.Count == 0)
                        {
                            _errors.Add(ctx, $"'{prop.Name}' needs a non-empty array.", DataPath.Prop(prop.Name));
                            return null;
                        }
                        var items = arr.Select((t, i) => ParseExpr(t, ctx.Index(prop.Name, i), scope)).ToList();
                        if (items.Any(x => x == null)) return null;
                        return prop.Name == "add" ? (Expr)new AddExpr(items) : new MulExpr(items);
                    }
                case "sub":
                    {
                        // The two operands keep their array order as left and right: {"sub":[5,2]}
                        // becomes SubExpr(Const 5, Const 2).
                        if (!(prop.Value is JArray arr) || arr.Count != 2)
                        {
                            _errors.Add(ctx, "'sub' needs exactly two expressions.", ".sub");
                            return null;
                        }
                        var l = ParseExpr(arr[0], ctx.Index("sub", 0), scope);
                        var r = ParseExpr(arr[1], ctx.Index("sub", 1), scope);
                        return l != null && r != null ? new SubExpr(l, r) : null;
                    }
                default:
                    // Guards against a key listed in EffectVocabulary.ExpressionKeys that has no
                    // case here.
                    throw new InvalidOperationException($"Expression key '{prop.Name}' is in EffectVocabulary.ExpressionKeys but not handled by the parser.");
            }
        }

        // ---------------- predicates ----------------

        private Predicate ParsePredicate(JToken token, DataContext ctx, Scope scope)
        {
            // Each key of the object is one condition, and they are combined by conjunction. There
            // is no error snapshot here, so a partly failed predicate is returned and the
            // enclosing effect, target, action or continuous spec discards it through its own
            // count check.
            if (!(token is JObject o)) { _errors.Add(ctx, "predicate must be an object."); return null; }
            var parts = new List<Predicate>();
            foreach (var prop in o.Properties())
            {
                var p = ParsePredicateKey(prop, o, ctx, scope);
                if (p != null) parts.Add(p);
            }
            // A single surviving part is returned unwrapped. Several parts, or none (an empty
            // object or all keys failed), are wrapped in AndPred: {"frontLine":true,"active":true}
            // gives AndPred[FrontLine, Active].
            return parts.Count == 1 ? parts[0] : new AndPred(parts);
        }

        private Predicate ParsePredicateKey(JProperty prop, JObject owner, DataContext ctx, Scope scope)
        {
            var v = prop.Value;
            var pctx = ctx.Dot(prop.Name);
            // Unknown keys are reported and skipped, and the other keys of the same object are
            // still parsed.
            if (!EffectVocabulary.PredicateKeys.Contains(prop.Name))
            {
                _errors.Add(ctx, $"unknown predicate '{prop.Name}'.", DataPath.Prop(prop.Name));
                return null;
            }
            switch (prop.Name)
            {
                case "and":
                case "or":
                    {
                        if (!(v is JArray arr)) { _errors.Add(pctx, "must be an array."); return null; }
                        // Failed sub-predicates are filtered out instead of failing the list;
                        // their errors are already recorded, which discards the enclosing
                        // construct.
                        var subs = arr.Select((t, i) => ParsePredicate(t, pctx.At(i), scope)).Where(x => x != null).ToList();
                        return prop.Name == "and" ? (Predicate)new AndPred(subs) : new OrPred(subs);
                    }
                case "not":
                    {
                        var inner = ParsePredicate(v, pctx, scope);
                        return inner != null ? new NotPred(inner) : null;
                    }
                case "controller":
                    // The value must name a PlayerRef; anything else gets the message for 'you' or
                    // 'opponent'.
                    if (v.Type == JTokenType.String && JsonRead.TryParseEnumName<PlayerRef>((string)v, true, out var pr))
                        return new ControllerPred(pr);
                    _errors.Add(pctx, "must be 'you' or 'opponent'.");
                    return null;
                case "type":
                    if (v.Type == JTokenType.String && JsonRead.TryParseEnumName<CardType>((string)v, out var ct))
                        return new TypePred(ct);
                    _errors.Add(pctx, $"unknown card type '{v}'.");
                    return null;
                case "attribute":
                    if (v.Type == JTokenType.String && JsonRead.TryParseEnumName<CardAttribute>((string)v, out var at))
                        return new AttributePred(at);
                    _errors.Add(pctx, $"unknown attribute '{v}'.");
                    return null;
                // Boolean flags: true keeps the predicate and false negates it, so {"frontLine":
                // false} becomes NotPred(FrontLinePred).
                case "isLeader": return Flag(v, pctx, new IsLeaderPred());
                case "frontLine": return Flag(v, pctx, new FrontLinePred());
                case "active": return Flag(v, pctx, new ActivePred());
                case "captured": return Flag(v, pctx, new CapturedPred());
                case "hasNoCapturedUnderlings": return Flag(v, pctx, new HasNoCapturedUnderlingsPred());
                case "validAttackTarget": return Flag(v, pctx, new ValidAttackTargetPred());
                case "lineAtLeast":
                    // Only a literal integer is accepted here, unlike the rank keys, which take
                    // full expressions.
                    if (v.Type == JTokenType.Integer) return new LineAtLeastPred((int)(long)v);
                    _errors.Add(pctx, "must be an integer.");
                    return null;
                // The rank keys share one parser and differ only in the operator: {"rankAtMost":
                // 3} becomes RankPred(LessOrEqual, Const 3), and the value may also be a stat or
                // count expression.
                case "rankAtMost": return RankKey(v, pctx, scope, CompareOp.LessOrEqual);
                case "rankAtLeast": return RankKey(v, pctx, scope, CompareOp.GreaterOrEqual);
                case "rankEquals": return RankKey(v, pctx, scope, CompareOp.Equal);
                case "rankLessThan": return RankKey(v, pctx, scope, CompareOp.Less);
                // Each relation key takes one reference string, checked against the scope, and
                // wraps it in its own predicate type.
                case "attributeSameAs": return RefKey(v, pctx, scope, r => new AttributeSameAsPred(r));
                case "attributeOppositeOf": return RefKey(v, pctx, scope, r => new AttributeOppositeOfPred(r));
                case "underlingOf": return RefKey(v, pctx, scope, r => new UnderlingOfPred(r));
                case "directUnderlingOf": return RefKey(v, pctx, scope, r => new DirectUnderlingOfPred(r));
                case "sameDirectSuperiorAs": return RefKey(v, pctx, scope, r => new SameDirectSuperiorAsPred(r));
                case "superiorOf": return RefKey(v, pctx, scope, r => new SuperiorOfPred(r));
                case "notRef": return RefKey(v, pctx, scope, r => new NotRefPred(r));
                case "topOfCascadeTargets": return RefKey(v, pctx, scope, r => new TopOfCascadeTargetsPred(r));
                case "compare":
                    {
                        if (!(v is JObject c)) { _errors.Add(pctx, "must be an object."); return null; }
                        // All three parts are parsed even if one fails, so every problem in the
                        // comparison is reported together.
                        var l = ParseExpr(c["left"], pctx.Dot("left"), scope);
                        var r = ParseExpr(c["right"], pctx.Dot("right"), scope);
                        var op = ParseOp(c["op"], pctx);
                        return l != null && r != null && op != null ? new ComparePred(l, op.Value, r) : null;
                    }
                case "self":
                    {
                        // Shorthand for "on" with ref "self": {"self":{"frontLine":true}} tests
                        // the effect's own card, not the candidate.
                        var inner = ParsePredicate(v, pctx, scope);
                        return inner != null ? new OnRefPred(new EffectRef(RefKind.Self), inner) : null;
                    }
                case "on":
                    {
                        if (!(v is JObject c2)) { _errors.Add(pctx, "must be an object with 'ref' and 'is'."); return null; }
                        // {"on":{"ref":"t:a","is":{...}}} applies the inner predicate to the
                        // referenced object; both ref and is are required.
                        var r = ParseRef(c2["ref"], pctx.Dot("ref"), scope);
                        var inner = ParsePredicate(c2["is"], pctx.Dot("is"), scope);
                        return r != null && inner != null ? new OnRefPred(r, inner) : null;
                    }
                default:
                    throw new InvalidOperationException($"Predicate key '{prop.Name}' is in EffectVocabulary.PredicateKeys but not handled by the parser.");
            }
        }

        /// <summary>
        /// Any non-boolean, including strings like "true", is rejected.
        /// </summary>
        private Predicate Flag(JToken v, DataContext ctx, Predicate p)
        {
            if (v.Type != JTokenType.Boolean) { _errors.Add(ctx, "must be true or false."); return null; }
            return (bool)v ? p : new NotPred(p);
        }

        /// <summary>
        /// The rank bound is a full expression, so it can depend on targets or counts as well as
        /// literals.
        /// </summary>
        private Predicate RankKey(JToken v, DataContext ctx, Scope scope, CompareOp op)
        {
            var e = ParseExpr(v, ctx, scope);
            return e != null ? new RankPred(op, e) : null;
        }

        /// <summary>
        /// The factory runs only for a valid reference, so no predicate is built around a null ref.
        /// </summary>
        private Predicate RefKey(JToken v, DataContext ctx, Scope scope, Func<EffectRef, Predicate> make)
        {
            var r = ParseRef(v, ctx, scope);
            return r != null ? make(r) : null;
        }

        /// <summary>
        /// A missing or non-string op turns into a null switch value, matches no case, and falls
        /// through to the error.
        /// </summary>
        private CompareOp? ParseOp(JToken token, DataContext ctx)
        {
            switch (token != null && token.Type == JTokenType.String ? (string)token : null)
            {
                case "<": return CompareOp.Less;
                case "<=": return CompareOp.LessOrEqual;
                case "=": return CompareOp.Equal;
                case ">=": return CompareOp.GreaterOrEqual;
                case ">": return CompareOp.Greater;
            }
            _errors.Add(ctx, "'op' must be one of < <= = >= >.", ".op");
            return null;
        }

        // ---------------- actions ----------------

        private List<ActionSpec> ParseActions(JToken token, DataContext ctx, Scope scope, string idPrefix)
        {
            // Always returns a list, never null. Bad input records an error and returns what was
            // collected, and the enclosing effect or action is then discarded through its count
            // check.
            var list = new List<ActionSpec>();
            // Action lists cannot be strings; one arriving here is reported as an unresolved
            // placeholder.
            if (token.Type == JTokenType.String)
            {
                _errors.Add(ctx, $"unresolved placeholder '{(string)token}'.");
                return list;
            }
            if (!(token is JArray arr)) { _errors.Add(ctx, "must be an array of actions."); return list; }
            for (int i = 0; i < arr.Count; i++)
            {
                // Ids extend the prefix by position: "c1#effects[0].resolve" yields
                // "c1#effects[0].resolve[1]", and a nested If adds ".then[0]" or ".else[0]".
                var a = ParseAction(arr[i], ctx.At(i), scope, $"{idPrefix}[{i}]");
                if (a != null) list.Add(a);
            }
            return list;
        }

        /// <summary>
        /// Returns null when the action name is missing or unknown, or when any of its fields
        /// fails. The constructors below may receive null parts, but such an action is never
        /// returned.
        /// </summary>
        private ActionSpec ParseAction(JToken token, DataContext ctx, Scope scope, string id)
        {
            if (!(token is JObject o)) { _errors.Add(ctx, "action must be an object."); return null; }
            var name = JsonRead.ReadString(o, "action", ctx, _errors, true);
            if (name == null) return null;
            // Snapshot taken after reading the name, and covering every nested selector,
            // expression and keyword expansion below.
            int before = _errors.Count;
            if (!EffectVocabulary.Actions.Contains(name))
            {
                _errors.Add(ctx, $"unknown action '{name}'.", ".action");
                return null;
            }
            ActionSpec action;
            switch (name)
            {
                case "DealDamage":
                    // Target and amount are required, since ParseSelector and ParseExpr report a
                    // missing token; isAttack defaults to false.
                    action = new DealDamageAction(
                        ParseSelector(o["target"], ctx.Dot("target"), scope),
                        ParseExpr(o["amount"], ctx.Dot("amount"), scope),
                        JsonRead.ReadBool(o, "isAttack", ctx, _errors, false) ?? false);
                    break;
                case "Heal":
                    action = new HealAction(
                        ParseSelector(o["target"], ctx.Dot("target"), scope),
                        ParseExpr(o["amount"], ctx.Dot("amount"), scope));
                    break;
                case "PayHp":
                    action = new PayHpAction(
                        ParseRef(o["who"], ctx.Dot("who"), scope),
                        ParseExpr(o["amount"], ctx.Dot("amount"), scope));
                    break;
                case "GainStats":
                    action = new GainStatsAction(
                        ParseSelector(o["target"], ctx.Dot("target"), scope),
                        ParseStats(o["stats"], ctx.Dot("stats"), scope),
                        ParseDuration(o, ctx, EffectDuration.WhileOnField));
                    break;
                case "GrantKeyword":
                    {
                        // The granted keyword is expanded as if on a Soul card, with its own fresh
                        // scope, so the template cannot use this effect's targets or
                        // card-type-specific refs. Its effect ids start from this action's id.
                        var kwName = JsonRead.ReadString(o, "keyword", ctx, _errors, true);
                        var parameters = JsonRead.ReadObject(o, "params", ctx, _errors, false) ?? new JObject();
                        List<EffectDefinition> nested = null;
                        if (kwName != null)
                            nested = ExpandKeyword(kwName, parameters, id, ctx, CardType.Soul);
                        action = new GrantKeywordAction(
                            ParseSelector(o["target"], ctx.Dot("target"), scope), kwName, nested,
                            ParseDuration(o, ctx, EffectDuration.WhileOnField));
                        break;
                    }
                case "GrantEffect":
                    {
                        // The embedded effect is parsed as a Soul card's effect with a fresh scope
                        // and is registered under "<action id>.effect". A missing "effect" is
                        // reported as not being an object.
                        var eff = ParseEffect(o["effect"], id + ".effect", ctx.Dot("effect"), CardType.Soul, null);
                        action = new GrantEffectAction(
                            ParseSelector(o["target"], ctx.Dot("target"), scope), eff,
                            ParseDuration(o, ctx, EffectDuration.WhileOnField));
                        break;
                    }
                case "AddRestriction":
                    action = new AddRestrictionAction(
                        ParseSelector(o["target"], ctx.Dot("target"), scope),
                        ParseRestriction(o["restriction"], ctx.Dot("restriction")),
                        ParseDuration(o, ctx, EffectDuration.WhileOnField));
                    break;
                case "SpotEffect":
                    {
                        var spotName = JsonRead.ReadString(o, "spot", ctx, _errors, true);
                        // "spot" must name a target declared earlier in this effect with kind
                        // SoulSpot; an undeclared name and a wrong kind give the same error.
                        if (spotName != null && (!scope.Targets.TryGetValue(spotName, out var tk) || tk != TargetSpecKind.SoulSpot))
                            _errors.Add(ctx, "'spot' must name a declared SoulSpot target.", ".spot");
                        var kwName = JsonRead.ReadString(o, "keyword", ctx, _errors, true);
                        var parameters = JsonRead.ReadObject(o, "params", ctx, _errors, false) ?? new JObject();
                        List<EffectDefinition> nested = null;
                        if (kwName != null)
                            nested = ExpandKeyword(kwName, parameters, id, ctx, CardType.Soul);
                        // Unlike the other granting actions, SpotEffect has no implicit duration:
                        // a missing "duration" is an error, so the ThisTurn fallback never
                        // produces a kept action.
                        if (o["duration"] == null) _errors.Add(ctx, "SpotEffect requires a duration.");
                        action = new SpotEffectAction(spotName, kwName, nested,
                            ParseDuration(o, ctx, EffectDuration.ThisTurn));
                        break;
                    }
                case "Draw":
                    // An absent "player" means You, without an error; count is required.
                    action = new DrawAction(ParsePlayer(o["player"], ctx), ParseExpr(o["count"], ctx.Dot("count"), scope));
                    break;
                case "Discard":
                    action = new DiscardAction(ParsePlayer(o["player"], ctx), ParseExpr(o["count"], ctx.Dot("count"), scope),
                        o["filter"] != null ? ParsePredicate(o["filter"], ctx.Dot("filter"), scope) : null);
                    break;
                case "Enlist":
                    // Enlist requires a filter, since a missing one is reported as a non-object
                    // predicate, while an absent count becomes the constant 1.
                    action = new EnlistAction(ParsePredicate(o["filter"], ctx.Dot("filter"), scope),
                        o["count"] != null ? ParseExpr(o["count"], ctx.Dot("count"), scope) : new ConstExpr(1));
                    break;
                case "LookAtTop":
                    action = new LookAtTopAction(ParseExpr(o["count"], ctx.Dot("count"), scope),
                        ParseExpr(o["toHand"], ctx.Dot("toHand"), scope));
                    break;
                case "Retract":
                    action = new RetractAction(ParseSelector(o["target"], ctx.Dot("target"), scope));
                    break;
                case "Teleport":
                    action = new TeleportAction(ParseSelector(o["target"], ctx.Dot("target"), scope));
                    break;
                case "Exile":
                    action = new ExileAction(ParseSelector(o["target"], ctx.Dot("target"), scope));
                    break;
                case "Capture":
                    action = new CaptureAction(ParseSelector(o["target"], ctx.Dot("target"), scope));
                    break;
                case "Negate":
                    {
                        var what = JsonRead.ReadString(o, "what", ctx, _errors, true);
                        // "what" is required, and "triggeringEffect" is the only value accepted;
                        // NegateAction itself carries no fields.
                        if (what != null && what != "triggeringEffect")
                            _errors.Add(ctx, "Negate only supports what = 'triggeringEffect'.", ".what");
                        action = new NegateAction();
                        break;
                    }
                case "Battle":
                    // Attacker and target are single references, not selectors, so a predicate
                    // object is rejected; countsAsAttack defaults to false.
                    action = new BattleAction(ParseRef(o["attacker"], ctx.Dot("attacker"), scope),
                        ParseRef(o["target"], ctx.Dot("target"), scope),
                        JsonRead.ReadBool(o, "countsAsAttack", ctx, _errors, false) ?? false);
                    break;
                case "If":
                    {
                        // The condition is required. Missing then or else branches become empty
                        // lists, and nested branches are parsed with the same scope as the
                        // enclosing effect.
                        var cond = ParsePredicate(o["condition"], ctx.Dot("condition"), scope);
                        var then = o["then"] != null ? ParseActions(o["then"], ctx.Dot("then"), scope, id + ".then") : new List<ActionSpec>();
                        var el = o["else"] != null ? ParseActions(o["else"], ctx.Dot("else"), scope, id + ".else") : new List<ActionSpec>();
                        action = new IfAction(cond, then, el);
                        break;
                    }
                case "Custom":
                    {
                        // Only the key is validated; the params object is passed through
                        // unchecked, defaulting to an empty object.
                        var key = JsonRead.ReadString(o, "key", ctx, _errors, true);
                        var parameters = JsonRead.ReadObject(o, "params", ctx, _errors, false) ?? new JObject();
                        action = new CustomAction(key, parameters);
                        break;
                    }
                default:
                    throw new InvalidOperationException($"Action '{name}' is in EffectVocabulary.Actions but not handled by the parser.");
            }
            return _errors.Count > before ? null : action;
        }

        /// <summary>
        /// Unknown stat keys are reported but the known ones are still parsed. Absent atk, def or
        /// hp stay null, so {} yields a spec with all three null.
        /// </summary>
        private StatsSpec ParseStats(JToken token, DataContext ctx, Scope scope)
        {
            if (!(token is JObject o)) { _errors.Add(ctx, "stats must be an object."); return null; }
            foreach (var prop in o.Properties())
                if (!EffectVocabulary.StatKeys.Contains(prop.Name))
                    _errors.Add(ctx, $"unknown stat '{prop.Name}'.", DataPath.Prop(prop.Name));
            // Each present stat is parsed as a full expression, for example
            // {"atk":{"count":{...}}}.
            Expr Get(string n) => o[n] != null ? ParseExpr(o[n], ctx.Dot(n), scope) : null;
            return new StatsSpec(Get("atk"), Get("def"), Get("hp"));
        }

        /// <summary>
        /// Unknown keys are reported, and both flags default to false when absent.
        /// </summary>
        private RestrictionSpec ParseRestriction(JToken token, DataContext ctx)
        {
            if (!(token is JObject o)) { _errors.Add(ctx, "restriction must be an object."); return null; }
            foreach (var prop in o.Properties())
                if (!EffectVocabulary.RestrictionKeys.Contains(prop.Name))
                    _errors.Add(ctx, $"unknown restriction '{prop.Name}'.", DataPath.Prop(prop.Name));
            return new RestrictionSpec(
                JsonRead.ReadBool(o, "cannotAttack", ctx, _errors, false) ?? false,
                JsonRead.ReadBool(o, "cannotRecruitUnderlings", ctx, _errors, false) ?? false);
        }

        /// <summary>
        /// An absent duration silently gives the caller's fallback. An unknown one records an error
        /// and also returns the fallback, but that error discards the enclosing action.
        /// </summary>
        private EffectDuration ParseDuration(JObject o, DataContext ctx, EffectDuration fallback)
        {
            var text = JsonRead.ReadString(o, "duration", ctx, _errors, false);
            if (text == null) return fallback;
            if (!JsonRead.TryParseEnumName<EffectDuration>(text, out var d))
            {
                _errors.Add(ctx, $"unknown duration '{text}'.", ".duration");
                return fallback;
            }
            return d;
        }

        /// <summary>
        /// An absent value means You. The field argument only changes the error path, which lets
        /// immunity report "from" with the same parser.
        /// </summary>
        private PlayerRef ParsePlayer(JToken token, DataContext ctx, string field = "player")
        {
            if (token == null) return PlayerRef.You;
            if (token.Type == JTokenType.String && JsonRead.TryParseEnumName<PlayerRef>((string)token, true, out var p)) return p;
            _errors.Add(ctx, "'player' must be 'you' or 'opponent'.", DataPath.Prop(field));
            return PlayerRef.You;
        }

        // ---------------- continuous effects ----------------

        private ContinuousSpec ParseContinuous(JToken token, DataContext ctx, Scope scope, string id)
        {
            // Returns null on any error inside the spec. "to" is required, "while" is optional,
            // and "modify" must hold exactly one known modification.
            if (!(token is JObject o)) { _errors.Add(ctx, "must be an object."); return null; }
            int before = _errors.Count;
            var to = ParseSelector(o["to"], ctx.Dot("to"), scope);
            var when = o["while"] != null ? ParsePredicate(o["while"], ctx.Dot("while"), scope) : null;
            // Only one of the seven modification slots below is meant to be filled, keyed by the
            // single property of "modify".
            var mod = JsonRead.ReadObject(o, "modify", ctx, _errors, true);
            StatsSpec stats = null; GrantedKeywordSpec keyword = null; AttackRuleSpec attackRule = null;
            RestrictionSpec restriction = null; TauntSpec taunt = null; ImmunitySpec immunity = null; NegateSpec negate = null;
            if (mod != null)
            {
                // A count other than one is reported, but the loop still validates every entry so
                // all of their errors surface together.
                if (mod.Count != 1)
                    _errors.Add(ctx.Dot("modify"), "must contain exactly one modification.");
                foreach (var prop in mod.Properties())
                {
                    var mctx = ctx.Dot("modify").Dot(prop.Name);
                    if (!EffectVocabulary.ModifyKinds.Contains(prop.Name))
                    {
                        _errors.Add(mctx, $"unknown modification '{prop.Name}'.");
                        continue;
                    }
                    switch (prop.Name)
                    {
                        case "stats":
                            // Stats are parsed first and then checked for reads of atk, def or hp;
                            // Rank reads and counts pass.
                            stats = ParseStats(prop.Value, mctx, scope);
                            // Continuous stat expressions cannot read atk/def/hp (no recursion), so that
                            // "while" forcings and immunity computations cannot loop once multiple coexist.
                            if (stats != null && new[] { stats.Atk, stats.Def, stats.Hp }.Any(UsesVolatileStat))
                                _errors.Add(mctx, "continuous stat expressions may not read atk/def/hp (would recurse).");
                            break;
                        case "grantKeyword":
                            if (!(prop.Value is JObject gk)) { _errors.Add(mctx, "must be an object."); break; }
                            var kwName = JsonRead.ReadString(gk, "keyword", mctx, _errors, true);
                            var parameters = JsonRead.ReadObject(gk, "params", mctx, _errors, false) ?? new JObject();
                            // The keyword is expanded as for a Soul card under this continuous
                            // spec's id. A failed expansion leaves keyword null, and its recorded
                            // errors discard the spec.
                            var nested = kwName != null ? ExpandKeyword(kwName, parameters, id, mctx, CardType.Soul) : null;
                            keyword = nested != null ? new GrantedKeywordSpec(kwName, nested) : null;
                            break;
                        case "attackRule":
                            if (!(prop.Value is JObject ar)) { _errors.Add(mctx, "must be an object."); break; }
                            // attacksPerCombat stays null when absent, while both booleans default
                            // to false.
                            attackRule = new AttackRuleSpec(
                                JsonRead.ReadInt(ar, "attacksPerCombat", mctx, _errors, false),
                                JsonRead.ReadBool(ar, "ignoreTargetDef", mctx, _errors, false) ?? false,
                                JsonRead.ReadBool(ar, "canAttackFromSecondLine", mctx, _errors, false) ?? false);
                            break;
                        case "restriction":
                            restriction = ParseRestriction(prop.Value, mctx);
                            break;
                        case "negate":
                            if (!(prop.Value is JObject nq)) { _errors.Add(mctx, "must be an object with 'of'."); break; }
                            // "of" is a required predicate; a missing one is reported as a
                            // non-object predicate.
                            var of = ParsePredicate(nq["of"], mctx.Dot("of"), scope);
                            negate = of != null ? new NegateSpec(of) : null;
                            break;
                        case "tauntProtection":
                            if (!(prop.Value is JObject tp)) { _errors.Add(mctx, "must be an object."); break; }
                            // Both radius and exceptTauntRankAtLeast are required, because a
                            // missing token makes each parser record an error.
                            var radius = ParsePredicate(tp["radius"], mctx.Dot("radius"), scope);
                            var except = ParseExpr(tp["exceptTauntRankAtLeast"], mctx.Dot("exceptTauntRankAtLeast"), scope);
                            taunt = new TauntSpec(radius, except);
                            break;
                        case "immunity":
                            if (!(prop.Value is JObject im)) { _errors.Add(mctx, "must be an object."); break; }
                            // "from" defaults to You. Each entry in "kinds" must be a known
                            // ImmunityKind string and is reported by its index otherwise, and
                            // maxSourceRank is a required expression.
                            var from = ParsePlayer(im["from"], mctx, "from");
                            var kinds = new List<ImmunityKind>();
                            if (im["kinds"] is JArray karr)
                            {
                                for (int i = 0; i < karr.Count; i++)
                                {
                                    if (karr[i].Type == JTokenType.String && JsonRead.TryParseEnumName<ImmunityKind>((string)karr[i], out var k))
                                        kinds.Add(k);
                                    else
                                        _errors.Add(mctx, $"unknown immunity kind '{karr[i]}'.", $".kinds[{i}]");
                                }
                            }
                            else _errors.Add(mctx, "'kinds' must be an array.", ".kinds");
                            immunity = new ImmunitySpec(from, kinds, ParseExpr(im["maxSourceRank"], mctx.Dot("maxSourceRank"), scope));
                            break;
                        default:
                            throw new InvalidOperationException($"Modify kind '{prop.Name}' is in EffectVocabulary.ModifyKinds but not handled by the parser.");
                    }
                }
            }
            // The snapshot covers every modification branch and the to and while parts, so any
            // failure yields null and the enclosing effect is discarded too.
            return _errors.Count > before ? null
                : new ContinuousSpec(to, when, stats, keyword, attackRule, restriction, taunt, immunity, negate);
        }

        /// <summary>True if the expression reads a volatile (recomputed) stat, i.e. any stat other than Rank.
        /// {"stat":"Rank","of":...} is deterministic and allowed (Economy.md §6.2).</summary>
        private static bool UsesVolatileStat(Expr e)
        {
            // Walks the expression tree:
            // {"add":[{"stat":"Rank","of":"self"},{"stat":"Atk","of":"t:a"}]} returns true because
            // of the Atk read. Constants and counts return false, and a count's predicate is not
            // inspected.
            switch (e)
            {
                case null: return false;
                case StatExpr s: return s.Stat != StatName.Rank;
                case AddExpr a: return a.Items.Any(UsesVolatileStat);
                case MulExpr m: return m.Items.Any(UsesVolatileStat);
                case SubExpr s: return UsesVolatileStat(s.Left) || UsesVolatileStat(s.Right);
            }
            return false;
        }

        /// <summary>
        /// Per-effect context for reference checks: the card type the effect is parsed under, its
        /// trigger (null if untriggered), and targets in declaration order as they are accepted.
        /// </summary>
        private sealed class Scope
        {
            public CardType CardType;
            public TriggerEvent? Trigger;
            /// <summary>
            /// Maps each declared target name to its kind, compared ordinally; soulOn refs and
            /// SpotEffect use the kind to require SoulSpot targets.
            /// </summary>
            public Dictionary<string, TargetSpecKind> Targets = new Dictionary<string, TargetSpecKind>(StringComparer.Ordinal);
        }
    }
}
