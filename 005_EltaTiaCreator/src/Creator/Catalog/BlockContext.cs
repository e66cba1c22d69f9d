using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using Newtonsoft.Json.Linq;
using CardTypes = EltaTia.Core.Data.CardType;
using EffectKinds = EltaTia.Core.Effects.EffectKind;

namespace EltaTia.Creator.Catalog;

/// <summary>
/// What the effect being written can hold: the card type, the effect's kind and trigger, the targets in
/// scope and the keyword definition being edited, carried down from the root.
/// </summary>
public sealed class BlockContext
{
    private static readonly IReadOnlyList<string> NoNames = Array.AsReadOnly(Array.Empty<string>());
    private static readonly IReadOnlyList<TargetDecl> NoTargets = Array.AsReadOnly(Array.Empty<TargetDecl>());
    private static readonly IReadOnlyList<KeyValuePair<string, string>> NoParams =
        Array.AsReadOnly(Array.Empty<KeyValuePair<string, string>>());

    private CardType? _cardType;
    private EffectKind? _effectKind;
    private TriggerEvent? _trigger;
    private IReadOnlyList<TargetDecl> _targets = NoTargets;
    /// <summary>Where the targets in scope stop — exclusive, `int.MaxValue` for all of them.</summary>
    private int _targetLimit = int.MaxValue;
    private bool _inCost;
    private bool _inTemplate;
    private string _keywordName;
    private IReadOnlyList<KeyValuePair<string, string>> _templateParams = NoParams;

    private BlockContext()
    {
        Expanding = NoNames;
    }

    internal JObject Keywords { get; private set; }

    /// <summary>The definition being edited, or null.</summary>
    internal JObject TemplateNode { get; private set; }

    /// <summary>The use site’s arguments not yet substituted, or null.</summary>
    internal IReadOnlyDictionary<string, JToken> ParamValues { get; private set; }

    /// <summary>
    /// The keyword definitions an expansion is in the middle of. Empty above an expansion.
    /// </summary>
    internal IReadOnlyList<string> Expanding { get; private set; }

    public CardType? CardType => _cardType;
    public EffectKind? EffectKind => _effectKind;
    public TriggerEvent? Trigger => _trigger;

    /// <summary>Names of the targets in scope.</summary>
    public IReadOnlyList<string> TargetNames => InScope().Select(t => t.Name).ToList().AsReadOnly();

    /// <summary>Names of the targets in scope whose kind is SoulSpot.</summary>
    public IReadOnlyList<string> SoulSpotTargetNames =>
        InScope().Where(t => t.Kind == "SoulSpot").Select(t => t.Name).ToList().AsReadOnly();

    public bool InCost => _inCost;
    public bool InKeywordTemplate => _inTemplate;

    /// <summary>The name of the definition being edited.</summary>
    public string KeywordName => _keywordName;

    /// <summary>Keyword names declared in the keyword library.</summary>
    public IReadOnlyList<string> KeywordNames =>
        (Keywords?["keywords"] as JArray)?.OfType<JObject>()
            .Select(k => k["keyword"])
            .Where(k => k?.Type == JTokenType.String)
            .Select(k => (string)k)
            .ToList()
            .AsReadOnly()
        ?? NoNames;

    // ------------------------------------------------------------------

    /// <summary>
    /// Whether the context rule named by <paramref name="ruleId"/> holds here. An unknown id throws.
    /// </summary>
    public bool Holds(string ruleId)
    {
        switch (ruleId)
        {
            case ContextRules.CardHasStats:
                return _cardType == CardTypes.Soul || _cardType == CardTypes.Armament
                    || _cardType == CardTypes.Realm;
            case ContextRules.CardIsSoul: return _cardType == CardTypes.Soul;
            case ContextRules.CardIsEvent: return _cardType == CardTypes.Event;
            case ContextRules.CardIsAmbush: return _cardType == CardTypes.Ambush;
            case ContextRules.CardIsArmament: return _cardType == CardTypes.Armament;
            case ContextRules.CardNotAmbush: return _cardType != CardTypes.Ambush;
            case ContextRules.KindActivatedAllowed: return _cardType != CardTypes.Armament;
            case ContextRules.KindStaticAllowed:
                return _cardType != CardTypes.Event && _cardType != CardTypes.Ambush;
            case ContextRules.KindTimingAllowed: return _cardType != CardTypes.Event && _cardType != CardTypes.Armament;
            case ContextRules.KindInstantAllowed:
                return _cardType != CardTypes.Event && _cardType != CardTypes.Armament
                    && _cardType != CardTypes.Ambush;
            case ContextRules.FastSelectable:
                return _effectKind == EffectKinds.Activated && _cardType != CardTypes.Ambush;
            case ContextRules.OptionalSelectable:
                return _effectKind == EffectKinds.Timing
                    && (_trigger != TriggerEvent.SelfTargetedByEffect || _cardType == CardTypes.Ambush);
            case ContextRules.KindHasTrigger:
                return _effectKind == EffectKinds.Timing || _effectKind == EffectKinds.Instant;
            case ContextRules.KindHasCost:
                return _effectKind == EffectKinds.Activated || _effectKind == EffectKinds.Timing;
            case ContextRules.KindNotStatic: return _effectKind != null && _effectKind != EffectKinds.Static;
            case ContextRules.KindIsStatic: return _effectKind == EffectKinds.Static;
            case ContextRules.HasTrigger: return _trigger != null;
            case ContextRules.CombatTrigger:
                return _trigger == TriggerEvent.SelfAttacked || _trigger == TriggerEvent.SelfBattled
                    || _trigger == TriggerEvent.SelfCapturedSoulInBattle;
            case ContextRules.InCost: return _inCost;
            case ContextRules.HasTargets: return InScope().Any();
            case ContextRules.HasSoulSpotTarget: return InScope().Any(t => t.Kind == "SoulSpot");
            case ContextRules.InKeywordTemplate: return _inTemplate;
            default: throw new ArgumentException($"Unknown context rule id '{ruleId}'.", nameof(ruleId));
        }
    }

    // ------------------------------------------------------------------

    /// <summary><c>true</c> when every rule the block states (<see cref="BlockSpec.Requires"/>) holds here.</summary>
    public bool IsAllowed(BlockSpec block)
    {
        if (block == null) throw new ArgumentNullException(nameof(block));
        return block.Requires.All(Holds);
    }

    /// <summary>
    /// <c>true</c> when the field has no <see cref="FieldSpec.VisibleWhen"/> rule or that rule holds here.
    /// </summary>
    public bool IsVisible(FieldSpec field)
    {
        if (field == null) throw new ArgumentNullException(nameof(field));
        return field.VisibleWhen == null || Holds(field.VisibleWhen);
    }

    /// <summary>
    /// <c>true</c> when the value is one of the field's choices <i>and</i> any rule that choice requires
    /// holds here.
    /// </summary>
    public bool IsChoiceAllowed(FieldSpec field, string choice)
    {
        if (field == null) throw new ArgumentNullException(nameof(field));
        if (choice == null || !field.Choices.Contains(choice)) return false;
        return !field.ChoiceRequires.TryGetValue(choice, out string needs) || Holds(needs);
    }

    /// <summary>
    /// Every reference name allowed here: bare reference blocks, reference blocks joined with each target
    /// name in scope, and wrapping reference blocks joined with each of those.
    /// </summary>
    public IReadOnlyList<string> ReferenceOptions()
    {
        List<string> single = new List<string>();
        List<BlockSpec> nested = new List<BlockSpec>();
        foreach (BlockSpec block in BlockCatalog.InCategory(BlockCategory.Reference))
        {
            if (!IsAllowed(block)) continue;
            if (block.Shape == BlockShape.Ref) { single.Add(block.Name); continue; }
            switch (block.Fields[0].Type)
            {
                case FieldType.TargetName: single.AddRange(TargetNames.Select(n => block.Name + n)); break;
                case FieldType.SpotTargetName: single.AddRange(SoulSpotTargetNames.Select(n => block.Name + n)); break;
                case FieldType.Reference: nested.Add(block); break;
                default: break;
            }
        }
        List<string> names = new List<string>(single);
        foreach (BlockSpec wrapper in nested) names.AddRange(single.Select(p => wrapper.Name + p));
        return names.AsReadOnly();
    }

    /// <summary>
    /// The definition’s own parameters that fit a field of this type, named with their <c>$</c> sigil —
    /// empty outside a definition.
    /// </summary>
    public IReadOnlyList<string> PlaceholderOptions(FieldType fieldType) =>
        _inTemplate
            ? _templateParams.Where(p => ParamFits(p.Value, fieldType)).Select(p => "$" + p.Key).ToList().AsReadOnly()
            : NoNames;

    public override string ToString() =>
        $"BlockContext(card={_cardType}, kind={_effectKind}, trigger={_trigger}, targets=[{string.Join(",", TargetNames)}], inCost={_inCost}, template={_keywordName})";

    internal static bool ParamFits(string paramType, FieldType fieldType)
    {
        switch (paramType)
        {
            case "expr": return fieldType == FieldType.Expression;
            case "predicate": return fieldType == FieldType.Predicate || fieldType == FieldType.Selector;
            case "actions": return fieldType == FieldType.Actions;
            case "targets": return fieldType == FieldType.Targets;
            case "stats": return fieldType == FieldType.Stats;
            case "list": return fieldType == FieldType.RawJson || fieldType == FieldType.MultiChoice;
            default: return false;
        }
    }

    internal static FieldType ParamFieldType(string paramType)
    {
        switch (paramType)
        {
            case "expr": return FieldType.Expression;
            case "predicate": return FieldType.Predicate;
            case "actions": return FieldType.Actions;
            case "targets": return FieldType.Targets;
            case "stats": return FieldType.Stats;
            default: return FieldType.RawJson;
        }
    }

    internal string TemplateParamType(string name)
    {
        foreach (KeyValuePair<string, string> pair in _templateParams)
            if (pair.Key == name) return pair.Value ?? "";
        return null;
    }

    internal IReadOnlyList<string> AllTargetNames => _targets.Select(t => t.Name).ToList();

    /// <summary>Targets declared before the position <see cref="AtTarget"/> recorded — all of them when there is none.</summary>
    private IEnumerable<TargetDecl> InScope() => _targets.Where(t => t.Item < _targetLimit);

    // ------------------------------------------------------------------

    private BlockContext Copy() => (BlockContext)MemberwiseClone();

    internal static BlockContext Root(JObject keywords) => new BlockContext { Keywords = keywords };

    /// <summary>Enters a card: its type, with no effect or definition yet.</summary>
    internal BlockContext ForCard(JToken card)
    {
        BlockContext c = Copy();
        c.ResetEffect();
        c._cardType = TryEnum<CardType>(card?["type"], out CardType t) ? t : (CardType?)null;
        c._inTemplate = false;
        c._keywordName = null;
        c._templateParams = NoParams;
        c.TemplateNode = null;
        c.ParamValues = null;
        return c;
    }

    /// <summary>Enters a keyword definition: its name and the types of its parameters.</summary>
    internal BlockContext ForTemplate(JToken definition)
    {
        BlockContext c = Copy();
        c.ResetEffect();
        c._cardType = CardTypes.Soul;
        c._inTemplate = true;
        c.TemplateNode = definition as JObject;
        c._keywordName = definition?["keyword"]?.Type == JTokenType.String ? (string)definition["keyword"] : null;

        List<KeyValuePair<string, string>> ps = new List<KeyValuePair<string, string>>();
        if (definition?["params"] is JObject parameters)
            foreach (JProperty p in parameters.Properties())
            {
                JToken type = (p.Value as JObject)?["type"];
                ps.Add(new KeyValuePair<string, string>(p.Name, type?.Type == JTokenType.String ? (string)type : null));
            }
        c._templateParams = ps.AsReadOnly();
        c.ParamValues = null;
        return c;
    }

    /// <summary>Enters an effect: its kind, trigger and declared targets. An inline effect is read as a Soul card.</summary>
    internal BlockContext EnterEffect(JToken effect, bool inline)
    {
        effect = effect as JObject;
        BlockContext c = Copy();
        c.ResetEffect();
        if (inline) c._cardType = CardTypes.Soul;
        c._effectKind = TryEnum<EffectKind>(effect?["kind"], out EffectKind effectKind) ? effectKind : (EffectKind?)null;
        c._trigger = TryEnum<TriggerEvent>((effect?["trigger"] as JObject)?["event"], out TriggerEvent e) ? e : (TriggerEvent?)null;

        JToken targets = effect?["targets"];
        if (targets?.Type == JTokenType.String && ParamValues != null)
        {
            string value = (string)targets;
            if (value.Length > 1 && value[0] == '$' && ParamValues.TryGetValue(value.Substring(1), out JToken v))
                targets = v;
        }
        List<TargetDecl> declared = new List<TargetDecl>();
        if (targets is JArray array)
            for (int i = 0; i < array.Count; i++)
            {
                JToken name = (array[i] as JObject)?["name"];
                // A target without a string name cannot be referenced, so it is skipped.
                if (name?.Type != JTokenType.String) continue;
                if (declared.Any(d => d.Name == (string)name)) continue;
                JToken kind = array[i]["kind"];
                declared.Add(new TargetDecl((string)name, kind?.Type == JTokenType.String ? (string)kind : null, i));
            }
        c._targets = declared.AsReadOnly();
        return c;
    }

    /// <summary>Enters an effect's cost.</summary>
    internal BlockContext WithInCost()
    {
        BlockContext c = Copy();
        c._inCost = true;
        return c;
    }

    /// <summary>Everything at, and past, one position of the effect’s targets array is out of reach.</summary>
    internal BlockContext AtTarget(int index)
    {
        BlockContext c = Copy();
        c._targetLimit = Math.Min(c._targetLimit, index);
        return c;
    }

    /// <summary>Enters a keyword use's expansion with its argument values; the definition is dropped unless kept.</summary>
    internal BlockContext ForExpansion(CardType? cardType, IReadOnlyDictionary<string, JToken> values,
        string keyword, bool keepTemplate)
    {
        BlockContext c = Copy();
        c.ResetEffect();
        c._cardType = cardType;
        if (!keepTemplate)
        {
            c._inTemplate = false;
            c._keywordName = null;
            c._templateParams = NoParams;
            c.TemplateNode = null;
        }
        c.ParamValues = values;
        if (keyword != null) c.Expanding = Expanding.Concat(new[] { keyword }).ToList().AsReadOnly();
        return c;
    }

    /// <summary>Takes over another node's argument values and expansion chain.</summary>
    internal BlockContext WithExpansionState(IReadOnlyDictionary<string, JToken> values, IReadOnlyList<string> expanding)
    {
        BlockContext c = Copy();
        c.ParamValues = values;
        c.Expanding = expanding;
        return c;
    }

    private void ResetEffect()
    {
        _effectKind = null;
        _trigger = null;
        _targets = NoTargets;
        _targetLimit = int.MaxValue;
        _inCost = false;
    }

    internal static bool TryEnum<T>(JToken token, out T value) where T : struct
    {
        value = default;
        if (token?.Type != JTokenType.String) return false;
        string text = (string)token;
        if (Array.IndexOf(Enum.GetNames(typeof(T)), text) < 0) return false;
        value = (T)Enum.Parse(typeof(T), text);
        return true;
    }

    /// <summary>One declared target: its name, kind and position in the targets array.</summary>
    internal sealed class TargetDecl
    {
        public TargetDecl(string name, string kind, int item)
        {
            Name = name;
            Kind = kind;
            Item = item;
        }

        public string Name { get; }
        public string Kind { get; }
        public int Item { get; }
    }
}
