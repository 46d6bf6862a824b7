// Stand-in for Unity UI (UnityEngine.UI): Graphic, Image, RawImage, Text, Button, layout and effect components (they keep what is set; nothing is drawn).
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        internal override void OnAdded()
        {
            base.OnAdded();
            gameObject.EnsureRectTransform();
        }

        public virtual Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        /// <summary>
        /// Left unset, this stub's material stays null, while Unity's Graphic.material falls back
        /// to the default material.
        /// </summary>
        public virtual Material material { get; set; }

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        public enum FillMethod
        {
            Horizontal = 0,
            Vertical = 1,
            Radial90 = 2,
            Radial180 = 3,
            Radial360 = 4
        }

        public enum OriginHorizontal
        {
            Left = 0,
            Right = 1
        }

        public Sprite sprite { get; set; }

        public Type type { get; set; } = Type.Simple;

        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;

        public int fillOrigin { get; set; }

        public float fillAmount
        {
            get => m_fillAmount;
            set => m_fillAmount = Mathf.Clamp01(value);
        }

        private float m_fillAmount = 1f;

        public bool fillClockwise { get; set; } = true;

        public bool fillCenter { get; set; } = true;

        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }

        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : Graphic
    {
        public string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        private string m_text = "";

        public Font font { get; set; }

        public int fontSize { get; set; } = 14;

        public FontStyle fontStyle { get; set; } = FontStyle.Normal;

        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;

        public bool supportRichText { get; set; } = true;

        public float lineSpacing { get; set; } = 1f;

        public bool resizeTextForBestFit { get; set; }

        public int resizeTextMinSize { get; set; } = 10;

        public int resizeTextMaxSize { get; set; } = 40;

        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;

        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
    }

    /// <summary>
    /// Nothing in this stub ever invokes onClick, while Unity's Button invokes it on a left pointer
    /// click or a submit event.
    /// </summary>
    public class Button : MonoBehaviour
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);

        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow
    {
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2
        }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        public float matchWidthOrHeight { get; set; }
    }

    /// <summary>
    /// This class is empty, while Unity's GraphicRaycaster finds the graphics under the pointer for
    /// UI events; this one finds none.
    /// </summary>
    public class GraphicRaycaster : MonoBehaviour
    {
    }
}
