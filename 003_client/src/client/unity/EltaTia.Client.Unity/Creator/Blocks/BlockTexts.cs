using EltaTia.Client.Data;
using EltaTia.Client.Presentation;
using EltaTia.Creator.Catalog;

namespace EltaTia.Client.Unity.Creator.Blocks;

/// <summary>
/// The words the block editor shows for catalog names: the text table's entry where it has one,
/// else the name itself made readable.
/// </summary>
internal static class BlockTexts
{
    /// <summary>A choice value (a card type, a parameter type, a side …).</summary>
    public static string Choice(TextTable text, string value) => Or(text, "creator.choice." + value, value);

    /// <summary>A value the place does not allow, shown as the control's value.</summary>
    public static string Invalid(TextTable text, string value) => text.Get("creator.be.invalidOption") + ": " + value;

    /// <summary>A block of the catalog, as its kind menu offers it.</summary>
    public static string Block(TextTable text, BlockSpec block) =>
        Or(text, block.LabelKey, CardFormatter.EffectName(block.Name.TrimEnd(':')));

    /// <summary>A field of a block, as its row is labelled.</summary>
    public static string Field(TextTable text, FieldSpec field) =>
        Or(text, field.LabelKey, CardFormatter.EffectName(field.Name));

    /// <summary>
    /// A reference as its menu offers it: a named block, a target (<c>t:</c>), the soul on a spot
    /// (<c>soulOn:</c>), or the direct superior of another reference.
    /// </summary>
    public static string Reference(TextTable text, string reference)
    {
        const string superior = "directSuperior:";
        if (reference.StartsWith(superior, System.StringComparison.Ordinal))
            return text.Get("creator.ref.directSuperior") + " (" + Reference(text, reference.Substring(superior.Length)) + ")";
        if (reference.StartsWith("t:", System.StringComparison.Ordinal))
            return text.Get("creator.ref.target") + " " + reference.Substring(2);
        if (reference.StartsWith("soulOn:", System.StringComparison.Ordinal))
            return text.Get("creator.ref.soulOn") + " " + reference.Substring(7);
        // "self" is the card itself.
        BlockSpec block = BlockCatalog.Find(BlockCategory.Reference, reference);
        if (block == null) return reference;
        return reference == "self" ? Or(text, block.LabelKey, text.Get("creator.ref.plain")) : Block(text, block);
    }

    private static string Or(TextTable text, string key, string fallback) => text.Has(key) ? text.Get(key) : fallback;
}
