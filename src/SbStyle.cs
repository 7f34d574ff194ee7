/*
 * Holds the shared palette, procedurally drawn sprites and small UI factory helpers for the
 * sandbox menus. Sprites are drawn on first property access, cached in static fields and marked
 * DontUnloadUnusedAsset, so unloading unused assets does not drop them. Text, Box, Stretch and
 * Fixed create and lay out RectTransform children. The easing functions feed the button
 * animations, and Sound reuses the game's own button sounds. Credit builds the credit line's rich
 * text, choosing a sibling face of the menu font through TextMeshPro font tags.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using TMPro;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Utils.UI;

namespace BetterSandbox
{
    internal static class SbStyle
    {
        public static readonly Color Orange = new Color(1f, 0.60f, 0.18f, 1f);
        public static readonly Color Panel = new Color(0.07f, 0.078f, 0.1f, 0.95f);
        public static readonly Color Inner = new Color(0f, 0f, 0f, 0.34f);
        public static readonly Color Button = new Color(0.135f, 0.145f, 0.18f, 1f);
        public static readonly Color ButtonHover = new Color(0.205f, 0.22f, 0.27f, 1f);
        public static readonly Color Danger = new Color(0.93f, 0.30f, 0.28f, 1f);
        public static readonly Color Muted = new Color(0.6f, 0.62f, 0.68f, 1f);
        public static readonly Color Track = new Color(0.26f, 0.28f, 0.34f, 1f);
        /// <summary>
        /// When set, Text applies this font to every label it creates; otherwise labels keep
        /// TextMeshPro's default.
        /// </summary>
        public static TMP_FontAsset Font;

        private static Sprite rounded, small, pill, circle, arrow;
        public static Sprite Rounded
        {
            // Unity's null check also treats a destroyed sprite as missing, so a lost sprite is
            // redrawn on the next access.
            get { return rounded != null ? rounded : rounded = MakeRounded(64, 16f, true); }
        }
        public static Sprite SmallRounded
        {
            get { return small != null ? small : small = MakeRounded(32, 6f, true); }
        }
        public static Sprite Pill
        {
            get { return pill != null ? pill : pill = MakeRounded(32, 14f, true); }
        }
        public static Sprite Circle
        {
            // A radius of half the 64-pixel size makes a full disc; it is not sliced because a
            // 32-pixel border on every side would leave no centre to stretch.
            get { return circle != null ? circle : circle = MakeRounded(64, 32f, false); }
        }
        public static Sprite Arrow
        {
            get { return arrow != null ? arrow : arrow = MakeArrow(48); }
        }

        // Antialiased rounded rectangle (9-sliced when the corners get border metadata).
        private static Sprite MakeRounded(int size, float radius, bool sliced)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Each pixel centre is clamped into the square shrunk by the radius, so the
                    // distance is zero except in the corner regions.
                    float fx = x + 0.5f, fy = y + 0.5f;
                    float cx = Mathf.Clamp(fx, radius, size - radius);
                    float cy = Mathf.Clamp(fy, radius, size - radius);
                    float dist = Mathf.Sqrt((fx - cx) * (fx - cx) + (fy - cy) * (fy - cy));
                    // Alpha is 1 up to radius − 0.5 from the clamp point and 0 beyond radius +
                    // 0.5, giving a one-pixel soft edge; with size 64 and radius 16, pixel (0,0)
                    // sits about 21.9 from (16,16) and is transparent.
                    float a = Mathf.Clamp01(radius - dist + 0.5f);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }
            // The border equals the radius, so 9-slicing keeps the corners unscaled when the image
            // is stretched.
            return Finish(tex, px, size, sliced ? radius : 0f);
        }

        // Downward-pointing triangle, antialiased by 4x4 supersampling.
        private static Sprite MakeArrow(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[size * size];
            // Texture y grows upward, so the vertex at y 0.28 lies below the two at 0.70 and the
            // triangle points down; at size 48 the vertices are (7.68, 33.6), (40.32, 33.6) and
            // (24, 13.44).
            Vector2 a = new Vector2(0.16f, 0.70f) * size, b = new Vector2(0.84f, 0.70f) * size, c = new Vector2(0.5f, 0.28f) * size;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int hits = 0;
                    // Sixteen sub-samples per pixel; coverage becomes alpha through integer maths,
                    // so 8 hits give 127.
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                            if (Inside(new Vector2(x + (sx + 0.5f) / 4f, y + (sy + 0.5f) / 4f), a, b, c)) hits++;
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(hits * 255 / 16));
                }
            return Finish(tex, px, size, 0f);
        }

        private static bool Inside(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // Each d is the cross product telling which side of one edge the point lies on.
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            // The point counts as inside, edges included, unless the signs are mixed; this holds
            // for either vertex winding.
            return !(neg && pos);
        }

        private static Sprite Finish(Texture2D tex, Color32[] px, int size, float border)
        {
            tex.SetPixels32(px);
            // No mipmaps are built, and the CPU-side pixel copy is released because the pixels are
            // never read again.
            tex.Apply(false, true);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The pivot is centred at 100 pixels per unit with a full-rect mesh; the same border
            // on all four sides controls 9-slicing.
            Sprite s = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }

        public static TextMeshProUGUI Text(Transform parent, string text, float size, Color color, TextAlignmentOptions align = TextAlignmentOptions.Center)
        {
            GameObject host = new GameObject("Text", typeof(RectTransform));
            host.transform.SetParent(parent, false);
            TextMeshProUGUI t = host.AddComponent<TextMeshProUGUI>();
            if (Font != null) t.font = Font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            // Labels do not take raycasts, so pointer events pass to the button underneath.
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            // Labels stay on one line and overflow ends in an ellipsis; buttons first shrink their
            // text through auto-sizing.
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.richText = true;
            return t;
        }

        // The menu's body face resolved from its own name, not from a literal in this file.
        // Returns the credit as rich text:
        //   * the menu font has a bold face loaded → "Dialed by:" in the regular face, name bold
        //   * the menu font itself is the bold face → "Dialed by:" goes in the light face
        //   * neither                               → the name is made bold with <b>
        public static string Credit(TMP_FontAsset font)
        {
            try
            {
                string menu = font != null ? font.name : "";
                // The family is the part before the first hyphen or space, so a menu font named
                // Foo-Bold SDF gives Foo; a null or empty name yields an empty family and skips to
                // the <b> fallback.
                string family = menu.Split('-', ' ')[0];
                if (family.Length > 0)
                {
                    // The candidates are every loaded font asset whose name starts with the
                    // family, excluding the menu font itself.
                    List<TMP_FontAsset> faces = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                        .Where(f => f != null && f != font && f.name.StartsWith(family, StringComparison.OrdinalIgnoreCase)).ToList();
                    // A face named in a <font> tag is only found once it is registered
                    // with the material reference manager.
                    if (menu.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        // Bold faces are ranked with Semi, Extra, Ultra, Italic and Outline
                        // variants last and shorter names first, so Foo-Bold beats Foo-ExtraBold.
                        TMP_FontAsset bold = faces.Where(f => Has(f, "Bold")).OrderBy(f => OddVariant(f) ? 1 : 0).ThenBy(f => f.name.Length).FirstOrDefault();
                        if (bold != null)
                        {
                            // Registering the face lets TextMeshPro resolve the <font> tag by that
                            // name.
                            MaterialReferenceManager.AddFontAsset(bold);
                            BetterSandboxPlugin.Log.LogInfo("Credit: name in '" + bold.name + "' (menu font '" + menu + "').");
                            return "Dialed by: <font=\"" + bold.name + "\">PixelTinker</font>";
                        }
                    }
                    else
                    {
                        // For a bold menu font, the lighter face is taken from non-bold,
                        // non-variant faces, ranked Regular, then Book, then Medium, then any
                        // other, with ties broken by shorter name.
                        TMP_FontAsset thin = faces.Where(f => !Has(f, "Bold") && !OddVariant(f))
                            .OrderBy(f => Has(f, "Regular") ? 0 : Has(f, "Book") ? 1 : Has(f, "Medium") ? 2 : 3).ThenBy(f => f.name.Length).FirstOrDefault();
                        if (thin != null)
                        {
                            MaterialReferenceManager.AddFontAsset(thin);
                            BetterSandboxPlugin.Log.LogInfo("Credit: menu font '" + menu + "' is bold; 'Dialed by:' in '" + thin.name + "'.");
                            return "<font=\"" + thin.name + "\">Dialed by: </font>PixelTinker";
                        }
                    }
                }
                // Reached when the family is empty or no matching face exists.
                BetterSandboxPlugin.Log.LogInfo("Credit: no other face of '" + (font != null ? font.name : "") + "' is loaded, so the name uses <b>.");
            }
            catch (Exception e) { BetterSandboxPlugin.Log.LogWarning("Credit font lookup failed: " + e.Message); }
            // This plain bold-tag line is also the result after any exception in the lookup.
            return "Dialed by: <b>PixelTinker</b>";
        }
        /// <summary>
        /// A case-insensitive substring test on the font asset's name.
        /// </summary>
        internal static bool Has(TMP_FontAsset f, string s) { return f.name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0; }
        internal static bool OddVariant(TMP_FontAsset f) { return Has(f, "Semi") || Has(f, "Extra") || Has(f, "Ultra") || Has(f, "Italic") || Has(f, "Outline"); }

        public static Image Box(Transform parent, string name, Sprite sprite, Color color)
        {
            GameObject host = new GameObject(name, typeof(RectTransform));
            host.transform.SetParent(parent, false);
            Image i = host.AddComponent<Image>();
            i.sprite = sprite;
            // Slicing is used only when the sprite carries a border; a null sprite gives a plain
            // coloured rectangle.
            i.type = sprite != null && sprite.border.sqrMagnitude > 0 ? Image.Type.Sliced : Image.Type.Simple;
            i.color = color;
            i.raycastTarget = false;
            return i;
        }

        public static void Stretch(RectTransform rt, float left = 0f, float right = 0f, float top = 0f, float bottom = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            // Anchors fill the parent, and the offsets are insets: positive arguments shrink the
            // rect inward on each side.
            rt.offsetMax = new Vector2(-right, -top);
        }

        public static void Fixed(GameObject go, float height)
        {
            // An existing LayoutElement is reused; setting min and preferred height to the same
            // value asks layout groups for exactly that height.
            LayoutElement le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.preferredHeight = height;
            le.minHeight = height;
        }

        public static float EaseOutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            // The curve starts fast and settles; t = 0.5 gives 0.875.
            return 1f - (1f - t) * (1f - t) * (1f - t);
        }

        public static float EaseOutBack(float t)
        {
            t = Mathf.Clamp01(t);
            // The curve rises past 1 before settling; it gives 0 at t = 0 and 1 at t = 1, and t =
            // 0.8 gives about 1.047.
            return 1f + 2.70158f * Mathf.Pow(t - 1f, 3f) + 1.70158f * Mathf.Pow(t - 1f, 2f);
        }

        // The game's own button click/hover sounds.
        public static void Sound(bool click)
        {
            try
            {
                // With no sound player instance this returns silently, and any exception is
                // swallowed so a missing sound never interrupts a UI action.
                SoundImplementation.SoundPlayerStatic player = SoundImplementation.SoundPlayerStatic.Instance;
                if (player == null) return;
                if (click) player.PlayButtonClick();
                else player.PlayButtonHover();
            }
            catch { }
        }
    }
}
