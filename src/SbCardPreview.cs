using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterSandbox {
    /// <summary>
    /// Draws a card rising from the top of <see cref="SandboxHub"/>. Hovering a card label makes that
    /// card rise into view, and another card swaps in while one is already showing. The column's map panel
    /// moves to make room for it.
    ///
    /// The card is a copy of the card's GameObject with everything that acts on the game removed or frozen.
    /// It is scaled to the column's width and measured from what is visible.
    /// </summary>
    internal class SbCardPreview : MonoBehaviour {
        /// <summary>The gap between the card and the panel under it.</summary>
        private const float Gap = 14f;

        /// <summary>The room kept clear at the bottom of the screen under the card.</summary>
        private const float BottomRoom = 72f;

        /// <summary>The room kept at the top of the screen that the map panel is never moved into.</summary>
        private const float TopLimit = 126f;

        /// <summary>How long the card stays after the pointer or a drag leaves the label.</summary>
        private const float Grace = 0.12f;

        /// <summary>How far below the screen the card starts, and the least room worth shrinking it into.</summary>
        private const float Below = 40f;

        /// <summary>
        /// These buffers are shared by every preview, and the counters cap the log across all of
        /// them: 6 placement warnings, 8 build warnings and 4 fit lines.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];
        private static readonly List<Graphic> graphics = new List<Graphic>();
        private static int logs, fitLogs;

        private RectTransform holder;
        private RectTransform map;
        private Canvas rootCanvas;

        private GameObject cardObj;
        private RectTransform cardRt;
        private RectTransform face;
        private CardInfo shown;
        private Component source;
        private bool wantUp;
        private bool logged;
        /// <summary>
        /// -1 means not released. A swapAt below zero means no swap pop. A scale of -1 means
        /// nothing has been measured yet.
        /// </summary>
        private float releasedAt = -1f;
        private float swapAt = -10f;
        private float vis;
        private float scale = -1f;
        private float mapShift;

        /// <summary>
        /// The holder spans the slot's top edge with zero height, so its y origin is the slot's
        /// top. Its CanvasGroup keeps the card from catching the pointer over the labels.
        /// </summary>
        public static SbCardPreview Create(RectTransform slot, RectTransform map) {
            var go = new GameObject("CardPreview", typeof(RectTransform));
            go.transform.SetParent(slot, false);
            var rt = (RectTransform) go.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;

            var p = go.AddComponent<SbCardPreview>();
            p.holder = rt;
            p.map = map;
            var group = go.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            return p;
        }

        public void Show(CardInfo card, Component from) {
            if (card == null)
                return;
            source = from;
            releasedAt = -1f;
            // Hovering the card that is already shown again cancels a pending release without
            // rebuilding it.
            if (ReferenceEquals(card, shown) && cardObj != null) {
                wantUp = true;
                return;
            }
            // The card at the other label swaps instead of flying back down and up again.
            bool swap = cardObj != null && vis > 0.05f;
            DestroyCard();
            cardObj = Build(card);
            if (cardObj == null) {
                wantUp = false;
                return;
            }
            shown = card;
            wantUp = true;
            swapAt = swap ? Time.unscaledTime : -10f;
            try {
                // Placing at once sizes and positions the new card before its first frame. With dt
                // 0 it takes the wanted scale without easing.
                Place(0f);
            } catch {
                // The next frame retries.
            }
        }

        public void Release(Component from) {
            // Only the label that showed the card can release it. A second release does not push
            // the deadline later.
            if (from != null && ReferenceEquals(from, source) && releasedAt < 0f)
                releasedAt = Time.unscaledTime;
        }

        /// <summary>The menu was closed, every card goes.</summary>
        public void ReleaseAll() {
            // Dating the release one grace period back ends it on the next frame. The card still
            // eases down.
            if (cardObj != null)
                releasedAt = Time.unscaledTime - Grace;
        }

        public void Clear() {
            DestroyCard();
            wantUp = false;
            vis = 0f;
            releasedAt = -1f;
            mapShift = 0f;
            ApplyMap();
        }

        private void DestroyCard() {
            if (cardObj != null) {
                // Destroy only takes effect later, so the card is also hidden now.
                cardObj.SetActive(false);
                Destroy(cardObj);
            }
            cardObj = null;
            cardRt = null;
            face = null;
            shown = null;
            scale = -1f;
            logged = false;
        }

        private void Update() {
            float now = Time.unscaledTime;
            float dt = Time.unscaledDeltaTime;

            // A label that is hidden or destroyed counts as the pointer leaving it.
            if (cardObj != null && wantUp && releasedAt < 0f && (source == null || !source.gameObject.activeInHierarchy))
                releasedAt = now;
            if (releasedAt >= 0f && now - releasedAt >= Grace)
                wantUp = false;

            float target = wantUp && cardObj != null ? 1f : 0f;
            // The card rises over 0.32s and falls over 0.24s.
            vis = Mathf.MoveTowards(vis, target, dt / (target > vis ? 0.32f : 0.24f));

            if (cardObj != null) {
                try {
                    Place(dt);
                } catch (Exception e) {
                    if (logs++ < 6)
                        BetterSandboxPlugin.Log.LogWarning($"Card preview placement failed: {e.Message}");
                }
                // The copy is removed only once it has fully gone down.
                if (vis <= 0f && !wantUp)
                    DestroyCard();
            }
            // This runs even without a card, so the panel eases back as vis falls.
            ApplyMap();
        }

        /// <summary>
        /// The map panel is moved by the room the card takes, eased along with the card.
        /// </summary>
        private void ApplyMap() {
            if (map == null)
                return;
            float v = mapShift * SbStyle.EaseOutCubic(vis);
            Vector2 p = map.anchoredPosition;
            if (Mathf.Abs(p.y - v) > 0.01f)
                map.anchoredPosition = new Vector2(p.x, v);
        }

        private void Place(float dt) {
            if (cardRt == null || face == null)
                return;
            // The measured rectangles include the card's current scale and position, so they are divided out.
            float baseScale = Mathf.Max(1e-5f, cardRt.localScale.x);
            // The floor keeps Unit from dividing by zero.
            Vector3 basePos = cardRt.localPosition;
            Rect f = LocalRect(face);
            bool any;
            Rect visible = Visible(f, out any);
            Rect fu = Unit(f, basePos, baseScale);
            // The measured card includes whatever sticks out past the face, such as the title.
            Rect card = any ? Union(Unit(visible, basePos, baseScale), fu) : fu;
            if (fu.width < 0.0001f || fu.height < 0.0001f)
                return;

            float colW = holder.rect.width;
            // The face fills the column's width; only a card taller than the room left makes it smaller.
            float fit = colW / fu.width;
            float bottom = CanvasY(false) + BottomRoom;
            float mapH = map != null ? map.rect.height : 0f;
            float cap = Mathf.Max(0f, CanvasY(true) - TopLimit);
            // This is the height free for the card under the panel when the panel is moved fully
            // up. With mapH 200, cap 300 and bottom -728, depth is -200 + 300 - 14 + 728 = 814. A
            // card 900 tall at the fit scale is then drawn at 814/900 of it.
            float depth = -mapH + cap - Gap - bottom;
            float draw = fit;
            // With 40 or less room, shrinking is not worth it and the fit scale is kept.
            if (depth > Below && card.height * draw > depth)
                draw = depth / card.height;
            // The size does not jump when one card replaces another: it is eased toward what the new
            // card wants instead of being measured fresh.
            scale = scale < 0f || dt <= 0f ? draw : Mathf.Lerp(scale, draw, 1f - Mathf.Exp(-dt * 18f));

            // The card is raised so that it never reaches below the room kept at the bottom, and the
            // panel moves by what that takes.
            float target = -mapH - Gap - fu.yMax * scale;
            float clipped = target + card.yMin * scale;
            if (clipped < bottom)
                target += bottom - clipped;
            // The shift is how far the card's top, title included, ends up above that line,
            // limited to cap. If the top ends 50 above it, the panel moves up 50.
            float shift = Mathf.Clamp(target + card.yMax * scale + Gap + mapH, 0f, cap);
            // While the card is shown, the panel only moves one way.
            mapShift = wantUp && vis > 0f ? Mathf.Max(mapShift, shift) : shift;

            // At vis 0 the card's top is Below under the screen's bottom, and at vis 1 it is at
            // target.
            float drawnY = Mathf.LerpUnclamped(CanvasY(false) - Below - card.yMax * scale, target, SbStyle.EaseOutCubic(vis));
            // A swapped-in card grows from 95% to full size over 0.22s.
            float pop = swapAt < 0f ? 1f : Mathf.LerpUnclamped(0.95f, 1f,
                SbStyle.EaseOutBack((Time.unscaledTime - swapAt) / 0.22f));
            cardRt.localScale = Vector3.one * (scale * pop);
            // This centres the face horizontally in the column.
            cardRt.localPosition = new Vector3(-fu.center.x * scale, drawnY, 0f);

            // One line per card that has risen fully, and at most 4 in all.
            if (!logged && any && vis >= 1f && fitLogs < 4) {
                logged = true;
                fitLogs++;
                BetterSandboxPlugin.Log.LogInfo($"Card preview '{shown?.cardName}': face {fu.width * scale:F0} x " +
                                                $"{fu.height * scale:F0}, title sticks out {((card.yMax - fu.yMax) * scale):F0} above it " +
                                                $"(column {colW:F0} wide, MAP {mapH:F0} tall, moved up {mapShift:F0} of {cap:F0})" +
                                                (scale < fit - 0.001f ? ", shrunk to fit the height" : "") + ".");
            }
        }

        /// <summary>
        /// This removes the card's position and scale. With x 30, pos.x 10 and s 2, the unit x is
        /// 10.
        /// </summary>
        private static Rect Unit(Rect r, Vector3 pos, float s) {
            return new Rect((r.x - pos.x) / s, (r.y - pos.y) / s, r.width / s, r.height / s);
        }

        /// <summary>
        /// The area of everything drawn that is still visible, in the holder's space, taken from the
        /// active graphics in the card's hierarchy.
        /// </summary>
        private Rect Visible(Rect faceNow, out bool any) {
            any = false;
            var result = new Rect();
            // What lies further out than this around the face is not counted.
            Rect look = Rect.MinMaxRect(faceNow.xMin - faceNow.width * 0.15f, faceNow.yMin - faceNow.height * 0.3f,
                                        faceNow.xMax + faceNow.width * 0.15f, faceNow.yMax + faceNow.height * 0.3f);
            graphics.Clear();
            cardObj.GetComponentsInChildren(false, graphics);
            foreach (Graphic g in graphics) {
                // Disabled graphics and ones nearly transparent are not counted as visible.
                if (g == null || !g.enabled || g.color.a < 0.03f)
                    continue;
                Rect b;
                if (g is TMP_Text tmp) {
                    if (string.IsNullOrEmpty(tmp.text))
                        continue;
                    Bounds tb = tmp.textBounds;
                    if (tb.size.x < 1e-4f || tb.size.y < 1e-4f)
                        continue;
                    // textBounds is in the text's own space, and the graphic's rect can be smaller than the text.
                    b = Transformed(tmp.rectTransform, tb.min, tb.max);
                } else {
                    b = LocalRect(g.rectTransform);
                }
                // Whatever a scroll or mask rectangle does not let through is not drawn.
                for (Transform t = g.transform.parent; t != null && t != holder; t = t.parent) {
                    var mask = t.GetComponent<Mask>();
                    if ((mask != null && mask.enabled) || t.GetComponent<RectMask2D>() != null) {
                        // Masks that are not RectTransforms cannot be measured and are passed
                        // over.
                        if (t is RectTransform rt)
                            b = Intersect(b, LocalRect(rt));
                    }
                }
                b = Intersect(b, look);
                if (b.width <= 0.01f || b.height <= 0.01f)
                    continue;
                result = any ? Union(result, b) : b;
                any = true;
            }
            // Clearing the buffer again keeps it from holding the copy's graphics after this call.
            graphics.Clear();
            return result;
        }

        private static Rect Intersect(Rect a, Rect b) {
            // Rectangles that do not overlap give a negative width or height, which callers
            // reject.
            return Rect.MinMaxRect(Mathf.Max(a.xMin, b.xMin), Mathf.Max(a.yMin, b.yMin),
                                   Mathf.Min(a.xMax, b.xMax), Mathf.Min(a.yMax, b.yMax));
        }

        private static Rect Union(Rect a, Rect b) {
            return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
                                   Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
        }

        private Rect LocalRect(RectTransform rt) {
            rt.GetWorldCorners(corners);
            return FromCorners();
        }

        private Rect Transformed(RectTransform rt, Vector3 min, Vector3 max) {
            corners[0] = rt.TransformPoint(new Vector3(min.x, min.y, 0));
            corners[1] = rt.TransformPoint(new Vector3(min.x, max.y, 0));
            corners[2] = rt.TransformPoint(new Vector3(max.x, max.y, 0));
            corners[3] = rt.TransformPoint(new Vector3(max.x, min.y, 0));
            return FromCorners();
        }

        /// <summary>The world-space corners already filled in, as a rectangle in the holder's space.</summary>
        private Rect FromCorners() {
            // The bounding box of all four corners still holds when the transform is rotated.
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++) {
                Vector3 v = holder.InverseTransformPoint(corners[i]);
                min = Vector2.Min(min, v);
                max = Vector2.Max(max, v);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        private float CanvasY(bool top) {
            // The canvas is looked up once and then cached.
            if (rootCanvas == null)
                rootCanvas = GetComponentInParent<Canvas>()?.rootCanvas;
            // With no canvas, fixed values stand in for the screen's edges.
            if (rootCanvas == null)
                return top ? 200f : -1000f;
            var rt = (RectTransform) rootCanvas.transform;
            Vector3 world = rt.TransformPoint(new Vector3(0, top ? rt.rect.yMax : rt.rect.yMin, 0));
            return holder.InverseTransformPoint(world).y;
        }

        /// <summary>
        /// A copy of the card's GameObject with everything that acts on the game switched off.
        /// </summary>
        private GameObject Build(CardInfo card) {
            GameObject go = null;
            try {
                if (rootCanvas == null)
                    rootCanvas = GetComponentInParent<Canvas>()?.rootCanvas;
                go = Instantiate(card.gameObject, holder, false);
                go.name = "Preview " + card.cardName;
                // The copy of an inactive card would otherwise draw nothing.
                if (!go.activeSelf)
                    go.SetActive(true);

                var rt = go.transform as RectTransform ?? go.AddComponent<RectTransform>();
                // Anchored at the top centre of the column, pivoting about the card's middle.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.localRotation = Quaternion.identity;
                rt.localPosition = Vector3.zero;
                rt.localScale = Vector3.one;

                // The back and damage parts go; the block front is hidden.
                foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) {
                    if (t == null)
                        continue;
                    if (t.name == "Back" || t.name == "Damagable") {
                        t.gameObject.SetActive(false);
                        Destroy(t.gameObject);
                    } else if (t.name == "BlockFront") {
                        t.gameObject.SetActive(false);
                    }
                }
                // Colliders and raycasters are turned off so the copy cannot be hit or clicked.
                foreach (Collider2D c in go.GetComponentsInChildren<Collider2D>(true))
                    c.enabled = false;
                foreach (GraphicRaycaster gr in go.GetComponentsInChildren<GraphicRaycaster>(true))
                    gr.enabled = false;
                foreach (CanvasGroup cg in go.GetComponentsInChildren<CanvasGroup>(true))
                    cg.alpha = 1f;
                foreach (CardVisuals cv in go.GetComponentsInChildren<CardVisuals>(true)) {
                    cv.firstValueToSet = true;
                    ScaleShake ss = cv.GetComponent<ScaleShake>();
                    if (ss != null) {
                        ss.enabled = false;
                        cv.transform.localScale = Vector3.one;
                    }
                }
                foreach (SetScaleToZero sz in go.GetComponentsInChildren<SetScaleToZero>(true)) {
                    sz.enabled = false;
                    // The preview is shown at full size rather than scaled in.
                    ScaleShake ss = sz.GetComponent<ScaleShake>();
                    if (ss != null)
                        ss.enabled = false;
                    sz.transform.localScale = Vector3.one;
                }

                // With no root canvas, 45 is used as the base order.
                int baseOrder = rootCanvas != null ? rootCanvas.sortingOrder : 45;
                foreach (Canvas sub in go.GetComponentsInChildren<Canvas>(true)) {
                    if (!sub.overrideSorting)
                        continue;
                    if (rootCanvas != null)
                        sub.sortingLayerID = rootCanvas.sortingLayerID;
                    // The card's own sub-canvases are drawn above the menu, keeping their order among themselves.
                    sub.sortingOrder = baseOrder + 1 + Mathf.Clamp(sub.sortingOrder % 50, 0, 49);
                }

                cardRt = rt;
                face = Face(go);
                // Throwing sends this into the catch, which destroys the copy.
                if (face == null)
                    throw new Exception("the card has no canvas to measure");
                return go;
            } catch (Exception e) {
                if (logs++ < 8)
                    BetterSandboxPlugin.Log.LogWarning($"Card preview for {card?.cardName} failed: {e}");
                if (go != null)
                    Destroy(go);
                cardRt = null;
                face = null;
                return null;
            }
        }

        /// <summary>
        /// The face is the active canvas with the largest world area. On a tie, the first one found
        /// is kept.
        /// </summary>
        private static RectTransform Face(GameObject go) {
            RectTransform best = null;
            float bestArea = -1f;
            foreach (Canvas c in go.GetComponentsInChildren<Canvas>(false)) {
                if (!(c.transform is RectTransform rt))
                    continue;
                rt.GetWorldCorners(corners);
                // Corners 0 and 2 are opposite, so their differences give the width and height.
                float a = Mathf.Abs((corners[2].x - corners[0].x) * (corners[2].y - corners[0].y));
                if (a > bestArea) {
                    bestArea = a;
                    best = rt;
                }
            }
            return best;
        }
    }
}
