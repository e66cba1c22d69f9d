using System;
using System.Collections.Generic;
using EltaTia.Core.Data;

namespace EltaTia.Client.Data;

/// <summary>
/// One battlefield, rendering side: every texture, width, height, prop and lighting-phase
/// entry a scene draws, as data.
///
/// A definition is either a textured Scene or Plain. Plain is the degenerate definition
/// that defines no textures of its own.
/// </summary>
public sealed class BattlefieldDefinition
{
    /// <summary>
    /// Every part a scene must define; Load reports each one that is missing.
    /// </summary>
    public static readonly string[] RequiredParts = new[]
    {
        "platform0", "platform1", "platform2", "platform3",
        "leaderAltar", "outpost", "banner", "pedestal", "ritualCircle",
        "shrine", "veilRift", "debris",
        "rift", "leyLine", "lightRay", "fog", "mote",
    };

    public string Id { get; }
    public string NameKey { get; }
    /// <summary>
    /// Scene draws the textured layers; Plain draws nothing here.
    /// </summary>
    public BattlefieldKind Kind { get; }
    /// <summary>
    /// How the painted scene's arena tiles are lit.
    /// </summary>
    public BattlefieldLighting Lighting { get; }
    public Vec2 HalfSize { get; }
    public float HoverDepth { get; }
    /// <summary>HalfLight -> ground texture name; a Plain definition omits them.</summary>
    public IReadOnlyDictionary<HalfLight, string> Ground { get; }
    public IReadOnlyDictionary<string, PartSpec> Parts { get; }
    public IReadOnlyList<PropSpec> Props { get; }
    public IReadOnlyDictionary<HalfLight, LightStyle> Lights { get; }
    /// <summary>How the small ambient motion paces itself.</summary>
    public BattlefieldMotion Motion { get; }

    internal BattlefieldDefinition(
        string id, string nameKey, BattlefieldKind kind,
        BattlefieldLighting lighting,
        Vec2 halfSize, float hoverDepth,
        IReadOnlyDictionary<HalfLight, string> ground,
        IReadOnlyDictionary<string, PartSpec> parts,
        IReadOnlyList<PropSpec> props,
        IReadOnlyDictionary<HalfLight, LightStyle> lights,
        BattlefieldMotion motion)
    {
        Id = id;
        NameKey = nameKey;
        Kind = kind;
        Lighting = lighting;
        HalfSize = halfSize;
        HoverDepth = hoverDepth;
        Ground = ground;
        Parts = parts;
        Props = props;
        Lights = lights;
        Motion = motion;
    }

    /// <summary>The named part, or null.</summary>
    public PartSpec Part(string key) => Parts.TryGetValue(key, out var p) ? p : null;

    /// <summary>
    /// This definition in a different lighting. Everything else is unchanged.
    /// </summary>
    public BattlefieldDefinition WithLighting(BattlefieldLighting lighting) =>
        new BattlefieldDefinition(Id, NameKey, Kind, lighting, HalfSize, HoverDepth, Ground, Parts, Props, Lights, Motion);

    /// <summary>The style for a HalfLight, or null on a Plain definition (it defines no lights).</summary>
    public LightStyle Light(HalfLight light) => Lights.TryGetValue(light, out var s) ? s : null;
}

/// <summary>
/// Parses and validates one battlefield.json (rendering side): reports every problem it
/// finds rather than the first, and raises once at the end.
/// </summary>
public static class BattlefieldLoader
{
    /// <summary>battlefield.json schemaVersion this client reads; a mismatch is an error.</summary>
    public const int SchemaVersion = 1;

    public static BattlefieldDefinition Load(string json)
    {
        var errors = new List<string>();
        Newtonsoft.Json.Linq.JObject root = null;
        try { root = Newtonsoft.Json.Linq.JObject.Parse(json); }
        catch (Newtonsoft.Json.JsonException e) { errors.Add("battlefield: invalid JSON: " + e.Message); }

        if (root == null)
            throw new DataValidationException(errors);

        var id = (string)root["id"];
        var ctx = "battlefield '" + (id ?? "?") + "'";

        if (((int?)root["schemaVersion"] ?? -1) != SchemaVersion)
            errors.Add(string.Format("{0}: schemaVersion must be {1}.", ctx, SchemaVersion));

        if (string.IsNullOrEmpty(id))
            errors.Add(ctx + ": 'id' is missing.");

        var nameKey = (string)root["nameKey"];
        if (string.IsNullOrEmpty(nameKey))
            errors.Add(ctx + ": 'nameKey' is missing.");

        var kind = BattlefieldKind.Plain;
        var kindName = (string)root["kind"];
        if (kindName == "scene") kind = BattlefieldKind.Scene;
        else if (kindName != "plain") errors.Add(ctx + ": 'kind' must be \"plain\" or \"scene\".");

        var ground = new Dictionary<HalfLight, string>();
        var parts = new Dictionary<string, PartSpec>();
        var props = new List<PropSpec>();
        var lights = new Dictionary<HalfLight, LightStyle>();
        // The lighting a scene gets when it names none; a plain battlefield keeps it.
        var lighting = BattlefieldLighting.Painted;
        var halfSize = default(Vec2);
        float hoverDepth = 0;
        var motion = BattlefieldMotion.Default;

        if (kind == BattlefieldKind.Scene)
        {
            var lightingName = (string)root["lighting"] ?? "painted";
            if (lightingName == "relief") lighting = BattlefieldLighting.Relief;
            else if (lightingName != "painted")
                errors.Add(ctx + ": 'lighting' must be \"painted\" or \"relief\".");

            var hs = root["halfSize"] as Newtonsoft.Json.Linq.JArray;
            if (hs != null && hs.Count == 2 && IsNumber(hs[0]) && IsNumber(hs[1])
                && (float)hs[0] > 0 && (float)hs[1] > 0)
            {
                halfSize = new Vec2((float)hs[0], (float)hs[1]);
            }
            else errors.Add(ctx + ": 'halfSize' must be [width, depth] with positive numbers.");

            if (IsNumber(root["hoverDepth"]) && (float)root["hoverDepth"] >= 0)
                hoverDepth = (float)root["hoverDepth"];
            else errors.Add(ctx + ": 'hoverDepth' must be a number ≥ 0.");

            ReadLightMap(root["ground"], "ground", ctx, errors, (light, token) =>
            {
                if (token.Type == Newtonsoft.Json.Linq.JTokenType.String && ((string)token).Length > 0)
                    ground[light] = (string)token;
                else errors.Add(ctx + ": 'ground." + BattlefieldLoader.Name(light) + "' must be a texture name.");
            });

            var partsNode = root["parts"] as Newtonsoft.Json.Linq.JObject;
            if (partsNode != null)
            {
                foreach (var entry in partsNode.Properties())
                {
                    var spec = entry.Value as Newtonsoft.Json.Linq.JObject;
                    if (spec != null && spec["texture"]?.Type == Newtonsoft.Json.Linq.JTokenType.String
                        && ((string)spec["texture"]).Length > 0
                        && IsNumber(spec["width"]) && (float)spec["width"] > 0
                        && (spec["height"] == null || (IsNumber(spec["height"]) && (float)spec["height"] > 0)))
                    {
                        parts[entry.Name] = new PartSpec(
                            (string)spec["texture"], (float)spec["width"],
                            spec["height"] == null ? 0f : (float)spec["height"]);
                    }
                    else errors.Add(ctx + ": 'parts." + entry.Name + "' needs a texture name, a positive width and, if given, a positive height.");
                }
            }
            else errors.Add(ctx + ": 'parts' must be an object.");

            foreach (var required in BattlefieldDefinition.RequiredParts)
                if (!parts.ContainsKey(required) && partsNode != null)
                    errors.Add(ctx + ": part '" + required + "' is missing.");

            ReadLightMap(root["lights"], "lights", ctx, errors, (light, token) =>
            {
                var style = token as Newtonsoft.Json.Linq.JObject;
                if (style != null
                    && Rgb.TryParse((string)style["accent"], out var accent)
                    && Rgb.TryParse((string)style["tint"], out var tint)
                    && Rgb.TryParse((string)style["banner"], out var banner))
                {
                    lights[light] = new LightStyle(accent, tint, banner);
                }
                else errors.Add(ctx + ": 'lights." + BattlefieldLoader.Name(light) + "' needs accent, tint and banner as \"#RRGGBB\".");
            });

            // Props keep the order they are drawn in; a missing list is allowed.
            if (root["props"] is Newtonsoft.Json.Linq.JArray propArray)
            {
                foreach (var token in propArray)
                {
                    var p = token as Newtonsoft.Json.Linq.JObject;
                    if (p != null && p["texture"]?.Type == Newtonsoft.Json.Linq.JTokenType.String
                        && p["at"] is Newtonsoft.Json.Linq.JArray at && at.Count == 2
                        && IsNumber(at[0]) && IsNumber(at[1]) && IsNumber(p["height"]) && (float)p["height"] > 0)
                    {
                        props.Add(new PropSpec((string)p["texture"], new Vec2((float)at[0], (float)at[1]), (float)p["height"]));
                    }
                    else errors.Add(ctx + ": every prop needs texture, at [x, y] and a positive height.");
                }
            }
            else if (root["props"] != null) errors.Add(ctx + ": 'props' must be a list.");

            // Optional: a scene may state none of its own cadence and get BattlefieldMotion.Default.
            if (root["motion"] is Newtonsoft.Json.Linq.JObject md)
            {
                var period = md["bobPeriod"] as Newtonsoft.Json.Linq.JArray;
                if (IsNumber(md["bob"]) && period != null && period.Count == 2
                    && IsNumber(period[0]) && IsNumber(period[1]) && IsNumber(md["settle"]) && IsNumber(md["lightChange"])
                    && (float)period[0] > 0 && (float)period[1] >= (float)period[0])
                {
                    motion = new BattlefieldMotion(
                        (float)md["bob"], (float)period[0], (float)period[1],
                        (float)md["settle"], (float)md["lightChange"]);
                }
                else errors.Add(ctx + ": 'motion' needs bob, bobPeriod [min, max], settle and lightChange.");
            }
        }

        if (errors.Count > 0)
            throw new DataValidationException(errors);

        return new BattlefieldDefinition(
            id, nameKey, kind, lighting, halfSize, hoverDepth, ground, parts, props, lights, motion);
    }

    private static void ReadLightMap(
        Newtonsoft.Json.Linq.JToken token, string field, string ctx, List<string> errors,
        Action<HalfLight, Newtonsoft.Json.Linq.JToken> read)
    {
        var obj = token as Newtonsoft.Json.Linq.JObject;
        if (obj == null) { errors.Add(ctx + ": '" + field + "' must be an object."); return; }
        foreach (var p in obj.Properties())
            if (!TryLight(p.Name, out _)) errors.Add(ctx + ": unknown light '" + p.Name + "' in '" + field + "'.");
        foreach (HalfLight light in Enum.GetValues(typeof(HalfLight)))
        {
            var v = obj[Name(light)];
            if (v == null) errors.Add(ctx + ": '" + field + "." + Name(light) + "' is missing.");
            else read(light, v);
        }
    }

    public static string Name(HalfLight light)
    {
        switch (light)
        {
            case HalfLight.Morning: return "morning";
            case HalfLight.Twilight: return "twilight";
            default: return "night";
        }
    }

    private static bool TryLight(string name, out HalfLight light)
    {
        foreach (HalfLight l in Enum.GetValues(typeof(HalfLight)))
        {
            if (Name(l) == name) { light = l; return true; }
        }
        light = HalfLight.Twilight;
        return false;
    }

    private static bool IsNumber(Newtonsoft.Json.Linq.JToken t) =>
        t != null && (t.Type == Newtonsoft.Json.Linq.JTokenType.Float
                      || t.Type == Newtonsoft.Json.Linq.JTokenType.Integer);
}

/// <summary>
/// Every battlefield the client can draw, keyed by id (rendering side).
///
/// The order is the index's, never re-sorted. A catalogue is only ever built whole: any
/// problem in the index or in one definition fails the entire load.
/// </summary>
public sealed class BattlefieldCatalog
{
    public const int SchemaVersion = 1;

    private readonly Dictionary<string, BattlefieldDefinition> _byId = new Dictionary<string, BattlefieldDefinition>();

    public IReadOnlyList<BattlefieldDefinition> All { get; }
    /// <summary>The fallback for an id that is not in the catalogue.</summary>
    public BattlefieldDefinition Default { get; }

    private BattlefieldCatalog(List<BattlefieldDefinition> all, BattlefieldDefinition def)
    {
        All = all;
        Default = def;
        foreach (var b in all)
            _byId[b.Id] = b;
    }

    /// <summary>
    /// A catalogue holding only the plain battlefield, which is also its default.
    /// </summary>
    public static BattlefieldCatalog PlainOnly()
    {
        var plain = new BattlefieldDefinition(
            "plain", "battlefield.plain",
            BattlefieldKind.Plain, BattlefieldLighting.Painted, default(Vec2), 0,
            new Dictionary<HalfLight, string>(), new Dictionary<string, PartSpec>(),
            new List<PropSpec>(), new Dictionary<HalfLight, LightStyle>(), BattlefieldMotion.Default);
        return new BattlefieldCatalog(new List<BattlefieldDefinition> { plain }, plain);
    }

    /// <summary>Default on a null id or one the catalogue does not hold.</summary>
    public BattlefieldDefinition Get(string id)
    {
        return id != null && _byId.TryGetValue(id, out var b) ? b : Default;
    }

    /// <summary>
    /// Loads the index and every definition it names. One failure - unreadable JSON, an
    /// id with no definition, a duplicate, a mismatched id, any single definition that
    /// does not validate, a default not in the order - throws for the WHOLE catalogue,
    /// never a partial one.
    /// </summary>
    public static BattlefieldCatalog Load(string indexJson, Func<string, string> readDefinition)
    {
        var errors = new List<string>();
        Newtonsoft.Json.Linq.JObject root = null;
        try { root = Newtonsoft.Json.Linq.JObject.Parse(indexJson); }
        catch (Newtonsoft.Json.JsonException e) { errors.Add("battlefields: invalid JSON: " + e.Message); }
        if (root == null)
            throw new DataValidationException(errors);

        if (((int?)root["schemaVersion"] ?? -1) != SchemaVersion)
            errors.Add(string.Format("battlefields: schemaVersion must be {0}.", SchemaVersion));

        var all = new List<BattlefieldDefinition>();
        var order = root["order"] as Newtonsoft.Json.Linq.JArray;
        if (order == null || order.Count == 0)
            errors.Add("battlefields: 'order' must list at least one battlefield.");

        if (order != null)
        {
            foreach (var token in order)
            {
                var id = (string)token;
                string json = null;
                try { json = readDefinition(id); }
                catch (Exception e) { errors.Add("battlefields: '" + id + "' could not be read: " + e.Message); continue; }
                if (json == null) { errors.Add("battlefields: '" + id + "' has no battlefield.json."); continue; }
                try
                {
                    var b = BattlefieldLoader.Load(json);
                    if (b.Id != id)
                        errors.Add("battlefields: folder '" + id + "' holds battlefield '" + b.Id + "'.");
                    else if (all.Exists(existing => existing.Id == id))
                        errors.Add("battlefields: '" + id + "' is listed twice.");
                    else all.Add(b);
                }
                catch (DataValidationException e)
                {
                    errors.AddRange(e.Errors);
                }
            }
        }

        var defaultId = (string)root["default"];
        // The default must be one of the loaded battlefields.
        var def = all.Find(b => b.Id == defaultId);
        if (def == null)
            errors.Add("battlefields: default '" + defaultId + "' is not in the order.");

        if (errors.Count > 0)
            throw new DataValidationException(errors);

        return new BattlefieldCatalog(all, def);
    }
}
