/*
 * Loads and caches Unity sprites for card backgrounds and rarity modules, reading them from the
 * card-art asset bundle through KrpAssetManager or from image files beside the plugin assembly,
 * with a generated dark 8x8 sprite as the fallback. Every load goes through one shared cache that
 * also stores null for failed loads, so each cache key is attempted once until the cache is
 * cleared. Configure switches card art on or off and then calls ClearAssets. ClearAssets destroys
 * cached sprites and their textures, skipping textures recorded as bundle-owned and destroying a
 * shared texture only once. The rarity helpers reduce any name to one of five tiers and map it to
 * sprite paths, colours, glow strengths and ranks, while SetRarityModuleState sets glow and accent
 * alpha from highlight, selection and a time-based pulse.
 */
using BepInEx;
using Il2CppInterop.Runtime;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace QualeTra.UI;

internal static class RogueUiAssetLibrary
{
    /// <summary>
    /// Used both for the bundle discovery check and for texture loads, and embedded in the cache
    /// keys of bundle sprites.
    /// </summary>
    private const string CardArtBundleName = "krp_card_art";
    /// <summary>
    /// Bundle assets are looked up as this root plus only the file name of a background path, so
    /// the folders in CardBackgroundPaths do not apply to bundle loads.
    /// </summary>
    private const string CardArtRuntimeAssetRoot = "assets/krp/card_art/runtime_768x1024";
    /// <summary>
    /// Keys are either plugin-relative file paths or "bundle:"-prefixed keys, and a null value
    /// marks a failed load that later calls return without retrying. The comparison ignores case,
    /// so paths that differ only in case share one entry.
    /// </summary>
    private static readonly Dictionary<string, Sprite?> SpriteCache = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Instance ids of textures that came from the bundle loader; DestroySpriteAndTexture skips
    /// these, so only the sprite wrapper is destroyed.
    /// </summary>
    private static readonly HashSet<int> BundleOwnedTextureIds = new();
    private static Sprite? DarkPlaceholderSprite;
    /// <summary>
    /// Maps a card's PersistentID to its background image path relative to an image root; cards not
    /// listed here get the placeholder.
    /// </summary>
    private static readonly Dictionary<int, string> CardBackgroundPaths = new()
    {
        { 100301, "card_backgrounds/runtime_768x1024/rapid_execution_background.png" },
        { 100302, "card_backgrounds/runtime_768x1024/stable_formation_background.png" },
        { 100303, "card_backgrounds/runtime_768x1024/defense_calibration_background.png" },
        { 100304, "card_backgrounds/runtime_768x1024/chamber_prime_background.png" },
        { 100305, "card_backgrounds/runtime_768x1024/bullet_tax_background.png" },
        { 100306, "card_backgrounds/runtime_768x1024/settlement_protocol_background.png" },
        { 100307, "card_backgrounds/runtime_768x1024/strong_glue_background.png" },
        { 100308, "card_backgrounds/runtime_768x1024/door_sealing_expert_background.png" },
        { 100309, "card_backgrounds/runtime_768x1024/tracking_verification_background.png" },
        { 100310, "card_backgrounds/runtime_768x1024/soul_draining_strike_background.png" },
        { 100311, "card_backgrounds/runtime_768x1024/field_rescue_background.png" },
        { 100312, "card_backgrounds/runtime_768x1024/backstab_protocol_background.png" },
        { 100313, "card_backgrounds/runtime_768x1024/precision_recycle_background.png" },
        { 100314, "card_backgrounds/runtime_768x1024/data_backflow_background.png" },
        { 100315, "card_backgrounds/runtime_768x1024/crossfire_background.png" },
        { 100316, "card_backgrounds/runtime_768x1024/stress_response_background.png" },
        { 100317, "card_backgrounds/runtime_768x1024/mutual_supply_background.png" },
        { 100318, "card_backgrounds/runtime_768x1024/buffer_padding_background.png" },
        { 100319, "card_backgrounds/runtime_768x1024/brain_overclock_background.png" },
        { 100320, "card_backgrounds/runtime_768x1024/chronic_therapy_background.png" },
        { 100321, "card_backgrounds/runtime_768x1024/death_sentence_background.png" },
        { 100322, "card_backgrounds/runtime_768x1024/etherealization_background.png" },
        { 100323, "card_backgrounds/runtime_768x1024/silent_protocol_background.png" },
        { 100324, "card_backgrounds/runtime_768x1024/penetration_protocol_background.png" },
        { 100325, "card_backgrounds/runtime_768x1024/burst_brake_background.png" },
        { 100326, "card_backgrounds/runtime_768x1024/bone_chill_mark_background.png" },
        { 100327, "card_backgrounds/runtime_768x1024/emergency_evasion_background.png" },
        { 100328, "card_backgrounds/runtime_768x1024/skilled_hands_background.png" },
        { 100329, "card_backgrounds/runtime_768x1024/emergency_pulse_background.png" },
        { 100330, "card_backgrounds/runtime_768x1024/velmelia_heavy_industries_background.png" },
        { 100331, "card_backgrounds/runtime_768x1024/fire_coverage_background.png" },
        { 100332, "card_backgrounds/runtime_768x1024/decoy_protocol_background.png" },
        { 100333, "card_backgrounds/runtime_768x1024/focus_stance_background.png" },
        { 100334, "card_backgrounds/runtime_768x1024/prominent_blade_background.png" },
        { 100335, "card_backgrounds/runtime_768x1024/infrared_core_background.png" },
        { 100336, "card_backgrounds/runtime_768x1024/efficient_tracking_background.png" },
        { 100337, "card_backgrounds/runtime_768x1024/ultimate_retrofit_bio_tracker_background.png" },
        { 100338, "card_backgrounds/runtime_768x1024/desperate_sentry_background.png" },
        { 100339, "card_backgrounds/runtime_768x1024/coordinated_coverage_background.png" },
        { 100340, "card_backgrounds/runtime_768x1024/sentry_overload_background.png" },
        { 100341, "card_backgrounds/runtime_768x1024/excessive_charge_background.png" },
        { 100342, "card_backgrounds/runtime_768x1024/ultimate_retrofit_sentry_background.png" },
        { 100343, "card_backgrounds/runtime_768x1024/nano_protection_background.png" },
        { 100344, "card_backgrounds/runtime_768x1024/foam_readiness_background.png" },
        { 100345, "card_backgrounds/runtime_768x1024/ultimate_retrofit_cfoam_launcher_background.png" },
        { 100346, "card_backgrounds/runtime_768x1024/precision_tuning_background.png" },
        { 100347, "card_backgrounds/runtime_768x1024/dangerous_dose_background.png" },
        { 100348, "card_backgrounds/runtime_768x1024/multiple_trouble_background.png" },
        { 100349, "card_backgrounds/runtime_768x1024/ultimate_retrofit_mine_deployer_background.png" },
        { 100350, "card_backgrounds/runtime_768x1024/mobile_fire_background.png" },
        { 100351, "card_backgrounds/runtime_768x1024/blind_justice_background.png" },
        { 100352, "card_backgrounds/runtime_768x1024/deus_ex_machina_background.png" },
        { 100353, "card_backgrounds/runtime_768x1024/molten_chamber_background.png" },
        { 100354, "card_backgrounds/runtime_768x1024/hyperplasia_reaction_background.png" },
        { 100355, "card_backgrounds/runtime_768x1024/prairie_fire_background.png" }
    };
    /// <summary>
    /// Tried in order by GetCardBackground once the bundle has given nothing; each root is joined
    /// to the background path with "/".
    /// </summary>
    private static readonly string[] AiCardImageRoots =
    {
        "Custom/QualeTra/UI"
    };
    /// <summary>
    /// While false, GetCardBackground returns the placeholder for every card; the flag is set only
    /// through Configure.
    /// </summary>
    private static bool UseAiCardImages;

    public static int SpriteCount
    {
        get
        {
            // Counts the placeholder plus the live cached sprites; null entries from failed loads
            // and destroyed objects are not counted.
            int count = DarkPlaceholderSprite != null ? 1 : 0;
            foreach (Sprite? sprite in SpriteCache.Values)
            {
                if (IsAlive(sprite))
                {
                    count++;
                }
            }

            return count;
        }
    }

    public static int TextureCount
    {
        get
        {
            int count = 0;
            // Deduplicates by texture instance id, so sprites that share a texture count as one
            // texture.
            var ids = new HashSet<int>();
            foreach (Sprite? sprite in SpriteCache.Values)
            {
                if (TryGetTextureId(sprite, out int textureId) && ids.Add(textureId))
                {
                    count++;
                }
            }

            if (TryGetTextureId(DarkPlaceholderSprite, out int placeholderTextureId) && ids.Add(placeholderTextureId))
            {
                count++;
            }

            return count;
        }
    }

    public static void Configure(bool useAiCardImages)
    {
        UseAiCardImages = useAiCardImages;
        // Clearing after the flag changes drops sprites that were loaded under the previous
        // setting.
        ClearAssets();
    }

    public static void ClearAssets()
    {
        // Shared across every call below, so a texture referenced by several sprites is destroyed
        // only once.
        var destroyedTextureIds = new HashSet<int>();
        foreach (Sprite? sprite in SpriteCache.Values)
        {
            DestroySpriteAndTexture(sprite, destroyedTextureIds);
        }

        DestroySpriteAndTexture(DarkPlaceholderSprite, destroyedTextureIds);
        // Also drops the null entries, so paths that failed before are tried again on the next
        // request.
        SpriteCache.Clear();
        // Cleared only after the destroy calls, because DestroySpriteAndTexture consults this set.
        BundleOwnedTextureIds.Clear();
        DarkPlaceholderSprite = null;
    }

    /// <summary>
    /// Tries the bundle first, then each file root, and otherwise returns the placeholder rather
    /// than null. For example, PersistentID 100315 with art enabled and the bundle discovered loads
    /// "assets/krp/card_art/runtime_768x1024/crossfire_background.png" from the bundle.
    /// </summary>
    public static Sprite? GetCardBackground(Data.RogueCard card)
    {
        if (!UseAiCardImages || !CardBackgroundPaths.TryGetValue(card.PersistentID, out string? imagePath))
        {
            return GetDarkPlaceholderSprite();
        }

        if (Runtime.KrpAssetManager.IsBundleDiscovered(CardArtBundleName))
        {
            Sprite? bundleSprite = LoadCardArtBundleSprite(imagePath);
            if (bundleSprite != null)
            {
                return bundleSprite;
            }
        }

        foreach (string root in AiCardImageRoots)
        {
            // For example, this yields
            // "Custom/QualeTra/UI/card_backgrounds/runtime_768x1024/<name>_background.png",
            // resolved against the plugin folder.
            Sprite? sprite = LoadSprite($"{root}/{imagePath}");
            if (sprite != null)
            {
                return sprite;
            }
        }

        return GetDarkPlaceholderSprite();
    }

    private static Sprite? LoadCardArtBundleSprite(string relativePath)
    {
        // Only the file name is kept and is re-rooted under CardArtRuntimeAssetRoot.
        string fileName = Path.GetFileName(relativePath);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        string assetPath = $"{CardArtRuntimeAssetRoot}/{fileName}";
        // The prefix keeps bundle entries apart from file-path entries in the shared cache.
        string key = $"bundle:{CardArtBundleName}:{assetPath}";
        if (SpriteCache.TryGetValue(key, out Sprite? cached))
        {
            return cached;
        }

        try
        {
            Texture2D? texture = Runtime.KrpAssetManager.LoadTexture(CardArtBundleName, assetPath);
            if (texture == null)
            {
                // Caching null stops a missing asset from being requested from the bundle again.
                SpriteCache[key] = null;
                return null;
            }

            texture.wrapMode = TextureWrapMode.Clamp;
            // Recorded so that ClearAssets destroys only the sprite and leaves this bundle texture
            // alone.
            BundleOwnedTextureIds.Add(texture.GetInstanceID());
            // Uses the full-texture rect, a centred pivot and 100 pixels per unit, the same as
            // LoadSprite.
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            SpriteCache[key] = sprite;
            return sprite;
        }
        catch
        {
            // Any exception is treated like a missing asset and cached as null.
            SpriteCache[key] = null;
            return null;
        }
    }

    /// <summary>
    /// Creates base, glow and accent images under the parent and gives them the tier's sprites.
    /// With raycasts off they don't take pointer hits, and they start out neither highlighted nor
    /// selected.
    /// </summary>
    public static void BindRarityModule(Transform parent, string rarity, out Image baseImage, out Image glowImage, out Image accentImage)
    {
        baseImage = UiFactory.CreateImage("RarityBaseImage", parent, Color.white);
        glowImage = UiFactory.CreateImage("RarityGlowImage", parent, Color.white);
        accentImage = UiFactory.CreateImage("RarityAccentImage", parent, Color.white);

        SetRarityModuleSprites(baseImage, glowImage, accentImage, rarity);
        baseImage.preserveAspect = true;
        glowImage.preserveAspect = true;
        accentImage.preserveAspect = true;
        baseImage.raycastTarget = false;
        glowImage.raycastTarget = false;
        accentImage.raycastTarget = false;
        // With highlightAmount left at -1 and both flags false, the glow alpha starts at 0.35 and
        // the accent alpha at 0.18.
        SetRarityModuleState(glowImage, accentImage, false, false);
    }

    public static void SetRarityModuleSprites(Image? baseImage, Image? glowImage, Image? accentImage, string rarity)
    {
        string normalized = NormalizeRarity(rarity);
        // Uncommon reuses the rare art, so the two tiers share sprites, while the colour, glow and
        // rank helpers still tell them apart.
        string spriteRarity = normalized == "uncommon" ? "rare" : normalized;
        if (baseImage != null)
        {
            // For example, "Epic" gives
            // ".../rarity_modules/epic/png256/rarity_module_epic_base_256.png". A missing file
            // leaves the sprite null.
            baseImage.sprite = LoadSprite($"Custom/QualeTra/UI/rarity_modules/{spriteRarity}/png256/rarity_module_{spriteRarity}_base_256.png");
            // Only the base alpha is forced to full; the glow and accent alpha are set by
            // SetRarityModuleState.
            SetImageAlpha(baseImage, 1f);
        }

        if (glowImage != null)
        {
            glowImage.sprite = LoadSprite($"Custom/QualeTra/UI/rarity_modules/{spriteRarity}/png256/rarity_module_{spriteRarity}_glow_256.png");
        }

        if (accentImage != null)
        {
            accentImage.sprite = LoadSprite($"Custom/QualeTra/UI/rarity_modules/{spriteRarity}/png256/rarity_module_{spriteRarity}_accent_256.png");
        }
    }

    /// <summary>
    /// A negative highlightAmount means the highlighted flag decides; any other value is clamped to
    /// 0..1 and the flag is ignored. Selected overrides both.
    /// </summary>
    public static void SetRarityModuleState(Image? glowImage, Image? accentImage, bool highlighted, bool selected, float highlightAmount = -1f, bool reducedMotion = false)
    {
        // The pulse swings between 0 and 1 on unscaled time, so it keeps moving while game time is
        // scaled or paused; one cycle lasts about 2.79 s. With reduced motion it stays at 0.5.
        float pulse = reducedMotion ? 0.5f : 0.5f + (Mathf.Sin(Time.unscaledTime * 2.25f) * 0.5f);
        float resolvedHighlight = highlightAmount < 0f
            ? (highlighted ? 1f : 0f)
            : Mathf.Clamp01(highlightAmount);
        // Example: with highlight 1 and pulse 0.5, the glow alpha is 0.70 and the accent alpha is
        // 0.45. With highlight 0 they stay at 0.35 and 0.18 whatever the pulse.
        float glowAlpha = selected
            ? 1f
            : Mathf.Lerp(0.35f, 0.64f + (pulse * 0.12f), resolvedHighlight);
        float accentAlpha = selected
            ? 0.85f
            : Mathf.Lerp(0.18f, 0.40f + (pulse * 0.10f), resolvedHighlight);
        SetImageAlpha(glowImage, glowAlpha);
        SetImageAlpha(accentImage, accentAlpha);
    }

    public static Color RarityPrimaryColor(string rarity)
    {
        switch (NormalizeRarity(rarity))
        {
            case "uncommon":
                return new Color(0.08f, 0.56f, 1.00f, 1f);
            case "rare":
                return new Color(0.70f, 0.28f, 1.00f, 1f);
            case "epic":
                return new Color(1.00f, 0.60f, 0.10f, 1f);
            case "legendary":
                return new Color(1.00f, 0.20f, 0.20f, 1f);
            default:
                // Common and unknown names both get this light grey.
                return new Color(0.90f, 0.90f, 0.90f, 1f);
        }
    }

    public static float RarityGlowStrength(string rarity)
    {
        switch (NormalizeRarity(rarity))
        {
            case "uncommon":
                return 0.34f;
            case "rare":
                return 0.50f;
            case "epic":
                return 0.68f;
            case "legendary":
                return 0.88f;
            default:
                return 0.16f;
        }
    }

    /// <summary>
    /// Gives 0 for common up to 4 for legendary, so tiers can be compared numerically.
    /// </summary>
    public static int RarityRank(string rarity)
    {
        switch (NormalizeRarity(rarity))
        {
            case "uncommon":
                return 1;
            case "rare":
                return 2;
            case "epic":
                return 3;
            case "legendary":
                return 4;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Case-insensitive; any name other than the four listed, including unknown ones, becomes
    /// "common". The argument must not be null, since ToLowerInvariant is called on it.
    /// </summary>
    private static string NormalizeRarity(string rarity)
    {
        return rarity.ToLowerInvariant() switch
        {
            "uncommon" => "uncommon",
            "rare" => "rare",
            "epic" => "epic",
            "legendary" => "legendary",
            _ => "common"
        };
    }

    private static Sprite? LoadSprite(string relativePath)
    {
        // A cache hit, even a cached null, returns without touching the disk.
        if (SpriteCache.TryGetValue(relativePath, out Sprite? cached))
        {
            return cached;
        }

        try
        {
            string path = ResolvePluginPath(relativePath);
            if (!File.Exists(path))
            {
                SpriteCache[relativePath] = null;
                return null;
            }

            // LoadImage replaces the 2x2 placeholder size with the decoded image's size; the
            // texture has no mipmaps.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Passing false for markNonReadable keeps the pixel data readable on the CPU.
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false))
            {
                // Destroys the texture when decoding fails, so the unused texture is not leaked.
                Object.Destroy(texture);
                SpriteCache[relativePath] = null;
                return null;
            }

            texture.wrapMode = TextureWrapMode.Clamp;
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            SpriteCache[relativePath] = sprite;
            return sprite;
        }
        catch
        {
            SpriteCache[relativePath] = null;
            return null;
        }
    }

    private static Sprite GetDarkPlaceholderSprite()
    {
        // Unity's null check also fails for a destroyed placeholder, so a destroyed one is
        // rebuilt.
        if (DarkPlaceholderSprite != null)
        {
            return DarkPlaceholderSprite;
        }

        var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        var pixels = new Color[8 * 8];
        Color fill = new Color(0.018f, 0.026f, 0.024f, 1f);
        Color edge = new Color(0.050f, 0.070f, 0.064f, 1f);
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                // Unity texture rows start at the bottom, so the edge colour fills the left column
                // and the bottom row.
                pixels[(y * 8) + x] = (x == 0 || y == 0) ? edge : fill;
            }
        }

        texture.SetPixels(pixels);
        // Uploads without mipmaps and marks the texture non-readable, which drops its CPU copy.
        texture.Apply(false, true);
        // Repeat wrapping tiles the edge lines into a grid every 8 pixels when the sprite is
        // tiled.
        texture.wrapMode = TextureWrapMode.Repeat;
        DarkPlaceholderSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        return DarkPlaceholderSprite;
    }

    private static string ResolvePluginPath(string relativePath)
    {
        string? assemblyLocation = typeof(RogueUiAssetLibrary).Assembly.Location;
        // Falls back to the BepInEx plugin path when the assembly location is empty or has no
        // directory.
        string pluginRoot = !string.IsNullOrWhiteSpace(assemblyLocation)
            ? Path.GetDirectoryName(assemblyLocation) ?? Paths.PluginPath
            : Paths.PluginPath;

        // Forward slashes become the platform separator, and GetFullPath makes the path absolute.
        return Path.GetFullPath(Path.Combine(pluginRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
    }

    private static void SetImageAlpha(Image? image, float alpha)
    {
        if (image == null)
        {
            return;
        }

        // Changes only the alpha and keeps the image's RGB.
        Color color = image.color;
        color.a = alpha;
        image.color = color;
    }

    /// <summary>
    /// The texture is destroyed only when it is not bundle-owned and its id is new to the set. A
    /// live sprite is destroyed in every case.
    /// </summary>
    private static void DestroySpriteAndTexture(Sprite? sprite, HashSet<int> textureIds)
    {
        if (!IsAlive(sprite))
        {
            return;
        }

        // IsAlive has just confirmed that the sprite is non-null.
        Sprite nativeSprite = sprite!;

        try
        {
            Texture2D? texture = nativeSprite.texture;
            int textureId = texture != null ? texture.GetInstanceID() : 0;
            if (texture != null && !BundleOwnedTextureIds.Contains(textureId) && textureIds.Add(textureId))
            {
                Object.Destroy(texture);
            }
        }
        catch
        {
            // Ignore rare unloaded Unity object accessors.
        }

        Object.Destroy(nativeSprite);
    }

    /// <summary>
    /// Uses Unity's overloaded comparison, which also treats destroyed objects as null; an
    /// exception thrown during the comparison counts as not alive.
    /// </summary>
    private static bool IsAlive(Object? obj)
    {
        try
        {
            return obj != null;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryGetTextureId(Sprite? sprite, out int textureId)
    {
        // Stays 0 and the method returns false when the sprite or texture is missing or reading it
        // throws.
        textureId = 0;
        try
        {
            if (!IsAlive(sprite))
            {
                return false;
            }

            Texture2D? texture = sprite?.texture;
            if (!IsAlive(texture))
            {
                return false;
            }

            textureId = texture!.GetInstanceID();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
