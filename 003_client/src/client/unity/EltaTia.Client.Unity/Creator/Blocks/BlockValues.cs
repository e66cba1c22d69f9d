using System.Collections.Generic;
using System.Linq;
using EltaTia.Creator.Catalog;
using EltaTia.Creator.Storage;
using Newtonsoft.Json.Linq;

namespace EltaTia.Client.Unity.Creator.Blocks;

/// <summary>The values the block editor puts into a place: fresh defaults and unique names.</summary>
internal static class BlockValues
{
    /// <summary>The string values of <paramref name="property"/> across the objects of a list (none for no list).</summary>
    public static IEnumerable<string> Names(JArray items, string property) =>
        items == null
            ? Enumerable.Empty<string>()
            : items.OfType<JObject>().Select(o => o[property]).Where(v => v?.Type == JTokenType.String)
                .Select(v => (string)v).ToList();

    /// <summary><c>prefix + suffix</c>, or with the first number from 2 on between them that no name has yet.</summary>
    public static string UniqueName(IEnumerable<string> names, string prefix, string suffix)
    {
        var taken = new HashSet<string>(names ?? Enumerable.Empty<string>());
        if (!taken.Contains(prefix + suffix)) return prefix + suffix;
        for (int i = 2; ; i++)
            if (!taken.Contains(prefix + i + suffix)) return prefix + i + suffix;
    }

    /// <summary>
    /// The field type a keyword parameter of the given type is written as, as the catalog reads a
    /// parameter's default.
    /// </summary>
    public static FieldType ParamFieldType(string paramType)
    {
        var parameter = new JObject { ["type"] = paramType };
        var definition = new JObject { ["keyword"] = "k", ["params"] = new JObject { ["p"] = parameter } };
        BlockRead read = BlockReader.ReadKeyword(new JObject { ["keywords"] = new JArray(definition) }, 0);
        return read.Field("params").Value.Items[0].Field("default").Value.Expected;
    }

    /// <summary>A fresh value for a keyword parameter of the given type, fitting the context it is used in.</summary>
    public static JToken ForParamType(string paramType, BlockContext ctx) => ForType(ParamFieldType(paramType), ctx);

    /// <summary>
    /// A fresh value for a place of the given type: the first block of its category the context
    /// allows; else the first default the catalog gives a field of that type; else an empty value.
    /// </summary>
    public static JToken ForType(FieldType type, BlockContext ctx)
    {
        BlockCategory? category = CategoryOf(type);
        if (category != null)
        {
            BlockSpec block = BlockCatalog.InCategory(category.Value).FirstOrDefault(ctx.IsAllowed);
            if (block != null)
            {
                JToken made = BlockEditing.CreateFor(block, ctx);
                return block.Category == BlockCategory.Expression ? BlockEditing.WriteExpression(made) : made;
            }
        }
        FieldSpec field = BlockCatalog.All.SelectMany(b => b.Fields).FirstOrDefault(f => f.Type == type && f.Default != null);
        if (field != null) return BlockEditing.CreateField(field, ctx);
        switch (type)
        {
            case FieldType.Integer: return new JValue(0);
            case FieldType.Bool: return new JValue(true);
            case FieldType.Text: return new JValue("");
            case FieldType.Stats:
            case FieldType.CardStats:
            case FieldType.Restriction:
            case FieldType.KeywordParams:
            case FieldType.KeywordParamSpecs:
                return new JObject();
            default: return new JArray();
        }
    }

    /// <summary>The category whose blocks fill a place of the given type, where there is one.</summary>
    private static BlockCategory? CategoryOf(FieldType type)
    {
        switch (type)
        {
            case FieldType.Effect: return BlockCategory.Effect;
            case FieldType.Trigger: return BlockCategory.Trigger;
            case FieldType.TargetSpec: return BlockCategory.TargetSpec;
            case FieldType.Action: return BlockCategory.Action;
            case FieldType.Predicate: return BlockCategory.Predicate;
            case FieldType.Expression: return BlockCategory.Expression;
            case FieldType.Reference:
            case FieldType.Selector: return BlockCategory.Reference;
            case FieldType.ModifyKind: return BlockCategory.Modify;
            case FieldType.KeywordUse: return BlockCategory.KeywordUse;
            default: return null;
        }
    }
}
