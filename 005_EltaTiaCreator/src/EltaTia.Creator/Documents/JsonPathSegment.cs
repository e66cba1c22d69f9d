using System;

namespace EltaTia.Creator.Documents
{
    /// <summary>One step of a <see cref="JsonPath"/>: a property name, or an index into an array.</summary>
    public readonly record struct JsonPathSegment
    {
        private JsonPathSegment(string propertyName, int index)
        {
            PropertyName = propertyName;
            Index = index;
        }

        /// <summary>The property's name; null for an index.</summary>
        public string PropertyName { get; }

        /// <summary>The element's index; -1 for a property.</summary>
        public int Index { get; }

        public bool IsIndex => PropertyName == null;

        public static JsonPathSegment ForProperty(string name) =>
            new JsonPathSegment(name ?? throw new ArgumentNullException(nameof(name)), -1);

        public static JsonPathSegment ForIndex(int index) => new JsonPathSegment(null, index);

        public override string ToString() => IsIndex ? "[" + Index + "]" : PropertyName;
    }
}
