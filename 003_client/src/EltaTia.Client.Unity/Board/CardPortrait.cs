using UnityEngine;

namespace EltaTia.Client.Unity.Board
{
    /// <summary>
    /// A card face rendered off screen into a texture, for the UI to show (the detail dock, the
    /// cascade, the workshop's preview). Each portrait is a face of its own with a camera that sees
    /// only it: the portraits sit on their own layer, far from the board and from each other, and the
    /// main camera leaves that layer out.
    /// </summary>
    public sealed class CardPortrait : MonoBehaviour
    {
        /// <summary>The layer portraits are drawn on.</summary>
        public const int Layer = 30;

        /// <summary>The screen height the UI's pixel sizes are meant for.</summary>
        public const float ReferenceHeight = 1080f;

        /// <summary>How far apart portraits stand, in millimetres (the face's units), and where the first stands.</summary>
        private const float Spacing = 200f;
        private static readonly Vector3 Origin = new Vector3(10000f, 10000f, 0f);
        private static int _count;

        private Camera _camera;
        private RenderTexture _texture;

        public CardFace Face { get; private set; }

        /// <summary>The rendered face.</summary>
        public Texture Texture => _texture;

        /// <summary>A UI width in pixels scaled to the screen as the UI is.</summary>
        public static int ScaledWidth(int width)
        {
            return Mathf.Max(1, Mathf.RoundToInt(width * Screen.height / ReferenceHeight));
        }

        public static CardPortrait Create(int width = 504) // 504: the built-in 63 mm trim at 8 px/mm
        {
            var go = new GameObject("Card Portrait");
            go.transform.position = Origin + new Vector3(Spacing * _count++, 0f, 0f);
            var portrait = go.AddComponent<CardPortrait>();
            portrait.Face = CardFace.Create(go.transform);
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = Layer;
            }

            var eye = new GameObject("Portrait Camera");
            eye.transform.SetParent(go.transform, false);
            eye.transform.localPosition = new Vector3(0f, 0f, -10f);
            var camera = eye.AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = CardParts.Shared.Trim.y / 2f;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 20f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.clear;
            camera.cullingMask = 1 << Layer;
            camera.enabled = false;         // renders when a face is shown, not every frame
            portrait._camera = camera;
            portrait.EnsureWidth(width);
            return portrait;
        }

        /// <summary>Renders at this width from now on; the height follows the card's proportions.</summary>
        public void EnsureWidth(int width)
        {
            if (_texture != null && _texture.width == width)
            {
                return;
            }
            var trim = CardParts.Shared.Trim;
            Release();
            _texture = new RenderTexture(width, Mathf.Max(1, Mathf.RoundToInt(width * trim.y / trim.x)), 24)
            {
                name = "Card Portrait " + width,
            };
            _camera.targetTexture = _texture;
            if (Face.Data != null)
            {
                _camera.Render();
            }
        }

        /// <summary>
        /// The face as a PNG image: at this portrait's width, or for print at 300 dpi of the card's
        /// trim.
        /// </summary>
        public byte[] Png(CardFaceData face, bool print)
        {
            int width = _texture.width;
            if (print)
            {
                EnsureWidth(Mathf.RoundToInt(CardParts.Shared.Trim.x * 300f / 25.4f));
            }
            Show(face);
            var previous = RenderTexture.active;
            RenderTexture.active = _texture;
            var image = new Texture2D(_texture.width, _texture.height, TextureFormat.RGBA32, false);
            image.ReadPixels(new Rect(0, 0, _texture.width, _texture.height), 0, 0);
            image.Apply();
            RenderTexture.active = previous;
            EnsureWidth(width);
            var png = image.EncodeToPNG();
            Destroy(image);
            return png;
        }

        /// <summary>Draws the face into the texture.</summary>
        public void Show(CardFaceData face)
        {
            Face.Show(face);
            _camera.Render();
        }

        private void Release()
        {
            if (_texture == null)
            {
                return;
            }
            _camera.targetTexture = null;
            _texture.Release();
            Destroy(_texture);
            _texture = null;
        }

        private void OnDestroy()
        {
            Release();
        }
    }
}
