/*
 * Gives the level-toggle menu the same kind of sandbox column as the card menu. It has four rows:
 * header, click mode, random map and back, built from that menu's category button template. Clicks
 * are forwarded to MapPicker, and Refresh derives every label from its LoadMode and ChangingMap
 * flags.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Photon.Pun;
using UnityEngine.SceneManagement;
using UnboundLib;
using UnboundLib.Utils.UI;

namespace BetterSandbox
{
    internal class MapPanel : FlashPanel
    {
        private readonly MapPicker owner;
        private TextMeshProUGUI mode, random, back;

        public static MapPanel TryBuild(MapPicker owner)
        {
            ToggleLevelMenuHandler toggler = ToggleLevelMenuHandler.instance;
            if (toggler == null) return null;
            // The template field on the level menu is named categoryButton, unlike the card menu's
            // categoryButtonAsset.
            GameObject template = AccessTools.Field(typeof(ToggleLevelMenuHandler), "categoryButton")?.GetValue(toggler) as GameObject;
            ButtonColumn col = ButtonColumn.TryBuild(toggler.mapMenuCanvas, "MapMenu/Top/MapAmount", "MapMenu/Top/Categories/ButtonsScroll/Viewport/Content", template, "SandboxMapPanel", 4);
            return col != null ? new MapPanel(owner, col) : null;
        }

        private MapPanel(MapPicker owner, ButtonColumn column)
        {
            this.owner = owner;
            this.column = column;
            header = column.Row("SandboxMapHeader");
            mode = column.Row("SandboxMapMode", owner.ToggleMode, Refresh);
            // The random and back rows register no Refresh callback, so their labels change only
            // on a later Refresh call.
            random = column.Row("SandboxMapRandom", owner.PickRandom);
            back = column.Row("SandboxMapBack", owner.Back);
        }

        public override void Refresh()
        {
            if (!Alive) return;
            // Header and mode text both follow LoadMode, so the two always describe the same click
            // behaviour.
            if (header != null) header.text = Title(owner.LoadMode ? "CLICK A MAP" : "MAPS ON/OFF");
            if (mode != null) mode.text = owner.LoadMode ? "CLICK: LOAD MAP" : "CLICK: TURN ON/OFF";
            // The random row reads LOADING MAP... whenever ChangingMap is set at refresh time.
            if (random != null) random.text = owner.ChangingMap ? "LOADING MAP..." : "RANDOM MAP";
            if (back != null) back.text = "BACK";
        }
    }
}
