/*
 * Builds the block list once, on first use of the class, and indexes it two ways for read-only
 * lookup: by (category, name) pair and by category. A repeated pair stops initialization, so the
 * class cannot be used at all.
 */
using System.Collections.Generic;
using System.Linq;

namespace EltaTia.Creator.Catalog
{
    /// <summary>The complete, grouped catalog of every block (and native filter) the VNDS compiler accepts.</summary>
    public static class BlockCatalog
    {
        private static readonly IReadOnlyList<BlockSpec> AllBlocks;
        private static readonly Dictionary<BlockCategory, IReadOnlyList<BlockSpec>> ByCategory;
        private static readonly Dictionary<(BlockCategory Category, string Name), BlockSpec> ByName;

        static BlockCatalog()
        {
            var all = CatalogContent.Build();
            AllBlocks = all.AsReadOnly();
            ByName = new Dictionary<(BlockCategory, string), BlockSpec>();
            foreach (var b in all)
            {
                // Throwing inside a static constructor surfaces as a TypeInitializationException
                // on every later access to the class.
                if (ByName.ContainsKey((b.Category, b.Name)))
                    throw new System.InvalidOperationException($"Duplicate catalog block {b}.");
                ByName.Add((b.Category, b.Name), b);
            }
            // Every enum value gets an entry, even an empty one, so the fallback in InCategory is
            // reached only for values outside the enum.
            ByCategory = System.Enum.GetValues(typeof(BlockCategory)).Cast<BlockCategory>()
                .ToDictionary(c => c, c => (IReadOnlyList<BlockSpec>)all.Where(b => b.Category == c).ToList().AsReadOnly());
        }

        public static IReadOnlyList<BlockSpec> All => AllBlocks;

        /// <summary>
        /// A null name returns null, the same as a name that is not found.
        /// </summary>
        public static BlockSpec Find(BlockCategory category, string name) =>
            name != null && ByName.TryGetValue((category, name), out var b) ? b : null;

        public static IReadOnlyList<BlockSpec> InCategory(BlockCategory category) =>
            ByCategory.TryGetValue(category, out var l) ? l : System.Array.AsReadOnly(new BlockSpec[0]);
    }
}
