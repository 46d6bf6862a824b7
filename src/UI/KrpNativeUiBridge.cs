using System;
using System.Collections.Generic;
using CellMenu;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI
{
    /// <summary>
    /// Glue between KRP's own uGUI overlay and the game's native UI objects: the overlay canvas,
    /// reference-space projection, clones of native HUD parts and restyling of native menu items.
    /// </summary>
    public static class KrpNativeUiBridge
    {
        /// <summary>
        /// Above the game's own screen-space layers, so KRP panels and their clicks are on top.
        /// </summary>
        private const int OverlaySortingOrder = 5000;

        private static readonly Dictionary<string, GameObject> OverlayRoots = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        /// <summary>Layout size of the overlay canvas; KRP positions are authored in this space.</summary>
        public static Vector2 ReferenceResolution => new Vector2(1920f, 1080f);

        /// <summary>
        /// Returns the persistent overlay canvas of this name, creating it on first use or after a
        /// scene change destroyed it.
        /// </summary>
        public static GameObject EnsureOverlayRoot(string name)
        {
            if (OverlayRoots.TryGetValue(name, out GameObject existing) && existing != null)
            {
                return existing;
            }

            var root = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.AddComponent<RectTransform>();
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = OverlaySortingOrder;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = ReferenceResolution;
            // Halfway between matching width and height, so wide and tall screens scale alike.
            scaler.matchWidthOrHeight = 0.5f;
            // Without a raycaster the panel buttons would never receive clicks.
            root.AddComponent<GraphicRaycaster>();
            OverlayRoots[name] = root;
            return root;
        }

        /// <summary>
        /// Maps a screen pixel position to the 0..ReferenceResolution space, bottom-left origin,
        /// per axis.
        /// </summary>
        public static Vector2 ScreenToReferencePosition(Vector3 screenPosition)
        {
            Vector2 reference = ReferenceResolution;
            float width = Mathf.Max(1f, Screen.width);
            float height = Mathf.Max(1f, Screen.height);
            return new Vector2(screenPosition.x / width * reference.x, screenPosition.y / height * reference.y);
        }

        /// <summary>
        /// Copies a native HUD sprite (same sprite, material and local pose) under the given parent,
        /// drawn sortingOrderOffset steps above the source. The copy's own children are removed.
        /// </summary>
        public static SpriteRenderer CloneNativeHudSprite(SpriteRenderer source, Transform parent, string name, int sortingOrderOffset)
        {
            SpriteRenderer clone = UnityEngine.Object.Instantiate(source, parent, false);
            clone.gameObject.name = name;
            clone.sortingOrder = source.sortingOrder + sortingOrderOffset;
            RemoveChildren(clone.transform);
            return clone;
        }

        /// <summary>
        /// Copies a native HUD text (font, material, size) under the given parent. The copy is cut
        /// loose from the game's localisation so the text KRP writes stays.
        /// </summary>
        public static TextMeshPro CloneNativeHudText(TextMeshPro source, Transform parent, string name)
        {
            TextMeshPro clone = UnityEngine.Object.Instantiate(source, parent, false);
            clone.gameObject.name = name;
            RemoveChildren(clone.transform);
            DisableTmpLocalization(clone.gameObject);
            return clone;
        }

        /// <summary>
        /// Turns off every localisation component under root (matched by type name), so the game
        /// does not overwrite text that KRP sets on native menu objects.
        /// </summary>
        public static void DisableTmpLocalization(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            foreach (Component component in root.GetComponentsInChildren<Component>(true))
            {
                if (component == null)
                {
                    continue;
                }

                string typeName = component.GetIl2CppType().Name;
                if (typeName.IndexOf("Locali", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                Behaviour behaviour = component.TryCast<Behaviour>();
                if (behaviour != null)
                {
                    behaviour.enabled = false;
                }
            }
        }

        /// <summary>Depth-first search below root (root itself excluded); null when absent.</summary>
        public static Transform FindChildRecursive(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child == null)
                {
                    continue;
                }

                if (string.Equals(child.name, name, StringComparison.Ordinal))
                {
                    return child;
                }

                Transform found = FindChildRecursive(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes text and style to every TMP text under root (root included). Sizes auto-fit
        /// between fontSize and fontSizeMax when the two differ; a null overflow or alignment
        /// leaves that setting as it is.
        /// </summary>
        public static void SetTmpText(
            GameObject root,
            string text,
            Color color,
            float fontSize,
            float fontSizeMax,
            TextOverflowModes? overflow = null,
            TextAlignmentOptions? alignment = null,
            bool includeInactive = false)
        {
            if (root == null)
            {
                return;
            }

            foreach (TMP_Text label in root.GetComponentsInChildren<TMP_Text>(includeInactive))
            {
                if (label == null)
                {
                    continue;
                }

                label.SetText(text ?? string.Empty, true);
                label.color = color;
                label.fontSize = fontSize;
                label.enableAutoSizing = fontSizeMax > fontSize;
                label.fontSizeMin = fontSize;
                label.fontSizeMax = Mathf.Max(fontSize, fontSizeMax);
                if (overflow.HasValue)
                {
                    label.overflowMode = overflow.Value;
                }

                if (alignment.HasValue)
                {
                    label.alignment = alignment.Value;
                }
            }
        }

        /// <summary>
        /// Writes one native info-box text with a fixed size; the font is kept when none is given.
        /// </summary>
        public static void SetNativeInfoText(TMP_Text text, string value, TMP_FontAsset font, float fontSize, Color color)
        {
            if (text == null)
            {
                return;
            }

            DisableTmpLocalization(text.gameObject);
            if (font != null)
            {
                text.font = font;
            }

            text.enableAutoSizing = false;
            text.fontSize = fontSize;
            text.color = color;
            text.SetText(value ?? string.Empty, true);
        }

        /// <summary>
        /// Recolours a native menu item: its sprites take color, its TMP texts take textColor.
        /// </summary>
        public static void SetNativeItemColors(CM_Item item, Color color, Color textColor)
        {
            if (item == null)
            {
                return;
            }

            foreach (SpriteRenderer sprite in item.gameObject.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sprite != null)
                {
                    sprite.color = color;
                }
            }

            foreach (TMP_Text label in item.gameObject.GetComponentsInChildren<TMP_Text>(true))
            {
                if (label != null)
                {
                    label.color = textColor;
                }
            }
        }

        /// <summary>
        /// Tints a lobby scroll item: sprites named as a background take background, all other
        /// sprites take frame.
        /// </summary>
        public static void TintLobbyScrollItemFrame(CM_LobbyScrollItem item, Color frame, Color background)
        {
            if (item == null)
            {
                return;
            }

            foreach (SpriteRenderer sprite in item.gameObject.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sprite == null)
                {
                    continue;
                }

                sprite.color = IsBackgroundName(sprite.gameObject.name) ? background : frame;
            }
        }

        private static bool IsBackgroundName(string name)
        {
            return name.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("bg", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void RemoveChildren(Transform parent)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);
            }
        }
    }
}
