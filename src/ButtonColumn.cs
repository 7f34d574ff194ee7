using System;
using TMPro;
using UnboundLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterSandbox
{
    /// <summary>
    /// A column of buttons made from one of a menu's own rows, placed below a block of that menu
    /// and below any sliders that hang next to it. Its pivot is its own top centre, and it is
    /// scaled down when it would run past the bottom of its parent.
    /// </summary>
    internal class ButtonColumn
    {
        private readonly GameObject asset;
        private readonly float rowH;

        public readonly GameObject Root;
        public bool Alive => Root != null;

        public static ButtonColumn TryBuild(GameObject canvas, string blockPath, string contentPath,
            GameObject asset, string name, int rows)
        {
            // Only an active canvas gets laid out, and the rects read later depend on that layout.
            if (canvas == null || asset == null || !canvas.activeInHierarchy) return null;

            var content = canvas.transform.Find(contentPath);
            var block = canvas.transform.Find(blockPath);
            if (content == null || block == null || content.childCount == 0) return null;

            // The rects below are read right away, so the layout has to be current.
            Canvas.ForceUpdateCanvases();

            return new ButtonColumn(block, content, asset, name, rows);
        }

        private ButtonColumn(Transform block, Transform content, GameObject asset, string name, int rows)
        {
            this.asset = asset;

            var row = asset.transform as RectTransform;
            // TryBuild has already made sure content has a child.
            var child = content.childCount > 0 ? content.GetChild(0) as RectTransform : null;

            // Fitters leave all of these at 0 until a layout pass has run.
            var rowW = new[]
            {
                child != null ? child.rect.width : 0f,
                content is RectTransform ? ((RectTransform)content).rect.width : 0f,
                row != null ? row.sizeDelta.x : 0f,
                220f,
            };

            // This takes the first width above 1, in the listed order. Example: child 0 and
            // content 300 give 300. If none qualifies, 220 is used.
            var w = FirstAbove(1f, rowW);
            rowH = FirstAbove(1f, child != null ? child.rect.height : 0f, row != null ? row.sizeDelta.y : 0f, 40f);

            // Sliders outside the block that overlap its width and lie within three rows of it
            // are counted as part of it, so the column goes below them.
            var host = (RectTransform)block.parent;
            // Both sets of bounds are taken in the host's space so that they can be compared.
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(host, block);
            // Inactive sliders are ignored.
            foreach (var slider in host.GetComponentsInChildren<Slider>(false))
            {
                if (slider.transform.IsChildOf(block)) continue;
                var b = RectTransformUtility.CalculateRelativeRectTransformBounds(host, slider.transform);
                bool overlaps = b.min.x < bounds.max.x && b.max.x > bounds.min.x;

                // With rowH 40, a slider counts if it comes within 120 of the block above or
                // below.
                bool near = b.min.y < bounds.max.y + rowH * 3 && b.max.y > bounds.min.y - rowH * 3;
                if (overlaps && near) bounds.Encapsulate(b);
            }

            var contentLayout = content.GetComponent<VerticalLayoutGroup>();
            // Without a layout group, the spacing is 10% of a row, for example 4 for a 40-high
            // row.
            float spacing = contentLayout != null ? contentLayout.spacing : rowH * .1f;

            // The column starts 0.35 of a row below the block, which is 14 for a 40-high row.
            float top = bounds.min.y - rowH * .35f;
            float width = Mathf.Max(bounds.size.x, w);
            // Example: 5 rows of 40 with spacing 4 give 200 + 16 = 216.
            float full = rows * rowH + (rows - 1) * spacing;

            Root = new GameObject(name, typeof(RectTransform));
            Root.layer = block.gameObject.layer;

            var rt = (RectTransform)Root.transform;
            rt.SetParent(host, false);
            rt.SetAsLastSibling();
            // With the anchor on the host's pivot, anchoredPosition uses the same origin as the
            // relative bounds.
            rt.anchorMin = rt.anchorMax = host.pivot;
            rt.pivot = new Vector2(.5f, 1f);
            rt.anchoredPosition = new Vector2(bounds.center.x, top);
            rt.sizeDelta = new Vector2(width, full);

            // Shrink the column if it doesn't fit between its top and the bottom of its parent.
            float fits = top - host.rect.yMin - rowH * .35f;
            // Example: fits 150, full 216, rowH 40 give scale 0.69. The scale never goes below
            // 0.5, and there is no scaling unless more than three rows fit.
            float scale = fits > rowH * 3 && full > fits ? Mathf.Clamp(fits / full, .5f, 1f) : 1f;
            rt.localScale = new Vector3(scale, scale, 1f);

            var layout = Root.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            // After layout, the fitter replaces the height set above with the rows' preferred
            // height.
            Root.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            BetterSandboxPlugin.Log.LogInfo($"{name} added under '{block.name}': " +
                $"{width:F0} x {full:F0} at ({bounds.center.x:F0}, {top:F0}), scale {scale:F2}; button {w:F0} x {rowH:F0}.");
        }

        private static float FirstAbove(float min, params float[] values)
        {
            foreach (var v in values) if (v > min) return v;
            // When no value is above min, the last one is returned even if it is not above min
            // itself.
            return values[values.Length - 1];
        }

        /// <summary>
        /// A button made from the asset, with the asset's own look. Every toggle in it is made
        /// inert instead of destroyed, so its own layout and hit testing keep working.
        /// </summary>
        public TextMeshProUGUI Row(string name, Action onClick, Action after, out GameObject row)
        {
            var go = UnityEngine.Object.Instantiate(asset, Root.transform);
            go.name = name;
            go.SetActive(true);
            row = go;

            var label = go.GetComponentInChildren<TextMeshProUGUI>(true);

            foreach (var toggle in go.GetComponentsInChildren<Toggle>(true))
            {
                if (label != null && label.transform.IsChildOf(toggle.transform))
                {
                    // The toggle that holds the label stays, but inert and without its graphics.
                    toggle.interactable = false;
                    if (toggle.graphic != null) toggle.graphic.enabled = false;
                    if (toggle.targetGraphic != null) toggle.targetGraphic.enabled = false;
                }
                else
                {
                    toggle.gameObject.SetActive(false);
                }
            }

            if (label != null) label.richText = true;

            var layout = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            // Row height is filled in only where the asset sets none.
            if (layout.preferredHeight <= 0) layout.preferredHeight = rowH;
            if (layout.minHeight <= 0) layout.minHeight = rowH;

            var button = go.GetComponent<Button>() ?? go.GetComponentInChildren<Button>(true);
            if (button != null)
            {
                // Drop whatever the asset's button did before.
                button.onClick = new Button.ButtonClickedEvent();
                if (onClick != null)
                    button.onClick.AddListener(() =>
                    {
                        try { onClick(); }
                        catch (Exception e) { BetterSandboxPlugin.Log.LogWarning($"Sandbox button '{name}' failed: {e}"); }
                        // The after action runs even when onClick has thrown.
                        after?.Invoke();
                    });
                else
                    button.interactable = false;
            }

            return label;
        }

        public TextMeshProUGUI Row(string name, Action onClick = null, Action after = null)
        {
            return Row(name, onClick, after, out _);
        }

        public void Show(bool show)
        {
            if (Root != null) Root.SetActive(show);
        }
    }
}
