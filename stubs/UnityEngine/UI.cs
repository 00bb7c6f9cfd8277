// Stand-in for Unity's UI layout and components (UnityEngine.UIModule, UnityEngine.UI) and TextMeshPro (TMPro):
// RectTransform computes its rect from its parent's as Unity does, a root Canvas being the screen; the components
// only hold what is set on them. Nothing is drawn.
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>The rectangle in its own space, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = parent is RectTransform p ? Vector2.Scale(anchorMax - anchorMin, p.rect.size) + sizeDelta
                    : GetComponent<Canvas>() != null ? new Vector2(Screen.width, Screen.height) : sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        /// <summary>
        /// Always 1 in this stub, unlike Unity, where the property is settable and a CanvasScaler
        /// changes it.
        /// </summary>
        public float scaleFactor => 1f;
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Does nothing in this stub, unlike Unity, where it sets the canvas scale factor from the
    /// screen size.
    /// </summary>
    public sealed class CanvasScaler : MonoBehaviour { }

    public sealed class GraphicRaycaster : MonoBehaviour { }

    /// <summary>
    /// Clips nothing in this stub, unlike Unity, where it masks children outside its rect.
    /// </summary>
    public sealed class RectMask2D : MonoBehaviour { }

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic { }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}

namespace TMPro
{
    public sealed class TMP_FontAsset : UnityEngine.Object { }

    public enum TextAlignmentOptions { Center = 514 }

    public sealed class TextMeshProUGUI : Graphic
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
    }
}
