// Stand-in for the Unity engine API (camera, renderers, 2D physics, curves); not the engine; holds values, draws nothing.
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main =>
            GameObject.All.Where(g => g.tag == "MainCamera" && g.activeInHierarchy)
                .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowHDR { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        /// <summary>Renders once on demand; nothing is drawn.</summary>
        public void Render() { }
        /// <summary>
        /// These always give the screen size here, even with a targetTexture set, and aspect cannot
        /// be set; Unity uses the camera's target and viewport rect and lets aspect be assigned.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;

        // Half the view's height at one unit of depth (perspective) or in all (orthographic).
        private float HalfHeight(float depth) =>
            orthographic ? orthographicSize : depth * Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);

        /// <summary>Pixels from the bottom left; z is the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = HalfHeight(local.z);
            return new Vector3(
                (local.x / (h * aspect) + 1f) / 2f * pixelWidth,
                (local.y / h + 1f) / 2f * pixelHeight,
                local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float h = HalfHeight(position.z);
            var local = new Vector3(
                (position.x / pixelWidth * 2f - 1f) * h * aspect,
                (position.y / pixelHeight * 2f - 1f) * h,
                position.z);
            return transform.position + transform.rotation * local;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public SpriteDrawMode drawMode { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
        private Vector2? _size;

        /// <summary>The sliced size; the sprite's own size until set.</summary>
        public Vector2 size
        {
            get => _size ?? (sprite == null ? Vector2.zero : (Vector2)sprite.bounds.size);
            set => _size = value;
        }

        public Bounds bounds
        {
            get
            {
                var s = drawMode == SpriteDrawMode.Simple ? (sprite == null ? Vector3.zero : sprite.bounds.size) : (Vector3)size;
                var center = sprite == null ? Vector3.zero : sprite.bounds.center;
                return new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, s));
            }
        }
    }

    public sealed class SpriteMask : Renderer
    {
        public Sprite sprite { get; set; }
        public bool isCustomRangeActive { get; set; }
        public int frontSortingOrder { get; set; }
        public int backSortingOrder { get; set; }
    }

    public struct SortingLayer
    {
        public int id { get; private set; }
        public string name { get; private set; }

        public static SortingLayer[] layers { get; set; } = { new SortingLayer { id = 0, name = "Default" } };

        public static int NameToID(string name) => layers.FirstOrDefault(l => l.name == name).id;
    }

    public class Collider2D : Behaviour
    {
        internal virtual bool Contains(Vector2 point) => false;
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public Vector2 offset { get; set; }

        // The box lies in the object's local xy plane.
        internal override bool Contains(Vector2 point)
        {
            var local = transform.InverseTransformPoint(new Vector3(point.x, point.y, transform.position.z));
            return Mathf.Abs(local.x - offset.x) <= size.x / 2f && Mathf.Abs(local.y - offset.y) <= size.y / 2f;
        }
    }

    /// <summary>
    /// OverlapPointAll ignores layers here, while Unity's default layer mask leaves out the Ignore
    /// Raycast layer; only BoxCollider2D has a shape, so other colliders never match.
    /// </summary>
    public static class Physics2D
    {
        /// <summary>Every enabled collider on an active object whose shape holds the point.</summary>
        public static Collider2D[] OverlapPointAll(Vector2 point) =>
            GameObject.All.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<Collider2D>())
                .Where(c => !c.destroyed && c.enabled && c.Contains(point)).ToArray();
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class AnimationCurve
    {
        public Keyframe[] keys { get; set; }

        /// <summary>
        /// Private here, so curves come only from Linear and EaseInOut, whereas Unity's constructor
        /// taking keyframes is public.
        /// </summary>
        private AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        /// <summary>
        /// It gives the same keys as Linear because Keyframe carries no tangents here, so the
        /// easing is lost, whereas Unity's EaseInOut gives flat tangents at both ends.
        /// </summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = { new GradientColorKey(Color.white, 0f) };
        public GradientAlphaKey[] alphaKeys { get; private set; } = { new GradientAlphaKey(1f, 0f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }
}

namespace UnityEngine.Rendering
{
    public sealed class SortingGroup : Behaviour
    {
        public int sortingOrder { get; set; }
    }
}
