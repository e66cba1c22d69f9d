/*
 * Walks a card-set or keyword-library JSON document one path segment at a time and decides, for
 * each node, what the catalog expects there and which block spec governs it. Walk starts from
 * RootSlot and, for each segment, calls Interpret to turn the current Slot into an Interp (status,
 * block, fields object and context), then Child to step one segment further. A null Child ends the
 * walk. Child reads what Interpret filled in, so a slot must always be interpreted before its
 * children can be reached. Keyword parameters are resolved through the keyword library carried in
 * BlockContext: ParamSlot finds the template by the use's keyword, and ParamContext re-walks the
 * template's effects to the first "$name" to learn the context that parameter is used in. Items
 * lists the child slots of lists, keyed objects, parameter sets and implicit-and combinations.
 */
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Storage;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Catalog
{
    /// <summary>
    /// Decides what each place in a document expects, and where it hangs.
    ///
    /// The walker steps from the document root by the node's path alone. For object
    /// nodes it also holds the block's fields object, because flattened parameters expose no
    /// property name of their own: they are siblings of `keyword` inside the same object, so
    /// they can only be reached by going back to the fields object and asking it for one name.
    ///
    /// It never decides whether the catalog agrees with a file.
    /// </summary>
    internal static class CatalogWalker
    {
        /// <summary>
        /// Keys allowed in Stats, Restriction and CardStats objects when their field declares no
        /// choices of its own; Child gives any other present key an Invalid slot.
        /// </summary>
        private static readonly string[] DefaultStatKeys = { "atk", "def", "hp" };

        /// <summary>
        /// The slot of a document's root.
        /// </summary>
        public static Slot RootSlot(JObject root, FileKind kind, JObject keywordLibrary)
        {
            // A keywords file with no separate library serves as its own library. A card set
            // walked without a library gets null here, so FindTemplate finds nothing and every
            // parameter of a keyword use reads as an unknown or missing keyword.
            JObject library = keywordLibrary ?? (kind == FileKind.Keywords ? root : null);
            // Only card sets and keyword files have a root role. Any other kind gets Invalid,
            // which Interpret reports as Unknown and Child answers with null, so a walk of such a
            // file stops at the root.
            NodeRole role = kind == FileKind.Keywords ? NodeRole.KeywordsRoot : (kind == FileKind.CardSet ? NodeRole.CardSetRoot : NodeRole.Invalid);
            Expect expect = role == NodeRole.Invalid ? Expect.Invalid("The catalog does not describe this kind of file.") : Expect.Of(role);
            // The root's path is the empty string; every child path is built by appending segments
            // to it.
            return new Slot(root, "", expect, BlockContext.Root(library));
        }

        /// <summary>
        /// Walks a node path and answers for the node it reaches. Where the walk stops instead,
        /// <paramref name="stoppedAt"/> carries the context that was still in force;
        /// `stoppedAt` starts at the root.
        /// </summary>
        public static Slot Walk(JObject root, FileKind kind, string path, JObject keywordLibrary, out BlockContext stoppedAt)
        {
            Slot slot = RootSlot(root, kind, keywordLibrary);
            // With a path that parses to no segments, the root slot is returned and stoppedAt
            // stays the root context.
            stoppedAt = slot.Context;
            IEnumerable<JsonPathSegment> segments = JsonPath.Parse(path);
            foreach (JsonPathSegment segment in segments)
            {
                // The current slot is interpreted before stepping, because Child depends on the
                // Status, Block, Schema and FieldsObject that Interpret sets.
                Interp interp = Interpret(slot);
                Slot next = Child(interp, segment);
                if (next == null)
                {
                    // stoppedAt receives the context after Interpret ran on the last reached slot,
                    // so it already includes any card, effect or template entered there.
                    stoppedAt = interp.Context;
                    return null;
                }
                slot = next;
            }
            return slot;
        }

        /// <summary>Says what a slot's value is and which block applies to it, if any.</summary>
        public static Interp Interpret(Slot slot)
        {
            // The Interp starts with the slot's own context; the type switch below may replace it
            // for cards, effects and keyword templates.
            Interp interp = new Interp { Slot = slot, Context = slot.Context };
            JToken token = slot.Token;
            Expect expect = slot.Expect;
            // A JSON null is treated exactly like an absent property.
            bool absent = token == null || token.Type == JTokenType.Null;
            // Structural roles are answered here; slots with any other role fall through to the
            // checks by field type below.
            switch (expect.Role)
            {
                case NodeRole.Invalid:
                    return Unknown(interp, expect.Problem);
                case NodeRole.CardSetRoot:
                case NodeRole.KeywordsRoot:
                    if (absent) return Status(interp, ReadStatus.Missing);
                    return token is JObject ? Status(interp, ReadStatus.Value) : Unknown(interp, "The document must be an object.");
                case NodeRole.CardList:
                case NodeRole.KeywordList:
                    if (absent) return Status(interp, ReadStatus.Missing);
                    return token is JArray ? Status(interp, ReadStatus.Value) : Unknown(interp, "Expected a list.");
                case NodeRole.WrappedInner:
                    // Schema is set before the absent check, so a missing wrapped value still
                    // reports which block it belongs to.
                    interp.Schema = expect.Block;
                    if (absent) return Status(interp, ReadStatus.Missing);
                    if (!(token is JObject wrappedInner)) return Unknown(interp, "'" + expect.Block.Name + "' needs an object.");
                    return Fields(interp, expect.Block, wrappedInner, slot.Path, true);
                case NodeRole.PredicateEntry:
                    // For this role the token is the JProperty that Items put in the slot, not a
                    // value, so the cast holds only for slots built there.
                    return Entry(interp, (JProperty)token);
            }
            // The context is entered before the absent check, so a missing card or effect still
            // yields the context it would have opened, which Walk hands back through stoppedAt.
            switch (expect.Type)
            {
                case FieldType.Card:
                    interp.Context = slot.Context.ForCard(token);
                    break;
                case FieldType.Effect:
                    interp.Context = slot.Context.EnterEffect(token, false);
                    break;
                case FieldType.InlineEffect:
                    interp.Context = slot.Context.EnterEffect(token, true);
                    break;
                case FieldType.KeywordDefinition:
                    interp.Context = slot.Context.ForTemplate(token);
                    break;
            }
            // Null for any type StructuralBlock does not list; the default case below relies on
            // this to tell block-valued fields from plain ones.
            interp.Schema = StructuralBlock(expect.Type);
            // Flattened keyword parameters have no node of their own; with none given
            // there is nothing to read.
            if (expect.Type == FieldType.KeywordParams && expect.Use != null && expect.Use.Flattened)
                return Status(interp, expect.Use.Parameters.Any() ? ReadStatus.Value : ReadStatus.Missing);
            if (absent) return Status(interp, ReadStatus.Missing);
            // A parameter tag may stand wherever a token is the whole point of the node. Text
            // is exempt: a text that happens to begin with '$' is read as plain text.
            if (expect.Type != FieldType.Text && slot.Context.InKeywordTemplate && IsPlaceholder(token, out string paramName))
            {
                string paramType = slot.Context.TemplateParamType(paramName);
                if (paramType != null)
                    return BlockContext.ParamFits(paramType, expect.Type)
                        ? Status(interp, ReadStatus.Placeholder)
                        : Unknown(interp, string.Format("The parameter '${0}' (type '{1}') does not fit a {2} field.", paramName, paramType, expect.Type));
            }
            switch (expect.Type)
            {
                case FieldType.Integer:
                    // Only a JSON integer passes; a float such as 2.0 is reported as not a whole
                    // number.
                    return Primitive(interp, token.Type == JTokenType.Integer, "Expected a whole number.");
                case FieldType.Bool:
                    return Primitive(interp, token.Type == JTokenType.Boolean, "Expected true or false.");
                case FieldType.Text:
                case FieldType.KeywordName:
                case FieldType.TargetName:
                case FieldType.SpotTargetName:
                    return Primitive(interp, token.Type == JTokenType.String, "Expected a text.");
                case FieldType.Choice:
                    // Without a field spec any string is accepted, since there is no choice list
                    // to check against.
                    if (token.Type == JTokenType.String && (expect.Field == null || expect.Field.Choices.Contains((string)token)))
                        return Status(interp, ReadStatus.Value);
                    return Unknown(interp, string.Format("'{0}' is not one of: {1}.", token, string.Join(", ", expect.Field?.Choices ?? new string[0])));
                case FieldType.RawJson:
                    return Status(interp, ReadStatus.Value);
                case FieldType.MultiChoice:
                case FieldType.Actions:
                case FieldType.Targets:
                case FieldType.Labels:
                case FieldType.CardKeywords:
                case FieldType.CardEffects:
                case FieldType.KeywordEffects:
                case FieldType.PredicateList:
                case FieldType.ExpressionList:
                    // List types are only checked for being arrays here; their items are checked
                    // when Child or Items steps into them.
                    return Primitive(interp, token is JArray, "Expected a list.");
                case FieldType.Stats:
                case FieldType.KeywordParams:
                case FieldType.KeywordParamSpecs:
                case FieldType.Restriction:
                case FieldType.CardStats:
                    return Primitive(interp, token is JObject, "Expected an object.");
                case FieldType.Expression:
                    return Expression(interp, token);
                case FieldType.Predicate:
                    return Predicate(interp, token);
                case FieldType.Reference:
                    return Reference(interp, token);
                case FieldType.Selector:
                    // A selector is a reference when written as a string and a condition when
                    // written as an object.
                    return token.Type == JTokenType.String ? Reference(interp, token) : (token is JObject ? Predicate(interp, token) : Unknown(interp, "Expected a reference or a condition object."));
                case FieldType.Action:
                    return Tagged(interp, token, BlockCategory.Action, "action");
                case FieldType.Trigger:
                    return Tagged(interp, token, BlockCategory.Trigger, "event");
                case FieldType.ModifyKind:
                    return Modify(interp, token);
                default:
                    // Structural types with a schema are read as that block's fields; any
                    // remaining type is accepted as a plain value without further checks.
                    if (interp.Schema != null)
                    {
                        if (!(token is JObject objectToken)) return Unknown(interp, "Expected an object.");
                        // A keyword use's keys include the keyword's own parameters, so its
                        // unknown keys are not checked against the block.
                        return Fields(interp, interp.Schema, objectToken, slot.Path, expect.Type != FieldType.KeywordUse);
                    }
                    return Status(interp, ReadStatus.Value);
            }
        }

        /// <summary>
        /// Sets the status on the same Interp and returns it, so each case can end in a single
        /// return expression.
        /// </summary>
        private static Interp Status(Interp it, ReadStatus status)
        {
            it.Status = status;
            return it;
        }

        /// <summary>
        /// Marks the node unreadable and records why; Child then refuses to step into it and Items
        /// yields nothing for it.
        /// </summary>
        private static Interp Unknown(Interp it, string problem)
        {
            it.Status = ReadStatus.Unknown;
            it.Problem = problem;
            return it;
        }

        private static Interp Primitive(Interp it, bool ok, string problem)
        {
            return ok ? Status(it, ReadStatus.Value) : Unknown(it, problem);
        }

        /// <summary>
        /// Block and Schema both become the block. FieldsObject and FieldsPath say where the
        /// block's field keys are looked up, which for wrapped blocks is the inner object, not the
        /// node itself.
        /// </summary>
        private static Interp Fields(Interp it, BlockSpec block, JObject fieldsObject, string fieldsPath, bool checkUnknown)
        {
            it.Status = ReadStatus.Block;
            it.Block = block;
            it.Schema = block;
            it.FieldsObject = fieldsObject;
            it.FieldsPath = fieldsPath;
            it.CheckUnknownFields = checkUnknown;
            return it;
        }

        private static bool IsPlaceholder(JToken token, out string name)
        {
            name = null;
            if (token.Type != JTokenType.String) return false;
            string text = (string)token;
            // A lone "$" or any shorter string is not a tag; for "$damage" the name is "damage".
            if (text.Length < 2 || text[0] != '$') return false;
            name = text.Substring(1);
            return true;
        }

        /// <summary>
        /// The block a structural field's value is read against.
        /// </summary>
        private static BlockSpec StructuralBlock(FieldType type)
        {
            // Block lookups are keyed by category and a fixed block name; InlineEffect and Effect
            // share the same Effect block.
            switch (type)
            {
                case FieldType.Card: return BlockCatalog.Find(BlockCategory.Card, "Card");
                case FieldType.InlineEffect:
                case FieldType.Effect: return BlockCatalog.Find(BlockCategory.Effect, "Effect");
                case FieldType.TargetSpec: return BlockCatalog.Find(BlockCategory.TargetSpec, "TargetSpec");
                case FieldType.Limits: return BlockCatalog.Find(BlockCategory.Limits, "Limits");
                case FieldType.Continuous: return BlockCatalog.Find(BlockCategory.Continuous, "Continuous");
                case FieldType.KeywordUse: return BlockCatalog.Find(BlockCategory.KeywordUse, "KeywordUse");
                case FieldType.KeywordDefinition: return BlockCatalog.Find(BlockCategory.KeywordDefinition, "KeywordDefinition");
                case FieldType.KeywordParam: return BlockCatalog.Find(BlockCategory.KeywordParam, "KeywordParam");
            }
            return null;
        }

        /// <summary>The field type that holds a block of the given category.</summary>
        public static FieldType TypeOf(BlockCategory category)
        {
            // Any category not listed, KeywordParam included, maps to the KeywordParam field type.
            switch (category)
            {
                case BlockCategory.Card: return FieldType.Card;
                case BlockCategory.Effect: return FieldType.Effect;
                case BlockCategory.Trigger: return FieldType.Trigger;
                case BlockCategory.Limits: return FieldType.Limits;
                case BlockCategory.TargetSpec: return FieldType.TargetSpec;
                case BlockCategory.Action: return FieldType.Action;
                case BlockCategory.Predicate: return FieldType.Predicate;
                case BlockCategory.Expression: return FieldType.Expression;
                case BlockCategory.Reference: return FieldType.Reference;
                case BlockCategory.Continuous: return FieldType.Continuous;
                case BlockCategory.Modify: return FieldType.ModifyKind;
                case BlockCategory.KeywordUse: return FieldType.KeywordUse;
                case BlockCategory.KeywordDefinition: return FieldType.KeywordDefinition;
                default: return FieldType.KeywordParam;
            }
        }

        /// <summary>
        /// The block is named by the string under the tag key, "action" for actions and "event" for
        /// triggers, and its fields are read from the same object with unknown keys checked.
        /// </summary>
        private static Interp Tagged(Interp it, JToken t, BlockCategory category, string tag)
        {
            if (!(t is JObject obj)) return Unknown(it, "Expected an object.");
            JToken name = obj[tag];
            // A tag that is present but not a string is reported the same way as a missing tag.
            if (name == null || name.Type != JTokenType.String) return Unknown(it, "The '" + tag + "' name is missing.");
            BlockSpec spec = BlockCatalog.Find(category, (string)name);
            return spec == null ? Unknown(it, string.Format("Unknown {0} '{1}'.", category.ToString().ToLowerInvariant(), name)) : Fields(it, spec, obj, it.Path, true);
        }

        /// <summary>A literal stands alone; an object is one of the expression blocks.</summary>
        private static Interp Expression(Interp it, JToken t)
        {
            // An integer literal gets Number status, which Child treats as a leaf with no
            // children.
            if (t.Type == JTokenType.Integer) return Status(it, ReadStatus.Number);
            if (!(t is JObject obj)) return Unknown(it, t.Type == JTokenType.String ? string.Format("'{0}' is not an expression.", t) : "Expected a number or an expression object.");
            // A "stat" key takes precedence, so a stat expression may carry several keys beside
            // it; the lookup is case-sensitive.
            if (obj.Property("stat", System.StringComparison.Ordinal) != null)
                return Fields(it, BlockCatalog.Find(BlockCategory.Expression, "stat"), obj, it.Path, true);
            // Any other expression object is keyed by its single expression name, so {} or an
            // object with two keys is rejected.
            if (obj.Count != 1) return Unknown(it, "An expression object needs exactly one key.");
            string key = obj.Properties().First().Name;
            BlockSpec spec = BlockCatalog.Find(BlockCategory.Expression, key);
            // Unknown keys are not checked here because the object's only key is the expression
            // name itself.
            return spec == null ? Unknown(it, "Unknown expression '" + key + "'.") : Fields(it, spec, obj, it.Path, false);
        }

        /// <summary>An object with other than one key is an and-style combination; one key names a condition.</summary>
        private static Interp Predicate(Interp it, JToken t)
        {
            if (!(t is JObject obj)) return Unknown(it, "Expected a condition object.");
            // Both an empty object and one with two or more keys are combinations. Block stays
            // null, and Items then yields each key as its own PredicateEntry; an empty object
            // yields none.
            if (obj.Count != 1)
            {
                // A combination has no name of its own; each of its keys is a condition.
                it.Status = ReadStatus.Block;
                it.ImplicitAnd = true;
                return it;
            }
            JProperty property = obj.Properties().First();
            BlockSpec spec = BlockCatalog.Find(BlockCategory.Predicate, property.Name);
            if (spec == null) return Unknown(it, "Unknown condition '" + property.Name + "'.");
            // For a non-wrapped condition the single key is itself one of the block's fields, so
            // the whole object is the fields object and unknown keys are not checked. A wrapped
            // one reads its inner object, at the key's path, with the check on.
            if (spec.Shape != BlockShape.Wrapped) return Fields(it, spec, obj, it.Path, false);
            if (!(property.Value is JObject inner)) return Unknown(it, "'" + property.Name + "' needs an object.");
            return Fields(it, spec, inner, JsonPath.Property(it.Path, property.Name), true);
        }

        /// <summary>
        /// One key:value of an implicit-and combination, read as a condition of its own.
        /// </summary>
        private static Interp Entry(Interp it, JProperty prop)
        {
            BlockSpec spec = BlockCatalog.Find(BlockCategory.Predicate, prop.Name);
            if (spec == null) return Unknown(it, "Unknown condition '" + prop.Name + "'.");
            if (spec.Shape == BlockShape.Wrapped)
            {
                if (!(prop.Value is JObject inner)) return Unknown(it, "'" + prop.Name + "' needs an object.");
                // The entry slot's path already ends in this key, as Items built it, so the inner
                // object's path needs no extension.
                return Fields(it, spec, inner, it.Path, true);
            }
            // A non-wrapped entry's fields live in the combination object beside the other
            // conditions, so the fields object is the parent and its path is the parent path.
            JObject obj = (JObject)prop.Parent;
            return Fields(it, spec, obj, JsonPath.Parent(it.Path, out _), false);
        }

        private static Interp Reference(Interp it, JToken t)
        {
            if (t.Type != JTokenType.String) return Unknown(it, "Expected a reference.");
            string text = (string)t;
            // The first matching spec in catalog order wins. A Ref-shaped spec must equal the text
            // exactly; any other shape matches by ordinal prefix, so a spec named "ab" would match
            // "abc".
            foreach (BlockSpec spec in BlockCatalog.InCategory(BlockCategory.Reference))
            {
                bool match = spec.Shape == BlockShape.Ref ? text == spec.Name : text.StartsWith(spec.Name, System.StringComparison.Ordinal);
                if (match)
                {
                    // FieldsObject is left unset, so a later FieldSlot on this node falls back to
                    // the node's own path.
                    it.Status = ReadStatus.Block;
                    it.Block = spec;
                    it.Schema = spec;
                    return it;
                }
            }
            return Unknown(it, "Unknown reference '" + text + "'.");
        }

        /// <summary>
        /// Read like a single-key condition, except that a combination of several keys is rejected
        /// rather than read as an implicit and.
        /// </summary>
        private static Interp Modify(Interp it, JToken t)
        {
            if (!(t is JObject obj)) return Unknown(it, "Expected an object.");
            if (obj.Count != 1) return Unknown(it, "A modification needs exactly one key.");
            JProperty property = obj.Properties().First();
            BlockSpec spec = BlockCatalog.Find(BlockCategory.Modify, property.Name);
            if (spec == null) return Unknown(it, "Unknown modification '" + property.Name + "'.");
            if (spec.Shape != BlockShape.Wrapped) return Fields(it, spec, obj, it.Path, false);
            if (!(property.Value is JObject inner)) return Unknown(it, "'" + property.Name + "' needs an object.");
            return Fields(it, spec, inner, JsonPath.Property(it.Path, property.Name), true);
        }

        /// <summary>Steps one segment into a slot. Null where no value would be read at all.</summary>
        public static Slot Child(Interp it, JsonPathSegment segment)
        {
            Expect expect = it.Expect;
            BlockContext ctx = it.Context;
            // Roles are answered first: each root accepts only its one list property, each list
            // accepts only indices, and slots for wrapped inner objects and predicate entries step
            // into their fields by name.
            switch (expect.Role)
            {
                case NodeRole.CardSetRoot:
                    return segment.PropertyName == "cards" ? new Slot(PropertyOf(it.Token, "cards"), JsonPath.Append(it.Path, segment), Expect.Of(NodeRole.CardList), ctx) : null;
                case NodeRole.KeywordsRoot:
                    return segment.PropertyName == "keywords" ? new Slot(PropertyOf(it.Token, "keywords"), JsonPath.Append(it.Path, segment), Expect.Of(NodeRole.KeywordList), ctx) : null;
                case NodeRole.CardList:
                    return segment.IsIndex ? new Slot(ItemOf(it.Token, segment.Index), JsonPath.Append(it.Path, segment), Expect.Of(FieldType.Card), ctx) : null;
                case NodeRole.KeywordList:
                    return segment.IsIndex ? new Slot(ItemOf(it.Token, segment.Index), JsonPath.Append(it.Path, segment), Expect.Of(FieldType.KeywordDefinition), ctx) : null;
                case NodeRole.Invalid:
                    return null;
                case NodeRole.WrappedInner:
                case NodeRole.PredicateEntry:
                    return segment.IsIndex ? null : FieldChild(it, segment.PropertyName);
            }
            // Leaf statuses have no children. Missing is not among them, so a path may continue
            // into an absent value and yield slots whose tokens are null.
            if (it.Status == ReadStatus.Unknown || it.Status == ReadStatus.Placeholder || it.Status == ReadStatus.Number)
                return null;
            string childPath = JsonPath.Append(it.Path, segment);
            FieldType type = expect.Type;
            FieldType? itemType = ItemType(type);
            if (itemType != null)
            {
                if (!segment.IsIndex) return null;
                // Each Targets element is read in the context of its own target.
                BlockContext itemCtx = type == FieldType.Targets ? ctx.AtTarget(segment.Index) : ctx;
                // Only MultiChoice items carry the parent field along, so each item's Choice check
                // can see the allowed set; every other item gets no field spec.
                return new Slot(ItemOf(it.Token, segment.Index), childPath, Expect.Of(itemType.Value, type == FieldType.MultiChoice ? expect.Field : null), itemCtx);
            }
            // Non-list types never accept an index segment.
            if (segment.IsIndex) return null;
            string name = segment.PropertyName;
            JToken child = PropertyOf(it.Token, name);
            switch (type)
            {
                case FieldType.Stats:
                case FieldType.Restriction:
                case FieldType.CardStats:
                    IEnumerable<string> keys = expect.Field != null && expect.Field.Choices.Count > 0 ? expect.Field.Choices : DefaultStatKeys;
                    if (!keys.Contains(name))
                        return child == null ? null : new Slot(child, childPath, Expect.Invalid("Unknown key '" + name + "'."), ctx);
                    // CardStats values are whole numbers, Stats values are expressions, and
                    // Restriction values are booleans.
                    FieldType numberKind = type == FieldType.CardStats
                        ? FieldType.Integer
                        : (type == FieldType.Stats ? FieldType.Expression : FieldType.Bool);
                    return new Slot(child, childPath, Expect.Of(numberKind), ctx);
                case FieldType.KeywordParamSpecs:
                    Expect specExpect = Expect.Of(FieldType.KeywordParam);
                    // The parameter name travels with the spec so FieldSlot can hand it to
                    // DefaultContext when reading that spec's value fields.
                    specExpect.ParamName = name;
                    return new Slot(child, childPath, specExpect, ctx);
                case FieldType.KeywordParams:
                    return ParamSlot(it, name);
                case FieldType.Predicate:
                case FieldType.Selector:
                    // Condition children exist only for implicit-and combinations (Block null) or
                    // for predicate blocks; a selector that was read as a reference has a
                    // Reference block and gets null.
                    return it.Block == null || it.Block.Category == BlockCategory.Predicate ? KeyedChild(it, BlockCategory.Predicate, name) : null;
                case FieldType.Expression:
                    // A stat expression's keys are its own fields; any other expression is keyed
                    // by its expression name.
                    return it.Block != null && it.Block.Name == "stat" ? FieldChild(it, name) : KeyedChild(it, BlockCategory.Expression, name);
                case FieldType.ModifyKind:
                    return KeyedChild(it, BlockCategory.Modify, name);
            }
            // The fallback covers blocks read as plain objects of fields, such as cards, effects
            // and keyword uses.
            return it.Schema != null && it.Schema.Shape == BlockShape.Object ? FieldChild(it, name) : null;
        }

        private static FieldType? ItemType(FieldType type)
        {
            switch (type)
            {
                case FieldType.Actions: return FieldType.Action;
                case FieldType.Targets: return FieldType.TargetSpec;
                case FieldType.PredicateList: return FieldType.Predicate;
                case FieldType.ExpressionList: return FieldType.Expression;
                case FieldType.CardKeywords: return FieldType.KeywordUse;
                case FieldType.CardEffects:
                case FieldType.KeywordEffects: return FieldType.Effect;
                case FieldType.Labels: return FieldType.Text;
                case FieldType.MultiChoice: return FieldType.Choice;
            }
            return null;
        }

        private static Slot KeyedChild(Interp it, BlockCategory category, string key)
        {
            BlockSpec spec = BlockCatalog.Find(category, key);
            // Only Wrapped and Object shapes have a keyed child; any other shape, or an unknown
            // key, yields null.
            if (spec == null || spec.Shape != BlockShape.Wrapped && spec.Shape != BlockShape.Object) return null;
            JToken value = PropertyOf(it.Token, key);
            string path = JsonPath.Property(it.Path, key);
            if (spec.Shape == BlockShape.Wrapped)
            {
                // The wrapped value gets the WrappedInner role, and Interpret later reads it as
                // the block's fields object.
                Expect inner = Expect.Of(NodeRole.WrappedInner);
                inner.Block = spec;
                return new Slot(value, path, inner, it.Context);
            }
            FieldSpec declared = spec.Field(key);
            // For an object-shaped block the key is one of the block's own fields, so the slot is
            // built over the whole object at the object's path.
            return declared == null ? null : FieldSlot(spec, declared, it.Token as JObject, it.Path, it.Context, null);
        }

        private static Slot FieldChild(Interp it, string name)
        {
            // Block is preferred over Schema, so a node read as a specific block looks fields up
            // there, not in its structural schema.
            BlockSpec block = it.Block ?? it.Schema;
            if (block == null) return null;
            // A declared, non-flattened field of that name wins over any flattened parameter.
            FieldSpec declared = block.Fields.FirstOrDefault(f => f.Name == name && !f.Flattened);
            if (declared != null) return FieldSlot(it, declared);
            // Any other key except "keyword" is taken as a parameter of the first flattened field.
            // That field's slot is interpreted first so ParamSlot sees the KeywordUseInfo that
            // FieldSlot attaches.
            FieldSpec flattened = block.Fields.FirstOrDefault(f => f.Flattened);
            if (flattened != null && name != "keyword")
                return ParamSlot(Interpret(FieldSlot(it, flattened)), name);
            return null;
        }

        /// <summary>
        /// A child written in a block's own fields object. Flattened fields are written
        /// beside their siblings, not in an object of their own, so the slot is built from
        /// the object the keys are looked up in along with its path.
        /// </summary>
        public static Slot FieldSlot(Interp it, FieldSpec field)
        {
            // FieldsPath is unset when Fields was never called on the Interp, and the node's own
            // path stands in for it.
            return FieldSlot(it.Block ?? it.Schema, field, it.FieldsObject, it.FieldsPath ?? it.Path, it.Context, it.Expect.ParamName);
        }

        private static Slot FieldSlot(BlockSpec block, FieldSpec field, JObject fieldsObject, string fieldsPath, BlockContext ctx, string paramName)
        {
            // A flattened field's value is the fields object itself, at the fields object's path,
            // because its keys sit beside their siblings.
            JToken value = field.Flattened ? fieldsObject : PropertyOf(fieldsObject, field.Name);
            string path = field.Flattened ? fieldsPath : JsonPath.Property(fieldsPath, field.Name);
            Expect expect = Expect.Of(field.Type, field);
            // The cost field of an effect block is read in a context marked as being inside a
            // cost.
            if (block.Category == BlockCategory.Effect && field.Name == "cost") ctx = ctx.WithInCost();
            if (field.Type == FieldType.KeywordParams)
            {
                // The template is chosen by the use's own keyword entry, never by a
                // position this walker happens to have reached.
                JToken keyword = fieldsObject?["keyword"];
                // Arguments are read from the fields object when flattened, otherwise from the
                // field's own object value. Only a KeywordUse block passes its card type; other
                // blocks leave it at its default.
                expect.Use = new KeywordUseInfo
                {
                    Keyword = keyword != null && keyword.Type == JTokenType.String ? (string)keyword : null,
                    CardType = block.Category == BlockCategory.KeywordUse ? ctx.CardType : default(CardType),
                    Owner = field.Flattened ? fieldsObject : value as JObject,
                    Flattened = field.Flattened
                };
            }
            else if (field.Type == FieldType.ParamValue)
            {
                // A parameter value's type comes from the sibling "type" key of the same spec
                // object; a missing or non-string type passes null to ParamFieldType.
                JToken declaredType = fieldsObject?["type"];
                expect = Expect.Of(BlockContext.ParamFieldType(declaredType != null && declaredType.Type == JTokenType.String ? (string)declaredType : null), field);
                // The value is read in the context the parameter would have with no arguments
                // given, so only template defaults apply.
                ctx = DefaultContext(ctx, paramName);
            }
            return new Slot(value, path, expect, ctx);
        }

        public static IEnumerable<Slot> Items(Interp it)
        {
            // Nodes that were not read as values or blocks have no items.
            if (it.Status == ReadStatus.Unknown || it.Status == ReadStatus.Missing || it.Status == ReadStatus.Placeholder)
                yield break;
            if (it.ImplicitAnd)
            {
                // Each key of the combination becomes a slot whose token is the JProperty itself,
                // the form Entry casts back to.
                foreach (JProperty prop in ((JObject)it.Token).Properties())
                {
                    Expect expect = Expect.Of(NodeRole.PredicateEntry);
                    expect.Type = FieldType.Predicate;
                    yield return new Slot(prop, JsonPath.Property(it.Path, prop.Name), expect, it.Context);
                }
                yield break;
            }
            // Beyond implicit-and combinations, only value-role nodes read as plain values have
            // items, so nodes read as blocks yield nothing here.
            if (it.Expect.Role != NodeRole.Value || it.Status != ReadStatus.Value) yield break;
            JToken token = it.Token;
            // List items go through Child, so per-item rules such as the target context for
            // Targets apply to them as well.
            if (token is JArray array && ItemType(it.Expect.Type).HasValue)
            {
                for (int i = 0; i < array.Count; i++)
                    yield return Child(it, JsonPathSegment.ForIndex(i));
                yield break;
            }
            switch (it.Expect.Type)
            {
                case FieldType.Stats:
                case FieldType.KeywordParamSpecs:
                case FieldType.Restriction:
                case FieldType.CardStats:
                    // Each present key is stepped into through Child, which picks the value type
                    // for stats and the spec expectation for parameter specs.
                    foreach (JProperty prop in ((JObject)token).Properties())
                        yield return Child(it, JsonPathSegment.ForProperty(prop.Name));
                    break;
                case FieldType.KeywordParams:
                    // Parameters follow the use's own list of given arguments, in that list's
                    // order.
                    foreach (JProperty parameter in it.Expect.Use?.Parameters ?? Enumerable.Empty<JProperty>())
                        yield return ParamSlot(it, parameter.Name);
                    break;
            }
        }

        /// <summary>
        /// The child for one of a keyword template's own parameters, found through the use
        /// entry's keyword rather than through any position the caller is currently at.
        /// </summary>
        private static Slot ParamSlot(Interp parameters, string name)
        {
            KeywordUseInfo use = parameters.Expect.Use;
            // In a flattened use the "keyword" key names the keyword itself and is not one of its
            // parameters.
            if (use == null || (use.Flattened && name == "keyword")) return null;
            JToken value = PropertyOf(use.Owner, name);
            string path = JsonPath.Property(parameters.Path, name);
            // The template is looked up in the context's library by the use's keyword string.
            JObject template = Catalog.CatalogWalker.FindTemplate(parameters.Context.Keywords, use.Keyword);
            if (template == null)
                return new Slot(value, path, Expect.Invalid(use.Keyword == null ? "The keyword name is missing." : "Unknown keyword '" + use.Keyword + "'."), parameters.Context);
            JObject spec = ((template["params"] as JObject)?.Property(name, System.StringComparison.Ordinal)?.Value as JObject);
            if (spec == null)
                return new Slot(value, path, Expect.Invalid("The keyword '" + use.Keyword + "' has no parameter '" + name + "'."), parameters.Context);
            JToken declaredType = spec["type"];
            // Given arguments are collected by name with ordinal comparison; ParamContext then
            // adds any declared defaults that are missing.
            Dictionary<string, JToken> given = new Dictionary<string, JToken>(System.StringComparer.Ordinal);
            foreach (JProperty p in use.Parameters) given[p.Name] = p.Value;
            // keepTemplate is true here, while DefaultContext passes false.
            BlockContext ctx = ParamContext(parameters.Context, template, name, use.CardType, given, true);
            return new Slot(value, path, Expect.Of(BlockContext.ParamFieldType(declaredType != null && declaredType.Type == JTokenType.String ? (string)declaredType : null)), ctx);
        }

        private static BlockContext DefaultContext(BlockContext ctx, string paramName)
        {
            // Outside a keyword template, or without a parameter name, the context is unchanged;
            // otherwise no arguments are bound, so every declared default applies.
            return ctx.TemplateNode != null && paramName != null ? ParamContext(ctx, ctx.TemplateNode, paramName, default(CardType), new Dictionary<string, JToken>(System.StringComparer.Ordinal), false) : ctx;
        }

        /// <summary>
        /// The context a keyword parameter's value is read in. Arguments missing from the use
        /// take their declared defaults. Where the parameter is used inside the template's
        /// effects, the context is the one in force at its first use there.
        /// </summary>
        private static BlockContext ParamContext(BlockContext outer, JObject template, string param, CardType? cardType,
            Dictionary<string, JToken> values, bool keepTemplate)
        {
            // The template's keyword name is used both to bind the expansion and to detect a
            // template that is already being expanded.
            string keyword = template["keyword"]?.Type == JTokenType.String ? (string)template["keyword"] : null;
            if (template["params"] is JObject specs)
                foreach (JProperty parameter in specs.Properties())
                {
                    // Defaults fill only the missing names. For example, params
                    // {"n":{"default":1}} with no arguments given adds n=1, while a given n=3 is
                    // kept. The caller's dictionary is filled in place.
                    if (!values.ContainsKey(parameter.Name) && parameter.Value is JObject spec && spec["default"] != null)
                        values[parameter.Name] = spec["default"];
                }
            BlockContext bound = outer.ForExpansion(cardType, values, keyword, keepTemplate);
            List<JsonPathSegment> sites = new List<JsonPathSegment>();
            // The bound context is returned as it stands when the template has no effects array,
            // when its keyword is already being expanded (which stops recursive expansion), or
            // when "$param" never appears. On success FindString leaves the segments leading to
            // the first occurrence in sites.
            if (!(template["effects"] is JArray effects) || (keyword != null && outer.Expanding.Contains(keyword)) || !FindString(effects, "$" + param, sites))
                return bound.WithExpansionState(outer.ParamValues, outer.Expanding);
            // The effects are replayed from their own root, as Walk does, so each segment gets the
            // context changes that a real walk would apply.
            Slot slot = new Slot(effects, "", Expect.Of(FieldType.KeywordEffects), bound);
            foreach (JsonPathSegment segment in sites)
            {
                Interp interp = Interpret(slot);
                Slot next = Child(interp, segment);
                // When a step fails, the context reached so far is used.
                if (next == null) return interp.Context.WithExpansionState(outer.ParamValues, outer.Expanding);
                slot = next;
            }
            // The expansion state is reset to the outer context's parameter values and expanding
            // set, so the returned context carries the caller's state, not the one bound for the
            // walk.
            return slot.Context.WithExpansionState(outer.ParamValues, outer.Expanding);
        }

        /// <summary>Finds a keyword's template in a library document, without deciding whether the library agrees with anything else.</summary>
        public static JObject FindTemplate(JObject library, string keyword)
        {
            // With no library, no keyword or no "keywords" array there is no template.
            if (library == null || keyword == null || !(library["keywords"] is JArray list)) return null;
            foreach (JToken item in list)
                if (item is JObject obj && obj["keyword"]?.Type == JTokenType.String && (string)obj["keyword"] == keyword)
                    return obj;
            return null;
        }

        /// <summary>
        /// A depth-first search in document order for a string equal to the whole text, so "$n"
        /// matches neither "$n2" nor "x $n". On success the path holds the segments down to the
        /// first match; on failure it is back as it was on entry.
        /// </summary>
        private static bool FindString(JToken token, string text, List<JsonPathSegment> path)
        {
            switch (token)
            {
                case JValue value:
                    return value.Type == JTokenType.String && (string)value == text;
                case JArray array:
                    for (int i = 0; i < array.Count; i++)
                    {
                        path.Add(JsonPathSegment.ForIndex(i));
                        if (FindString(array[i], text, path)) return true;
                        // The segment is popped after a failed branch, so only the path to a match
                        // remains.
                        path.RemoveAt(path.Count - 1);
                    }
                    return false;
                case JObject obj:
                    foreach (JProperty child in obj.Properties())
                    {
                        path.Add(JsonPathSegment.ForProperty(child.Name));
                        if (FindString(child.Value, text, path)) return true;
                        path.RemoveAt(path.Count - 1);
                    }
                    return false;
            }
            return false;
        }

        private static JToken PropertyOf(JToken token, string name)
        {
            // Lookup is case-sensitive; a non-object or null token yields null.
            return token is JObject obj ? obj.Property(name, System.StringComparison.Ordinal)?.Value : null;
        }

        private static JToken ItemOf(JToken token, int index)
        {
            // An index past the end, or a token that is not an array, yields null rather than
            // throwing.
            return token is JArray array && index < array.Count ? array[index] : null;
        }
    }
}
