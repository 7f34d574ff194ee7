/*
 * Builds three animated menu widgets, each driven from its own Update by unscaled time, so they
 * keep moving while the game's time scale is zero. SbToggle flips a bool config entry on click,
 * then slides its knob and tints its track toward the entry's current value. SbFold eases a
 * panel's layout height between zero and the summed heights of its active children; when made
 * under a header, it also resizes a gap and the block holding both, so the page around it relays
 * out. SbCardTile wraps a square from CardSquares.Make, or a plain one when that fails, and scales
 * it by the product of fit, pop-in, hover and removal factors.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterSandbox
{
    // A two-way switch bound to a bool setting. The pill is the same theme as every other button; the
    // sliding orange knob shows which way it's set.
    internal class SbToggle : MonoBehaviour
    {
        /// <summary>
        /// Read every frame, so a change to the setting made elsewhere also moves the knob.
        /// </summary>
        public ConfigEntry<bool> Entry;
        public RectTransform Knob;
        public Image Track;

        /// <summary>
        /// The row is an SbButton whose label is narrowed to leave room for a 56 by 28 track pinned
        /// 16 units in from the right. The knob is anchored at the track's left middle, so its x
        /// position is measured from that edge.
        /// </summary>
        public static SbToggle Create(Transform parent, string label, ConfigEntry<bool> entry, Action changed, float height = 50f, float fontSize = 24f)
        {
            var row = SbButton.Create(parent, label, null, height, fontSize);
            SbStyle.Stretch(row.Label.rectTransform, 22f, 90f, 0f, 0f);        // minus the track

            var track = SbStyle.Box(row.transform, "Track", SbStyle.Pill, SbStyle.Track);
            var trackRt = track.rectTransform;
            trackRt.anchorMin = trackRt.anchorMax = new Vector2(1f, 0.5f);
            trackRt.pivot = new Vector2(1f, 0.5f);
            trackRt.anchoredPosition = new Vector2(-16f, 0f);
            trackRt.sizeDelta = new Vector2(56f, 28f);

            var knob = SbStyle.Box(trackRt, "Knob", SbStyle.Circle, Color.white).rectTransform;
            knob.anchorMin = knob.anchorMax = new Vector2(0f, 0.5f);
            knob.pivot = new Vector2(0.5f, 0.5f);
            knob.sizeDelta = new Vector2(22f, 22f);

            var toggle = row.gameObject.AddComponent<SbToggle>();
            toggle.Entry = entry; toggle.Knob = knob; toggle.Track = track;
            // The entry changes before changed runs, so the callback already sees the new value.
            row.OnClick = () => { entry.Value = !entry.Value; changed?.Invoke(); };
            // t is still -1 here, so this first call jumps straight to the current value instead
            // of sliding from off.
            toggle.Update();
            return toggle;
        }

        void Update()
        {
            float target = Entry != null && Entry.Value ? 1f : 0f;
            // A full swing from 0 to 1 takes 0.15 seconds; the easing is applied afterwards, not
            // to t itself.
            t = t < 0f ? target : Mathf.MoveTowards(t, target, Time.unscaledDeltaTime / 0.15f);
            float k = SbStyle.EaseOutCubic(t);
            // The 22-wide knob's centre runs from 15 to 41, which leaves a 4-unit margin at both
            // ends of the 56-wide track. For example, k = 0.5 puts it at 28, the track's middle.
            if (Knob != null) Knob.anchoredPosition = new Vector2(Mathf.Lerp(15f, 41f, k), 0f);
            if (Track != null) Track.color = Color.Lerp(SbStyle.Track, SbStyle.Orange, k);
        }

        /// <summary>
        /// -1 means no frame has run yet, which makes the next Update snap instead of animate.
        /// </summary>
        float t = -1f;
    }

    // A collapsible panel that grows and shrinks its own layout height, so the page relays out with it.
    // The optional arrow turns as it opens.
    internal class SbFold : MonoBehaviour
    {
        /// <summary>
        /// Polled every frame; the default keeps the fold shut.
        /// </summary>
        public Func<bool> IsOpen = () => false;
        public RectTransform Arrow;

        LayoutElement layout;                               // the panel's own layout
        CanvasGroup fade;
        VerticalLayoutGroup group;
        Image background;
        LayoutElement spacer;                               // the gap between header and panel
        LayoutElement groupLayout;                          // the block holding header and panel, when made under a header
        LayoutElement headerLayout;
        float gap;
        float t = -1f;

        // Puts a header and a new fold together in one vertical block at the header's place on the page,
        // with a gap between them that grows as the fold opens.
        public static SbFold CreateUnder(GameObject header, float gap, int padding = 10)
        {
            // The header must already sit under a parent. The new block takes the header's sibling
            // index, so the header's place in the page order is kept.
            var page = header.transform.parent;
            int index = header.transform.GetSiblingIndex();

            var holder = new GameObject("FoldBlock", typeof(RectTransform));
            holder.transform.SetParent(page, false);
            holder.transform.SetSiblingIndex(index);
            var stack = holder.AddComponent<VerticalLayoutGroup>();
            stack.spacing = 0f;
            stack.childAlignment = TextAnchor.UpperCenter;
            stack.childControlWidth = true; stack.childForceExpandWidth = true;
            stack.childControlHeight = true; stack.childForceExpandHeight = false;
            var blockLayout = holder.AddComponent<LayoutElement>();

            // Inside the block, the children stack as header, gap, then fold.
            header.transform.SetParent(holder.transform, false);

            var spacerGo = new GameObject("Gap", typeof(RectTransform));
            spacerGo.transform.SetParent(holder.transform, false);
            var gapLayout = spacerGo.AddComponent<LayoutElement>();
            gapLayout.preferredHeight = 0f; gapLayout.minHeight = 0f;

            var fold = Create(holder.transform, padding);
            fold.gap = gap;
            fold.spacer = gapLayout;
            fold.groupLayout = blockLayout;
            fold.headerLayout = header.GetComponent<LayoutElement>();
            // The fold and gap start at zero height, so the block at first is just as tall as the
            // header: its preferred height, or 40 when it has no LayoutElement.
            float h = fold.HeaderHeight();
            blockLayout.preferredHeight = h;
            blockLayout.minHeight = h;
            return fold;
        }

        float HeaderHeight()
        {
            return headerLayout != null ? headerLayout.preferredHeight : 40f;
        }

        /// <summary>
        /// A fold made directly with Create has no spacer or block, so only its own height changes
        /// as it opens.
        /// </summary>
        public static SbFold Create(Transform parent, int padding = 10)
        {
            var go = new GameObject("Fold", typeof(RectTransform));
            go.transform.SetParent(parent, false);

            var fold = go.AddComponent<SbFold>();
            fold.background = go.AddComponent<Image>();
            fold.background.sprite = SbStyle.Rounded;
            fold.background.type = Image.Type.Sliced;
            fold.background.color = SbStyle.Inner;
            fold.background.raycastTarget = false;

            // Clips the contents while the fold is only partly open.
            go.AddComponent<RectMask2D>();

            fold.layout = go.AddComponent<LayoutElement>();
            // Starts fully shut until Update or Snap sets a height.
            fold.layout.preferredHeight = 0f;
            fold.layout.minHeight = 0f;

            fold.fade = go.AddComponent<CanvasGroup>();

            fold.group = go.AddComponent<VerticalLayoutGroup>();
            fold.group.padding = new RectOffset(padding, padding, padding, padding);
            fold.group.spacing = 6f;
            fold.group.childAlignment = TextAnchor.UpperCenter;
            fold.group.childControlWidth = true; fold.group.childForceExpandWidth = true;
            fold.group.childControlHeight = true; fold.group.childForceExpandHeight = false;
            return fold;
        }

        public Transform Content => transform;

        public void Clear()
        {
            // Setting children inactive at once also drops them from FullHeight, which skips
            // inactive children, so the fold shrinks in the same frame.
            foreach (Transform child in transform)
            {
                child.gameObject.SetActive(false);          // Destroy only takes effect at the end of the frame
                Destroy(child.gameObject);
            }
        }

        float FullHeight()
        {
            // Worked example: padding 10 on each side and two active children of 50 and 30 give 20
            // + 80 + 6 = 106. With no active children, the result is 0 rather than the padding
            // alone, so an empty fold closes completely.
            float h = group.padding.top + group.padding.bottom;
            int count = 0;
            foreach (Transform child in transform)
            {
                if (!child.gameObject.activeSelf) continue;
                var le = child.GetComponent<LayoutElement>();
                h += le != null ? le.preferredHeight : 40f;
                count++;
            }
            return count > 0 ? h + (count - 1) * group.spacing : 0f;
        }

        // Jumps straight to the current state, without animating.
        public void Snap() { t = IsOpen() ? 1f : 0f; Apply(); }

        /// <summary>
        /// These only set the starting point. Update then moves t toward IsOpen(), so StartShut on
        /// a fold whose IsOpen is true plays the opening animation.
        /// </summary>
        public void StartShut() { t = 0f; Apply(); }
        public void StartOpen() { t = 1f; Apply(); }

        void Update()
        {
            float target = IsOpen() ? 1f : 0f;
            // A full open or close takes 0.26 seconds.
            t = t < 0f ? target : Mathf.MoveTowards(t, target, Time.unscaledDeltaTime / 0.26f);
            Apply();
        }

        void Apply()
        {
            float k = SbStyle.EaseOutCubic(t);
            // The full height is recomputed on every call, so content added or cleared while open
            // resizes the fold.
            float full = FullHeight();
            float height = full * k;
            // The gap scales with the open fraction, so it starts at 0 and ends at the full gap.
            float gapCurrent = gap * k;
            // Example: full 106, gap 8 and header 50 at k = 0.5 give a height of 53, a gap of 4
            // and a block of 107.
            float rowTotal = HeaderHeight() + gapCurrent + height;

            var parent = transform.parent as RectTransform;
            // Values are written, and a rebuild is requested, only when something changed, so a
            // resting fold does not trigger a layout pass every frame.
            bool dirty = !Mathf.Approximately(layout.preferredHeight, height)
                || (spacer != null && !Mathf.Approximately(spacer.preferredHeight, gapCurrent))
                || (groupLayout != null && !Mathf.Approximately(groupLayout.preferredHeight, rowTotal));
            if (dirty)
            {
                layout.preferredHeight = height;
                layout.minHeight = height;
                if (spacer != null)
                {
                    spacer.preferredHeight = gapCurrent;
                    spacer.minHeight = gapCurrent;
                }
                if (groupLayout != null)
                {
                    groupLayout.preferredHeight = rowTotal;
                    groupLayout.minHeight = rowTotal;
                }
                if (parent != null)
                    LayoutRebuilder.MarkLayoutForRebuild(parent);
            }

            fade.alpha = k;
            // This tests t rather than k, so the contents take clicks only at the very end of
            // opening.
            fade.blocksRaycasts = fade.interactable = t > 0.98f;
            // Hides the rounded background while the fold is nearly shut, so no sliver shows.
            background.enabled = height > 2f;
            // The arrow turns from 0 to 180 degrees as the fold opens.
            if (Arrow != null) Arrow.localEulerAngles = new Vector3(0f, 0, 180f * k);
        }
    }

    // A card's square on a menu page: it pops in, grows on hover, shows a preview and shrinks away once
    // a click has removed the card.
    internal class SbCardTile : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        public CardInfo Card;
        public SbCardPreview Preview;
        /// <summary>
        /// Must return true when the card was really taken; only then does the tile start leaving.
        /// </summary>
        public Func<bool> OnRemove;

        RectTransform square;
        Image hit;
        /// <summary>
        /// Scales the copied square from its own width to the cell. For example, a native width of
        /// 80 in a cell of 40 gives 0.5.
        /// </summary>
        float fit = 1f;
        float hoverT;
        bool hover;
        /// <summary>
        /// A value of -1 in popAt means no pop-in; in goneAt it means the tile has not been
        /// removed.
        /// </summary>
        float popAt = -1f;
        float goneAt = -1f;

        public static SbCardTile Create(Transform parent, Player owner, CardInfo card, GameObject live, SbCardPreview preview, float cell, float popDelay, Func<bool> onRemove)
        {
            var go = new GameObject("CardTile", typeof(RectTransform));
            go.transform.SetParent(parent, false);

            var tile = go.AddComponent<SbCardTile>();
            tile.Card = card; tile.Preview = preview; tile.OnRemove = onRemove;

            // An invisible image that takes the pointer events for the whole tile.
            tile.hit = go.AddComponent<Image>();
            tile.hit.color = new Color(0f, 0f, 0f, 0f);
            tile.hit.raycastTarget = true;

            GameObject sq = null;
            float native = 0f;
            // An exception from Make is treated like a null result, so the plain square below
            // covers both cases.
            try { sq = CardSquares.Make(go.transform, owner, card, live, out native); }
            catch (Exception e)
            {
                if (logs++ < 4) BetterSandboxPlugin.Log.LogWarning("Card square for " + (card != null ? card.cardName : null) + " failed: " + e.Message);
            }
            if (sq == null)
            {
                // No card-bar square to copy: build a plain one.
                sq = Plain(go.transform, card, cell); native = cell;
            }
            tile.square = (RectTransform)sq.transform;
            // When the width is unknown (1 or less), fit stays 1.
            tile.fit = native > 1f ? cell / native : 1f;

            // A negative delay shows the tile at full size at once. Otherwise Apply keeps it at
            // scale 0 until the delay has passed.
            if (popDelay >= 0f) tile.popAt = Time.unscaledTime + popDelay;
            tile.Apply();
            return tile;
        }

        /// <summary>
        /// Shared by all tiles, so at most four square failures are logged in total.
        /// </summary>
        static int logs;

        // A square in the card's colour with a rim and the card's two-letter abbreviation.
        static GameObject Plain(Transform parent, CardInfo card, float size)
        {
            var tint = SbStyle.Muted;
            // Falls back to the muted colour when the lookup throws, and also when every channel
            // of the result is below 0.05.
            try { if (CardChoice.instance != null) tint = CardChoice.instance.GetCardColor(card.colorTheme); } catch { }
            if (Mathf.Max(tint.r, Mathf.Max(tint.g, tint.b)) < 0.05f) tint = SbStyle.Muted;    // a card with no colour of its own
            tint.a = 1f;

            var sq = SbStyle.Box(parent, "Square", SbStyle.SmallRounded, tint);
            var rt = sq.rectTransform;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);

            // The face is inset 2 units over the tinted square, so the tint shows only as the rim.
            var face = SbStyle.Box(rt, "Face", SbStyle.SmallRounded, SbStyle.Button).rectTransform;
            SbStyle.Stretch(face, 2f, 2f, 2f, 2f);

            // The letters are half the square's size, so a 40-unit cell gets size-20 text.
            var letters = SbStyle.Text(rt, CardSquares.Abbreviation(card.cardName), Mathf.Round(size * 0.5f), tint, TextAlignmentOptions.Center);
            letters.overflowMode = TextOverflowModes.Overflow;
            SbStyle.Stretch(letters.rectTransform, 0f, 0f, 0f, 0f);
            return sq.gameObject;
        }

        public void OnPointerEnter(PointerEventData e)
        {
            hover = true;
            // A tile that is already leaving shows no preview.
            if (goneAt < 0f) Preview?.Show(Card, this);
        }
        public void OnPointerExit(PointerEventData e)
        {
            hover = false;
            Preview?.Release(this);
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Only a left click counts, and only once, since goneAt is set after a successful
            // removal.
            if (e.button != PointerEventData.InputButton.Left || goneAt >= 0f) return;
            bool ok = false;
            // A throwing callback is logged and counts as a failed removal, so the tile stays.
            try { ok = OnRemove != null && OnRemove(); }
            catch (Exception ex) { BetterSandboxPlugin.Log.LogWarning("Taking the card failed: " + ex.Message); }
            if (!ok) return;

            SbStyle.Sound(true);
            goneAt = Time.unscaledTime;                     // from here on it only leaves
            // With no raycast target, the leaving tile gets no further hover or click events.
            hit.raycastTarget = false;
            Preview?.Release(this);
        }

        // A tile disabled under the pointer gets no exit event, so the hover and the preview are let go here.
        void OnDisable()
        {
            hover = false;
            hoverT = 0f;
            Preview?.Release(this);
        }

        void Update()
        {
            // Hover grows over 0.1 seconds and falls back to 0 once the pointer leaves or the tile
            // is removed.
            hoverT = Mathf.MoveTowards(hoverT, hover && goneAt < 0f ? 1f : 0f, Time.unscaledDeltaTime / 0.1f);
            Apply();
        }

        void Apply()
        {
            if (square == null) return;
            float now = Time.unscaledTime;
            // The pop factor is 0 before popAt, then eased with EaseOutBack over 0.30 seconds.
            float pop = popAt < 0f ? 1f : (now < popAt ? 0f : SbStyle.EaseOutBack((now - popAt) / 0.30f));
            // After removal, the gone factor falls from 1 toward 0 over 0.16 seconds; the tile
            // itself stays in place here.
            float gone = goneAt < 0f ? 1f : 1f - SbStyle.EaseOutCubic((now - goneAt) / 0.16f);
            float hov = SbStyle.EaseOutCubic(hoverT);
            // Example: fit 0.5 at full pop, not removed and fully hovered gives 0.5 × 1.14 = 0.57.
            square.localScale = Vector3.one * (fit * pop * gone * (1f + 0.14f * hov));
        }
    }
}
