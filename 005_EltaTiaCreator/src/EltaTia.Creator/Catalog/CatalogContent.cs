/*
 * Builds the creator's block catalog: one flat list of block specs for the card skeleton, effects,
 * triggers, limits, target definitions, actions, predicates, expressions, references, continuous
 * modifications and keyword blocks. Build is the only public entry point; it calls the private
 * factory methods in a fixed order and appends what they return, so that order is also the order
 * of the list. It then sets each spec's TextTemplate through CatalogTextTemplates.For. Small
 * helpers such as Field, Required, Optional, Keyed, Action, Ref and Prefix wrap the FieldSpec and
 * BlockSpec constructors, so each block reads as a name, a shape, its fields with JSON defaults
 * and choice lists, and the named conditions it requires. The static string arrays below are the
 * shared choice lists.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Catalog
{
    // The block vocabulary: wrapped predicates, flat-key expressions, "{stat, of}" stat refs,
    // actions with their defaults, the reference set, and the continuous modifications.
    internal static class CatalogContent
    {
        /// <summary>
        /// Choice list for the card "type" field and the "type" predicate; both use this same
        /// array, so editing it changes both.
        /// </summary>
        private static readonly string[] CardTypes = { "Soul", "Event", "Armament", "Ambush", "Realm" };
        private static readonly string[] Attributes = { "Light", "Dark" };
        /// <summary>
        /// Effect kinds; EffectBlock maps each of these strings to its own "Kind…Allowed"
        /// requirement, so a new kind here also needs an entry in that mapping.
        /// </summary>
        private static readonly string[] EffectKinds = { "Activated", "Static", "Timing", "Instant" };
        private static readonly string[] TargetKinds = { "Soul", "CapturedSoul", "SoulSpot", "Realm" };
        /// <summary>
        /// Used only by the TargetSpec "side" field, which has no default.
        /// </summary>
        private static readonly string[] Sides = { "Any", "Own", "Opponent" };
        /// <summary>
        /// Shared by the optional duration field on several actions and by the required duration of
        /// SpotEffect, which defaults to the first entry.
        /// </summary>
        private static readonly string[] Durations =
        {
            "ThisTurn", "UntilEndOfOpponentsNextTurn", "WhileOnField", "WhileSourceActive"
        };
        private static readonly string[] ImmunityKinds = { "Targeting", "Static", "Instant" };
        /// <summary>
        /// Names an expression may read through the "stat"/"of" block; this list is wider than
        /// StatKeys, which only keys the stat-change objects.
        /// </summary>
        private static readonly string[] StatNames = { "atk", "def", "hp", "maxHp", "currentHp", "rank" };
        private static readonly string[] CompareOps = { "<", "<=", "=", ">=", ">" };
        private static readonly string[] Players = { "you", "opponent" };
        /// <summary>
        /// Keys allowed inside stats objects: the card's own stats, GainStats and the stats
        /// modification.
        /// </summary>
        private static readonly string[] StatKeys = { "atk", "def", "hp" };
        /// <summary>
        /// Restriction keys shared by the AddRestriction action and the restriction modification,
        /// so both offer the same options.
        /// </summary>
        private static readonly string[] RestrictionKeys = { "cannotAttack", "cannotRecruitUnderlings" };
        /// <summary>
        /// Value types a keyword parameter can declare; KeywordParam defaults to "expr" with a
        /// default value of 10.
        /// </summary>
        private static readonly string[] ParamTypes =
        {
            "expr", "predicate", "actions", "targets", "stats", "list"
        };

        /// <summary>
        /// One constant serves as both the offered label and the key in choiceRequires, so the
        /// label and its "CardIsSoul" condition cannot drift apart.
        /// </summary>
        private const string LeaderLabel = "Leader";

        // ---- JSON helpers ----

        private static JToken J(string json) => JToken.Parse(json);

        /// <summary>
        /// Forwards every argument positionally to the FieldSpec constructor; callers usually set
        /// only the optional ones they need, by name.
        /// </summary>
        private static FieldSpec Field(string name, FieldType type, bool required, JToken @default = null,
            IEnumerable<string> choices = null, Dictionary<string, string> choiceRequires = null, int? step = null,
            int? min = null, int? max = null, string visibleWhen = null, bool flattened = false)
            => new FieldSpec(name, type, required, @default, choices, choiceRequires, step, min, max, visibleWhen, flattened);

        /// <summary>
        /// Marks the field required and always takes a default, so a new block comes with a value
        /// already filled in.
        /// </summary>
        private static FieldSpec Required(string name, FieldType type, JToken @default,
            IEnumerable<string> choices = null, string visibleWhen = null)
            => Field(name, type, true, @default, choices, visibleWhen: visibleWhen);

        /// <summary>
        /// Optional fields carry no default, choices or bounds; only a visibility condition can be
        /// given.
        /// </summary>
        private static FieldSpec Optional(string name, FieldType type, string visibleWhen = null)
            => Field(name, type, false, visibleWhen: visibleWhen);

        /// <summary>
        /// Each read parses a new token, so no two fields hold the same instance. The single-quoted
        /// JSON used in this file is accepted by Newtonsoft's parser.
        /// </summary>
        private static JToken RankOfSelf => J("{ 'stat': 'rank', 'of': 'self' }");

        /// <summary>
        /// The list is built in full before templates are set, so any spec added after the loop
        /// below would have no TextTemplate.
        /// </summary>
        public static List<BlockSpec> Build()
        {
            var blocks = new List<BlockSpec>();
            blocks.Add(CardBlock());
            blocks.Add(EffectBlock());
            // Triggers, Actions and the other iterator methods are lazy; AddRange enumerates them
            // here, creating their specs at this point.
            blocks.AddRange(Triggers());
            // perTurn defaults to 1 and perGame has no default; both have a minimum of 1, so a
            // limit of zero cannot be authored.
            blocks.Add(new BlockSpec(BlockCategory.Limits, "Limits", BlockShape.Object, null,
                new[] { Field("perTurn", FieldType.Integer, false, J("1"), min: 1),
                        Field("perGame", FieldType.Integer, false, min: 1) }));
            // TargetSpec is a definition, not an action: cost/resolution is where it appears.
            blocks.Add(new BlockSpec(BlockCategory.TargetSpec, "TargetSpec", BlockShape.Object, null, new[]
            {
                Required("name", FieldType.Text, "t"),
                Required("kind", FieldType.Choice, "Soul", TargetKinds),
                Field("side", FieldType.Choice, false, choices: Sides),
                Optional("anyLine", FieldType.Bool),
                Optional("filter", FieldType.Predicate)
            }));
            blocks.AddRange(Actions());
            blocks.AddRange(Predicates());
            blocks.AddRange(Expressions());
            blocks.AddRange(References());
            // The Continuous block's "to" default, "self", also relies on the implicit
            // string-to-JToken conversion.
            blocks.Add(new BlockSpec(BlockCategory.Continuous, "Continuous", BlockShape.Object, null, new[]
            {
                Required("to", FieldType.Selector, "self"),
                Optional("while", FieldType.Predicate),
                Required("modify", FieldType.ModifyKind, J("{ 'stats': { 'atk': 10 } }"))
            }));
            blocks.AddRange(Modifications());
            blocks.AddRange(Keywords());
            // Every spec gets its template from its final settings, including the requirements set
            // by the factories.
            foreach (var spec in blocks)
                spec.TextTemplate = CatalogTextTemplates.For(spec);
            return blocks;
        }

        // ---- Skeleton ----

        private static BlockSpec CardBlock()
        {
            // Defaults give a ready-to-edit card: a Light Soul with rank 0, atk 0, def 0 and hp 5.
            // Rank is bounded to 0 through 3. Stats use the loader's StatStep as their step and
            // appear only when "CardHasStats" holds.
            return new BlockSpec(BlockCategory.Card, "Card", BlockShape.Object, null, new[]
            {
                Required("id", FieldType.Text, J("\"eltatia.new-card\"")),
                Required("name", FieldType.Text, J("\"New Card\"")),
                Required("type", FieldType.Choice, J("\"Soul\""), CardTypes),
                Field("rank", FieldType.Integer, true, J("0"), min: 0, max: 3),
                Required("attribute", FieldType.Choice, J("\"Light\""), Attributes),
                Field("stats", FieldType.CardStats, true, J("{ 'atk': 0, 'def': 0, 'hp': 5 }"), StatKeys, step: EltaTia.Core.Data.CardDatabaseLoader.StatStep, min: 0,
                    visibleWhen: "CardHasStats"),
                Field("labels", FieldType.Labels, false, choices: new[] { LeaderLabel },
                    choiceRequires: new Dictionary<string, string>
                        { { LeaderLabel, "CardIsSoul" } }),
                Optional("keywords", FieldType.CardKeywords),
                Optional("effects", FieldType.CardEffects),
                Optional("designNotes", FieldType.Text),
                Optional("flavor", FieldType.Text),
                Optional("artRef", FieldType.Text),
                Optional("text", FieldType.Text),
                Optional("textBasis", FieldType.Text)
            });
        }

        /// <summary>
        /// Its fields are shown or hidden by named kind conditions. For example, kind "Static"
        /// shows "continuous" under "KindIsStatic" and hides condition, source, limits, targets and
        /// resolve, which all use "KindNotStatic".
        /// </summary>
        private static BlockSpec EffectBlock()
        {
            // The trailing token is a whole-block default holding only key, kind and resolve;
            // trigger and continuous keep their own field defaults, not this object.
            return new BlockSpec(BlockCategory.Effect, "Effect", BlockShape.Object, null, new[]
            {
                Required("key", FieldType.Text, J("\"effect\"")),
                Field("kind", FieldType.Choice, true, J("\"Activated\""), EffectKinds,
                    new Dictionary<string, string>
                        { { "Activated", "KindActivatedAllowed" },
                          { "Static", "KindStaticAllowed" },
                          { "Timing", "KindTimingAllowed" },
                          { "Instant", "KindInstantAllowed" } }),
                Optional("fast", FieldType.Bool, "FastSelectable"),
                Optional("optional", FieldType.Bool, "OptionalSelectable"),
                Required("trigger", FieldType.Trigger, J("{ 'event': 'SelfRecruited' }"),
                    visibleWhen: "KindHasTrigger"),
                Optional("condition", FieldType.Predicate, "KindNotStatic"),
                Optional("source", FieldType.Predicate, "KindNotStatic"),
                Optional("limits", FieldType.Limits, "KindNotStatic"),
                Optional("targets", FieldType.Targets, "KindNotStatic"),
                Optional("cost", FieldType.Actions, "KindHasCost"),
                Field("resolve", FieldType.Actions, false, J("[]"), visibleWhen: "KindNotStatic"),
                Required("continuous", FieldType.Continuous, ContinuousDefault, visibleWhen: "KindIsStatic")
            }, null, J("{ 'key': 'effect', 'kind': 'Activated', 'resolve': [] }"));
        }

        // The authoring default for a new modify effect: +10 atk to self, same as the
        // Continuous block's modify default.
        private static JToken ContinuousDefault => J("{ 'to': 'self', 'modify': { 'stats': { 'atk': 10 } } }");

        /// <summary>
        /// Each event becomes a block with "event" as its discriminator and no fields. All events
        /// except SelfTargetedByEffect carry the "CardNotAmbush" requirement.
        /// </summary>
        private static IEnumerable<BlockSpec> Triggers()
        {
            // Trigger events are a closed list.
            foreach (var evt in new[]
            {
                "SelfRecruited", "SelfAttacked", "SelfBattled", "SelfCapturedSoulInBattle",
                "SelfDamaged", "SelfTargetedByEffect"
            })
                yield return new BlockSpec(BlockCategory.Trigger, evt, BlockShape.Object, "event", null,
                    evt == "SelfTargetedByEffect" ? null : new[] { "CardNotAmbush" });
        }

        /// <summary>
        /// Every action block uses "action" as its discriminator; with no requires given, the
        /// params array is empty.
        /// </summary>
        private static BlockSpec Action(string name, IEnumerable<FieldSpec> fields, params string[] requires)
        {
            return new BlockSpec(BlockCategory.Action, name, BlockShape.Object, "action", fields, requires);
        }

        /// <summary>
        /// Selector field defaulting to "self"; being a property, each action gets its own
        /// FieldSpec.
        /// </summary>
        private static FieldSpec Target => Required("target", FieldType.Selector, J("\"self\""));
        /// <summary>
        /// Amount is an expression, so a constant such as 10 or a computed value like a stat
        /// reference is allowed.
        /// </summary>
        private static FieldSpec Amount => Required("amount", FieldType.Expression, J("10"));
        /// <summary>
        /// Without a value, no duration is set; the choices are the shared Durations list.
        /// </summary>
        private static FieldSpec OptionalDuration => Field("duration", FieldType.Choice, false, choices: Durations);
        /// <summary>
        /// Optional choice between "you" and "opponent"; no default is given.
        /// </summary>
        private static FieldSpec Player => Field("player", FieldType.Choice, false, choices: Players);

        private static IEnumerable<BlockSpec> Actions()
        {
            // isAttack is an optional flag beside the target and amount.
            yield return Action("DealDamage", new[]
            {
                Target, Amount, Optional("isAttack", FieldType.Bool)
            });
            yield return Action("Heal", new[] { Target, Amount });
            yield return Action("GainStats", new[]
            {
                Target, Required("stats", FieldType.Stats, J("{ 'atk': 10 }"), StatKeys),
                OptionalDuration
            });
            yield return Action("Draw", new[]
            {
                Required("count", FieldType.Expression, J("1")), Player
            });
            yield return Action("Discard", new[]
            {
                Required("count", FieldType.Expression, J("1")), Player,
                Optional("filter", FieldType.Predicate)
            });
            // The filter defaults to Soul cards and the count is optional.
            yield return Action("Enlist", new[]
            {
                Required("filter", FieldType.Predicate, J("{ 'type': 'Soul' }")),
                Optional("count", FieldType.Expression)
            });
            // Defaults take 1 of the top 3 cards to hand; both counts are expressions.
            yield return Action("LookAtTop", new[]
            {
                Required("count", FieldType.Expression, J("3")),
                Required("toHand", FieldType.Expression, J("1"))
            });
            yield return Action("GrantKeyword", new[]
            {
                Target, Required("keyword", FieldType.KeywordName, J("\"Range\"")),
                Optional("params", FieldType.KeywordParams), OptionalDuration
            });
            // The inline effect default matches the Effect block default apart from its key
            // "granted".
            yield return Action("GrantEffect", new[]
            {
                Target, Required("effect", FieldType.InlineEffect,
                    J("{ 'key': 'granted', 'kind': 'Activated', 'resolve': [] }")),
                OptionalDuration
            });
            yield return Action("AddRestriction", new[]
            {
                Target, Required("restriction", FieldType.Restriction,
                    J("{ 'cannotAttack': true }"), RestrictionKeys),
                OptionalDuration
            });
            yield return Action("Retract", new[] { Target });
            yield return Action("Teleport", new[] { Target });
            yield return Action("Exile", new[] { Target });
            yield return Action("Capture", new[] { Target });
            // Attacker and target are references, not selectors; both default to "self".
            yield return Action("Battle", new[]
            {
                Required("attacker", FieldType.Reference, J("\"self\"")),
                Required("target", FieldType.Reference, J("\"self\"")),
                Optional("countsAsAttack", FieldType.Bool)
            });
            // "then" defaults to an empty list while "else" has no default, so a new If block has
            // only a then branch.
            yield return Action("If", new[]
            {
                Required("condition", FieldType.Predicate, J("{ 'self': { 'frontLine': true } }")),
                Field("then", FieldType.Actions, false, J("[]")),
                Optional("else", FieldType.Actions)
            });
            // Available only where "InCost" holds.
            yield return Action("PayHp", new[]
            {
                Required("who", FieldType.Reference, J("\"self\"")),
                Required("amount", FieldType.Expression, J("10"))
            }, "InCost");
            // The only option for "what" is "triggeringEffect", and the block requires
            // "HasTrigger".
            yield return Action("Negate", new[]
            {
                Required("what", FieldType.Choice, J("\"triggeringEffect\""), new[] { "triggeringEffect" })
            }, "HasTrigger");
            // Requires "HasSoulSpotTarget" because "spot" names a target, default "t". Unlike
            // other durations, this one is required and defaults to "ThisTurn".
            yield return Action("SpotEffect", new[]
            {
                Required("spot", FieldType.SpotTargetName, J("\"t\"")),
                Required("keyword", FieldType.KeywordName, J("\"Frozen\"")),
                Optional("params", FieldType.KeywordParams),
                Required("duration", FieldType.Choice, J("\"ThisTurn\""), Durations)
            }, "HasSoulSpotTarget");
            // The escape hatch: a free-text key plus parameters edited as raw JSON.
            yield return Action("Custom", new[]
            {
                Required("key", FieldType.Text, J("\"custom\"")),
                Optional("params", FieldType.RawJson)
            });
        }

        // ---- Predicates, expressions, references ----

        private static BlockSpec Keyed(BlockCategory category, string name, FieldType type,
            JToken value, IEnumerable<string> choices = null, int? min = null, int? max = null)
        {
            // A Keyed block has one required field with the block's own name, so its JSON is a
            // single flat key, for example { "rankAtMost": 1 }.
            return new BlockSpec(category, name, BlockShape.Object, null, new[]
            {
                Field(name, type, true, value, choices, min: min, max: max)
            });
        }

        /// <summary>
        /// A predicate whose only value is a Bool defaulting to true, for example { "frontLine":
        /// true }.
        /// </summary>
        private static BlockSpec Flag(string name)
            => Keyed(BlockCategory.Predicate, name, FieldType.Bool, J("true"));

        /// <summary>
        /// A predicate whose value is a reference defaulting to "self", for example {
        /// "underlingOf": "self" }.
        /// </summary>
        private static BlockSpec RefKey(string name)
            => Keyed(BlockCategory.Predicate, name, FieldType.Reference, J("\"self\""));

        private static IEnumerable<BlockSpec> Predicates()
        {
            // Controller reuses Players, so its values are "you" and "opponent".
            yield return Keyed(BlockCategory.Predicate, "controller", FieldType.Choice,
                J("\"you\""), Players);
            yield return Keyed(BlockCategory.Predicate, "type", FieldType.Choice, J("\"Soul\""), CardTypes);
            yield return Keyed(BlockCategory.Predicate, "attribute", FieldType.Choice,
                J("\"Light\""), Attributes);
            // The four rank comparisons take expressions; only rankLessThan defaults to 2, the
            // others to 1.
            yield return Keyed(BlockCategory.Predicate, "rankAtMost", FieldType.Expression, J("1"));
            yield return Keyed(BlockCategory.Predicate, "rankAtLeast", FieldType.Expression, J("1"));
            yield return Keyed(BlockCategory.Predicate, "rankEquals", FieldType.Expression, J("1"));
            yield return Keyed(BlockCategory.Predicate, "rankLessThan", FieldType.Expression, J("2"));
            yield return Flag("frontLine");
            // Null fills the choices slot so that 1 lands on min; lineAtLeast is an integer, not
            // an expression.
            yield return Keyed(BlockCategory.Predicate, "lineAtLeast", FieldType.Integer, J("2"), null, 1);
            yield return Flag("active");
            yield return Flag("captured");
            yield return Flag("isLeader");
            yield return RefKey("notRef");
            yield return RefKey("attributeSameAs");
            yield return RefKey("attributeOppositeOf");
            yield return RefKey("underlingOf");
            yield return RefKey("directUnderlingOf");
            yield return RefKey("superiorOf");
            yield return RefKey("sameDirectSuperiorAs");
            yield return Flag("hasNoCapturedUnderlings");
            yield return Flag("validAttackTarget");
            yield return RefKey("topOfCascadeTargets");
            // Wrapped, unlike the Keyed predicates. Defaults build "rank of self >= 1".
            yield return new BlockSpec(BlockCategory.Predicate, "compare", BlockShape.Wrapped, null, new[]
            {
                Required("left", FieldType.Expression, RankOfSelf),
                Required("op", FieldType.Choice, J("\">=\""), CompareOps),
                Required("right", FieldType.Expression, J("1"))
            });
            // The value of "self" is itself a predicate, with frontLine true as the default.
            yield return Keyed(BlockCategory.Predicate, "self", FieldType.Predicate,
                J("{ 'frontLine': true }"));
            // Pairs a reference with a nested predicate that is tested against it.
            yield return new BlockSpec(BlockCategory.Predicate, "on", BlockShape.Wrapped, null, new[]
            {
                Required("ref", FieldType.Reference, J("\"self\"")),
                Required("is", FieldType.Predicate, J("{ 'frontLine': true }"))
            });
            // "and" and "or" share the same two-item default list; only the combining key differs.
            yield return Keyed(BlockCategory.Predicate, "and", FieldType.PredicateList,
                J("[ { 'frontLine': true }, { 'active': true } ]"));
            yield return Keyed(BlockCategory.Predicate, "or", FieldType.PredicateList,
                J("[ { 'frontLine': true }, { 'active': true } ]"));
            // Negates one nested predicate, with "captured" as the default.
            yield return Keyed(BlockCategory.Predicate, "not", FieldType.Predicate,
                J("{ 'captured': true }"));
        }

        private static IEnumerable<BlockSpec> Expressions()
        {
            // A constant integer expression defaulting to 10.
            yield return Keyed(BlockCategory.Expression, "const", FieldType.Integer, J("10"));
            // Object-shaped rather than Keyed: both "stat" and "of" sit in one object, as in
            // RankOfSelf.
            yield return new BlockSpec(BlockCategory.Expression, "stat", BlockShape.Object, null, new[]
            {
                Required("stat", FieldType.Choice, J("\"rank\""), StatNames),
                Required("of", FieldType.Reference, J("\"self\""))
            });
            // Count takes a predicate and defaults to your Soul cards.
            yield return Keyed(BlockCategory.Expression, "count", FieldType.Predicate,
                J("{ 'controller': 'you', 'type': 'Soul' }"));
            // The minimum of 1 on add is passed through the min slot of the single list field.
            yield return Keyed(BlockCategory.Expression, "add", FieldType.ExpressionList,
                J("[ 10, { 'stat': 'rank', 'of': 'self' } ]"), null, 1);
            // Sub gets both min and max set to 2, giving an ordered pair, here rank of self minus
            // 1.
            yield return Keyed(BlockCategory.Expression, "sub", FieldType.ExpressionList,
                J("[ { 'stat': 'rank', 'of': 'self' }, 1 ]"), null, 2, 2);
            // Mul uses the same default list and minimum as add.
            yield return Keyed(BlockCategory.Expression, "mul", FieldType.ExpressionList,
                J("[ 10, { 'stat': 'rank', 'of': 'self' } ]"), null, 1);
        }

        /// <summary>
        /// A bare named reference with no fields; requires gates where it may appear.
        /// </summary>
        private static BlockSpec Ref(string name, params string[] requires)
            => new BlockSpec(BlockCategory.Reference, name, BlockShape.Ref, null, null, requires);

        /// <summary>
        /// A reference written as a prefix followed by the value of its one field; the names here
        /// end in a colon.
        /// </summary>
        private static BlockSpec Prefix(string name, FieldSpec field, params string[] requires)
            => new BlockSpec(BlockCategory.Reference, name, BlockShape.PrefixedRef, null, new[] { field }, requires);

        private static IEnumerable<BlockSpec> References()
        {
            yield return Ref("self");
            // "t:" needs "HasTargets" and names a declared target, default "t".
            yield return Prefix("t:", Required("target", FieldType.TargetName, J("\"t\"")), "HasTargets");
            // "soulOn:" takes a soul-spot target name and needs "HasSoulSpotTarget".
            yield return Prefix("soulOn:", Required("target", FieldType.SpotTargetName, J("\"t\"")),
                "HasSoulSpotTarget");
            // Caster, ambusher and wielder each require the matching card type.
            yield return Ref("caster", "CardIsEvent");
            yield return Ref("ambusher", "CardIsAmbush");
            yield return Ref("wielder", "CardIsArmament");
            // Both combat references need "CombatTrigger".
            yield return Ref("attacker", "CombatTrigger");
            yield return Ref("attackTarget", "CombatTrigger");
            yield return Ref("triggerSubject", "HasTrigger");
            // No requirement, and its field is itself a reference, so prefixes can nest, as in
            // directSuperior: of self.
            yield return Prefix("directSuperior:", Required("of", FieldType.Reference, J("\"self\"")));
        }

        // ---- Continuous modifications ----

        private static IEnumerable<BlockSpec> Modifications()
        {
            // Stats and restriction are Keyed; the other modifications are wrapped objects.
            yield return Keyed(BlockCategory.Modify, "stats", FieldType.Stats,
                J("{ 'atk': 10 }"), StatKeys);
            yield return new BlockSpec(BlockCategory.Modify, "grantKeyword", BlockShape.Wrapped, null, new[]
            {
                Required("keyword", FieldType.KeywordName, J("\"Range\"")),
                Optional("params", FieldType.KeywordParams)
            });
            // attacksPerCombat is optional but defaults to 2, with a minimum of 1.
            yield return new BlockSpec(BlockCategory.Modify, "attackRule", BlockShape.Wrapped, null, new[]
            {
                Field("attacksPerCombat", FieldType.Integer, false, J("2"), min: 1),
                Optional("ignoreTargetDef", FieldType.Bool),
                Optional("canAttackFromSecondLine", FieldType.Bool)
            });
            yield return Keyed(BlockCategory.Modify, "restriction", FieldType.Restriction,
                J("{ 'cannotAttack': true }"), RestrictionKeys);
            // The default radius is your other cards; the rank threshold defaults to rank of self.
            yield return new BlockSpec(BlockCategory.Modify, "tauntProtection", BlockShape.Wrapped, null, new[]
            {
                Required("radius", FieldType.Predicate, J("{ 'controller': 'you', 'notRef': 'self' }")),
                Required("exceptTauntRankAtLeast", FieldType.Expression, RankOfSelf)
            });
            // Defaults to immunity from the opponent against all three kinds, up to sources of
            // rank of self.
            yield return new BlockSpec(BlockCategory.Modify, "immunity", BlockShape.Wrapped, null, new[]
            {
                Field("from", FieldType.Choice, false, J("\"opponent\""), Players),
                Required("kinds", FieldType.MultiChoice, J("[ 'Targeting', 'Static', 'Instant' ]"), ImmunityKinds),
                Required("maxSourceRank", FieldType.Expression, RankOfSelf)
            });
            // Defaults to negating opponent effects whose rank is at most 1.
            yield return new BlockSpec(BlockCategory.Modify, "negate", BlockShape.Wrapped, null, new[]
            {
                Required("of", FieldType.Predicate, J("{ 'controller': 'opponent', 'rankAtMost': 1 }"))
            });
        }

        // ---- KeywordUse / KeywordDefinition / KeywordParam ----

        private static IEnumerable<BlockSpec> Keywords()
        {
            // flattened is set here and nowhere else in this file.
            yield return new BlockSpec(BlockCategory.KeywordUse, "KeywordUse", BlockShape.Object, null, new[]
            {
                Required("keyword", FieldType.KeywordName, J("\"Range\"")),
                Field("params", FieldType.KeywordParams, false, flattened: true)
            });
            // The default effect list holds one Static effect whose continuous body equals
            // ContinuousDefault; params defaults to an empty object.
            yield return new BlockSpec(BlockCategory.KeywordDefinition, "KeywordDefinition",
                BlockShape.Object, null, new[]
            {
                Required("keyword", FieldType.Text, J("\"NewKeyword\"")),
                Field("params", FieldType.KeywordParamSpecs, false, J("{}")),
                Optional("reminder", FieldType.Text),
                Optional("cardText", FieldType.Text),
                Required("effects", FieldType.KeywordEffects,
                    J("[ { 'key': 'effect', 'kind': 'Static', 'continuous': { 'to': 'self', "
                        + "'modify': { 'stats': { 'atk': 10 } } } } ]"))
            });
            // Only offered where "InKeywordTemplate" holds.
            yield return new BlockSpec(BlockCategory.KeywordParam, "KeywordParam", BlockShape.Object, null,
                new[]
                {
                    Required("type", FieldType.Choice, J("\"expr\""), ParamTypes),
                    Field("default", FieldType.ParamValue, false, J("10"))
                },
                new[] { "InKeywordTemplate" });
        }
    }
}
