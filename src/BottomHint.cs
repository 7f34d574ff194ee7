/*
 * Shows one line of outlined text along the bottom of the screen and fades it out when asked. Show
 * builds the overlay canvas on first use and makes it fully opaque. Hide records when a fade
 * began. Tick must run every frame: it turns the time since then into alpha and deactivates the
 * root once the fade ends. A hideFrom below zero means no fade is running.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterSandbox
{
    internal class BottomHint
    {
        private GameObject root;
        private TextMeshProUGUI text;
        private CanvasGroup group;
        private float hideFrom = -1f;
        private float fadeTime = 0.6f;

        /// <summary>
        /// Whether the hint is up.
        /// </summary>
        public bool Visible => root != null && root.activeSelf;

        private void Build(TMP_FontAsset font)
        {
            root = new GameObject("BetterSandboxHint");
            // Kept across scene loads, so one built instance serves every later scene.
            Object.DontDestroyOnLoad(root);

            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            group = root.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;

            var go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(root.transform, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = new Vector2(0, 0);
            rect.anchorMax = new Vector2(1, 0);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0, 6);
            // Anchored to the bottom edge and stretched to the parent's width minus 40, so 20
            // units each side; 56 units tall and raised 6 units.
            rect.sizeDelta = new Vector2(-40, 56);

            text = go.AddComponent<TextMeshProUGUI>();
            if (font != null) text.font = font;
            text.fontSize = 34f;
            text.alignment = TextAlignmentOptions.Bottom;
            text.color = Color.white;
            text.raycastTarget = false;
            text.enableWordWrapping = false;
            text.outlineWidth = 0.22f;
            text.outlineColor = new Color32(0, 0, 0, 255);

            root.SetActive(false);
        }

        public void Show(string message, TMP_FontAsset font)
        {
            if (root == null)
            {
                Build(font);
            }
            else if (font != null && text.font != font)
            {
                text.font = font;
            }

            text.text = message;
            text.enabled = true;
            group.alpha = 1f;
            // Cancels any fade still running, so an earlier Hide cannot fade out the new message.
            hideFrom = -1f;
            root.SetActive(true);
        }

        public void Hide(float fade)
        {
            if (!Visible) return;

            // The floor keeps the division by fadeTime in Tick away from zero.
            fade = Mathf.Max(0.01f, fade);

            // Fading already: let the caller's new idea only make it finish sooner, rather than
            // pushing it back to opaque again one frame after it was gone.
            if (hideFrom >= 0f)
            {
                // Time left in the current fade. With fadeTime 0.6 and 0.2 s gone, left is (1 -
                // 0.2/0.6) * 0.6 = 0.4, so a request for 0.5 s is ignored and one for 0.3 s
                // replaces it.
                var left = (1f - Mathf.Clamp01((Time.unscaledTime - hideFrom) / fadeTime)) * fadeTime;
                if (fade >= left) return;
            }

            // The new fade carries on from the alpha already reached, rather than from opaque.
            hideFrom = Time.unscaledTime - (1f - group.alpha) * fade;
            fadeTime = fade;
        }

        public void Tick()
        {
            if (!Visible || hideFrom < 0f) return;
            var t = (Time.unscaledTime - hideFrom) / fadeTime;
            // Example: 0.3 s into a 0.6 s fade, t is 0.5 and alpha is 0.5.
            group.alpha = 1f - Mathf.Clamp01(t);
            if (t >= 1f)
            {
                root.SetActive(false);
                hideFrom = -1f;
            }
        }
    }
}
