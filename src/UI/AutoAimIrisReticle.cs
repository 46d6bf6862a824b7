/*
 * Draws a hexagonal aim reticle on a UI canvas around a world-space target. The reticle builds its
 * whole hierarchy once, with two rotor containers, 32 stroke images and a dot, and starts hidden.
 * Each UpdateMain call projects the target and its collider bounds to the screen, converts them
 * into the parent's local space, eases the radius, advances the shared motion state and lays out
 * every stroke. Hiding clears the cached layout so the next appearance snaps to size instead of
 * easing. Destroy frees the root and the two generated textures.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI
{
    /// <summary>
    /// Pure motion state: rotation speed and the two rotor angles.
    /// </summary>
    internal sealed class AutoAimIrisMotion
    {
        internal const float IdleRotationSpeed = 24f;
        internal const float AimingRotationSpeed = 7f;
        internal const float FiringRotationSpeed = 600f;

        public float Speed { get; private set; } = IdleRotationSpeed;
        public float OuterAngle { get; private set; }
        public float InnerAngle { get; private set; }

        /// <summary>
        /// The rotation step is the exact integral of an exponentially approaching speed over the
        /// frame. For example, going from idle 24 to firing with dt 0.1 gives blend ≈ 0.950, delta
        /// = 60 − 576·0.950/30 ≈ 41.76°, and a new Speed ≈ 571.3.
        /// </summary>
        public void Advance(float deltaTime, bool aiming, bool firing)
        {
            // Zero, negative, NaN or infinite frame times leave the speed and both angles
            // unchanged.
            if (deltaTime <= 0f || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime))
                return;	// 无效帧间隔：不动画
            const float AccelerationRate = 30f;
            const float DecelerationRate = 5f;
            float target = firing ? FiringRotationSpeed : aiming ? AimingRotationSpeed : IdleRotationSpeed;
            // Caps the step at 0.1 s so a long frame hitch cannot spin the rotors a large amount
            // at once.
            float editorDelta = Mathf.Min(deltaTime, 0.1f);
            // Firing spins up quickly at rate 30. Every other change, including slowing down after
            // firing, eases at rate 5.
            float rate = firing ? AccelerationRate : DecelerationRate;
            float blend = 1f - Mathf.Exp(-editorDelta * rate);
            float delta = target * editorDelta + (Speed - target) * blend / rate;
            Speed = Mathf.Lerp(Speed, target, blend);
            OuterAngle = Wrap(OuterAngle + delta);
            // The inner ring turns the opposite way at 65% of the outer ring's step.
            InnerAngle = Wrap(InnerAngle - delta * 0.65f);
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so the +360 and second % map negatives into
        /// [0,360): −30 becomes 330.
        /// </summary>
        private static float Wrap(float angle) => ((angle % 360f) + 360f) % 360f;
    }

    /// <summary>
    /// "Iris Lock" main reticle. Owns one RectTransform container under the given parent,
    /// with two independently rotating vector rotors (hex frame / dashed inner ring).
    /// All stroke elements are UI.Image with the two generated soft sprites.
    /// </summary>
    internal sealed class AutoAimIrisReticle
    {
        private readonly GameObject _root;
        private readonly RectTransform _parent, _rootRect, _outerRotor, _innerRotor;
        private readonly Canvas _canvas;
        private readonly Image[] _outer;                 // 12 hex edges: 6 edges x 2 half strokes
        private readonly Image[] _inner;                 // 18 dash arcs: 6 edges x 3
        private readonly Image[] _ticks;                 // 2 pole ticks
        private readonly Image _dot;
        private readonly Sprite _strokeSprite, _dotSprite;
        /// <summary>
        /// Eased hex radius in parent-local units.
        /// </summary>
        private float _radius;
        /// <summary>
        /// Last measured on-screen part radius. It is reused when the part is missing or disabled.
        /// </summary>
        private float _lastRadiusPixels;
        private Collider _lastPart;
        /// <summary>
        /// _hasLayout is false until the first successful layout and again after hiding. While
        /// false, the next update snaps the radius instead of easing it.
        /// </summary>
        private bool _hasLayout, _wasWeakspot;
        public bool IsAlive => _root != null && _parent != null;

        /// <summary>
        /// Unit hexagon with a vertex at the top, listed clockwise. Index 0 (0,1) is also where the
        /// top tick sits.
        /// </summary>
        private static readonly Vector2[] HexCorners =
        {
            new(0,1), new(0.8660254f,.5f), new(0.8660254f,-.5f),
            new(0,-1), new(-0.8660254f,-.5f), new(-0.8660254f,.5f)
        };
        private static readonly Color Cyan = new(0.4f, 0.91f, 0.98f, 1f), Gold = new(1f, 0.78f, 0.34f, 1f);
        private readonly AutoAimIrisMotion _motion = new AutoAimIrisMotion();

        /// <summary>
        /// The parent must be non-null. The sprites are created before the strokes because
        /// CreateImage reads _strokeSprite. The ticks sit on the outer rotor, so they turn with the
        /// frame.
        /// </summary>
        public AutoAimIrisReticle(RectTransform parent)
        {
            _parent = parent;
            _canvas = parent.GetComponentInParent<Canvas>();
            _rootRect = CreateRect("KRP_AutoAim_Iris", parent);
            _root = _rootRect.gameObject;
            _outerRotor = CreateRect("OuterHex", _rootRect);
            _innerRotor = CreateRect("InnerIris", _rootRect);
            _strokeSprite = CreateSprite("KRP_Iris_SoftStroke", false);
            _dotSprite = CreateSprite("KRP_Iris_Dot", true);
            _outer = CreateStrokes("Edge", _outerRotor, 12);
            _inner = CreateStrokes("Dash", _innerRotor, 18);
            _ticks = CreateStrokes("Pole", _outerRotor, 2);
            _dot = CreateImage("AimPoint", _rootRect, _dotSprite);
            _root.SetActive(false);
        }

        public void UpdateMain(Camera camera, Vector3 targetPosition, Collider targetPart,
            bool isWeakspot, bool aiming, bool firing, float visibleProgress, float fireBlend, float now)
        {
            var projected = camera.WorldToScreenPoint(targetPosition);
            // Hides when the target is behind or at the near plane, or when visibleProgress is
            // effectively zero.
            if (projected.z <= camera.nearClipPlane || visibleProgress <= 0.001f) { SetVisible(false); return; }
            // Screen Space Overlay canvases need a null camera for the screen-to-local conversion.
            // Other modes use the canvas camera.
            Camera uiCamera = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay ? _canvas.worldCamera : null;
            var center2 = new Vector2(projected.x, projected.y);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_parent, center2, uiCamera, out var center)) { SetVisible(false); return; }
            // Pixel sizes are authored for a screen 1080 pixels tall. At 2160 the scale is 2, and
            // the floor is 0.1.
            float scale = Mathf.Max(0.1f, Screen.height / 1080f);
            float partRadius = GetPartRadiusPixels(camera, center2, targetPart, scale);
            // Converting a second screen point offset by the pixel radius gives the radius in
            // local units, which absorbs any canvas scaling.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_parent, center2 + Vector2.right * partRadius, uiCamera, out var edgePoint)) { SetVisible(false); return; }
            float targetRadius = Vector2.Distance(center, edgePoint);
            // Snaps on the first layout or when the part changes. Otherwise it eases at rate 14:
            // at 60 fps each frame covers about 21% of the gap.
            _radius = !_hasLayout || (targetPart != null && targetPart != _lastPart) ? targetRadius
                : Mathf.Lerp(_radius, targetRadius, 1f - Mathf.Exp(-Time.deltaTime * 14f));
            // A null part keeps the previous part and weakspot flag, so the colour and the
            // part-change check carry over.
            if (targetPart != null) { _lastPart = targetPart; _wasWeakspot = isWeakspot; }
            _hasLayout = true;
            // Local units per 1080-reference pixel. At 2160 with no canvas scaling the ratio is 1,
            // so a 7.5 stroke becomes 15 units.
            float pixelToLocal = (targetRadius / Mathf.Max(1f, partRadius)) * scale;
            float fill = Mathf.SmoothStep(0f, 1f, fireBlend);
            // The hex starts 12% larger and shrinks as it fades in. Full fireBlend tightens it by
            // another 8%.
            float targetRadius2 = _radius * Mathf.Lerp(1.12f, 1f, visibleProgress) * Mathf.Lerp(1f, 0.92f, fill);
            float alpha = Mathf.Clamp01(visibleProgress) * Mathf.Lerp(0.82f, 1f, fill);
            Color frameColor = Color.Lerp(Cyan, Color.white, fill * 0.55f);
            frameColor.a = alpha;
            Color lockColor = Color.Lerp(_wasWeakspot ? Gold : Cyan, Color.white, fill * 0.4f);

            _rootRect.localPosition = new Vector3(center.x, center.y, 0f);
            _motion.Advance(Time.deltaTime, aiming, firing);
            _outerRotor.localEulerAngles = new Vector3(0f, 0f, _motion.OuterAngle);
            _innerRotor.localEulerAngles = new Vector3(0f, 0f, _motion.InnerAngle);
            const float StrokeThickness = 7.5f, DashThickness = 4.5f, TickThickness = 5.5f;
            // Each edge gets two half strokes (4–44% and 56–96%), leaving gaps at the corners and
            // at the midpoint.
            for (int i = 0; i < 6; i++)
            {
                Vector2 a = HexCorners[i] * targetRadius2, b = HexCorners[(i + 1) % 6] * targetRadius2;
                PlaceStroke(_outer[i * 2], Vector2.Lerp(a, b, 0.04f), Vector2.Lerp(a, b, 0.44f), StrokeThickness * pixelToLocal, frameColor);
                PlaceStroke(_outer[i * 2 + 1], Vector2.Lerp(a, b, 0.56f), Vector2.Lerp(a, b, 0.96f), StrokeThickness * pixelToLocal, frameColor);
                for (int j = 0; j < 3; j++)
                {
                    // Dashes cover 8–23%, 40–55% and 72–87% of each edge, pulled in to 71% of the
                    // radius to form the inner ring.
                    float start = 0.08f + j * 0.32f;
                    // The alpha pulses between 0.42 and 0.64 of the base alpha. Per-edge and
                    // per-dash phase offsets make the pulse travel around the ring.
                    lockColor.a = alpha * (0.42f + 0.22f * (0.5f + 0.5f * Mathf.Sin(now * 2.4f - i - j * 0.3f)));
                    PlaceStroke(_inner[i * 3 + j], Vector2.Lerp(a, b, start) * 0.71f, Vector2.Lerp(a, b, start + 0.15f) * 0.71f, DashThickness * pixelToLocal, lockColor);
                }
            }
            frameColor.a = alpha * 0.65f;
            // Ticks run from 4 to 11 reference pixels beyond the top and bottom hex vertices.
            PlaceStroke(_ticks[0], Vector2.up * (targetRadius2 + 4f * pixelToLocal), Vector2.up * (targetRadius2 + 11f * pixelToLocal), TickThickness * pixelToLocal, frameColor);
            PlaceStroke(_ticks[1], Vector2.down * (targetRadius2 + 4f * pixelToLocal), Vector2.down * (targetRadius2 + 11f * pixelToLocal), TickThickness * pixelToLocal, frameColor);
            lockColor.a = alpha * 0.9f;
            _dot.color = lockColor;
            _dot.rectTransform.sizeDelta = Vector2.one * (7f * pixelToLocal);
            SetVisible(true);
        }

        // 取碰撞盒 8 个角的屏幕投影到中心的最大距离；位于相机背后的角跳过。
        // 部件缺失或被禁用时沿用上一次的半径（尚无布局或尚未测得半径时用最小半径）。
        private float GetPartRadiusPixels(
            Camera camera, Vector2 center, Collider part, float scale)
        {
            // The fallback is the last measured radius, or the 28-pixel minimum when nothing has
            // been measured or no layout is held.
            if (part == null || !part.enabled)
                return _hasLayout && _lastRadiusPixels > 0f ? _lastRadiusPixels : 28f * scale;
            var b = part.bounds;
            var mn = b.min;
            var mx = b.max;
            float maxDistance = 0f;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose min or max for x, y and z. For example, i = 5 gives
                // (mx.x, mn.y, mx.z).
                Vector3 corner = new Vector3(
                    (i & 1) == 0 ? mn.x : mx.x,
                    (i & 2) == 0 ? mn.y : mx.y,
                    (i & 4) == 0 ? mn.z : mx.z);
                Vector3 projectedCorner = camera.WorldToScreenPoint(corner);
                // If every corner is skipped, maxDistance stays 0 and the clamp below returns the
                // 28·scale minimum.
                if (projectedCorner.z <= camera.nearClipPlane) continue;
                var p = new Vector2(projectedCorner.x, projectedCorner.y);
                maxDistance = Mathf.Max(maxDistance, Vector2.Distance(center, p));
            }
            // 1080p 量纲；AABB 投影半径 → hex 补偿（√3/2）+ 余量。
            _lastRadiusPixels = Mathf.Clamp(
                maxDistance / 0.8660254f + 8f * scale, 28f * scale, 92f * scale);
            // For example, at scale 1 with maxDistance 40: 40/0.866 + 8 ≈ 54.2, which is within
            // [28, 92].
            return _lastRadiusPixels;
        }

        public void SetVisible(bool visible)
        {
            if (!IsAlive) return;
            if (_root.activeSelf != visible) _root.SetActive(visible);
            // Clearing the layout makes the next shown frame snap its radius and treat any part as
            // new.
            if (!visible) { _hasLayout = false; _lastPart = null; }
        }

        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
            // Sprites are asset-less; the two anonymous Texture2D backings would
            // otherwise leak. Destroy sprite, then its texture.
            DestroySprite(_strokeSprite);
            DestroySprite(_dotSprite);
        }

        private static void DestroySprite(Sprite sprite)
        {
            if (sprite == null) return;
            // The texture reference is read before the sprite is destroyed.
            Texture2D texture = sprite.texture;
            Object.Destroy(sprite);
            if (texture != null) Object.Destroy(texture);
        }

        private Image[] CreateStrokes(string name, RectTransform parent, int count)
        {
            Image[] strokes = new Image[count];
            for (int i = 0; i < count; i++)
                strokes[i] = CreateImage($"{name}_{i:00}", parent, _strokeSprite);
            return strokes;
        }

        private static RectTransform CreateRect(string name, Transform parent)
        {
            var rect = new GameObject(name).AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            // Centred anchors and pivot make anchoredPosition an offset from the parent's centre.
            // Size stays zero until PlaceStroke sets it.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = Vector2.zero;
            return rect;
        }

        private static Image CreateImage(string name, Transform parent, Sprite sprite)
        {
            var image = CreateRect(name, parent).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.raycastTarget = false;
            // Starts fully transparent, so nothing shows before the first layout. Raycasts are off
            // so the reticle never blocks UI input.
            image.color = Color.clear;
            return image;
        }

        /// <summary>
        /// Centres the image on the segment midpoint, stretches its width to the segment length and
        /// rotates it along the segment. For example, (0,0)→(0,10) gives position (0,5), width 10
        /// and angle 90°.
        /// </summary>
        private static void PlaceStroke(Image image, Vector2 start, Vector2 end, float thickness, Color color)
        {
            var delta = end - start;
            var rect = image.rectTransform;
            rect.anchoredPosition = (start + end) * 0.5f;
            rect.sizeDelta = new Vector2(delta.magnitude, thickness);
            rect.localEulerAngles = new Vector3(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            image.color = color;
        }

        /// <summary>
        /// Builds a white alpha mask: a 64×16 horizontal capsule for strokes, or a 64×64 disc for
        /// the dot. Images are resized through sizeDelta, so only the mask's shape matters.
        /// </summary>
        private static Sprite CreateSprite(string name, bool dot)
        {
            const int w = 64, h = 16, dh = 64;
            int height = dot ? dh : h;
            var texture = new Texture2D(w, height, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Clamp;
            // Bilinear filtering softens upscale by avoiding the nearest-neighbor sawtooth.
            texture.filterMode = FilterMode.Bilinear;
            var pixels = new Color[w * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float py = y - (height - 1) * 0.5f;
                    // For strokes, d is the horizontal distance outside columns 4–59, so inner
                    // columns fade only vertically and the ends round off. For the dot, d is the
                    // offset from the centre column.
                    float d = dot ? x - 31.5f : Mathf.Max(4f - x, x - 59f, 0f);
                    float dist = Mathf.Sqrt(d * d + py * py);
                    // 内层实心描边提供边缘，外圈按距离线性衰减的淡辉光（峰值 0.16）。
                    float edge = Mathf.Clamp01((dot ? 16f : 2.25f) + 0.75f - dist);
                    float glow = Mathf.Clamp01(1f - dist / (dot ? 29f : 7f)) * 0.16f;
                    pixels[y * w + x] = new Color(1, 1, 1, Mathf.Max(edge, glow));
                }
            }
            texture.SetPixels(pixels);
            // No mipmaps. The CPU-side pixel copy is released after upload, so the texture can no
            // longer be read from script.
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0, 0, w, height), new Vector2(0.5f, 0.5f), w);
        }
    }
}
