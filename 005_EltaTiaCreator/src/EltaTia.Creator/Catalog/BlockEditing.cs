using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Creator.Documents;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Catalog;

/// <summary>
/// Mutations of definitions through blocks.
///
/// Nothing here rewrites the document by hand: every method asks the catalog what
/// is allowed where, rebuilds the block, and then conforms the surviving values to
/// the new block's constraints — a field that is no longer visible is removed, a
/// choice that is no longer allowed is rotated to one that is, a keyword that no
/// longer exists is replaced by one that does. The block UI only has to say
/// <i>this block, with these field values</i>.
/// </summary>
public static class BlockEditing
{
    private const string SuperiorPrefix = "directSuperior:";

    /// <summary>
    /// The token of a block template for <paramref name="block"/>, with defaults
    /// filled in; container content is conformed to its allowed set.
    /// </summary>
    public static JToken CreateFor(BlockSpec block, BlockContext ctx)
    {
        if (block == null) throw new ArgumentNullException(nameof(block));
        if (ctx == null) throw new ArgumentNullException(nameof(ctx));
        var token = block.CreateDefault();
        // A target the author adds gets a fresh name.
        if (block.Category == BlockCategory.TargetSpec && token is JObject o && o["name"] != null)
        {
            o["name"] = UniqueTargetName(ctx);
        }
        return Adjust(token, Expect.Of(CatalogWalker.TypeOf(block.Category)), ctx, top: true, kept: null);
    }

    /// <summary>
    /// A token built from a catalog <i>template</i> rather than a block's defaults:
    /// a copy of the template, conformed like a new block.
    /// </summary>
    public static JToken CreateFor(BlockSpec block, JToken template, BlockContext ctx)
    {
        if (block == null) throw new ArgumentNullException(nameof(block));
        if (template == null) throw new ArgumentNullException(nameof(template));
        if (ctx == null) throw new ArgumentNullException(nameof(ctx));
        return Adjust(
            template.DeepClone(), Expect.Of(CatalogWalker.TypeOf(block.Category)),
            ctx, top: true, kept: null);
    }

    /// <summary>
    /// A token for one of <paramref name="field"/>'s allowed shapes: the field's
    /// default, adjusted so that any choice offered is one that exists. Null when
    /// the field has no default — input the author has to type.
    /// </summary>
    public static JToken CreateField(FieldSpec field, BlockContext ctx)
    {
        if (field == null) throw new ArgumentNullException(nameof(field));
        if (ctx == null) throw new ArgumentNullException(nameof(ctx));
        var token = field.Default;
        return token == null ? null : Adjust(token, Expect.Of(field.Type, field), ctx, top: false, kept: null);
    }

    /// <summary>
    /// <paramref name="existing"/> turned into a block of another kind, keeping
    /// every old field value the new block has a field of the same name and type
    /// for. Whatever has no home in the new block is left out rather than failing
    /// the conversion.
    /// </summary>
    public static JToken ChangeKind(JToken existing, BlockSpec newBlock, BlockContext ctx)
    {
        if (newBlock == null) throw new ArgumentNullException(nameof(newBlock));
        if (ctx == null) throw new ArgumentNullException(nameof(ctx));
        var expect = Expect.Of(CatalogWalker.TypeOf(newBlock.Category));
        var old = OldFieldValues(existing, newBlock, expect, ctx);
        var token = newBlock.CreateDefault();
        var kept = new HashSet<JToken>(ReferenceComparer.Instance);
        switch (newBlock.Shape)
        {
            case BlockShape.Ref:
                break;
            case BlockShape.PrefixedRef:
            {
                // A name block: its one field is the name after the prefix.
                var field = newBlock.Fields[0];
                if (old.TryGetValue(field.Name, out var value) && value.Type == field.Type)
                {
                    token = new JValue(newBlock.Name + (string)value.Value);
                }

                break;
            }
            default:
            {
                var dest = newBlock.Shape == BlockShape.Wrapped
                    ? (JObject)token[newBlock.Name]
                    : (JObject)token;
                foreach (var field in newBlock.Fields)
                {
                    if (!old.TryGetValue(field.Name, out var value) || value.Type != field.Type) continue;
                    if (field.Flattened)
                    {
                        // A flattened sub-definition grows this block by its parts,
                        // so the parts stay their own nodes.
                        foreach (var part in ((JObject)value.Value).Properties())
                        {
                            var partToken = part.Value.DeepClone();
                            dest[part.Name] = partToken;
                            kept.Add(partToken);
                        }
                    }
                    else
                    {
                        var fieldToken = value.Value.DeepClone();
                        dest[field.Name] = fieldToken;
                        kept.Add(fieldToken);
                    }
                }

                break;
            }
        }
        return Adjust(token, expect, ctx, top: true, kept);
    }

    /// <summary>
    /// The way a definition is usually written down: a constant is the bare number
    /// <c>210</c>, not <c>{ "const": 210 }</c>. Values already in a different form
    /// are kept as the author wrote them.
    /// </summary>
    public static JToken WriteExpression(JToken expr)
    {
        if (expr == null) throw new ArgumentNullException(nameof(expr));
        if (expr is JObject o && o.Count == 1 && o["const"] is { Type: JTokenType.Integer })
        {
            return o["const"].DeepClone();
        }

        return expr.DeepClone();
    }

    private static readonly string[] TargetPrefixes = { "t:", "soulOn:" };

    /// <summary>
    /// One rename of a receiver's target: a copy of <paramref name="effect"/> with
    /// every spot that names <paramref name="oldName"/> — the target's own name, a
    /// target name field or a reference reading it — changed to
    /// <paramref name="newName"/>. The file is left as the author wrote it
    /// everywhere except at those names; nothing else is normalised.
    ///
    /// This works through the same blocks as every other edit, so it recurses by
    /// structure instead of trusting keys: an effect nested below the root is
    /// another receiver's scope and is left alone.
    /// </summary>
    public static JToken RenameTarget(
        JToken effect, string oldName, string newName, BlockContext ctx = null)
    {
        if (effect == null) throw new ArgumentNullException(nameof(effect));
        if (string.IsNullOrEmpty(oldName))
        {
            throw new ArgumentException("The old target name is empty.", nameof(oldName));
        }

        if (string.IsNullOrEmpty(newName))
        {
            throw new ArgumentException("The new target name is empty.", nameof(newName));
        }

        var token = effect.DeepClone();
        if (oldName == newName) return token;
        var read = BlockReader.ReadSlot(
            new Slot(token, "", Expect.Of(FieldType.Effect), ctx ?? BlockContext.Root(null)));
        var changes = new List<(JToken Node, string Value)>();
        CollectTargetRenames(read, root: true, oldName, newName, changes);
        foreach (var (node, value) in changes)
        {
            if (node is JValue leaf) leaf.Value = value;
        }

        return token;
    }

    private static void CollectTargetRenames(
        BlockRead read, bool root, string oldName, string newName,
        List<(JToken Node, string Value)> changes)
    {
        if (read == null) return;
        // An effect below the root belongs to another receiver; its names are not
        // this target's.
        if (!root && (read.Expected == FieldType.Effect || read.Expected == FieldType.InlineEffect))
        {
            return;
        }

        if (read.Node is JValue name && name.Type == JTokenType.String)
        {
            string value = (string)name;
            if (read.Expected == FieldType.TargetName || read.Expected == FieldType.SpotTargetName)
            {
                if (value == oldName) changes.Add((name, newName));
                return;
            }

            if (read.Expected == FieldType.Reference || read.Expected == FieldType.Selector || read.Block?.Category == BlockCategory.Reference)
            {
                var renamed = RenamedReference(value, oldName, newName);
                if (renamed != null) changes.Add((name, renamed));
            }

            return;
        }

        if (read.Block?.Category == BlockCategory.TargetSpec && read.Field("name")?.Value.Node is JValue ownName
            && ownName.Type == JTokenType.String && (string)ownName == oldName)
        {
            changes.Add((ownName, newName));
        }

        foreach (var field in read.Fields)
        {
            if (field.Spec.Name == "name" && read.Block?.Category == BlockCategory.TargetSpec) continue;
            CollectTargetRenames(field.Value, false, oldName, newName, changes);
        }

        foreach (var item in read.Items)
        {
            CollectTargetRenames(item, false, oldName, newName, changes);
        }
    }

    private static string RenamedReference(string reference, string oldName, string newName)
    {
        string rest = reference;
        string depth = "";
        while (rest.StartsWith(SuperiorPrefix, StringComparison.Ordinal))
        {
            depth += SuperiorPrefix;
            rest = rest.Substring(SuperiorPrefix.Length);
        }

        foreach (var prefix in TargetPrefixes)
        {
            if (rest == prefix + oldName) return depth + prefix + newName;
        }

        return null;
    }

    private static bool IsKeyed(BlockSpec b) =>
        b.Shape == BlockShape.Object && b.TagField == null && b.Fields.Count == 1 && b.Fields[0].Name == b.Name;

    private readonly struct OldValue
    {
        public OldValue(FieldType type, JToken value) { Type = type; Value = value; }

        public FieldType Type { get; }

        public JToken Value { get; }
    }

    private static Dictionary<string, OldValue> OldFieldValues(
        JToken existing, BlockSpec newBlock, Expect expect, BlockContext ctx)
    {
        var values = new Dictionary<string, OldValue>(StringComparer.Ordinal);
        if (existing == null) return values;
        var it = CatalogWalker.Interpret(new Slot(existing, "", expect, ctx));
        BlockSpec source = null;
        if (it.Status == ReadStatus.Number && newBlock.Category == BlockCategory.Expression)
        {
            source = BlockCatalog.Find(BlockCategory.Expression, "const");
            values["const"] = new OldValue(FieldType.Integer, existing);
        }
        else if (it.Status == ReadStatus.Block && it.Block != null)
        {
            source = it.Block;
            if (source.Shape == BlockShape.PrefixedRef)
            {
                var field = source.Fields[0];
                values[field.Name] = new OldValue(
                    field.Type, new JValue(((string)existing).Substring(source.Name.Length)));
            }
            else if (it.FieldsObject != null)
            {
                foreach (var field in source.Fields)
                {
                    JToken value;
                    if (field.Flattened)
                    {
                        // What the content contributes, collected from the parameters
                        // its slot uses; no conforming happens here.
                        var slot = CatalogWalker.FieldSlot(it, field);
                        var flat = new JObject();
                        foreach (var part in slot.Expect.Use?.Parameters ?? Enumerable.Empty<JProperty>())
                        {
                            flat[part.Name] = part.Value.DeepClone();
                        }

                        if (flat.Count > 0) values[field.Name] = new OldValue(field.Type, flat);
                        continue;
                    }

                    value = it.FieldsObject.Property(field.Name, StringComparison.Ordinal)?.Value;
                    if (value != null) values[field.Name] = new OldValue(field.Type, value);
                }
            }
        }

        // The name a block record gives its single value is the record's own key;
        // what it is swapped for keeps that key.
        if (source != null && IsKeyed(source) && IsKeyed(newBlock) && source.Name != newBlock.Name
            && values.TryGetValue(source.Name, out var keyed))
        {
            values[newBlock.Name] = keyed;
        }

        return values;
    }

    private static string UniqueTargetName(BlockContext ctx)
    {
        var taken = new HashSet<string>(ctx.AllTargetNames, StringComparer.Ordinal);
        if (!taken.Contains("t")) return "t";
        for (int i = 2; ; i++)
        {
            if (!taken.Contains("t" + i)) return "t" + i;
        }
    }

    // --- conforming content to the new block ---

    /// <summary>
    /// <paramref name="value"/> conformed in place to what the slot allows; a block
    /// not allowed here is replaced by the first allowed block of its category.
    /// </summary>
    private static JToken Adjust(JToken value, Expect expect, BlockContext ctx, bool top, HashSet<JToken> kept)
    {
        if (value == null || (kept != null && kept.Contains(value))) return value;
        var slot = new Slot(value, "", expect, ctx);
        var it = CatalogWalker.Interpret(slot);
        if (it.Status == ReadStatus.Block && it.Block != null && !top && !ctx.IsAllowed(it.Block))
        {
            var replacement = BlockCatalog.InCategory(it.Block.Category).FirstOrDefault(ctx.IsAllowed);
            if (replacement != null) return Adjust(replacement.CreateDefault(), expect, ctx, true, kept);
        }

        if (it.Status != ReadStatus.Block && it.Status != ReadStatus.Value) return value;
        if (it.Block != null && it.Block.Shape == BlockShape.PrefixedRef)
        {
            return AdjustPrefixedRef(it, kept);
        }

        if (it.Block != null && it.FieldsObject != null)
        {
            AdjustFields(it, kept);
            it = CatalogWalker.Interpret(slot);
            foreach (var field in it.Block.Fields)
            {
                var child = CatalogWalker.FieldSlot(it, field);
                if (field.Flattened || child.Token == null)
                {
                    // A flattened field is adjusted through its children; a missing
                    // field stays missing.
                    if (field.Flattened) AdjustChildren(CatalogWalker.Interpret(child), kept);
                    continue;
                }

                Replace(child.Token, Adjust(child.Token, child.Expect, child.Context, false, kept));
            }

            Reorder(it.FieldsObject, it.Block);
            return value;
        }

        if (it.ImplicitAnd)
        {
            // Each member of an implicit `and` is conformed in place.
            foreach (var name in ((JObject)value).Properties().Select(p => p.Name).ToList())
            {
                var child = CatalogWalker.Child(it, Documents.JsonPathSegment.ForProperty(name));
                if (child?.Token == null) continue;
                var childIt = CatalogWalker.Interpret(child);
                if (child.Expect.Role == NodeRole.WrappedInner)
                {
                    // A keyword member written wrapped is still a member's parameters.
                    AdjustWrappedInner(childIt, kept);
                }
                else
                {
                    Replace(child.Token, Adjust(child.Token, child.Expect, child.Context, false, kept));
                }
            }

            return value;
        }

        AdjustChildren(it, kept);
        return value;
    }

    // A keyword written wrapped: its parameters are conformed like a block's fields.
    private static void AdjustWrappedInner(Interp inner, HashSet<JToken> kept)
    {
        if (inner.Status != ReadStatus.Block || inner.FieldsObject == null
            || (kept != null && kept.Contains(inner.Token))) return;
        AdjustFields(inner, kept);
        foreach (var field in inner.Block.Fields)
        {
            var child = CatalogWalker.FieldSlot(inner, field);
            if (child.Token != null)
                Replace(child.Token, Adjust(child.Token, child.Expect, child.Context, false, kept));
        }

        Reorder(inner.FieldsObject, inner.Block);
    }

    private static void AdjustChildren(Interp it, HashSet<JToken> kept)
    {
        foreach (var child in CatalogWalker.Items(it).ToList())
        {
            if (child?.Token is JProperty) continue;
            if (child?.Token != null) Replace(child.Token, Adjust(child.Token, child.Expect, child.Context, false, kept));
        }
    }

    private static void Replace(JToken old, JToken replacement)
    {
        if (!ReferenceEquals(old, replacement)) old.Replace(replacement);
    }

    // A reference name block: kept when its remainder still names something of the
    // right kind, otherwise resolved to the first candidate. Other names are left
    // alone.
    private static JToken AdjustPrefixedRef(Interp it, HashSet<JToken> kept)
    {
        var block = it.Block;
        var field = block.Fields[0];
        string rest = ((string)it.Token).Substring(block.Name.Length);
        var ctx = it.Context;
        switch (field.Type)
        {
            case FieldType.TargetName:
                rest = Pick(rest, ctx.TargetNames);
                break;
            case FieldType.SpotTargetName:
                rest = Pick(rest, ctx.SoulSpotTargetNames);
                break;
            case FieldType.Reference:
                rest = (string)Adjust(new JValue(rest), Expect.Of(FieldType.Reference, field), ctx, false, kept);
                break;
        }

        string result = block.Name + rest;
        return result == (string)it.Token ? it.Token : new JValue(result);
    }

    private static string Pick(string current, IReadOnlyList<string> options)
    {
        return options.Count > 0 && !options.Contains(current) ? options[0] : current;
    }

    private static void AdjustFields(Interp it, HashSet<JToken> kept)
    {
        var block = it.Block;
        var fields = it.FieldsObject;
        // Choices first: a value the context no longer allows is rotated to the
        // first allowed one. Targets and keywords are resolved below.
        foreach (var field in block.Fields.Where(f => f.Type == FieldType.Choice))
        {
            var existing = fields[field.Name];
            if (existing is not JValue { Type: JTokenType.String } enumValue
                || IsKept(existing, kept)
                || it.Context.IsChoiceAllowed(field, (string)existing))
                continue;
            var replacement = field.Choices.FirstOrDefault(c => it.Context.IsChoiceAllowed(field, c));
            if (replacement != null) fields[field.Name] = replacement;
        }

        // The context is recomputed from the block as it stands now: a choice
        // rotated above can make the rest of the fields visible that weren't.
        var ctx = CatalogWalker.Interpret(it.Slot).Context;
        // A field the context hides is removed; a required visible one that is
        // missing gets its default.
        foreach (var field in block.Fields.Where(f => !f.Flattened))
        {
            bool has = fields.Property(field.Name, StringComparison.Ordinal) != null;
            bool visible = ctx.IsVisible(field);
            if (has && !visible) fields.Remove(field.Name);
            else if (!has && visible && field.Required && field.Default != null)
            {
                fields[field.Name] = field.Default;
            }
        }

        foreach (var field in block.Fields)
        {
            var existing = fields[field.Name];
            if (existing is not JValue { Type: JTokenType.String } strValue || IsKept(existing, kept)) continue;
            string str = (string)strValue;
            if (field.Type == FieldType.TargetName)
            {
                fields[field.Name] = Pick(str, ctx.TargetNames);
            }
            else if (field.Type == FieldType.SpotTargetName)
            {
                fields[field.Name] = Pick(str, ctx.SoulSpotTargetNames);
            }
            else if (field.Type == FieldType.KeywordName && ctx.Keywords != null
                && !ctx.KeywordNames.Contains(str))
            {
                string best = FirstKeywordWithoutRequiredParams(ctx);
                if (best != null) fields[field.Name] = best;
            }
        }
    }

    private static bool IsKept(JToken token, HashSet<JToken> kept) => kept != null && kept.Contains(token);

    private static string FirstKeywordWithoutRequiredParams(BlockContext ctx)
    {
        foreach (var name in ctx.KeywordNames)
        {
            if (CatalogWalker.FindTemplate(ctx.Keywords, name) is not JObject template ||
                template["params"] is not JObject p) return name;
            bool allOptional = p.Properties().All(
                prop => prop.Value is JObject pp && pp["default"] != null);
            if (allOptional) return name;
        }

        return null;
    }

    // Fields keep the catalog's order so that what the author sees is stable, and
    // anything not in the catalog (an unknown block passed through) stays at the
    // end in its own order.
    private static void Reorder(JObject fields, BlockSpec block)
    {
        var order = new List<string>();
        if (block.TagField != null) order.Add(block.TagField);
        order.AddRange(block.Fields.Where(f => !f.Flattened).Select(f => f.Name));
        var current = fields.Properties().ToList();
        var sorted = current
            .OrderBy(p =>
            {
                int i = order.IndexOf(p.Name);
                return i < 0 ? order.Count : i;
            })
            .ToList();
        if (sorted.SequenceEqual(current)) return;
        foreach (var p in current) p.Remove();
        foreach (var p in sorted) fields.Add(p);
    }

}

/// <summary>Equality that is about which token is which, not what it contains.</summary>
internal sealed class ReferenceComparer : IEqualityComparer<JToken>
{
    public static readonly ReferenceComparer Instance = new ReferenceComparer();

    public bool Equals(JToken x, JToken y) => ReferenceEquals(x, y);

    public int GetHashCode(JToken obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
}
