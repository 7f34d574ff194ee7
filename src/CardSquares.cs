using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterSandbox
{
    // Copies of the game's own card-bar squares for use on menu pages, decorated with Fancy Card Bar's
    // icons when that mod is loaded and active.
    internal static class CardSquares
    {
        /// <summary>
        /// These private fields are read by reflection. If a field is not found, the value is null,
        /// and the ?. uses below then give null instead of throwing.
        /// </summary>
        static readonly System.Reflection.FieldInfo BarsField = AccessTools.Field(typeof(CardBarHandler), "cardBars");
        static readonly System.Reflection.FieldInfo SourceField = AccessTools.Field(typeof(CardBar), "source");
        static readonly System.Reflection.FieldInfo CardField = AccessTools.Field(typeof(CardBarButton), "card");

        static CardBar[] Bars()
        {
            try { return CardBarHandler.instance == null ? null : BarsField?.GetValue(CardBarHandler.instance) as CardBar[]; }
            catch { return null; }
        }

        static GameObject Source(CardBar bar)
        {
            GameObject src = null;
            try { src = SourceField?.GetValue(bar) as GameObject; } catch { }
            // Without a source field, the bar's first child serves as the template.
            if (src == null && bar != null && bar.transform.childCount > 0) src = bar.transform.GetChild(0).gameObject;
            return src;
        }

        // All the squares a player has on their card bar right now, each with its card; the bar's
        // template square is skipped.
        public static List<KeyValuePair<CardInfo, GameObject>> LiveSquares(Player p)
        {
            var squares = new List<KeyValuePair<CardInfo, GameObject>>();
            var bars = Bars();
            // playerID indexes the bars directly. An out-of-range id or a missing bar gives an
            // empty list, never null.
            if (p == null || bars == null || p.playerID < 0 || p.playerID >= bars.Length || bars[p.playerID] == null) return squares;
            var bar = bars[p.playerID];
            var source = Source(bar);
            foreach (var b in bar.GetComponentsInChildren<CardBarButton>(true))
            {
                // The template square also has a CardBarButton, so it is skipped here.
                if (b == null || b.gameObject == source) continue;
                CardInfo c = null;
                try { c = CardField?.GetValue(b) as CardInfo; } catch { }
                if (c != null) squares.Add(new KeyValuePair<CardInfo, GameObject>(c, b.gameObject));
            }
            return squares;
        }

        static int logs;
        static bool fancyLooked;
        static System.Type fancyType, iconType;
        static System.Reflection.FieldInfo blankField, iconField;
        static System.Reflection.PropertyInfo activeProp, genProp;

        // Copies a live square, or a bar's template square when there is none, into parent, centred and
        // with its buttons stripped. native is the copy's width.
        public static GameObject Make(Transform parent, Player p, CardInfo card, GameObject live, out float native)
        {
            native = 0f;
            var source = live;
            if (source == null)
            {
                // The player's own bar, or else any bar there is.
                var bars = Bars();
                CardBar bar = null;
                if (bars != null)
                {
                    if (p != null && p.playerID >= 0 && p.playerID < bars.Length) bar = bars[p.playerID];
                    if (bar == null) bar = System.Linq.Enumerable.FirstOrDefault(bars, b => b != null);
                }
                source = bar != null ? Source(bar) : null;
                if (source == null) return null;
            }
            var rt = source.transform as RectTransform;
            var size = rt != null ? rt.rect.size : Vector2.zero;
            // When the rect reports under 1 pixel, sizeDelta is used instead, and failing that 40
            // × 40.
            if (size.x < 1f || size.y < 1f) size = rt != null && rt.sizeDelta.x >= 1f ? rt.sizeDelta : new Vector2(40f, 40f);

            var sq = UnityEngine.Object.Instantiate(source, parent, false);
            sq.name = "Square " + card.cardName;
            // DestroyImmediate takes the buttons off the copy now, not at the end of the frame.
            foreach (var b in sq.GetComponentsInChildren<CardBarButton>(true)) UnityEngine.Object.DestroyImmediate(b);

            var r = sq.transform as RectTransform;
            if (r == null) { UnityEngine.Object.Destroy(sq); return null; }
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = Vector2.zero;
            r.localRotation = Quaternion.identity; r.localScale = Vector3.one;
            r.sizeDelta = size;
            // Whatever fade the source was in when copied, the copy shows opaque.
            foreach (var cg in sq.GetComponentsInChildren<CanvasGroup>(true)) cg.alpha = 1f;

            // Only template copies get letters and a picture. A live square already shows its
            // card.
            if (live == null)
            {
                Letters(sq, card);
                Decorate(sq, card);
            }
            // The template may be inactive, and the copy inherits that.
            if (!sq.activeSelf) sq.SetActive(true);
            // The tile divides its cell by this width to get its scale.
            native = size.x;
            return sq;
        }

        // Looks Fancy Card Bar up once, by reflection.
        static void LookForFancy()
        {
            if (fancyLooked) return;
            // Set before the lookup, so a failed or absent lookup is never retried.
            fancyLooked = true;
            try
            {
                fancyType = AccessTools.TypeByName("FancyCardBar.FancyCardBar");
                iconType = AccessTools.TypeByName("FancyCardBar.FancyIcon");
                if (fancyType == null) return;
                blankField = AccessTools.Field(fancyType, "blankIcon");
                activeProp = AccessTools.Property(fancyType, "modActive");
                genProp = AccessTools.Property(fancyType, "genIcons");
                if (iconType != null) iconField = AccessTools.Field(iconType, "fancyIcon");
                BetterSandboxPlugin.Log.LogInfo("Fancy Card Bar found: the SANDBOX menu's card squares get its pictures too.");
            }
            catch (Exception e) { BetterSandboxPlugin.Log.LogWarning("Fancy Card Bar lookup failed: " + e.Message); fancyType = null; }
        }

        // Puts Fancy Card Bar's picture on a copied square: the card's own fancy icon when it has one,
        // otherwise, when icon generation is on, the card's art on the blank icon.
        static void Decorate(GameObject sq, CardInfo card)
        {
            LookForFancy();
            if (fancyType == null) return;
            try
            {
                // Both flags are static properties. When Fancy Card Bar is off, the square keeps
                // its letters.
                if (activeProp != null && !(bool)activeProp.GetValue(null, null)) return;
                // Pictures are scaled to the square's width over 128, so a 64-wide square gives
                // 0.5.
                float scale = ((RectTransform)sq.transform).sizeDelta.x / 128f;

                Component icon = null;
                if (iconType != null)
                {
                    icon = card.GetComponent(iconType);
                    if (icon == null && card.sourceCard != null) icon = card.sourceCard.GetComponent(iconType);
                }
                if (icon != null)
                {
                    var prefab = iconField?.GetValue(icon) as GameObject;
                    if (prefab != null)
                    {
                        UnityEngine.Object.Instantiate(prefab, sq.transform).transform.localScale = Vector3.one * scale;
                        HideLetters(sq);
                    }
                    // A card with an icon component never gets a generated picture, even when its
                    // prefab is null.
                    return;
                }

                if (genProp != null && !(bool)genProp.GetValue(null, null)) return;         // icon generation is off
                var blank = blankField?.GetValue(null) as GameObject;
                var pic = card.cardArt;
                if (blank == null || pic == null) return;
                var square = UnityEngine.Object.Instantiate(blank, sq.transform);            // the card's art on the blank icon
                var art = UnityEngine.Object.Instantiate(pic, square.transform);
                art.transform.SetAsFirstSibling();
                art.transform.localScale = Vector3.one * 0.15f;
                foreach (var a in art.GetComponentsInChildren<Animator>(true)) UnityEngine.Object.Destroy(a);              // keep the copied art still
                foreach (var n in art.GetComponentsInChildren<PositionNoise>(true)) UnityEngine.Object.Destroy(n);
                square.transform.localScale = Vector3.one * scale;
                HideLetters(sq);
            }
            catch (Exception e) { if (logs++ < 4) BetterSandboxPlugin.Log.LogWarning("Fancy picture for " + (card?.cardName) + " failed: " + e.Message); }
        }

        // The picture replaces the abbreviation.
        static void HideLetters(GameObject sq)
        {
            var letters = sq.GetComponentInChildren<TextMeshProUGUI>(true);
            if (letters != null) letters.enabled = false;
        }

        // Writes the card's abbreviation into the square's text.
        static void Letters(GameObject sq, CardInfo card)
        {
            var t = sq.GetComponentInChildren<TextMeshProUGUI>(true);
            if (t != null) t.text = Abbreviation(card.cardName);
        }

        // The card name's first two letters, or its only one.
        internal static string Abbreviation(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return "?";
            // "fireball" gives "Fi", " x " gives "X", and an empty or null name gives "?".
            return name.Length == 1 ? name.ToUpper() : char.ToUpper(name[0]) + char.ToLower(name[1]).ToString();
        }
    }
}
