using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using EltaTia.Core;
using EltaTia.Core.Effects;
using EltaTia.Core.Events;

namespace EltaTia.Net.Protocol
{

    /// <summary>
    /// Projects <see cref="GameEvent"/>s to their wire form, and back.
    /// 
    /// Built directly off the types, so the events and their field shapes exist exactly
    /// once (in the Core). The <c>"t"</c> discriminator is the CLR type's name; the tag is
    /// resolved BY NAME and an unknown name is a <see cref="ProtocolException"/>, not a crash.
    /// 
    /// <para>
    /// The reconstruct path needs no <c>FormatterServices.GetUninitializedObject</c> nor any
    /// other reflection STORE: every event is constructed through its own constructor.
    /// </para>
    /// </summary>
    public static class EventJson
    {

        /// <summary>Reads one field of a given CLR type from a wire value.</summary>
        private delegate object Reader(JObject o, string name, IIdReader ids);

        /// <summary>Writes one field of a given CLR type as a wire value.</summary>
        private delegate JToken Writer(object value, IIdWriter ids);

        // KEYED BY TYPE: an unforeseen field type fails naming the event, the field, and the type.
        private static readonly Dictionary<Type, Writer> Writers = new Dictionary<Type, Writer>
        {
            [typeof(int)]                               = (v, _)   => (int)v,
            [typeof(int?)]                              = (v, _)   => Wire.Int((int?)v),
            [typeof(long)]                              = (v, _)   => (long)v,
            [typeof(bool)]                              = (v, _)   => (bool)v,
            [typeof(string)]                            = (v, _)   => Wire.Str((string)v),
            [typeof(PlayerId)]                          = (v, _)   => Wire.Player((PlayerId)v),
            [typeof(PlayerId?)]                         = (v, _)   => Wire.Player((PlayerId?)v),
            [typeof(InstanceId)]                        = (v, ids) => Wire.Card(ids, (InstanceId)v),
            [typeof(InstanceId?)]                       = (v, ids) => Wire.Card(ids, (InstanceId?)v),
            [typeof(SlotId)]                            = (v, _)   => Wire.Slot((SlotId)v),
            [typeof(SlotId?)]                           = (v, _)   => Wire.Slot((SlotId?)v),
            [typeof(CardId)]                            = (v, _)   => Wire.Str(((CardId)v).Value),
            [typeof(IReadOnlyList<InstanceId>)]         = (v, ids) => Wire.Cards(ids, (IReadOnlyList<InstanceId>)v),
            [typeof(IReadOnlyList<PlayerId>)]           = (v, _)   => Wire.Players((IReadOnlyList<PlayerId>)v),
            [typeof(IReadOnlyList<ChoiceOption>)]       = (v, ids) => Wire.Options(ids, (IReadOnlyList<ChoiceOption>)v),
            [typeof(ChoiceOption)]                      = (v, ids) => Wire.Option(ids, (ChoiceOption)v),
            [typeof(ResolutionContext)]                 = (v, ids) => Wire.Context(ids, (ResolutionContext)v),
            [typeof(StackEntry)]                        = (v, ids) => Wire.Entry(ids, (StackEntry)v),
            [typeof(Grant)]                             = (v, ids) => Wire.Grant(ids, (Grant)v),
            [typeof(Usage)]                             = (v, ids) => Wire.Usage(ids, (Usage)v),
            [typeof(Step)]                              = (v, _)   => v.ToString(),
            [typeof(WindowKind)]                        = (v, _)   => v.ToString(),
            [typeof(BattleStage)]                       = (v, _)   => v.ToString(),
            [typeof(TargetKind)]                        = (v, _)   => v.ToString(),
            [typeof(EndReason)]                         = (v, _)   => v.ToString(),
            [typeof(ChoiceKind)]                        = (v, _)   => v.ToString(),
        };

        /// <summary>
        /// ToJson looks types up in Writers, but FromJson indexes this table directly, so its keys
        /// must match Writers exactly or a supported field cannot be read back.
        /// </summary>
        private static readonly Dictionary<Type, Reader> Readers = new Dictionary<Type, Reader>
        {
            [typeof(int)]                               = (o, n, _)   => Wire.ReadInt(o, n),
            [typeof(int?)]                              = (o, n, _)   => Wire.ReadIntOrNull(o, n),
            [typeof(long)]                              = (o, n, _)   => Wire.ReadLong(o, n),
            [typeof(bool)]                              = (o, n, _)   => Wire.ReadBool(o, n),
            [typeof(string)]                            = (o, n, _)   => Wire.ReadStrOrNull(o, n),
            [typeof(PlayerId)]                          = (o, n, _)   => Wire.ReadPlayer(o, n),
            [typeof(PlayerId?)]                         = (o, n, _)   => Wire.ReadPlayerOrNull(o, n),
            [typeof(InstanceId)]                        = (o, n, ids) => Wire.ReadCard(ids, o, n),
            [typeof(InstanceId?)]                       = (o, n, ids) => Wire.ReadCardOrNull(ids, o, n),
            [typeof(SlotId)]                            = (o, n, _)   => Wire.ReadSlot(o, n),
            [typeof(SlotId?)]                           = (o, n, _)   => Wire.ReadSlotOrNull(o, n),
            [typeof(CardId)]                            = (o, n, _)   => Wire.ReadCardId(o, n),
            [typeof(IReadOnlyList<InstanceId>)]         = (o, n, ids) => Wire.ReadCards(ids, o, n),
            [typeof(IReadOnlyList<PlayerId>)]           = (o, n, _)   => Wire.ReadPlayers(o, n),
            [typeof(IReadOnlyList<ChoiceOption>)]       = (o, n, ids) => Wire.ReadOptions(ids, o, n),
            [typeof(ChoiceOption)]                      = (o, n, ids) => Wire.ReadOption(ids, o[n], n),
            [typeof(ResolutionContext)]                 = (o, n, ids) => Wire.ReadContext(ids, o[n], n),
            [typeof(StackEntry)]                        = (o, n, ids) => Wire.ReadEntry(ids, o[n], n),
            [typeof(Grant)]                             = (o, n, ids) => Wire.ReadGrant(ids, o[n], n),
            [typeof(Usage)]                             = (o, n, ids) => Wire.ReadUsage(ids, o[n], n),
            [typeof(Step)]                              = (o, n, _)   => Wire.ReadEnum<Step>(o, n),
            [typeof(WindowKind)]                        = (o, n, _)   => Wire.ReadEnum<WindowKind>(o, n),
            [typeof(BattleStage)]                       = (o, n, _)   => Wire.ReadEnum<BattleStage>(o, n),
            [typeof(TargetKind)]                        = (o, n, _)   => Wire.ReadEnum<TargetKind>(o, n),
            [typeof(EndReason)]                         = (o, n, _)   => Wire.ReadEnum<EndReason>(o, n),
            [typeof(ChoiceKind)]                        = (o, n, _)   => Wire.ReadEnum<ChoiceKind>(o, n),
        };

        /// <summary>
        /// One constructor parameter. Type is the parameter's type, not the property's, and it
        /// picks both the Writer and the Reader.
        /// </summary>
        private sealed class Field
        {
            /// <summary>
            /// The wire key is the parameter name with its first letter lowered, e.g. "PlayerId"
            /// becomes "playerId".
            /// </summary>
            public string Name;
            public Type Type;
            public PropertyInfo Property;
        }

        /// <summary>
        /// The wire shape of one concrete event type, built once in the static constructor.
        /// </summary>
        private sealed class Shape
        {
            public Type Type;
            public ConstructorInfo Constructor;
            public Field[] Fields;
        }

        // NAME (the wire) AND TYPE (the serializer), BOTH EXACT.
        private static readonly Dictionary<string, Shape> ByName = new Dictionary<string, Shape>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the exact runtime type, which is why every concrete event type is registered
        /// separately.
        /// </summary>
        private static readonly Dictionary<Type, Shape> ByType = new Dictionary<Type, Shape>();

        /// <summary>
        /// Any failure here, such as a missing property, no public constructor or a repeated name,
        /// surfaces as a TypeInitializationException on first use of EventJson.
        /// </summary>
        static EventJson()
        {
            // The tag is the bare type name, so two concrete event types with the same name in
            // different namespaces cannot both be registered.
            foreach (var type in EventTypes())
            {
                // The widest constructor defines the wire shape; each of its parameters
                // must have a property of the same name.
                var constructor = type.GetConstructors()
                    .OrderByDescending(c => c.GetParameters().Length)
                    .First();

                // Fields keep the parameter order, so the same array serves as Invoke's argument
                // order in FromJson.
                Shape shape = new Shape
                {
                    Type = type,
                    Constructor = constructor,
                    Fields = constructor.GetParameters().Select(p => new Field
                    {
                        Name = char.ToLowerInvariant(p.Name[0]) + p.Name.Substring(1),
                        Type = p.ParameterType,
                        Property = type.GetProperty(p.Name)
                            ?? throw new InvalidOperationException(type.Name + "." + p.Name + " has no property."),
                    }).ToArray(),
                };

                // Add throws on a duplicate key instead of silently replacing it.
                ByName.Add(type.Name, shape);
                ByType.Add(type, shape);
            }
        }

        /// <summary>Every concrete event type, ordered by name.</summary>
        public static IEnumerable<Type> EventTypes() =>
            typeof(GameEvent).Assembly.GetTypes()
                .Where(t => typeof(GameEvent).IsAssignableFrom(t) && !t.IsAbstract)
                .OrderBy(t => t.Name);

        /// <summary>Whether a field of this type has a wire form.</summary>
        public static bool Supports(Type t) => Writers.ContainsKey(t);

        /// <summary>Projects one event.</summary>
        public static JObject ToJson(GameEvent e, IIdWriter ids)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            if (!ByType.TryGetValue(e.GetType(), out Shape shape))
                throw new ArgumentException("Unknown event type " + e.GetType().Name + ".");

            // The tag is written first, so "t" leads every event object.
            JObject o = new JObject { ["t"] = shape.Type.Name };

            // When any card the event names is hidden from the recipient, its card ids are
            // sent as null.
            bool allKnown = shape.Fields.All(f => AllCardsKnown(f.Property.GetValue(e), ids));

            foreach (var f in shape.Fields)
            {
                object value = f.Property.GetValue(e);
                // This is all or nothing for the whole event. For example, with one InstanceId the
                // recipient may not know and one CardId, the CardId goes out as null, so the
                // card's identity never travels beside a hidden instance.
                if (f.Type == typeof(CardId) && !allKnown)
                {
                    o[f.Name] = JValue.CreateNull();
                    continue;
                }
                // An unsupported field type fails at send time, naming the event, the field and
                // the type.
                if (!Writers.TryGetValue(f.Type, out var write))
                    throw new InvalidOperationException(shape.Type.Name + "." + f.Name + ": type " + f.Type.Name
                        + " has no wire form.");
                o[f.Name] = write(value, ids);
            }
            return o;
        }

        /// <summary>
        /// Reconstructs one event. Unknown event types and a value of the wrong shape are
        /// <see cref="ProtocolException"/>s — a reconnecting client meets the whole history
        /// through here, not just the live stream.
        /// </summary>
        public static GameEvent FromJson(JObject o, IIdReader ids)
        {
            // This input comes off the wire, so a null is a protocol error rather than an
            // ArgumentNullException.
            if (o == null) throw new ProtocolException("event is missing.");

            string name = Wire.ReadStr(o, "t");
            if (!ByName.TryGetValue(name, out Shape shape))
                throw new ProtocolException("unknown event type '" + name + "'.");

            object[] args = new object[shape.Fields.Length];
            for (int i = 0; i < args.Length; i++)
            {
                Field f = shape.Fields[i];
                try
                {
                    // Only CardId fields accept null, mirroring the hiding in ToJson. They become
                    // default(CardId), and every other null goes to its Reader.
                    args[i] = f.Type == typeof(CardId) && Wire.IsNull(o[f.Name])
                        ? default(CardId)
                        : Readers[f.Type](o, f.Name, ids);
                }
                catch (ProtocolException ex)
                {
                    // This prefixes the event name and keeps the inner exception as the cause.
                    // Only ProtocolException is rewrapped; anything else propagates unchanged.
                    throw new ProtocolException(name + ": " + ex.Message, ex);
                }
            }
            // An exception thrown by the event's own constructor arrives wrapped in a
            // TargetInvocationException.
            return (GameEvent)shape.Constructor.Invoke(args);
        }

        /// <summary>
        /// Only top-level values are inspected. A boxed non-null InstanceId? matches as an
        /// InstanceId, a null counts as known, and ids nested inside ChoiceOption, StackEntry and
        /// similar types are not examined here.
        /// </summary>
        private static bool AllCardsKnown(object value, IIdWriter ids)
        {
            switch (value)
            {
                case InstanceId id: return ids.MayKnow(id);
                // This matches IReadOnlyList<InstanceId> fields. An empty list counts as known.
                case IEnumerable<InstanceId> many: return many.All(ids.MayKnow);
                default: return true;   // a non-card payload is always safe to carry
            }
        }
    }
}
