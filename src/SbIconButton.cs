/*
 * A square button pinned to the middle of its parent's right edge, with a rounded background and a
 * centred icon, runs a callback on each left click. The pointer handlers only set flags and
 * values, and Update eases three timers from them each frame in unscaled time. Those timers set
 * the background colour, the icon tint and the button's scale. Disabling the button resets all of
 * this, so it shows idle when enabled again.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterSandbox {
    internal class SbIconButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
        IPointerUpHandler, IPointerClickHandler {
        public Image Background;
        public Image Icon;
        /// <summary>
        /// Invoked on each left click; may be null, and an exception it throws is logged instead of
        /// passed on.
        /// </summary>
        public System.Action OnClick;

        private static readonly Color Idle = new Color(0.085f, 0.092f, 0.118f, 1f);
        private static readonly Color Lit = new Color(0.27f, 0.29f, 0.35f, 1f);

        private bool hover;
        private bool down;
        private float hoverT;
        private float pressT;
        private float flash;

        public RectTransform IconRect => Icon.rectTransform;

        public static SbIconButton Create(Transform parent, Sprite icon, System.Action onClick, float size) {
            var go = new GameObject("IconButton", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform) go.transform;
            // Anchor and pivot both sit at the right-middle, so the button is placed 5 units in
            // from the parent's right edge.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(-5f, 0f);
            rt.sizeDelta = new Vector2(size, size);

            var btn = go.AddComponent<SbIconButton>();
            // No Button component; clicking is handled here instead.
            btn.Background = go.AddComponent<Image>();
            btn.Background.sprite = SbStyle.SmallRounded;
            btn.Background.type = Image.Type.Sliced;
            btn.Background.color = Idle;
            btn.Background.raycastTarget = true;

            btn.Icon = SbStyle.Box(go.transform, "Icon", icon, new Color(1f, 1f, 1f, 0.85f));
            btn.Icon.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            btn.Icon.rectTransform.anchorMin = btn.Icon.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            // The icon takes 62% of the button, so a size of 30 gives an 18.6-unit icon.
            btn.Icon.rectTransform.sizeDelta = new Vector2(size * 0.62f, size * 0.62f);

            btn.OnClick = onClick;
            return btn;
        }

        public void OnPointerEnter(PointerEventData e) {
            hover = true;
            SbStyle.Sound(false);
        }

        public void OnPointerExit(PointerEventData e) {
            hover = false;
            // Leaving also clears the press, so the shrink does not stay if the button is let go
            // outside.
            down = false;
        }

        public void OnPointerDown(PointerEventData e) {
            // Only a left press shrinks the button, the same button that a click answers to.
            if (e.button == PointerEventData.InputButton.Left)
                down = true;
        }

        public void OnPointerUp(PointerEventData e) {
            down = false;
        }

        public void OnPointerClick(PointerEventData e) {
            if (e.button != PointerEventData.InputButton.Left)
                return;
            flash = 1f;
            SbStyle.Sound(true);
            try {
                OnClick?.Invoke();
            } catch (Exception ex) {
                BetterSandboxPlugin.Log.LogWarning($"Sandbox menu button failed: {ex}");
            }
        }

        private void OnDisable() {
            hover = down = false;
            hoverT = pressT = flash = 0f;
        }

        private void Update() {
            float dt = Time.unscaledDeltaTime;
            hoverT = Mathf.MoveTowards(hoverT, hover ? 1f : 0f, dt / 0.1f);
            pressT = Mathf.MoveTowards(pressT, down ? 1f : 0f, dt / 0.05f);
            // After a click, the flash fades from 1 to 0 over 0.35 seconds.
            flash = Mathf.MoveTowards(flash, 0f, dt / 0.35f);

            float h = SbStyle.EaseOutCubic(hoverT);
            Background.color = Color.Lerp(Color.Lerp(Idle, Lit, h), SbStyle.Orange, flash * 0.5f);
            Icon.color = Color.Lerp(new Color(1f, 1f, 1f, 0.85f), SbStyle.Orange, h);
            // Hovered alone gives 1.08, hovered and pressed gives 1.0, and pressed after the hover
            // has eased out gives 0.92.
            transform.localScale = Vector3.one * (1f + 0.08f * h - 0.08f * pressT);
        }
    }
}
