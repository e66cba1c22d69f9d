using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Catalog
{
    /// <summary>
    /// The one definition of a block: its place, its shape, its fields, and what it requires. The
    /// editor builds blocks from here.
    /// </summary>
    public sealed class BlockSpec
    {
        /// <summary>The block's default value: what building it anew produces (ard-formats §3); see <see cref="BlockSpec.CreateDefault"/>.</summary>
        private readonly JToken _default;

        internal BlockSpec(BlockCategory category, string name, BlockShape shape, string tagField,
            IEnumerable<FieldSpec> fields, IEnumerable<string> requires = null, JToken explicitDefault = null)
        {
            Category = category;
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Shape = shape;
            TagField = tagField;
            // A null field list becomes an empty one.
            Fields = Array.AsReadOnly((fields ?? Enumerable.Empty<FieldSpec>()).ToArray());
            Requires = requires != null ? Array.AsReadOnly(requires.ToArray()) : NoRequirements;

            // Field names become JSON keys, so two ordinal-equal names would collide in the
            // default object.
            if (Fields.Select(f => f.Name).Distinct(StringComparer.Ordinal).Count() != Fields.Count)
                throw new ArgumentException("Block " + category + "." + name + " has duplicate field names.");

            if (shape == BlockShape.Ref && Fields.Count != 0)
                throw new ArgumentException("Block " + category + "." + name + ": a Ref block has no fields.");

            // BuildDefault appends this string to the name, so the default must exist and be a
            // string: name "Foo" with default "Bar" gives "FooBar".
            if (shape == BlockShape.PrefixedRef && (Fields.Count != 1 || Fields[0].Default?.Type != JTokenType.String))
                throw new ArgumentException("Block " + category + "." + name + ": a PrefixedRef block has exactly one field with a string default.");

            // The caller's token is cloned so later edits to it cannot change the stored default;
            // CreateDefault clones again on the way out.
            _default = explicitDefault != null ? explicitDefault.DeepClone() : BuildDefault();
        }

        /// <summary>The subtree a block gets when it is placed anew (ard-formats §3): its tag field first, then each field's default in definition order.</summary>
        private JToken BuildDefault()
        {
            switch (Shape)
            {
                case BlockShape.Ref:
                    return new JValue(Name);

                case BlockShape.PrefixedRef:
                    return new JValue(Name + (string)Fields[0].Default);

                case BlockShape.Wrapped:
                {
                    var wrapper = new JObject();
                    wrapper[Name] = FieldObject();
                    return wrapper;
                }

                default:
                {
                    // Tagged and any other shape: the tag goes in first because JObject keeps
                    // insertion order. With no TagField the block is only its fields.
                    var block = new JObject();

                    // A tag names the block first, then the fields in definition order.
                    if (TagField != null)
                        block[TagField] = Name;

                    // The list snapshot lets each property be detached while iterating; it is
                    // detached before moving so the block gets this property, not one still tied
                    // to the old object.
                    foreach (JProperty property in FieldObject().Properties().ToList())
                    {
                        property.Remove();
                        block.Add(property);
                    }

                    // §3.3: a field without a default game value is omitted, like an unwritten field.
                    return block;
                }
            }
        }

        /// <summary>The defaulted fields as the object their holder receives; a flattened field's object lands inline.</summary>
        private JObject FieldObject()
        {
            var fields = new JObject();
            foreach (FieldSpec field in Fields)
            {
                JToken value = field.Default;
                // A field with no default gets no key at all.
                if (value == null)
                    continue;

                if (field.Flattened && value is JObject flattened)
                {
                    // A flattened field's default is the object its members land in; those members are
                    // the holder's own fields, and there is no key for the field itself.
                    foreach (JProperty member in flattened.Properties().ToList())
                    {
                        member.Remove();
                        // Add throws if an earlier field already wrote this key, whereas the
                        // indexer below silently overwrites.
                        fields.Add(member);
                    }
                }
                else
                {
                    fields[field.Name] = value;
                }
            }

            return fields;
        }

        private static readonly IReadOnlyList<string> NoRequirements = Array.AsReadOnly(new string[0]);

        public BlockCategory Category { get; }

        /// <summary>The save name: the block's identity in JSON.</summary>
        public string Name { get; }

        public BlockShape Shape { get; }

        /// <summary>For a <see cref="BlockShape.Tagged"/> block: the field whose value is the block's save name.</summary>
        public string TagField { get; }

        public IReadOnlyList<FieldSpec> Fields { get; }

        /// <summary>
        /// What this block needs, as reader key names (ard-formats §2.2 <c>needs</c>). Empty for most
        /// blocks.
        /// </summary>
        public IReadOnlyList<string> Requires { get; }

        /// <summary>
        /// The authored template for this block's one-sentence summary.
        /// </summary>
        public string TextTemplate { get; internal set; }

        /// <summary>The language key of this block's plain-English gloss.</summary>
        public string LabelKey { get { return "creator.block." + Category + "." + Name; } }

        /// <summary>The language key of the paragraph behind this block's help entry.</summary>
        public string HelpKey { get { return "creator.help." + Category + "." + Name; } }

        public FieldSpec Field(string name)
        {
            // Ordinal match; null when no field has this name.
            return Fields.FirstOrDefault(f => f.Name == name);
        }

        /// <summary>A fresh copy of this block's default value (ard-formats §3).</summary>
        public JToken CreateDefault()
        {
            // Each caller gets its own copy, so editing it never touches the stored default.
            return _default.DeepClone();
        }

        public override string ToString()
        {
            return Category + "." + Name;
        }
    }
}
