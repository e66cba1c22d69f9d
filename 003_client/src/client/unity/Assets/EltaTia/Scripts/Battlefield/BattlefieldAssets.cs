using System.Collections.Generic;
using EltaTia.Client.Data;
using EltaTia.Core.Data;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace EltaTia.Client.Unity.Battlefield
{
    /// <summary>
    /// The battlefield assets: one catalogue for the clients and everything under
    /// <c>Resources/EltaTia/Battlefields/</c>.
    /// </summary>
    public static class BattlefieldAssets
    {
        /// <summary>The folder of the catalogue and its scenes.</summary>
        public const string ResourceRoot = "EltaTia/Battlefields/";

        static BattlefieldCatalog _catalog;

        /// <summary>
        /// The catalogue from <c>battlefields.json</c>. A missing or invalid
        /// catalogue is an error logged loud, and the clients fall back to the
        /// plain table: a battlefield is never required to play.
        /// </summary>
        public static BattlefieldCatalog Catalog
        {
            get
            {
                if (_catalog != null) return _catalog;
                var index = Resources.Load<TextAsset>(ResourceRoot + "battlefields");
                try
                {
                    if (index == null)
                        throw new DataValidationException(new[]
                        {
                            $"Resources/{ResourceRoot}battlefields.json is missing.",
                        });
                    _catalog = BattlefieldCatalog.Load(index.text, id =>
                        Resources.Load<TextAsset>($"{ResourceRoot}{id}/battlefield")?.text);
                }
                catch (DataValidationException exc)
                {
                    Debug.LogError("EltaTia: battlefields could not be loaded, using the plain table:\n"
                                   + string.Join("\n", exc.Errors));
                    _catalog = BattlefieldCatalog.PlainOnly();
                }
                return _catalog;
            }
        }

        static Material _unlit;
        static Material _lit;

        /// <summary>The material every card and slot is drawn with without lighting.</summary>
        public static Material Unlit
        {
            get
            {
                if (_unlit != null) return _unlit;
                return _unlit = Resources.Load<Material>("EltaTia/Cards/card-unlit");
            }
        }

        /// <summary>The lit material.</summary>
        public static Material Lit
        {
            get
            {
                if (_lit != null) return _lit;
                return _lit = Resources.Load<Material>("EltaTia/Battlefields/battlefield-lit");
            }
        }

        /// <summary>What a battlefield's stone is drawn with under its description's lighting.</summary>
        public static Material Stone(BattlefieldDefinition battlefield)
        {
            return battlefield.Lighting == BattlefieldLighting.Relief && Lit != null ? Lit : Unlit;
        }

        /// <summary>
        /// A point light for sconces, chandeliers and orbs: off at first, its
        /// radius and normal-map distance as given.
        /// </summary>
        public static Light2D PointLight(Transform parent, string name, float radius, float distance)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var light = go.AddComponent<Light2D>();
            light.lightType = Light2D.LightType.Point;
            light.pointLightInnerRadius = radius * 0.1f;
            light.pointLightOuterRadius = radius;
            light.falloffIntensity = 0.6f;
            light.intensity = 0f;
            // Every sorting layer is lit — without this the light hits nothing.
            var layers = new int[SortingLayer.layers.Length];
            for (int i = 0; i < layers.Length; i++) layers[i] = SortingLayer.layers[i].id;
            light.targetSortingLayers = layers;
            // Normal mapping, so lit stone reads as if it had height; the
            // fields are not public, hence reflection.
            var type = typeof(Light2D);
            type.GetField("m_NormalMapQuality", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.SetValue(light, Light2D.NormalMapQuality.Accurate);
            type.GetField("m_NormalMapDistance", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.SetValue(light, distance);
            return light;
        }

        /// <summary>A texture of a battlefield folder, loaded by name.</summary>
        public static Texture2D Texture(BattlefieldDefinition battlefield, string name)
        {
            return Resources.Load<Texture2D>($"{ResourceRoot}{battlefield.Id}/{name}");
        }

        static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        /// <summary>
        /// The sprite of a source PNG at a world width, cached. A lit
        /// battlefield adds the texture's normal map when there is one.
        /// </summary>
        public static Sprite Sprite(BattlefieldDefinition battlefield, string name, float width,
                                    Vector2? pivot = null)
        {
            pivot = pivot ?? new Vector2(0.5f, 0.5f);
            var lit = battlefield.Lighting == BattlefieldLighting.Relief;
            var key = $"{battlefield.Id}/{name}/{width}/{pivot.Value.x}/{pivot.Value.y}/{lit}";
            if (Sprites.TryGetValue(key, out var cached) && cached != null) return cached;
            var tex = Texture(battlefield, name);
            if (tex == null) return null;
            var normal = lit ? Texture(battlefield, $"{name}-normal") : null;
            var secondary = normal == null
                ? new SecondarySpriteTexture[0]
                : new[] { new SecondarySpriteTexture { name = "_NormalMap", texture = normal } };
            var s = UnityEngine.Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot.Value,
                tex.width / width, 0, SpriteMeshType.FullRect, Vector4.zero, false, secondary);
            s.name = name;
            Sprites[key] = s;
            return s;
        }

        /// <summary>The sprite of a part's full source and width; null if absent.</summary>
        public static Sprite Part(BattlefieldDefinition battlefield, PartSpec part, Vector2? pivot = null)
        {
            return part == null ? null : Sprite(battlefield, part.Texture, part.Width, pivot);
        }

        /// <summary>
        /// The vertical scale of a part's sprite, so a sliced region reaches
        /// the description's world height (the source PNG may be taller).
        /// </summary>
        public static float PartScaleY(Sprite sprite, PartSpec part)
        {
            return sprite == null || part == null || part.Height <= 0f
                ? 1f : part.Height / sprite.bounds.size.y;
        }

        /// <summary>A part's world size under its description's height.</summary>
        public static Vector2 PartSize(Sprite sprite, PartSpec part)
        {
            return sprite == null ? Vector2.zero
                : new Vector2(sprite.bounds.size.x, sprite.bounds.size.y * PartScaleY(sprite, part));
        }

        /// <summary>A catalogue RGB as a Unity colour.</summary>
        public static Color ToColor(Rgb rgb, float alpha = 1f)
        {
            return new Color(rgb.R, rgb.G, rgb.B, alpha);
        }

        /// <summary>
        /// Drops every loaded scene sprite, so a re-import is not served from
        /// the sprite cache, and unloads the assets no longer used.
        /// </summary>
        public static void ReleaseSprites()
        {
            foreach (var sprite in Sprites.Values)
                if (sprite != null) Object.Destroy(sprite);
            Sprites.Clear();
            // So the previous battlefield's pixels are gone.
            Resources.UnloadUnusedAssets();
        }

        /// <summary>Drops the catalogue and the cached sprites.</summary>
        internal static void Reset()
        {
            _catalog = null;
            Sprites.Clear();
        }
    }
}
