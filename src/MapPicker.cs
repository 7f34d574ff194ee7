using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnboundLib;
using UnboundLib.Utils;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.UI;

namespace BetterSandbox
{
    /// <summary>
    /// Turns the map menu into a picker: a click on a map loads it, or, in the other mode,
    /// turns it on or off the way the menu normally does.
    /// </summary>
    internal class MapPicker
    {
        /// <summary>
        /// Each map button is keyed by its GameObject name, and that name is what ChangeMap
        /// receives.
        /// </summary>
        private readonly SandboxController owner;
        private bool open;
        private float nextCheck;
        private MapPanel panel;

        public bool IsOpen => open;
        public bool LoadMode => loadMode;

        // Each map button's own click, and the same buttons pointed at us.
        private readonly Dictionary<Button, Button.ButtonClickedEvent> savedClicks = new Dictionary<Button, Button.ButtonClickedEvent>();
        private readonly Dictionary<Button, Button.ButtonClickedEvent> loadClicks = new Dictionary<Button, Button.ButtonClickedEvent>();
        private readonly List<GameObject> hidden = new List<GameObject>();
        private bool loadMode = true;

        // When to try building our buttons.
        private int buildAtFrame = -1;

        public MapPicker(SandboxController owner)
        {
            this.owner = owner;
        }

        public void Open()
        {
            if (open) return;

            var ui = ToggleLevelMenuHandler.instance;
            if (ui == null || ui.mapMenuCanvas == null || ui.lvlObjs == null || ui.lvlObjs.Count == 0)
            {
                BetterSandboxPlugin.Log.LogWarning("The map menu isn't built yet. Open Toggle Maps once in the main menu, or wait a moment.");
                return;
            }

            ui.SetActive(true);
            open = true;

            foreach (var obj in ui.lvlObjs)
            {
                if (obj == null) continue;
                var button = obj.GetComponent<Button>();
                // A button listed twice keeps its first saved click, so the event restored on
                // close is the menu's own and never ours.
                if (button == null || savedClicks.ContainsKey(button)) continue;

                // Copied into a local so that each closure picks its own map.
                var key = obj.name;
                // The whole event object is kept, not just its listeners, so it can be put back
                // unchanged on close.
                savedClicks[button] = button.onClick;
                var click = new Button.ButtonClickedEvent();
                click.AddListener(() => Pick(key));
                loadClicks[button] = click;
            }

            // The preset panel, and the Toggle All / Redraw All / Help row.
            var root = ui.mapMenuCanvas.transform;
            Hide(root.Find("MapMenu/Top/ToggleAll"));
            Hide(root.Find("MapMenu/Top/RedrawAll"));
            Hide(root.Find("MapMenu/Top/Help"));
            SandboxController.HideNamed(ui.mapMenuCanvas, "MapsPresetPanel", hidden);

            // The mode carries over between openings, so the buttons just captured take on
            // whichever mode was last chosen.
            ApplyMode();

            if (panel != null && panel.Alive)
            {
                panel.Show(true);
                panel.Refresh();
            }
            else
            {
                panel = null;
                // The build waits two frames so the menu that was just switched on has been laid
                // out before its rects are read.
                buildAtFrame = Time.frameCount + 2;
            }
        }

        private void Hide(Transform t)
        {
            // Only objects that were active are recorded, so restoring never turns on something
            // that was hidden before we came.
            if (t == null || !t.gameObject.activeSelf) return;
            t.gameObject.SetActive(false);
            hidden.Add(t.gameObject);
        }

        // ---- modes ------------------------------------------------------------------------

        /// <summary>
        /// Switches between a click loading a map and a click turning maps on or off;
        /// leaving load mode is for the host only when online.
        /// </summary>
        internal void ToggleMode()
        {
            // Only leaving load mode is restricted. Switching back to load mode is always allowed.
            if (loadMode && !SandboxController.Offline && !PhotonNetwork.IsMasterClient)
            {
                Flash("HOST ONLY");
                return;
            }
            loadMode = !loadMode;
            ApplyMode();
            Flash(loadMode ? "CLICK LOADS A MAP" : "CLICK TURNS MAPS ON/OFF");
        }

        private void ApplyMode()
        {
            foreach (var pair in savedClicks)
                if (pair.Key != null) pair.Key.onClick = loadMode ? loadClicks[pair.Key] : pair.Value;
            SetCategoryControls(!loadMode);
        }

        /// <summary>
        /// The category toggles, and the darkened slider behind one whose maps are all off.
        /// </summary>
        private static void SetCategoryControls(bool show)
        {
            var ui = ToggleLevelMenuHandler.instance;
            if (ui == null || ui.mapMenuCanvas == null) return;
            var root = ui.mapMenuCanvas.transform;

            var buttons = root.Find("MapMenu/Top/Categories/ButtonsScroll/Viewport/Content");
            if (buttons != null)
                foreach (Transform child in buttons)
                {
                    var toggle = child.Find("Toggle");
                    if (toggle != null) toggle.gameObject.SetActive(show);
                }

            var sliders = root.Find("MapMenu/ScrollViews");
            if (sliders != null)
                foreach (Transform slider in sliders)
                {
                    var darken = slider.Find("Darken");
                    // A category's Darken shows only in toggle mode and only while that category
                    // is off.
                    if (darken != null) darken.gameObject.SetActive(show && !LevelManager.IsCategoryActive(slider.name));
                }
        }
        public void Close()
        {
            if (!open) return;

            var ui = ToggleLevelMenuHandler.instance;
            // AfterClosed runs even when the canvas was already closed, so Watch can call Close
            // after the menu has gone.
            if (ui != null && ui.mapMenuCanvas != null && ui.mapMenuCanvas.activeSelf) ui.mapMenuCanvas.SetActive(false);

            AfterClosed();
        }

        /// <summary>
        /// Closes the picker once the sandbox or the map menu is gone.
        /// </summary>
        public void Watch()
        {
            if (!open) return;
            var ui = ToggleLevelMenuHandler.instance;
            if (!SandboxController.InSandbox || ui == null || ui.mapMenuCanvas == null || !ui.mapMenuCanvas.activeInHierarchy) Close();
        }

        private void AfterClosed()
        {
            open = false;
            buildAtFrame = -1;

            // The menu's own clicks must be restored before the dictionaries are cleared.
            foreach (var pair in savedClicks)
                if (pair.Key != null) pair.Key.onClick = pair.Value;
            savedClicks.Clear();
            loadClicks.Clear();

            SandboxController.RestoreHidden(hidden);
            // Puts the category toggles back to how the normal menu shows them.
            SetCategoryControls(true);
            panel?.Show(false);
        }

        // ---- actions ----------------------------------------------------------------------
        private void Pick(string key)
        {
            Close();
            // The owner's Flash is used because ours shows nothing once the picker is closed.
            owner.Flash(owner.ChangeMap(key));
        }

        internal void PickRandom()
        {
            Close();
            owner.Flash(owner.ChangeMap(null));
        }

        internal void Back()
        {
            owner.MapMenuBack();
        }

        // ---- the panel --------------------------------------------------------------------
        /// <summary>
        /// Builds our buttons once their frame has come, and keeps the preset panel hidden.
        /// </summary>
        public void Tick()
        {
            if (!open) return;

            if (panel == null && buildAtFrame >= 0 && Time.frameCount >= buildAtFrame)
            {
                // Cleared before the attempt, so a failed build is not retried every frame. The
                // next try comes only when the menu is reopened.
                buildAtFrame = -1;
                try { panel = MapPanel.TryBuild(this); }
                catch (Exception e) { BetterSandboxPlugin.Log.LogWarning("Map menu buttons could not be built: " + e); }
                if (panel != null)
                {
                    panel.Show(true);
                    panel.Refresh();
                }
            }

            panel?.Tick();

            // The preset panel can come back while the menu is open; hide it again now and then.
            if (Time.unscaledTime >= nextCheck)
            {
                // Unscaled time keeps this check running while the game's time scale is zero.
                nextCheck = Time.unscaledTime + 0.25f;
                SandboxController.HideNamed(ToggleLevelMenuHandler.instance?.mapMenuCanvas, "MapsPresetPanel", hidden);
            }
        }

        public void Flash(string message)
        {
            // Messages that arrive while closed are dropped.
            if (open) panel?.Flash(message);
        }

        public void Refresh()
        {
            panel?.Refresh();
        }

        internal bool ChangingMap => owner.ChangingMap;
    }
}
