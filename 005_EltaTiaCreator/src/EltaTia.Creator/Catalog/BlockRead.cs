using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Storage;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Catalog
{
    /// <summary>One field of an interpreted block.</summary>
    public sealed class FieldRead
    {
        /// <summary>
        /// Path is the field's own path. For a flattened field or a prefixed reference it is the
        /// path of the enclosing node.
        /// </summary>
        internal FieldRead(FieldSpec spec, string path, BlockRead value, bool visible)
        {
            Spec = spec;
            Path = path;
            Value = value;
            Visible = visible;
        }

        public FieldSpec Spec { get; }
        public string Path { get; }
        public BlockRead Value { get; }

        /// <summary>Whether the editor shows the field under the active Read modes.</summary>
        public bool Visible { get; }
    }

    /// <summary>
    /// One interpreted reading of a block: what the editor shows it as.
    /// </summary>
    public sealed class BlockRead
    {
        /// <summary>
        /// Shared empty lists take the place of null or empty inputs, so every list property can be
        /// enumerated without a null check.
        /// </summary>
        private static readonly IReadOnlyList<FieldRead> NoFields = Array.AsReadOnly(new FieldRead[0]);

        private static readonly IReadOnlyList<BlockRead> NoItems = Array.AsReadOnly(new BlockRead[0]);

        private static readonly IReadOnlyList<string> NoNames = Array.AsReadOnly(new string[0]);

        internal BlockRead(string path, JToken node, FieldType expected, ReadStatus status, BlockSpec block, BlockContext context,
            List<FieldRead> fields, List<BlockRead> items,
            List<string> unknownFields, List<string> hiddenFields,
            string problem)
        {
            Path = path;
            Node = node;
            Expected = expected;
            Status = status;
            // Block is dropped for any status but Block. An implicit-and condition has status
            // Block yet no Block, so Block can still be null under that status.
            Block = status == ReadStatus.Block ? block : null;
            Context = context;
            Fields = fields != null && fields.Count > 0 ? fields.AsReadOnly() : NoFields;
            Items = items != null && items.Count > 0 ? items.AsReadOnly() : NoItems;
            UnknownFields = unknownFields != null && unknownFields.Count > 0 ? unknownFields.AsReadOnly() : NoNames;
            HiddenFields = hiddenFields != null && hiddenFields.Count > 0 ? hiddenFields.AsReadOnly() : NoNames;
            Problem = problem;
        }

        public string Path { get; }

        /// <summary>The token the block reads; the edit surface behind this read.</summary>
        public JToken Node { get; }

        /// <summary>Which type the editor expected at this slot.</summary>
        public FieldType Expected { get; }

        public ReadStatus Status { get; }

        /// <summary>The definition this read followed; null when <see cref="Status"/> is not <see cref="ReadStatus.Block"/>.</summary>
        public BlockSpec Block { get; }

        /// <summary>
        /// The assigned values the read followed to reach its definition.
        /// </summary>
        public BlockContext Context { get; }

        /// <summary>For a known block, its fields; for any other there are none.</summary>
        public IReadOnlyList<FieldRead> Fields { get; }

        /// <summary>The block's structural children.</summary>
        public IReadOnlyList<BlockRead> Items { get; }

        /// <summary>Keys the block has that its definition does not declare; empty unless its keys are checked.</summary>
        public IReadOnlyList<string> UnknownFields { get; }

        /// <summary>
        /// Defined fields the present Read modes hide although the block carries them; empty when
        /// nothing is hidden.
        /// </summary>
        public IReadOnlyList<string> HiddenFields { get; }

        public string Problem { get; }

        /// <summary>
        /// Null when no field of that name was read. A field that is neither present nor visible is
        /// not listed.
        /// </summary>
        public FieldRead Field(string name) { return Fields.FirstOrDefault(f => f.Spec.Name == name); }

        public override string ToString()
        {
            return Path + ": " + Status + " " + Block + (Problem == null ? "" : " (" + Problem + ")");
        }
    }

    public static class BlockReader
    {
        /// <summary>The read of card <paramref name="cardIndex"/>.</summary>
        public static BlockRead ReadCard(JObject documentRoot, int cardIndex, JObject keywordLibrary = null)
        {
            return Read(documentRoot, FileKind.CardSet, JsonPath.Index(JsonPath.Property("", "cards"), cardIndex), FieldType.Card, keywordLibrary);
        }

        /// <summary>The read of keyword definition <paramref name="keywordIndex"/>.</summary>
        public static BlockRead ReadKeyword(JObject documentRoot, int keywordIndex)
        {
            return Read(documentRoot, FileKind.Keywords, JsonPath.Index(JsonPath.Property("", "keywords"), keywordIndex),
                FieldType.KeywordDefinition);
        }

        /// <summary>
        /// The read the editor asks of a slot: where its path leads and what it expects there. A node
        /// the expectation does not reach still reads, as an absent or unknown block, so the editor
        /// shows every slot.
        /// </summary>
        public static BlockRead Read(JObject documentRoot, FileKind kind, string path, FieldType expected, JObject keywordLibrary = null)
        {
            if (documentRoot == null) throw new ArgumentNullException(nameof(documentRoot));
            if (path == null) throw new ArgumentNullException(nameof(path));

            BlockContext context;
            // On a failed walk, context is the one still in force where the walk stopped, so the
            // absent slot reads with it.
            Slot found = CatalogWalker.Walk(documentRoot, kind, path, keywordLibrary, out context);
            // Reaching no node still names a slot the editor shows: it reads as an absent block.
            if (found == null)
                found = new Slot(JsonPath.Resolve(documentRoot, path), path, Expect.Of(expected, null), context);
            else if (found.Expect.Role != NodeRole.Value || found.Expect.Type != expected)
                // A slot reached with another expectation is read as the one asked for.
                found = new Slot(found.Token, path, Expect.Of(expected, null), found.Context);

            return ReadSlot(found);
        }

        /// <summary>
        /// Every block in the subtree whose reading is unknown, or that has unknown or hidden fields.
        /// </summary>
        public static IEnumerable<BlockRead> Problems(BlockRead root)
        {
            // Arguments are checked here, eagerly. ProblemsOf is an iterator and would only throw
            // once enumerated.
            if (root == null) throw new ArgumentNullException(nameof(root));

            return ProblemsOf(root);
        }

        private static IEnumerable<BlockRead> ProblemsOf(BlockRead read)
        {
            // Pre-order: a block comes before its fields' problems, and fields come before items.
            if (read.Status == ReadStatus.Unknown || read.UnknownFields.Count > 0 || read.HiddenFields.Count > 0)
                yield return read;

            foreach (FieldRead field in read.Fields)
                foreach (BlockRead problem in ProblemsOf(field.Value))
                    yield return problem;

            foreach (BlockRead item in read.Items)
                foreach (BlockRead problem in ProblemsOf(item))
                    yield return problem;
        }

        internal static BlockRead ReadSlot(Slot slot)
        {
            var interp = CatalogWalker.Interpret(slot);

            List<FieldRead> fields = null;
            List<string> unrecognized = null;
            List<string> hidden = null;
            if (interp.Status == ReadStatus.Block && interp.Block != null)
            {
                fields = new List<FieldRead>();
                // A prefixed reference is one string. The text after the block's name becomes the
                // value of its single field, read at the same path because it has no node of its
                // own. The value is a new token, not part of the document.
                if (interp.Block.Shape == BlockShape.PrefixedRef)
                {
                    FieldSpec field = interp.Block.Fields[0];
                    var valueSlot = new Slot(new JValue(((string)interp.Token).Substring(interp.Block.Name.Length)), slot.Path,
                        Expect.Of(field.Type, field), interp.Context);
                    fields.Add(new FieldRead(field, slot.Path, ReadSlot(valueSlot), interp.Context.IsVisible(field)));
                }
                else if (interp.FieldsObject != null)
                {
                    foreach (FieldSpec field in interp.Block.Fields)
                    {
                        Slot fieldSlot = CatalogWalker.FieldSlot(interp, field);
                        // A flattened field is present when the keyword use gives any parameters.
                        // Any other field is present when its own key is in the fields object,
                        // matched ordinally.
                        bool present = field.Flattened
                            ? fieldSlot.Expect.Use != null && fieldSlot.Expect.Use.Parameters.Any()
                            : interp.FieldsObject.Property(field.Name, StringComparison.Ordinal) != null;
                        bool visible = interp.Context.IsVisible(field);

                        // Present and out of this Read mode's scope: the value stays in the file and
                        // is reported as hidden.
                        if (present && !visible)
                            (hidden ?? (hidden = new List<string>())).Add(field.Name);

                        // A field that is both absent and hidden is not listed at all.
                        if (present || visible)
                            fields.Add(new FieldRead(field, fieldSlot.Path, ReadSlot(fieldSlot), visible));
                    }

                    if (interp.CheckUnknownFields)
                    {
                        foreach (JProperty property in interp.FieldsObject.Properties())
                        {
                            // The tag key counts as known. Any other key is unknown unless a
                            // non-flattened field has its name.
                            if (property.Name != interp.Block.TagField
                                && interp.Block.Fields.All(f => f.Name != property.Name || f.Flattened))
                                (unrecognized ?? (unrecognized = new List<string>())).Add(property.Name);
                        }
                    }
                }
            }

            // Items are asked for under every status; Items itself yields none where there is
            // nothing to read.
            List<BlockRead> items = CatalogWalker.Items(interp).Select(ReadSlot).ToList();

            return new BlockRead(slot.Path, slot.Token, slot.Expect.Type, interp.Status, interp.Block, interp.Context, fields, items,
                unrecognized, hidden, interp.Problem);
        }
    }
}
