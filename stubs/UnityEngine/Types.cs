// Stand-in for the Unity engine (not Unity's code): its value types, enums and the plain
// components and assets that src/ uses. Nothing is drawn.
namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public enum KeyCode { Escape = 27 }

    public enum NetworkReachability { NotReachable, ReachableViaLocalAreaNetwork = 2 }

    public enum TextAnchor { MiddleCenter = 4 }

    public class Material : Object { }

    public class Font : Object
    {
        public Material material = new Material();
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public byte[] data = new byte[0];
        /// <summary>
        /// Width and height are ignored; this texture has no size.
        /// </summary>
        public Texture2D(int width, int height) { }

        // There is no decoder: the image's bytes are kept as they are.
        public bool LoadImage(byte[] data)
        {
            // Any non-empty array counts as loaded; Unity returns false when the bytes are not an
            // image it can decode.
            this.data = data;
            return data.Length > 0;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    [RequireComponent(typeof(Renderer))]
    public class TextMesh : Component
    {
        public Font font;
        public TextAnchor anchor;
        public int fontSize;
        public Color color;
        public string text;
    }
}
