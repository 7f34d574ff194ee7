/*
 * Adds a sandbox control column to the card-toggle menu and keeps its labels in step with the
 * SandboxController. TryBuild reads the menu's category button template through reflection and
 * hands it to ButtonColumn. When the menu or the column is missing, it returns null instead of
 * throwing. Each row forwards its click to the controller and then re-reads state through Refresh.
 * The target row opens an inline player list. Those rows are inserted directly after it and
 * tracked in a list, so they can be destroyed when a player is picked, when the target row is
 * clicked again, or when the panel is hidden.
 */
using System.Collections.Generic;
using HarmonyLib;
using ModdingUtils.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Photon.Pun;
using UnboundLib.Utils.UI;

namespace BetterSandbox
{
    // ================================================================
    //  CardPanel: the views inside the card menu.
    // ================================================================
    internal class CardPanel : FlashPanel
    {
        private readonly SandboxController owner;
        private TextMeshProUGUI target, mode, random, undo, clear, back;
        /// <summary>
        /// Host object of the target row; its sibling index is where the player rows of the
        /// dropdown are inserted.
        /// </summary>
        private GameObject targetRow;

        public static CardPanel TryBuild(SandboxController owner)
        {
            ToggleCardsMenuHandler cardMenu = ToggleCardsMenuHandler.instance;
            if (cardMenu == null) return null;
            // The template is a non-public field read through Harmony's AccessTools; a missing
            // field or a wrong type leaves template null, and that null is passed on to
            // ButtonColumn.TryBuild unchanged.
            GameObject template = AccessTools.Field(typeof(ToggleCardsMenuHandler), "categoryButtonAsset")?.GetValue(cardMenu) as GameObject;
            ButtonColumn col = ButtonColumn.TryBuild(ToggleCardsMenuHandler.cardMenuCanvas, "CardMenu/Top/CardAmount", "CardMenu/Top/Categories/ButtonsScroll/Viewport/Content", template, "SandboxPanel", 7);
            return col != null ? new CardPanel(owner, col) : null;
        }
        /// <summary>
        /// Rows added by ToggleDropdown; a non-empty list is what marks the dropdown as open for
        /// ToggleDropdown and Refresh.
        /// </summary>
        private readonly List<GameObject> dropdown = new List<GameObject>();

        private CardPanel(SandboxController owner, ButtonColumn column)
        {
            this.owner = owner;
            this.column = column;
            header = column.Row("SandboxHeader");
            // The out parameter keeps the target row's host so ToggleDropdown can place the player
            // rows right below it.
            target = column.Row("SandboxTarget", ToggleDropdown, Refresh, out targetRow);
            mode = column.Row("SandboxMode", owner.ToggleCardClickMode, Refresh);
            random = column.Row("SandboxRandom", () => Flash(owner.GiveRandomCard()), Refresh);
            undo = column.Row("SandboxUndo", () => Flash(owner.UndoLast()), Refresh);
            clear = column.Row("SandboxClear", () => Flash(owner.ClearCards()), Refresh);
            back = column.Row("SandboxBack", owner.CardMenuBack);
        }

        /// <summary>
        /// The dropdown is destroyed before hiding, so its rows and their card counts are rebuilt
        /// fresh the next time it opens.
        /// </summary>
        public override void Show(bool show) { if (!show) CloseDropdown(); base.Show(show); }

        private void ToggleDropdown()
        {
            // A second click on the target row acts as a toggle and only closes the list.
            if (dropdown.Count > 0) { CloseDropdown(); return; }
            List<Player> players = SandboxController.Players();
            if (players.Count == 0) { Flash("NO PLAYERS YET"); return; }
            // Insertion starts one past the target row and moves up after each insert, so the rows
            // keep their order; with the target row at sibling 1, EVERYONE lands at 2, the first
            // player at 3 and the second at 4.
            int index = targetRow.transform.GetSiblingIndex() + 1;
            GameObject hostAll;
            TextMeshProUGUI all = column.Row("SandboxPickAll", () => { owner.SetTarget(SandboxController.Everyone); CloseDropdown(); }, Refresh, out hostAll);
            if (all != null) all.text = "> EVERYONE (" + players.Count + ")";
            hostAll.transform.SetSiblingIndex(index++);
            dropdown.Add(hostAll);
            foreach (Player p in players)
            {
                // The id is copied into a local, so each row's lambda sets the target by that
                // player's id value.
                int id = p.playerID;
                GameObject host; TextMeshProUGUI t =
                    column.Row("SandboxPick" + id, () => { owner.SetTarget(id); CloseDropdown(); }, Refresh, out host);
                if (t != null) t.text = "> " + SandboxController.ColoredName(p) + " (" + p.data.currentCards.Count + ")";
                host.transform.SetSiblingIndex(index++);
                dropdown.Add(host);
            }
            // Refresh runs after building so the target label switches to the pick prompt while
            // the list is open.
            Refresh();
        }

        public void CloseDropdown()
        {
            // Rows already destroyed elsewhere compare equal to null in Unity, so they are skipped
            // instead of destroyed twice.
            foreach (GameObject go in dropdown) { if (go != null) Object.Destroy(go); }
            dropdown.Clear();
        }

        public override void Refresh()
        {
            if (!Alive) return;
            if (header != null) header.text = Title("SANDBOX");
            if (target != null)
            {
                Player t = owner.Target();
                // Label priority: an open dropdown wins, then the everyone target, then the single
                // player with their card count, and with no player it reads NO PLAYERS YET.
                if (dropdown.Count > 0) target.text = "GIVE TO:  (PICK ONE)";
                else if (owner.TargetsEveryone) target.text = "GIVE TO: EVERYONE (" + SandboxController.Players().Count + ")";
                else target.text = t != null ? "GIVE TO: " + SandboxController.ColoredName(t) + " (" + t.data.currentCards.Count + ")" : "NO PLAYERS YET";
            }
            // The label shows what a card click in the menu will do, driven by the controller's
            // CardGiveMode flag.
            if (mode != null) mode.text = owner.CardGiveMode ? "CLICK: GIVE CARD" : "CLICK: TURN ON/OFF";
            if (random != null) random.text = "RANDOM CARD";
            if (undo != null) undo.text = "UNDO LAST CARD";
            if (clear != null) clear.text = "CLEAR CARDS";
            if (back != null) back.text = "BACK";
        }
    }
}
