/*
 * A self-built UI button with animated hover, press and click feedback. Create assembles it: a
 * fixed-height layout, a rounded sliced background, a thin accent bar on the left and an
 * auto-sized label, then attaches this component and wires its references. The pointer handlers
 * only set flags and play sounds. Update eases three timers toward their targets using unscaled
 * time, so the animation keeps running while the game's time scale is zero. Apply turns those
 * timers into background colour, scale, accent width and accent alpha.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Photon.Pun;
using UnityEngine.SceneManagement;
using UnboundLib;
using UnboundLib.Utils.UI;

namespace BetterSandbox
{
    internal class SbButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        public Image Background, AccentImage;
        public RectTransform Accent;
        public TextMeshProUGUI Label;
        public Action OnClick;
        public Color Normal = SbStyle.Button, Hover = SbStyle.ButtonHover, AccentColor = SbStyle.Orange;

        /// <summary>
        /// hoverT and pressT run from 0 to 1 toward the hover and down flags; flash jumps to 1 on a
        /// click and decays back to 0.
        /// </summary>
        private bool hover, down;
        private float hoverT, pressT, flash;

        public static SbButton Create(Transform parent, string label, Action onClick, float height = 50f, float fontSize = 26f)
        {
            GameObject host = new GameObject("Button", typeof(RectTransform));
            host.transform.SetParent(parent, false);
            SbStyle.Fixed(host, height);
            Image bg = host.AddComponent<Image>();
            bg.sprite = SbStyle.Rounded;
            bg.type = Image.Type.Sliced;
            bg.color = SbStyle.Button;
            Image accent = SbStyle.Box(host.transform, "Accent", null, SbStyle.Orange);
            RectTransform accentRt = accent.rectTransform;
            // The accent bar is anchored to the left edge, spans the middle 56% of the height
            // (0.22 to 0.78) and sits 7 units in.
            accentRt.anchorMin = new Vector2(0f, 0.22f);
            accentRt.anchorMax = new Vector2(0f, 0.78f);
            accentRt.pivot = new Vector2(0f, 0.5f);
            accentRt.anchoredPosition = new Vector2(7f, 0f);
            // Zero width hides the bar until Apply widens it with hover.
            accentRt.sizeDelta = new Vector2(0f, 0f);
            TextMeshProUGUI text = SbStyle.Text(host.transform, label, fontSize, Color.white, TextAlignmentOptions.Left);
            text.enableAutoSizing = true;
            text.fontSizeMin = 14f;
            text.fontSizeMax = fontSize;
            // The label is inset 22 on the left and 18 on the right, which keeps it clear of the
            // accent bar.
            SbStyle.Stretch(text.rectTransform, 22f, 18f);
            SbButton btn = host.AddComponent<SbButton>();
            btn.Background = bg;
            btn.Accent = accentRt;
            btn.AccentImage = accent;
            btn.Label = text;
            btn.OnClick = onClick;
            return btn;
        }

        public void OnPointerEnter(PointerEventData e) { hover = true; SbStyle.Sound(false); }
        public void OnPointerExit(PointerEventData e) { hover = false; down = false; }
        /// <summary>
        /// Only the left button starts the press animation, but any release or leaving the button
        /// clears it.
        /// </summary>
        public void OnPointerDown(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) down = true; }
        public void OnPointerUp(PointerEventData e) { down = false; }
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            flash = 1f;
            SbStyle.Sound(true);
            // A throwing callback is caught and logged, so the click sound and flash still happen
            // and the exception does not escape the pointer handler.
            try { if (OnClick != null) OnClick(); }
            catch (Exception ex) { BetterSandboxPlugin.Log.LogWarning("Sandbox menu button failed: " + ex); }
        }

        /// <summary>
        /// The state is reset and applied at once because Update does not run while the button is
        /// disabled; without this, a re-enabled button would resume mid-hover or mid-press.
        /// </summary>
        private void OnDisable() { hover = false; down = false; hoverT = pressT = flash = 0f; Apply(); }
        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            // The step rates mean a full transition takes 0.12 s for hover and 0.05 s for press,
            // and a flash fades from 1 to 0 in 0.4 s.
            hoverT = Mathf.MoveTowards(hoverT, hover ? 1f : 0f, dt / 0.12f);
            pressT = Mathf.MoveTowards(pressT, down ? 1f : 0f, dt / 0.05f);
            flash = Mathf.MoveTowards(flash, 0f, dt / 0.4f);
            Apply();
        }
        private void Apply()
        {
            float h = SbStyle.EaseOutCubic(hoverT);
            // The flash mixes in at most 45% of the accent colour on top of the hover blend.
            if (Background != null) Background.color = Color.Lerp(Color.Lerp(Normal, Hover, h), AccentColor, flash * 0.45f);
            // Full hover scales to 1.03 and a full press alone to 0.965; hovering while pressed
            // gives 1 + 0.03 − 0.035 = 0.995.
            transform.localScale = Vector3.one * (1f + 0.03f * h - 0.035f * pressT);
            if (Accent != null) Accent.sizeDelta = new Vector2(5f * h, 0f);
            // The accent's alpha follows the eased hover value, so the bar fades in as it widens.
            if (AccentImage != null) AccentImage.color = new Color(AccentColor.r, AccentColor.g, AccentColor.b, h);
        }
    }
}
