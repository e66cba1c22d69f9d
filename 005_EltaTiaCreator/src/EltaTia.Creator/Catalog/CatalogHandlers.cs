using System.Linq;
using EltaTia.Core.Data;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Catalog
{
    /// <summary>Canned plain-text explanations for blocks, keyed by block category and block name.</summary>
    internal static class CatalogTextTemplates
    {
        // Canned explanations, keyed by (category, block name). Placeholders in braces name the parts filled in when the text is rendered.
        private static readonly System.Collections.Generic.Dictionary<(BlockCategory, string), string> Templates = new System.Collections.Generic.Dictionary<(BlockCategory, string), string>
        {
            // Card
            [(BlockCategory.Card, "Card")] = "{keywords}\n{effects}",
            [(BlockCategory.Effect, "Effect")] = "Condition: {condition}\n{sourceLabel}: {source}\n{targets}\nCost: {cost}\nEffect: {resolve}{kind}",
            [(BlockCategory.Continuous, "Continuous")] = "Condition: {while}\nEffect: {modify}{kind}",
            [(BlockCategory.Limits, "Limits")] = "This Effect may be {activated} only {limits}.",
            [(BlockCategory.TargetSpec, "TargetSpec")] = "Target: {target}.",
            [(BlockCategory.KeywordUse, "KeywordUse")] = "{keyword}: {params}",
            [(BlockCategory.KeywordDefinition, "KeywordDefinition")] = "{keyword}",
            [(BlockCategory.KeywordParam, "KeywordParam")] = "{value}",
            // Triggers
            [(BlockCategory.Trigger, "SelfRecruited")] = "When {subject} is recruited",
            [(BlockCategory.Trigger, "SelfAttacked")] = "When {subject} is attacked",
            [(BlockCategory.Trigger, "SelfBattled")] = "After {subject} battles",
            [(BlockCategory.Trigger, "SelfCapturedSoulInBattle")] = "Immediately after {subject} captures another Soul in battle",
            [(BlockCategory.Trigger, "SelfDamaged")] = "When {subject} is damaged",
            [(BlockCategory.Trigger, "SelfTargetedByEffect")] = "When {subject} is targeted by an Effect",
            // Actions
            [(BlockCategory.Action, "DealDamage")] = "deal {amount} {isAttack}damage to {target}",
            [(BlockCategory.Action, "Heal")] = "heal {target} by {amount}",
            [(BlockCategory.Action, "GainStats")] = "{target} gain{s} {stats}{duration}",
            [(BlockCategory.Action, "Draw")] = "draw {count}",
            [(BlockCategory.Action, "Discard")] = "discard {count}",
            [(BlockCategory.Action, "Enlist")] = "enlist: {filter}",
            [(BlockCategory.Action, "LookAtTop")] = "look at the top {count} of your Deck. Add {toHand} of them to your hand. Place the rest on the bottom of your Deck in any order",
            [(BlockCategory.Action, "GrantKeyword")] = "{target} gain{s} {keyword}{duration}",
            [(BlockCategory.Action, "GrantEffect")] = "{target} gain{s} {effect}{duration}",
            [(BlockCategory.Action, "AddRestriction")] = "{target} {restriction}{duration}",
            [(BlockCategory.Action, "Retract")] = "retract {target}",
            [(BlockCategory.Action, "Teleport")] = "teleport {target}",
            [(BlockCategory.Action, "Exile")] = "exile {target}",
            [(BlockCategory.Action, "Capture")] = "capture {target}",
            [(BlockCategory.Action, "Battle")] = "{attacker} conduct{s} a Battle against {target}{countsAsAttack}",
            [(BlockCategory.Action, "If")] = "if {condition}, {then}",
            [(BlockCategory.Action, "PayHp")] = "{who} pay{s} {amount} HP",
            [(BlockCategory.Action, "Negate")] = "negate {what}",
            [(BlockCategory.Action, "SpotEffect")] = "any Soul on {spot} gains {keyword}{duration}, as long as it remains on that Spot",
            [(BlockCategory.Action, "Custom")] = "[Custom: {key}]",
            // Predicates
            [(BlockCategory.Predicate, "controller")] = "is controlled by {controller}",
            [(BlockCategory.Predicate, "type")] = "is {type}",
            [(BlockCategory.Predicate, "attribute")] = "is {attribute}",
            [(BlockCategory.Predicate, "rankAtMost")] = "is of Rank {rankAtMost} or lower",
            [(BlockCategory.Predicate, "rankAtLeast")] = "is of Rank {rankAtLeast} or higher",
            [(BlockCategory.Predicate, "rankEquals")] = "is of Rank {rankEquals}",
            [(BlockCategory.Predicate, "rankLessThan")] = "is of a Rank lower than {rankLessThan}",
            [(BlockCategory.Predicate, "frontLine")] = "is in the Front Line",
            [(BlockCategory.Predicate, "lineAtLeast")] = "is in the {lineAtLeast} Line or lower",
            [(BlockCategory.Predicate, "active")] = "is active",
            [(BlockCategory.Predicate, "captured")] = "is captured",
            [(BlockCategory.Predicate, "isLeader")] = "is a Leader",
            [(BlockCategory.Predicate, "notRef")] = "is not {notRef}",
            [(BlockCategory.Predicate, "attributeSameAs")] = "has the same Attribute as {attributeSameAs}",
            [(BlockCategory.Predicate, "attributeOppositeOf")] = "has the opposite Attribute of {attributeOppositeOf}",
            [(BlockCategory.Predicate, "underlingOf")] = "is an Underling of {underlingOf}",
            [(BlockCategory.Predicate, "directUnderlingOf")] = "is a Direct Underling of {directUnderlingOf}",
            [(BlockCategory.Predicate, "superiorOf")] = "is a Superior of {superiorOf}",
            [(BlockCategory.Predicate, "sameDirectSuperiorAs")] = "shares the same Direct Superior as {sameDirectSuperiorAs}",
            [(BlockCategory.Predicate, "hasNoCapturedUnderlings")] = "has no captured Underlings",
            [(BlockCategory.Predicate, "validAttackTarget")] = "is a valid attack Target",
            [(BlockCategory.Predicate, "topOfCascadeTargets")] = "the Effect on top of the Cascade targets {topOfCascadeTargets}",
            [(BlockCategory.Predicate, "compare")] = "{left} is {op} {right}",
            [(BlockCategory.Predicate, "self")] = "{self}",
            [(BlockCategory.Predicate, "on")] = "{ref} {is}",
            [(BlockCategory.Predicate, "and")] = "{and}",
            [(BlockCategory.Predicate, "or")] = "{or}",
            [(BlockCategory.Predicate, "not")] = "not {not}",
            // Expressions
            [(BlockCategory.Expression, "const")] = "{const}",
            [(BlockCategory.Expression, "stat")] = "the {stat} of {of}",
            [(BlockCategory.Expression, "count")] = "the number of {count}",
            [(BlockCategory.Expression, "add")] = "{add}",
            [(BlockCategory.Expression, "sub")] = "{sub}",
            [(BlockCategory.Expression, "mul")] = "{mul}",
            // Card / battle / subject references
            [(BlockCategory.Reference, "self")] = "this {card}",
            [(BlockCategory.Reference, "t:")] = "the targeted {kind}",
            [(BlockCategory.Reference, "soulOn:")] = "the Soul on {target}",
            [(BlockCategory.Reference, "caster")] = "the Caster",
            [(BlockCategory.Reference, "ambusher")] = "the Ambusher",
            [(BlockCategory.Reference, "wielder")] = "the equipped Soul",
            [(BlockCategory.Reference, "attacker")] = "the attacking Soul",
            [(BlockCategory.Reference, "attackTarget")] = "the attacked Soul",
            [(BlockCategory.Reference, "triggerSubject")] = "the Soul that triggered this Effect",
            [(BlockCategory.Reference, "directSuperior:")] = "the Direct Superior of {of}",
            // Modifications
            [(BlockCategory.Modify, "stats")] = "{to} gain{s} {stats}",
            [(BlockCategory.Modify, "grantKeyword")] = "{to} gain{s} {keyword}",
            [(BlockCategory.Modify, "attackRule")] = "{to} {attackRule}",
            [(BlockCategory.Modify, "restriction")] = "{to} {restriction}",
            [(BlockCategory.Modify, "tauntProtection")] = "{to} protect{s} {radius}: opposing Souls cannot choose them as attack Targets, except Souls with Taunt {exceptTauntRankAtLeast}",
            [(BlockCategory.Modify, "immunity")] = "{to} {is} unaffected by {from}{kinds} Effects {maxSourceRank}",
            [(BlockCategory.Modify, "negate")] = "the Effects of {of} other than {self} are negated",
        };

        public static string For(BlockSpec block) => Templates.TryGetValue((block.Category, block.Name), out var template) ? template : null;
    }

    /// <summary>A keyword use: the keyword's name, its card-type applicability and the object holding its parameters.</summary>
    internal sealed class KeywordUseInfo
    {
        public string Keyword;                     // the keyword name
        public CardType? CardType;                 // the keyword's card-type applicability, or null when unrestricted
        // The object holding the parameters; a bare keyword has none.
        public Newtonsoft.Json.Linq.JObject Owner;
        public System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JProperty> Parameters => Owner == null ? System.Linq.Enumerable.Empty<JProperty>() : Owner.Properties().Where(p => !Flattened || p.Name != "keyword");
        // Whether the keyword name sits in the owner itself, so its "keyword" property is not a parameter.
        public bool Flattened;
    }

    /// <summary>What a slot expects there to be, so pickers can be offered. For a value: its type, and where known the exact
    /// field it fills so entries can be chosen from that field's meaning. For a node: its role. Problems are reported here too.</summary>
    internal sealed class Expect
    {
        public NodeRole Role;
        public FieldType Type;
        public FieldSpec Field;                        // the enclosing object's field being edited, when there is one
        public BlockSpec Block;                        // the enclosing object's block, when the slot might hold one
        public string ParamName;                        // the enclosing object's parameter the slot fills
        public KeywordUseInfo Use;                      // when filling a keyword key, the keyword it sits under
        public string Problem;                          // unreadable, or an expectation the file disagrees with

        public static Expect Of(FieldType type, FieldSpec field = null) => new Expect { Role = NodeRole.Value, Type = type, Field = field };
        public static Expect Of(NodeRole role) => new Expect { Role = role };
        public static Expect Invalid(string problem) => new Expect { Role = NodeRole.Invalid, Type = FieldType.RawJson, Problem = problem };
    }

    /// <summary>A position in the file: its token, its path, what it is expected to hold and the bindings in scope there.</summary>
    internal sealed class Slot
    {
        public Slot(JToken token, string path, Expect expect, BlockContext context)
        {
            Token = token;
            Path = path;
            Expect = expect;
            Context = context;
        }

        public JToken Token { get; }
        public string Path { get; }
        public Expect Expect { get; }
        public BlockContext Context { get; }
    }

    internal sealed class Interp
    {
        public Slot Slot;
        public ReadStatus Status;
        public string Problem;
        public BlockSpec Block;                          // the block this slot was read as, when it was read as an object
        public BlockSpec Schema;                         // the enclosing object's schema while reading one of its parameter values
        public BlockContext Context;                     // bindings in scope while reading this node
        public JObject FieldsObject;                     // the object whose fields currently render
        public string FieldsPath;                        //   ...and its path
        public bool CheckUnknownFields;                  // whether unrecognised fields flag this node as unsupported
        public bool ImplicitAnd;
        public JToken Token => Slot.Token;
        public string Path => Slot.Path;
        public Expect Expect => Slot.Expect;
    }
}
