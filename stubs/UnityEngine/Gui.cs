// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin) and the uGUI layout types src reads (Canvas,
// RectTransform, RectTransformUtility). Nothing is drawn: each GUI call and each Graphics.Blit adds a readable line
// to FrameRecord, which the host prints.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    // EngineHost.Step calls BeginFrame before OnGUI: after a Step, Gui and Camera hold the frame just drawn.
    public static class FrameRecord
    {
        public static readonly List<string> Gui = new List<string>(), Camera = new List<string>();
        public static void BeginFrame() { Gui.Clear(); Camera.Clear(); }
    }

    public enum TextAnchor { MiddleLeft = 3, MiddleCenter, MiddleRight }
    public enum ScaleMode { StretchToFill, ScaleToFit = 2 }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { fontSize = 12, normal = { textColor = Color.white } };
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static int depth;
        public static GUISkin skin { get; } = new GUISkin();
        public static void Label(Rect position, string text, GUIStyle style) =>
            FrameRecord.Gui.Add("Label " + Where(position) + " \"" + text + "\" " + style.alignment + " " + style.fontSize + "px " + Rgba(Multiply(style.normal.textColor, color)));
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill) =>
            FrameRecord.Gui.Add("Texture " + Where(position) + " " + (image ? image.name : "none") + " " + scaleMode + " " + Rgba(color));
        private static Color Multiply(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        private static string Where(Rect r) => string.Format(CultureInfo.InvariantCulture, "[{0:0} {1:0} {2:0}x{3:0}]", r.x, r.y, r.width, r.height);
        private static string Rgba(Color c) => string.Format(CultureInfo.InvariantCulture, "rgba({0:0.##},{1:0.##},{2:0.##},{3:0.##})", c.r, c.g, c.b, c.a);
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }

    // A Transform with a size: the rectangle spans sizeDelta around the pivot, in local units.
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta = new Vector2(100f, 100f), pivot = new Vector2(.5f, .5f);
        // Bottom left, top left, top right, bottom right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            float left = -pivot.x * sizeDelta.x, bottom = -pivot.y * sizeDelta.y, right = left + sizeDelta.x, top = bottom + sizeDelta.y;
            corners[0] = TransformPoint(new Vector3(left, bottom, 0f));
            corners[1] = TransformPoint(new Vector3(left, top, 0f));
            corners[2] = TransformPoint(new Vector3(right, top, 0f));
            corners[3] = TransformPoint(new Vector3(right, bottom, 0f));
        }
    }

    public static class RectTransformUtility
    {
        // Canvases here are overlays only (see RenderMode), laid out in screen pixels already.
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}
