// Stand-in for Unity's textures, sprites, fonts, cameras and canvases. Nothing is drawn: a
// texture keeps its size (LoadImage reads it from a PNG or JPEG header) and its pixels in memory.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        /// <summary>
        /// format and mipChain are ignored in this stub, whereas Unity uses them for the pixel
        /// format and mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Resize(width, height);
        }

        private void Resize(int w, int h)
        {
            this.width = w;
            this.height = h;
            _pixels = new Color[Math.Max(0, w * h)];
        }

        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// Apply does nothing here, whereas Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>RGBA bytes, bottom row first.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            for (int i = 0; i < _pixels.Length && i * 4 + 3 < data.Length; i++)
                _pixels[i] = new Color(data[i * 4] / 255f, data[i * 4 + 1] / 255f, data[i * 4 + 2] / 255f, data[i * 4 + 3] / 255f);
        }

        /// <summary>Reads the size of a PNG or JPEG; false for anything else.</summary>
        public bool LoadImage(byte[] data)
        {
            // Unlike Unity, which decodes the image into the texture's pixels, this stub only
            // reads the width and height from the header and leaves every pixel zeroed.
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                Resize(Be(data, 16), Be(data, 20));
                return true;
            }
            if (data[0] == 0xFF && data[1] == 0xD8)
            {
                for (int i = 2; i + 9 < data.Length;)
                {
                    if (data[i] != 0xFF) return false;
                    int marker = data[i + 1], len = (data[i + 2] << 8) | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xC2)
                    {
                        Resize((data[i + 7] << 8) | data[i + 8], (data[i + 5] << 8) | data[i + 6]);
                        return true;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }

        private static int Be(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.LoadImage(data);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        /// <summary>
        /// pivot and pixelsPerUnit are dropped here, unlike Unity, which keeps them on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, textureRect = rect };
    }

    public sealed class Font : Object
    {
        public bool dynamic { get; private set; }

        public static Font CreateDynamicFontFromOSFont(string[] names, int size) =>
            new Font { name = names.Length > 0 ? names[0] : "Font", dynamic = true };
    }

    public sealed class Camera : Behaviour { }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    top = t.gameObject.GetComponent<Canvas>() ?? top;
                return top;
            }
        }

        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        /// <summary>An overlay canvas's world space is screen space.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 world) => new Vector2(world.x, world.y);
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }

    /// <summary>Every object the game makes lives in its one scene.</summary>
    public struct Scene
    {
        private readonly GameObject _of;
        internal Scene(GameObject of) { _of = of; }
        public bool IsValid() => _of;
    }
}
