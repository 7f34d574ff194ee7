/*
 * Runs the sandbox tools from a per-frame Update. It notices when the sandbox becomes active
 * (GM_Test's object active), swaps the game's help lines for its own hint, and opens the hub, the
 * card menu or the map picker on the menu key; opening any one of them closes the others. Card and
 * map actions all pass through Request, which calls Do at once on the host or offline and
 * otherwise sends RPCA_Request for the master client to run, while busyUntil spaces out successive
 * card changes. With a round mode on, OnPlayerDied holds the dead in heldDead, and once at most
 * one team stands, RoundEnd scores, deals random cards, may run a pick phase and a map change,
 * then respawns everyone. Offline it also respawns joiners who came in frozen, rebuilds card bars
 * for extra players, and adds or removes bots, renumbering the rest. Round steps run wrapped in
 * Safe, so an exception ends that step with a logged warning instead of throwing into the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Extensions;
using UnboundLib.Networking;
using UnboundLib.Utils;
using UnboundLib.Utils.UI;
using static BetterSandbox.BetterSandboxPlugin;

namespace BetterSandbox
{
    // MonoBehaviour that watches the menu key, drives the sandbox menus through
    // ToggleCardsMenuHandler, and acts: give / take / undo / clear cards, or swap the map
    // (host-authoritative RPCs).
    internal class SandboxController : MonoBehaviour
    {
        /// <summary>
        /// Request sends these as plain ints and RPCA_Request casts them back, so both sides must
        /// share this order. TakeAt carries an "index|name" key instead of a card name.
        /// </summary>
        internal enum Act { Give, Take, Undo, Clear, Map, TakeAt }

        /// <summary>
        /// Set in Awake; the static RPC handler reaches the live controller through it and does
        /// nothing while it is null.
        /// </summary>
        internal static SandboxController Instance;
        /// <summary>
        /// Built in Awake with a reference back to this controller; Update calls its Watch every
        /// frame.
        /// </summary>
        private SandboxHub hub;
        /// <summary>
        /// Built in Awake like the hub; Update calls Watch on it early in the frame and Tick at the
        /// very end.
        /// </summary>
        private MapPicker mapPicker;

        internal static string CurrentMapKey;
        /// <summary>
        /// InSandbox as of the last frame, so Update can spot the one frame where the sandbox
        /// becomes active and run OnEnteredSandbox only then.
        /// </summary>
        private bool wasInSandbox;
        /// <summary>
        /// The running SandboxHelp coroutine; it is stopped before a new one starts, so re-entering
        /// the sandbox never runs two hint loops, and it sets this to null when it ends.
        /// </summary>
        private Coroutine helpRoutine;
        /// <summary>
        /// True while this controller has the card menu open; AfterClosed uses it as a one-shot
        /// guard so its cleanup runs once per opening.
        /// </summary>
        private bool menuOpen;
        /// <summary>
        /// One Give closure per card, built in cardObjs key order each time the menu opens;
        /// ApplyCardClickMode reuses them only while their count still equals cardObjs.Count.
        /// </summary>
        private Action[] giveActions;
        /// <summary>
        /// Built once, a couple of frames after the menu first opens, and reused on later openings
        /// while it is Alive; stays null if building threw.
        /// </summary>
        private CardPanel panel;
        /// <summary>
        /// -1 means no build is pending; otherwise the frame number from which Update may build the
        /// panel.
        /// </summary>
        private int buildPanelAtFrame = -1;
        /// <summary>
        /// Objects HideNamed switched off inside the card menu; AfterClosed turns them back on
        /// through RestoreHidden.
        /// </summary>
        private readonly List<GameObject> hiddenInCardMenu = new List<GameObject>();
        /// <summary>
        /// Works both as a targetID and as the player code sent with a request; -1 is left to mean
        /// no player chosen.
        /// </summary>
        internal const int Everyone = -2;
        /// <summary>
        /// A playerID, Everyone or -1. Target turns -1 or an id that no longer exists into a real
        /// player each time it is read.
        /// </summary>
        private int targetID = -1;
        /// <summary>
        /// Built on every read, so it always names the key currently bound to the menu.
        /// </summary>
        internal static string HelpText => $"PRESS {BetterSandboxPlugin.MenuKey.Value} TO OPEN SANDBOX MENU";
        // The hint at the bottom of the screen.
        private readonly BottomHint hint = new BottomHint();
        /// <summary>
        /// True for the whole of MapRoutine and for a round end's map load; while it is set, new
        /// map requests and removals are refused and join checks and card-bar rebuilds wait.
        /// </summary>
        private bool changingMap;
        /// <summary>
        /// Set for the whole of RoundEnd; while set, no second round end starts and the held dead
        /// are not revived.
        /// </summary>
        private bool roundRunning;
        /// <summary>
        /// The key of the map last called in, so RandomMapKey does not pick the same map twice in a
        /// row.
        /// </summary>
        private string lastMapKey;
        /// <summary>
        /// Unscaled time before which new card actions are refused; DoFor moves it forward after
        /// each take, undo or clear, and RemoveCardAt does so on the side that asks.
        /// </summary>
        private float busyUntil;
        /// <summary>
        /// The right-click tip is flashed only the first time the panel shows while this controller
        /// exists.
        /// </summary>
        private bool hintShown;
        /// <summary>
        /// Keeps the panel refresh and the preset-strip hiding to four times a second while the
        /// card menu is open.
        /// </summary>
        private float nextRefresh;
        /// <summary>
        /// True: clicking a card gives it to the target. False: clicking turns the card on or off,
        /// the card menu's usual behaviour.
        /// </summary>
        private bool cardGiveMode = true;
        /// <summary>
        /// WatchScore waits 1.5 seconds after this time before it shows the score.
        /// </summary>
        private float sandboxEnteredAt;
        /// <summary>
        /// Whether the score counter is currently shown by this controller.
        /// </summary>
        private bool scoreShown;
        /// <summary>
        /// Next unscaled time WatchScore checks whether the set of teams has changed.
        /// </summary>
        private float nextScoreCheck;
        /// <summary>
        /// Points per team id in the current round; all of them go back to 0 when any team wins a
        /// round.
        /// </summary>
        private readonly Dictionary<int, int> teamPoints = new Dictionary<int, int>();
        /// <summary>
        /// Rounds won per team id; all go back to 0 once a team reaches RoundsToWinGame.
        /// </summary>
        private readonly Dictionary<int, int> teamRounds = new Dictionary<int, int>();

        // Key capture for the hub's key row.
        private ConfigEntry<KeyCode> captureEntry;
        /// <summary>
        /// Run once after a key is captured or Escape cancels the capture.
        /// </summary>
        private Action captureDone;
        /// <summary>
        /// Distinct drops any KeyCode value listed twice, so PollCapture checks each key code only
        /// once per frame.
        /// </summary>
        private static readonly KeyCode[] AllKeys = ((KeyCode[])System.Enum.GetValues(typeof(KeyCode))).Distinct().ToArray();

        // Players who have been seen since entering the sandbox, and when to check on newcomers.
        private readonly HashSet<int> seenPlayers = new HashSet<int>();
        /// <summary>
        /// playerID to the unscaled time at which that player is checked; each entry is removed
        /// once the check has run.
        /// </summary>
        private readonly Dictionary<int, float> joinChecks = new Dictionary<int, float>();

        /// <summary>
        /// The sandbox counts as active only while GM_Test's object is active in the hierarchy; the
        /// instance merely existing is not enough.
        /// </summary>
        internal static bool InSandbox => GM_Test.instance != null && GM_Test.instance.gameObject.activeInHierarchy;
        /// <summary>
        /// Photon's offline mode and not being in any room both count as offline.
        /// </summary>
        internal static bool Offline => PhotonNetwork.OfflineMode || PhotonNetwork.CurrentRoom == null;
        /// <summary>
        /// Where card and map actions run directly instead of being asked of the master client.
        /// </summary>
        private static bool IsHostOrOffline => Offline || PhotonNetwork.IsMasterClient;
        internal bool MenuOpen => menuOpen;
        /// <summary>
        /// Reports busy during a round end as well as a map change, so map requests are refused in
        /// both.
        /// </summary>
        internal bool ChangingMap => changingMap || roundRunning;
        internal bool CardGiveMode => cardGiveMode;

        /// <summary>
        /// Sets the static Instance before building the hub and picker, which are handed this
        /// controller.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            mapPicker = new MapPicker(this);
            hub = new SandboxHub(this);
        }

        private void Update()
        {
            // While a key is being captured nothing else runs, so the pressed key cannot also open
            // or close a menu.
            if (captureEntry != null) { PollCapture(); return; }

            GameObject cards = ToggleCardsMenuHandler.cardMenuCanvas;
            // Our card menu counts as closed once the sandbox ends, the canvas is gone or hidden,
            // or the handler no longer reports an outside-opened menu; AfterClosed then tidies up
            // once.
            if (menuOpen && (!InSandbox || cards == null || !cards.activeInHierarchy || !ToggleCardsMenuHandler.menuOpenFromOutside))
                AfterClosed();
            mapPicker.Watch();
            hub.Watch();
            hint.Tick();
            // A near-zero fade hides the hint almost at once outside the sandbox.
            if (!InSandbox) hint.Hide(0.01f);

            // Edge detection: OnEnteredSandbox runs only on the frame the sandbox turns active,
            // not every frame while it is.
            bool entered = InSandbox;
            if (entered && !wasInSandbox) OnEnteredSandbox();
            wasInSandbox = entered;
            // Leaving the sandbox ends any mode round in progress, and stops holding the dead back.
            if (!InSandbox && roundRunning) roundRunning = false;
            // The held dead are forgotten outside the sandbox; inside it they are revived as soon
            // as no round mode holds them.
            if (!InSandbox) heldDead.Clear();
            else ReleaseHeldDead();
            // Each of these watchers checks its own conditions and returns early when they aren't
            // met, so calling them every frame is cheap.
            WatchScore();
            WatchJoins();
            WatchCardBars();

            if (InSandbox)
            {
                // Read every frame, so a rebinding takes effect immediately.
                KeyCode key = BetterSandboxPlugin.MenuKey.Value;
                // The key may be a game keybind too, so ignore it while the chat, the console or
                // a text box has the keyboard.
                if (Input.GetKeyDown(key) && !BlockedByTyping(key))
                {
                    // The same key toggles: with any menu open it closes them all, otherwise it
                    // opens the hub.
                    if (AnyOpen) CloseAll();
                    else OpenHub();
                }
            }

            if (menuOpen)
            {
                // The build waits for the frame OpenMenu scheduled; the frame is cleared before
                // building, so a build that throws is not retried every frame.
                if (panel == null && buildPanelAtFrame >= 0 && Time.frameCount >= buildPanelAtFrame)
                {
                    buildPanelAtFrame = -1;
                    BuildPanel();
                }
                // Runs every frame while the menu is open, unlike the quarter-second refresh
                // below.
                panel?.Tick();

                if (Time.unscaledTime >= nextRefresh)
                {
                    // HideNamed does nothing when the strip is already hidden, so repeating it
                    // only catches the case where it has been switched back on.
                    nextRefresh = Time.unscaledTime + 0.25f;
                    panel?.Refresh();
                    HideNamed(ToggleCardsMenuHandler.cardMenuCanvas, "CardsPresetPanel", hiddenInCardMenu);
                }
            }

            // Runs whether or not the picker is open.
            mapPicker.Tick();
        }

        /// <summary>
        /// Used by the menu key to choose between closing and opening, and by the help hint to step
        /// aside.
        /// </summary>
        internal bool AnyOpen => hub.IsOpen || menuOpen || mapPicker.IsOpen;
        internal bool HubOpen => hub.IsOpen;
        internal void CloseHub() => hub.Close();

        // Entering the sandbox: turn the round switches off, reset the pick guard, forget who
        // has been seen, and show the help hint.
        private void OnEnteredSandbox()
        {
            // Starts the 1.5-second delay WatchScore waits before showing the score.
            sandboxEnteredAt = Time.unscaledTime;
            // Round switches are configuration entries, so without this a switch left on from an
            // earlier session would be live in the new sandbox.
            TurnOffRoundSwitches();
            SimulPicksGuard.ResetIfActive();
            // Both sets are emptied so that every player present is checked once as a newcomer.
            seenPlayers.Clear();
            joinChecks.Clear();
            // Any hint loop from an earlier entry is stopped before a new one starts.
            if (helpRoutine != null) StopCoroutine(helpRoutine);
            helpRoutine = StartCoroutine(SandboxHelp());
        }

        /// <summary>
        /// Hides the game's help lines, shows our hint in a font borrowed from them, and keeps
        /// retrying the hiding for a few seconds in case those lines only appear later.
        /// </summary>
        private System.Collections.IEnumerator SandboxHelp()
        {
            // A real-time wait, unaffected by time scale; the routine gives up if the sandbox
            // closed meanwhile.
            yield return new WaitForSecondsRealtime(0.3f);
            if (!InSandbox) { helpRoutine = null; yield break; }

            FontHolder found = new FontHolder();
            bool hidVanilla = HideVanillaHelp(found);
            // Falls back to the join-game text's font when no help line was found to borrow one
            // from; an exception here just leaves the font null.
            if (found.Font == null) { try { found.Font = UIHandler.instance?.jointGameText?.font; } catch { } }

            // hint.Show is called with a null font when neither source provides one.
            hint.Show(HelpText, found.Font);

            // The hint fades after 6 seconds; if the first attempt found no help line, hiding is
            // retried every 0.25 seconds for up to 8 seconds.
            float fadeAt = Time.unscaledTime + 6f;
            float retryUntil = Time.unscaledTime + 8f;
            float nextTry = 0f;
            // The loop ends once hint.Visible turns false, after the Hide calls below, or when the
            // sandbox closes.
            while (InSandbox && hint.Visible)
            {
                if (!hidVanilla && Time.unscaledTime < retryUntil && Time.unscaledTime >= nextTry)
                {
                    nextTry = Time.unscaledTime + 0.25f;
                    hidVanilla = HideVanillaHelp(found);
                }
                // Our hint gets out of the way while a menu is in front.
                if (AnyOpen) hint.Hide(0.15f);
                else if (Time.unscaledTime > fadeAt) hint.Hide(0.6f);
                yield return null;
            }
            // Outside the sandbox the hint is hidden almost at once rather than faded out.
            if (!InSandbox) hint.Hide(0.01f);
            // Cleared so OnEnteredSandbox knows there is no routine left to stop.
            helpRoutine = null;
        }

        // Anyone who joins is checked once, a couple of seconds on: if they didn't spawn
        // properly, they're spawned again.
        private void WatchJoins()
        {
            // Runs only offline in the sandbox; anywhere else both sets are emptied, so returning
            // to the sandbox checks everyone again as new.
            if (!(InSandbox && Offline))
            {
                seenPlayers.Clear();
                joinChecks.Clear();
                return;
            }

            // HashSet.Add is true only for an id not seen before, so each player gets exactly one
            // check, two seconds after first being seen.
            var players = Players();
            foreach (var p in players)
                if (seenPlayers.Add(p.playerID))
                    joinChecks[p.playerID] = Time.unscaledTime + 2f;

            if (joinChecks.Count == 0) return;
            // The keys are copied to a list because entries are removed or rewritten inside the
            // loop.
            foreach (int id in joinChecks.Keys.ToList())
            {
                // Checks not yet due are left in place and looked at again next frame.
                if (Time.unscaledTime < joinChecks[id]) continue;
                // Only checked outside a round or map change; keep waiting until then.
                if (roundRunning || changingMap) { joinChecks[id] = Time.unscaledTime + 1f; continue; }
                joinChecks.Remove(id);
                // A player who left or is dead by check time is dropped without any repair.
                var p = players.FirstOrDefault(x => x.playerID == id);
                if (p == null || p.data.dead) continue;

                // A player left without simulation, kinematic or not playing can't do anything:
                // put them back in the round.
                var v = p.data.playerVel;
                // Both fields are read by reflection; when the field or the velocity component is
                // missing the player counts as simulated and not kinematic, so a missing field
                // alone never triggers a respawn.
                bool simulated = v == null || VelSimulated == null || (bool)VelSimulated.GetValue(v);
                bool kinematic = v != null && VelKinematic != null && (bool)VelKinematic.GetValue(v);

                if (!simulated || kinematic || !p.data.isPlaying)
                {
                    Log.LogWarning($"{PlayerName(p)} didn't spawn properly (playing={p.data.isPlaying}, simulated={simulated}, kinematic={kinematic}); spawning them again.");
                    try
                    {
                        // Unfreezes the body first, then has GM_Test run its own PlayerWasAdded
                        // for the player, then marks them playing; an exception stops the rest and
                        // is logged.
                        if (v != null) { VelSimulated?.SetValue(v, true); VelKinematic?.SetValue(v, false); }
                        if (GM_Test.instance != null) PlayerWasAddedMethod?.Invoke(GM_Test.instance, new object[] { p });
                        p.data.isPlaying = true;
                    }
                    catch (System.Exception e) { Log.LogWarning("Respawning them failed: " + e.Message); }
                }
            }
        }

        // The game's own sandbox help lines, and our own hint text.
        private static bool IsVanillaHelp(string s)
            => !string.IsNullOrEmpty(s)
               && (s.IndexOf("TO CHAT", System.StringComparison.OrdinalIgnoreCase) >= 0
                   || s.IndexOf("CARDS TO SPAWN THEM", System.StringComparison.OrdinalIgnoreCase) >= 0
                   || s.IndexOf("CARDS TO PICK THEM", System.StringComparison.OrdinalIgnoreCase) >= 0
                   || s == HelpText);

        /// <summary>
        /// Returns whether any help line was hidden, which tells SandboxHelp to stop retrying; the
        /// first matching TMP text's font is passed back through found.
        /// </summary>
        private static bool HideVanillaHelp(FontHolder found)
        {
            int hidden = 0;
            // Walk every text object, active or not, and work only with scene objects (not
            // assets). The object that draws the line gets its bar hidden too (HideHelpBar).
            foreach (var t in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                // Only text objects whose text matches IsVanillaHelp are touched.
                if (t == null || !t.gameObject.scene.IsValid() || !IsVanillaHelp(t.text)) continue;
                if (found.Font == null) found.Font = t.font;
                // The text is blanked and the component disabled, so the line stays invisible if
                // either one is later undone.
                t.text = "";
                t.enabled = false;
                HideHelpBar(t.transform);
                hidden++;
            }
            // Legacy UI Text; its font is not a TMP_FontAsset, so no font is taken from it.
            foreach (var t in Resources.FindObjectsOfTypeAll<Text>())
            {
                if (t == null || !t.gameObject.scene.IsValid() || !IsVanillaHelp(t.text)) continue;
                t.text = "";
                t.enabled = false;
                HideHelpBar(t.transform);
                hidden++;
            }
            // TextMesh has no enabled flag of its own, so its Renderer is switched off instead.
            foreach (var t in Resources.FindObjectsOfTypeAll<TextMesh>())
            {
                if (t == null || !t.gameObject.scene.IsValid() || !IsVanillaHelp(t.text)) continue;
                t.text = "";
                var r = t.GetComponent<Renderer>();
                if (r != null) r.enabled = false;
                HideHelpBar(t.transform);
                hidden++;
            }
            // Counts matches across all three text types.
            return hidden > 0;
        }

        // Blanking the help text leaves its dark bar behind, so this looks at the text's parent,
        // its siblings (when there are few) and the parent's parent, and hides every opaque dark
        // graphic there: images, sprites and coloured meshes. Anything that isn't dark is left
        // alone; the hidden objects are listed in the log.
        private static void HideHelpBar(Transform text)
        {
            // Logs the full hierarchy path before any bar is hidden, so every change can be
            // traced.
            Log.LogInfo($"Hiding the game's sandbox help text at {PathOf(text)}.");
            var parent = text.parent;
            if (parent == null) return;

            // The text's own components are never included; only the parent's, some siblings' and
            // the grandparent's.
            var components = new List<Component>(parent.GetComponents<Component>());
            // Siblings are searched only when the parent has at most six children, so a large
            // container does not have all its dark content hidden.
            if (parent.childCount <= 6)
                foreach (Transform sibling in parent)
                    if (sibling != text) components.AddRange(sibling.GetComponents<Component>());
            if (parent.parent != null) components.AddRange(parent.parent.GetComponents<Component>());

            foreach (var c in components)
            {
                Color? colour = null;
                // Text components are skipped so only backgrounds count; mesh renderers that carry
                // TMP text or a TextMesh are excluded likewise.
                if (c is Graphic graphic && !(c is TMP_Text || c is UnityEngine.UI.Text)) colour = graphic.color;
                else if (c is SpriteRenderer sr) colour = sr.color;
                else if (c is MeshRenderer mr && c.GetComponent<TMP_Text>() == null && c.GetComponent<TextMesh>() == null
                         && mr.sharedMaterial != null && mr.sharedMaterial.HasProperty("_Color")) colour = mr.sharedMaterial.color;
                // Near-transparent graphics, with alpha below 0.2, are left alone.
                if (colour == null || colour.Value.a < 0.2f) continue;
                Color col = colour.Value;
                // Brightness uses the standard 0.299/0.587/0.114 luma weights; anything above 0.3
                // is not dark. Example: pure black gives 0 and is hidden, while grey at 0.5 on
                // every channel gives 0.5 and is kept.
                if (0.299f * col.r + 0.587f * col.g + 0.114f * col.b > 0.3f) continue;

                // Components are disabled, not their objects, so the text's object and anything
                // else on it stays active.
                if (c is Behaviour behaviour) behaviour.enabled = false;
                else if (c is Renderer renderer) renderer.enabled = false;
                Log.LogInfo($"Hid its bar: {PathOf(c.transform)} ({c.GetType().Name}).");
            }
        }

        /// <summary>
        /// Builds the path root-first by inserting each parent's name at the front; an object C
        /// under B under A gives "A/B/C".
        /// </summary>
        private static string PathOf(Transform t)
        {
            var parts = new List<string>();
            for (Transform cur = t; cur != null; cur = cur.parent) parts.Insert(0, cur.name);
            return string.Join("/", parts);
        }

        /// <summary>
        /// The hub and picker are closed whether or not they are open; the card menu only if ours
        /// is open.
        /// </summary>
        internal void CloseAll()
        {
            hub.Close();
            if (menuOpen) CloseMenu();
            mapPicker.Close();
        }
        /// <summary>
        /// Does nothing outside the sandbox, so the hub never opens from elsewhere.
        /// </summary>
        internal void OpenHub()
        {
            if (!InSandbox) return;
            if (menuOpen) CloseMenu();
            mapPicker.Close();
            hub.Open();
        }

        /// <summary>
        /// Closes the hub and picker first, so only the card menu stays open.
        /// </summary>
        internal void OpenCardMenu()
        {
            hub.Close();
            mapPicker.Close();
            OpenMenu();
        }

        private void OpenMenu()
        {
            var handler = ToggleCardsMenuHandler.instance;
            // Refuses while the card menu has not been built or has no cards yet.
            if (handler == null || ToggleCardsMenuHandler.cardMenuCanvas == null || ToggleCardsMenuHandler.cardObjs.Count == 0)
            {
                Log.LogWarning("The card menu isn't built yet. Open Toggle Cards once in the main menu, or wait a moment.");
                return;
            }
            // Already set means another opener holds the menu, and Update relies on this same flag
            // to treat our menu as open.
            if (ToggleCardsMenuHandler.menuOpenFromOutside)
            {
                Log.LogInfo("Another mod has the card menu open; close it first.");
                return;
            }

            // Build the give actions from the current card list, card for card.
            giveActions = ToggleCardsMenuHandler.cardObjs.Keys.ToList().Select(obj =>
            {
                string key = obj.name;
                return (Action)(() => Give(key));
            }).ToArray();

            ToggleCardsMenuHandler.Open(false, true, giveActions, null);
            // Set only after the handler has been asked to open, since the checks above return
            // without opening.
            menuOpen = true;

            // Right-click takes one copy back.
            foreach (var obj in ToggleCardsMenuHandler.cardObjs.Keys)
            {
                // The component is added once per card object; the check keeps repeated openings
                // from stacking copies.
                if (obj != null && obj.GetComponent<RightClickTake>() == null)
                    obj.AddComponent<RightClickTake>();
            }

            // The menu opens with the give actions, so toggle mode has to be applied again when it
            // is the current mode.
            if (!cardGiveMode) ApplyCardClickMode();

            // Called for its side effect: it resolves and stores a target, or -1 when nobody is
            // there.
            Target(); // make sure there's someone to give to

            // Hidden at once here and again on each quarter-second refresh while the menu stays
            // open.
            HideNamed(ToggleCardsMenuHandler.cardMenuCanvas, "CardsPresetPanel", hiddenInCardMenu);

            // A panel from an earlier opening is shown again when still alive; otherwise a new one
            // is built two frames later.
            if (panel != null && panel.Alive) ShowPanel();
            // Build the panel two frames in, once the menu has settled.
            else buildPanelAtFrame = Time.frameCount + 2;
        }

        /// <summary>
        /// An exception is logged and leaves panel null; the card menu still works without it.
        /// </summary>
        private void BuildPanel()
        {
            try { panel = CardPanel.TryBuild(this); }
            catch (System.Exception e) { Log.LogWarning("Sandbox buttons could not be built: " + e); }
            if (panel != null) ShowPanel();
        }

        /// <summary>
        /// Refreshes straight after showing so it never displays stale values.
        /// </summary>
        private void ShowPanel()
        {
            panel.Show(true);
            panel.Refresh();
            if (!hintShown)
            {
                hintShown = true;
                panel.Flash("RIGHT-CLICK TAKES ONE", 3f);
            }
        }

        /// <summary>
        /// Closes the handler only while it reports an outside-opened menu, then runs the shared
        /// cleanup; Update runs the same cleanup when the menu closes some other way.
        /// </summary>
        internal void CloseMenu()
        {
            if (ToggleCardsMenuHandler.menuOpenFromOutside)
                ToggleCardsMenuHandler.Close();
            AfterClosed();
        }

        /// <summary>
        /// Returns from the card menu to the hub.
        /// </summary>
        internal void CardMenuBack()
        {
            CloseMenu();
            OpenHub();
        }

        /// <summary>
        /// Undoes everything OpenMenu changed on the card menu; Update and CloseMenu both route
        /// here.
        /// </summary>
        private void AfterClosed()
        {
            if (!menuOpen) return; // already handled; also the guard against re-entry
            menuOpen = false;
            // Cancels a panel build still pending from this opening.
            buildPanelAtFrame = -1;
            // If the sandbox ended while the menu was open, the handler is closed here as well.
            if (ToggleCardsMenuHandler.menuOpenFromOutside && !InSandbox) ToggleCardsMenuHandler.Close();
            panel?.CloseDropdown();
            panel?.Show(false);
            RestoreHidden(hiddenInCardMenu);
            // The category toggles and darkening come back, leaving the card menu as its other
            // users expect it.
            SetCardCategoryControls(true);
        }

        // Flips between clicking to give copies of a card and clicking to switch it on and off.
        internal void ToggleCardClickMode()
        {
            // Leaving give mode is for the host or offline only; switching back to give mode is
            // always allowed.
            if (cardGiveMode && !IsHostOrOffline) { panel?.Flash("HOST ONLY", 1.6f); return; }
            cardGiveMode = !cardGiveMode;
            ApplyCardClickMode();
            panel?.Flash(cardGiveMode ? "CLICK GIVES CARDS" : "CLICK TURNS CARDS ON/OFF", 1.6f);
        }

        // Give mode sets the give actions on the buttons; the other mode restores vanilla's.
        private void ApplyCardClickMode()
        {
            // The give actions are reused only while the card count is unchanged since opening;
            // otherwise, and in toggle mode, the handler's own actions are restored.
            if (cardGiveMode && giveActions != null && giveActions.Length == ToggleCardsMenuHandler.cardObjs.Count)
                ToggleCardsMenuHandler.SetAllButtonActions(giveActions);
            else
                ToggleCardsMenuHandler.ResetCardActions();

            // Each button then gets a new onClick holding only the action stored for it in
            // cardObjs at this moment, replacing any listeners it had before.
            foreach (var kv in ToggleCardsMenuHandler.cardObjs.ToList())
            {
                if (kv.Key == null) continue;
                var button = kv.Key.GetComponent<Button>();
                if (button == null) continue;
                var action = kv.Value;
                var onClick = new Button.ButtonClickedEvent();
                onClick.AddListener(() => action());
                button.onClick = onClick;
            }

            // Category controls show only in toggle mode.
            SetCardCategoryControls(!cardGiveMode);
        }

        // The category toggles and the category darkening are only for turning cards on and off;
        // give mode hides them.
        private static void SetCardCategoryControls(bool show)
        {
            // Does nothing until the card menu canvas exists.
            var canvas = ToggleCardsMenuHandler.cardMenuCanvas;
            if (canvas == null) return;
            // Paths follow the card menu's hierarchy names; when one is missing that part is just
            // skipped.
            var content = canvas.transform.Find("CardMenu/Top/Categories/ButtonsScroll/Viewport/Content");
            if (content != null)
                foreach (Transform child in content)
                {
                    var toggle = child.Find("Toggle");
                    if (toggle != null) toggle.gameObject.SetActive(show);
                }
            var scrollViews = canvas.transform.Find("CardMenu/ScrollViews");
            if (scrollViews != null)
                foreach (Transform child in scrollViews)
                {
                    var darken = child.Find("Darken");
                    // A category's darkening comes back only for categories that are switched off.
                    if (darken != null) darken.gameObject.SetActive(show && !CardManager.IsCategoryActive(child.name));
                }
        }

        // Hides a child of the card menu canvas by name (remembering what we hid), so vanilla
        // preset strips stay out of the way of ours.
        internal static void HideNamed(GameObject canvas, string name, List<GameObject> hidden)
        {
            // Searches the whole canvas, inactive children included, and takes the first object
            // with that name.
            if (canvas == null) return;
            var t = canvas.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == name);
            if (t == null) return;
            // Only an object that was active is hidden and recorded, so RestoreHidden never turns
            // on something that started off.
            if (t.gameObject.activeSelf)
            {
                t.gameObject.SetActive(false);
                if (!hidden.Contains(t.gameObject)) hidden.Add(t.gameObject);
            }
        }

        /// <summary>
        /// Turns every recorded object back on, skipping destroyed ones, then empties the list.
        /// </summary>
        internal static void RestoreHidden(List<GameObject> hidden)
        {
            foreach (var go in hidden) if (go != null) go.SetActive(true);
            hidden.Clear();
        }

        /// <summary>
        /// Closes the hub and our card menu before opening the picker.
        /// </summary>
        internal void OpenMapMenu()
        {
            hub.Close();
            if (menuOpen) CloseMenu();
            mapPicker.Open();
        }
        /// <summary>
        /// Returns from the map picker to the hub.
        /// </summary>
        internal void MapMenuBack()
        {
            mapPicker.Close();
            OpenHub();
        }

        // ---- targeting ----

        internal static List<Player> Players()
        {
            // Leaves out null players and players without data, sorts by playerID, and returns an
            // empty list when there is no manager, never null.
            return PlayerManager.instance?.players?.Where(p => p != null && p.data != null).OrderBy(p => p.playerID).ToList()
                   ?? new List<Player>();
        }

        // A player is a bot when ModdingUtils marks them as an AI minion, when they carry a bot
        // or PlayerAI component, or, offline, when they're controlled elsewhere.
        internal static bool IsBot(Player p)
        {
            // Any exception while checking counts as not a bot.
            try
            {
                if (p == null || p.data == null) return false;
                // The ModdingUtils check runs first and returns at once on a match.
                if (ModdingUtils.AIMinion.Extensions.CharacterDataExtension.GetAdditionalData(p.data).isAIMinion) return true;
                if (p.GetComponent("BotBrain") != null) return true;
                // controlledElseWhere counts as a bot only offline, where there are no other
                // clients to control a player.
                if (Offline && p.data.input != null && p.data.input.controlledElseWhere) return true;
                // Matched by type name, so no reference to the AI types is needed; inactive
                // children are searched too.
                foreach (var mb in p.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null && mb.GetType().Name.StartsWith("PlayerAI")) return true;
                return false;
            }
            catch { return false; }
        }

        // The owner's nickname when they control only this player, else a number; bots are
        // always numbered.
        internal static string PlayerName(Player p)
        {
            // A null player reads as NOBODY.
            if (p == null) return "NOBODY";
            if (IsBot(p)) return "BOT " + (p.playerID + 1);
            try
            {
                var owner = p.data.view != null ? p.data.view.Owner : null;
                string nick = owner?.NickName;
                // Counts the non-bot players owned by the same client; more than one means one
                // client plays several, so they are numbered instead.
                bool controlsTwo = Players().Count(x => !IsBot(x) && x.data.view != null && x.data.view.Owner == owner) > 1;
                // Nicknames are trimmed and uppercased to match the rest of the menu text.
                if (!string.IsNullOrEmpty(nick) && !controlsTwo) return nick.Trim().ToUpper();
            }
            catch { }
            // Shown numbers start at 1: playerID 0 shows as PLAYER 1.
            return "PLAYER " + (p.playerID + 1);
        }

        // Their in-game colour.
        internal static string PlayerColorHex(Player p)
        {
            // Any exception falls back to white.
            try { return ColorUtility.ToHtmlStringRGB(PlayerSkinBank.GetPlayerSkinColors(p.colorID()).winText); }
            catch { return "FFFFFF"; }
        }
        /// <summary>
        /// Wraps the name in a rich-text colour tag of the player's colour.
        /// </summary>
        internal static string ColoredName(Player p)
            => p == null ? "NOBODY" : "<color=#" + PlayerColorHex(p) + ">" + PlayerName(p) + "</color>";

        /// <summary>
        /// Resolves in order: the stored id if that player still exists, then the first local
        /// non-bot player, then the first player at all. The chosen id is stored, or -1 when there
        /// is nobody.
        /// </summary>
        internal Player Target()
        {
            if (targetID == Everyone) return null; // several people; callers use TargetPlayers
            var players = Players();
            var target = players.FirstOrDefault(p => p.playerID == targetID)
                         ?? players.FirstOrDefault(p => p.data.view != null && p.data.view.IsMine && !IsBot(p))
                         ?? players.FirstOrDefault();
            targetID = target != null ? target.playerID : -1;
            return target;
        }

        /// <summary>
        /// Lets callers tell the Everyone target apart from a null Target.
        /// </summary>
        internal bool TargetsEveryone => targetID == Everyone;

        /// <summary>
        /// Always a list: every player for Everyone, otherwise the resolved target alone, or empty
        /// when nobody is there.
        /// </summary>
        internal List<Player> TargetPlayers()
        {
            if (targetID == Everyone) return Players();
            var p = Target();
            return p != null ? new List<Player> { p } : new List<Player>();
        }

        /// <summary>
        /// EVERYONE, the target's coloured name, or NOBODY YET.
        /// </summary>
        internal string TargetLabel()
        {
            if (targetID == Everyone) return "EVERYONE";
            var p = Target();
            return p != null ? ColoredName(p) : "NOBODY YET";
        }

        /// <summary>
        /// Not checked here; Target replaces an id that doesn't exist with a default on its next
        /// read.
        /// </summary>
        internal void SetTarget(int playerID) => targetID = playerID;

        /// <summary>
        /// Cycles in playerID order with Everyone after the last player: with ids 0, 1, 2 the order
        /// is 0, 1, 2, Everyone, 0. An id that no longer exists moves to the first player.
        /// </summary>
        internal void CycleTarget()
        {
            var players = Players();
            if (players.Count == 0) return;
            if (targetID == Everyone) { targetID = players[0].playerID; return; }
            int i = players.FindIndex(p => p.playerID == targetID);
            targetID = i == players.Count - 1 ? Everyone : players[(i + 1) % players.Count].playerID;
        }

        // ---- bots and removing players ----

        // Offline only.
        internal string AddBot()
        {
            // Refuses online, without an assigner, or at the assigner's player limit; the bot is
            // created by the assigner's own coroutine, so it appears a moment later.
            var assigner = PlayerAssigner.instance;
            if (!Offline) return "BOTS ARE OFFLINE ONLY";
            if (assigner == null) return "CAN'T ADD BOTS HERE";
            if (assigner.players.Count >= assigner.maxPlayers) return $"FULL ({assigner.maxPlayers} PLAYERS)";
            assigner.StartCoroutine(assigner.CreatePlayer(null, true));
            Log.LogInfo("Added a bot.");
            return "BOT ADDED";
        }

        // Kills everyone still alive and playing.
        internal string KillEveryone()
        {
            // Offline only; returns a message for the caller to show.
            if (!Offline) return "OFFLINE ONLY";
            int n = 0;
            foreach (var p in Players())
            {
                // Skips anyone already dead, not playing, or without a view, since the death is
                // sent through the view's RPC.
                if (p.data.dead || !p.data.isPlaying || p.data.view == null) continue;
                try
                {
                    p.data.view.RPC("RPCA_Die", RpcTarget.All, Vector2.up * 5f);
                    n++;
                }
                catch (System.Exception e) { Log.LogWarning($"Couldn't kill {PlayerName(p)}: {e.Message}"); }
            }
            if (n > 0) Log.LogInfo($"Killed {n} players.");
            // The message distinguishes none, one and several players killed.
            return n == 1 ? "1 PLAYER KILLED" : n == 0 ? "NOBODY TO KILL" : n + " PLAYERS KILLED";
        }

        // ---- too many players for the card bars ----

        // When there are more players than card bars, or fewer after an earlier rebuild, the
        // bars are rebuilt, then every card is put back in (the rebuild empties the bars).
        private void WatchCardBars()
        {
            // Outside the offline sandbox the rebuild flag resets, so a fresh sandbox starts from
            // the game's own bars.
            if (!(InSandbox && Offline)) { barsRebuilt = false; return; }
            // Checked at most every half second, and never during a round end or map change.
            if (Time.unscaledTime < nextBarCheck || roundRunning || changingMap) return;
            nextBarCheck = Time.unscaledTime + 0.5f;

            // cardBars is read through a private field by reflection; a missing handler or field
            // skips the check.
            var bars = CardBarsField?.GetValue(CardBarHandler.instance) as CardBar[];
            if (bars == null) return;
            int players = Players().Count;
            if (players == 0) return;
            // Rebuilds when there are fewer bars than players, or, after an earlier rebuild, when
            // the counts differ. Example: 2 bars for 3 players rebuilds; 4 bars for 3 players
            // rebuilds only if this controller rebuilt them before.
            if (bars.Length >= players && (!barsRebuilt || bars.Length == players)) return;

            // A rebuild that throws is not tried again for 30 seconds.
            try
            {
                RwfScore.RebuildCardBars();
                barsRebuilt = true;
                StartCoroutine(RefillCardBarsSoon(players));
            }
            catch (System.Exception e) { nextBarCheck = Time.unscaledTime + 30f; Log.LogInfo("Couldn't add card bars for the extra players: " + e.Message); }
        }

        /// <summary>
        /// Waits two frames for the rebuilt bars to exist, then refills every bar from index 0,
        /// since the rebuild leaves them all empty.
        /// </summary>
        private System.Collections.IEnumerator RefillCardBarsSoon(int players)
        {
            yield return null;
            yield return null;
            if (!InSandbox) yield break;
            ResyncCardBars(0);
            Log.LogInfo($"Card bars rebuilt for {players} players.");
        }

        /// <summary>
        /// Removes only a bot with that id; its name is read before removal because the player is
        /// destroyed.
        /// </summary>
        internal string RemoveBot(int playerID)
        {
            var p = Players().FirstOrDefault(x => x.playerID == playerID && IsBot(x));
            if (p == null) return "THAT BOT IS ALREADY GONE";
            string who = PlayerName(p);
            // RemovePlayers returns null on success and an error message otherwise, so the success
            // text is used only when there is no error.
            return RemovePlayers(new List<Player> { p }) ?? who + " REMOVED";
        }

        /// <summary>
        /// Removes every bot at once, so renumbering happens only once.
        /// </summary>
        internal string RemoveAllBots()
        {
            var bots = Players().Where(IsBot).ToList();
            if (bots.Count == 0) return "NO BOTS";
            string err = RemovePlayers(bots);
            return err ?? (bots.Count == 1 ? "1 BOT REMOVED" : bots.Count + " BOTS REMOVED");
        }

        // Takes players out of the sandbox for good. They're destroyed outright, and the rest are
        // renumbered down so ids, teams and the sandbox's own menus all agree.
        private string RemovePlayers(List<Player> gone)
        {
            // Offline only, and never during a round end or map change, since both rely on the
            // current player list.
            if (!Offline) return "OFFLINE ONLY";
            if (roundRunning || changingMap) return "WAIT FOR THE ROUND TO END";
            var manager = PlayerManager.instance;
            if (manager == null || gone.Count == 0) return "NOBODY TO REMOVE";

            // The target is resolved before anyone is removed, so it can follow its player to a
            // new id afterwards.
            var target = Target();
            // Card bars below the lowest removed id cannot change, so the refill starts there.
            int first = gone.Min(p => p.playerID);
            foreach (var p in gone)
            {
                Log.LogInfo($"Removing {PlayerName(p)} (player {p.playerID + 1}).");
                // Also dropped from the held dead, so a revive is never attempted on a removed
                // player.
                heldDead.Remove(p);
                // Removed from the assigner's list as well as the manager's; a failure there is
                // ignored.
                try { PlayerAssigner.instance?.players.Remove(p.data); } catch { }
                manager.players.Remove(p);
                // Photon's destroy when there's a view, with a plain destroy as the fallback.
                try
                {
                    // PhotonNetwork.Destroy removes the view's object; when there is no view, or
                    // Destroy throws, the object is destroyed directly.
                    if (p.data.view != null) PhotonNetwork.Destroy(p.data.view);
                    else GameObject.Destroy(p.gameObject);
                }
                catch (System.Exception e) { Log.LogDebug("Photon destroy: " + e.Message); if (p != null) GameObject.Destroy(p.gameObject); }
            }
            // Renumbering runs after all removals, so ids are assigned once over the final list.
            RenumberPlayers(first, target, gone);
            return null;
        }

        // Renumbers everyone left, moving their score to match and refilling their card bars.
        private void RenumberPlayers(int firstChanged, Player keepTarget, List<Player> gone)
        {
            // Remaining players keep their order and get ids 0 to n-1. Example: removing player 1
            // from 0, 1, 2, 3 leaves 0, 2, 3, which become 0, 1, 2.
            var left = PlayerManager.instance.players.Where(p => p != null && !gone.Contains(p)).OrderBy(p => p.playerID).ToList();
            int teams = TeamCount();
            // The points are stored per team, so remember each player's old team before anyone's
            // id starts changing.
            var oldTeam = left.ToDictionary(p => p, p => p.teamID);
            for (int i = 0; i < left.Count; i++)
            {
                var p = left[i];
                // Players whose id already matches keep both their id and their team.
                if (p.playerID == i) continue;
                // Teams alternate by new id: with two teams, ids 0, 1, 2 go to teams 0, 1, 0.
                int team = i % teams;
                Log.LogInfo($"{PlayerName(p)} is now player {i + 1} (team {team}).");
                // If the game's assign calls throw, the fields are set directly so the numbering
                // still completes.
                try { p.AssignTeamID(team); p.AssignPlayerID(i); }
                catch (System.Exception e) { Log.LogWarning("Renumbering failed: " + e.Message); p.teamID = team; p.playerID = i; }
            }
            // Each remaining player's old team score is rewritten under their new team; teams
            // nobody belongs to any more lose their score.
            if (teamPoints.Count > 0 || teamRounds.Count > 0)
            {
                var points = new Dictionary<int, int>();
                var rounds = new Dictionary<int, int>();
                foreach (var p in left)
                {
                    if (teamPoints.TryGetValue(oldTeam[p], out int pts)) points[p.teamID] = pts;
                    if (teamRounds.TryGetValue(oldTeam[p], out int won)) rounds[p.teamID] = won;
                }
                teamPoints.Clear();
                foreach (var kv in points) teamPoints[kv.Key] = kv.Value;
                teamRounds.Clear();
                foreach (var kv in rounds) teamRounds[kv.Key] = kv.Value;
                // Redraws the counter only if it is shown.
                if (scoreShown) ShowScore();
            }
            // Bars from the first changed id on are cleared and refilled from the players now at
            // those ids.
            ResyncCardBars(firstChanged);
            // The target follows its player to the new id; a removed target becomes -1, so Target
            // picks a default. Everyone stays Everyone.
            if (targetID != Everyone) targetID = keepTarget != null && left.Contains(keepTarget) ? keepTarget.playerID : -1;
            // They're known by their new numbers now, not their old ones.
            seenPlayers.Clear();
            foreach (var p in left) seenPlayers.Add(p.playerID);
            // The renumbered players are already in seenPlayers under their new ids, so they are
            // not checked again as newcomers.
            joinChecks.Clear();
        }

        /// <summary>
        /// With that plugin loaded, its maximum team count (at least 1); otherwise, or if asking
        /// throws, two.
        /// </summary>
        private static int TeamCount()
        {
            try
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("io.olavim.rounds.rwf"))
                    return System.Math.Max(1, RwfScore.MaxTeams());
            }
            catch { }
            return 2; // teams alternate in two
        }

        // Clears every bar from the first changed one to the end, then refills each bar from
        // the player now at its position, silently.
        private static void ResyncCardBars(int from)
        {
            // Does nothing when the bars can't be read.
            var bars = CardBarsField?.GetValue(CardBarHandler.instance) as CardBar[];
            if (bars == null) return;
            var players = Players();
            // A negative start is clamped to 0; bars past the last player are cleared and left
            // empty.
            for (int id = System.Math.Max(0, from); id < bars.Length; id++)
            {
                if (bars[id] == null) continue;
                // Clearing first means the refill cannot duplicate cards already on the bar.
                try { bars[id].ClearBar(); } catch { }
                var p = players.FirstOrDefault(x => x.playerID == id);
                if (p == null) continue;
                // Cards are re-added in currentCards order, so the bar ends up matching the
                // player's list; a card that fails is skipped.
                foreach (var card in p.data.currentCards.ToList())
                    try { ModdingUtils.Utils.Cards.SilentAddToCardBar(id, card, "", 0f, 0f); } catch { }
            }
        }

        // ---- card actions (host-authoritative; clients ask) ----

        // Don't send another action while the last one is still settling.
        private bool Busy()
        {
            // While busy, the action is dropped rather than queued, and a message is flashed.
            if (Time.unscaledTime < busyUntil) { Flash("ONE MOMENT..."); return true; }
            return false;
        }

        // Whom an action goes to: one player's id, or Everyone.
        private int TargetCode(List<Player> targets) => targetID == Everyone ? Everyone : targets[0].playerID;
        /// <summary>
        /// Empty for one player, so a message reads "+ CARD" alone and "+ CARD TO EVERYONE" for
        /// all.
        /// </summary>
        private string ToWhom => targetID == Everyone ? " TO EVERYONE" : "";
        private string FromWhom => targetID == Everyone ? " FROM EVERYONE" : "";

        // Give one copy of that card to the target.
        private void Give(string key)
        {
            // Called from the card button closures; the card name is looked up again on every
            // click.
            var card = CardManager.GetCardInfoWithName(key);
            var targets = TargetPlayers();
            if (card == null) return;
            if (targets.Count == 0) { Flash("JOIN FIRST"); return; }
            if (Busy()) return;
            // Sends a single code: one player's id, or Everyone, which the host expands to all
            // players.
            Request(Act.Give, TargetCode(targets), key);
            Flash("+ " + card.cardName.ToUpper() + ToWhom);
        }

        // One random card for each target.
        internal string GiveRandomCard()
        {
            // Each target gets a separate request with a card drawn for them, so players may get
            // different cards; anyone for whom no card is found is skipped.
            var targets = TargetPlayers();
            if (targets.Count == 0) return "JOIN FIRST";
            // Checks busyUntil itself instead of calling Busy, so the message goes back to the
            // caller instead of being flashed.
            if (Time.unscaledTime < busyUntil) return "ONE MOMENT...";
            string given = null;
            foreach (var p in targets)
            {
                string key = RandomCardKey(p);
                if (key == null) continue;
                Request(Act.Give, p.playerID, key);
                given = key;
            }
            if (given == null) return "NO CARDS FOUND";
            return targets.Count <= 1
                ? "+ " + (CardManager.GetCardInfoWithName(given)?.cardName ?? given).ToUpper()
                : "+ A RANDOM CARD FOR EVERYONE";
        }

        /// <summary>
        /// Narrows the pool in steps: enabled cards, then those ModdingUtils allows this player (a
        /// check that throws counts as allowed). If none are allowed it uses all enabled cards, if
        /// none are enabled every card with info, and returns null only when there are no cards at
        /// all.
        /// </summary>
        private static string RandomCardKey(Player p)
        {
            var all = CardManager.cards
                .Where(kv => kv.Value != null && kv.Value.cardInfo != null && kv.Value.enabled)
                .Select(kv => kv.Key).ToList();
            var fair = all.Where(k => {
                try { return ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(p, CardManager.cards[k].cardInfo); }
                catch { return true; } }).ToList();
            var pool = fair.Count > 0 ? fair : all;
            if (pool.Count == 0) pool = CardManager.cards
                .Where(kv => kv.Value?.cardInfo != null).Select(kv => kv.Key).ToList();
            // Random.Range with ints excludes the upper bound, so every index from 0 to Count - 1
            // can be drawn.
            return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
        }

        // Take one copy of that card back, but only if they actually have one.
        internal void TakeFromMenu(string key)
        {
            // Does nothing unless our card menu is open in give mode.
            if (!(menuOpen && cardGiveMode)) return;
            var card = CardManager.GetCardInfoWithName(key);
            var targets = TargetPlayers();
            if (card == null || targets.Count == 0) return;
            // With Everyone as the target, it goes ahead when at least one player has the card;
            // the host then skips those without it.
            if (!targets.Any(p => HasCard(p, card))) { Flash(targets.Count > 1 ? "NOBODY HAS IT" : "DOESN'T HAVE IT"); return; }
            if (Busy()) return;
            Request(Act.Take, TargetCode(targets), key);
            Flash("- " + card.cardName.ToUpper() + FromWhom);
        }

        /// <summary>
        /// Compares object names, so any copy of the card counts.
        /// </summary>
        private static bool HasCard(Player p, CardInfo card)
            => p.data.currentCards.Any(c => c != null && c.name == card.name);

        // Take back the target's last card.
        internal string UndoLast()
        {
            // With Everyone, the message can't name a single card, so it stays generic; the host
            // removes each player's own last card.
            var targets = TargetPlayers();
            if (targets.Count == 0) return "JOIN FIRST";
            if (targets.All(p => p.data.currentCards.Count == 0)) return "NO CARDS";
            if (Time.unscaledTime < busyUntil) return "ONE MOMENT...";
            // A single target's last card is read now for the message, before the host removes it.
            var last = targets[0].data.currentCards; // the last card is removed next
            string message = targets.Count > 1 ? "- EVERYONE'S LAST CARD" : "- " + (last[last.Count - 1]?.cardName ?? "CARD").ToUpper();
            Request(Act.Undo, TargetCode(targets), "");
            return message;
        }

        /// <summary>
        /// Lets the menus grey out card actions while a change settles.
        /// </summary>
        internal bool CardsSettling => Time.unscaledTime < busyUntil;

        // Take one particular card from a player.
        internal bool RemoveCardAt(int playerID, int index, string cardName, out string message)
        {
            var p = Players().FirstOrDefault(x => x.playerID == playerID);
            message = "";
            if (p == null) { message = "THEY LEFT"; return false; }
            if (Time.unscaledTime < busyUntil) { message = "ONE MOMENT..."; return false; }
            string key = index + "|" + cardName;
            int resolved = CardIndex(p, key);
            if (resolved < 0) { message = "DOESN'T HAVE IT"; return false; }
            message = "- " + (p.data.currentCards[resolved]?.cardName ?? "CARD").ToUpper();
            // Set on the asking side too, so repeated clicks here are refused at once.
            busyUntil = Time.unscaledTime + 0.35f;
            Request(Act.TakeAt, playerID, key);
            return true;
        }

        // The key holds the card's index and name; if the card at that index isn't the named
        // one anymore, the last copy with that name is used instead.
        private static int CardIndex(Player p, string key)
        {
            var cards = p.data.currentCards;
            var bits = (key ?? "").Split(new[] { '|' }, 2);
            int.TryParse(bits[0], out int index);
            string name = bits.Length > 1 ? bits[1] : null;
            if (index >= 0 && index < cards.Count && cards[index] != null && (name == null || cards[index].name == name)) return index;
            if (name == null) return -1;
            for (int i = cards.Count - 1; i >= 0; i--)
                if (cards[i] != null && cards[i].name == name) return i;
            return -1;
        }

        // Take every card back.
        internal string ClearCards()
        {
            var targets = TargetPlayers();
            if (targets.Count == 0) return "JOIN FIRST";
            if (targets.All(p => p.data.currentCards.Count == 0)) return "NO CARDS";
            if (Time.unscaledTime < busyUntil) return "ONE MOMENT...";
            Request(Act.Clear, TargetCode(targets), "");
            return targets.Count <= 1 ? "CARDS CLEARED" : "EVERYONE'S CARDS CLEARED";
        }

        // A given map, or a random one when the key is null; clients ask the host.
        internal string ChangeMap(string key)
        {
            if (ChangingMap) return "LOADING MAP...";
            Request(Act.Map, -1, key ?? "");
            return IsHostOrOffline ? "LOADING " + MapLabel(key) : "ASKED THE HOST";
        }

        /// <summary>
        /// Host or offline runs the action here at once; a client sends it to the others by RPC,
        /// and only the master client acts on it.
        /// </summary>
        private void Request(Act act, int playerID, string key)
        {
            if (IsHostOrOffline) Do(act, playerID, key);
            else NetworkingManager.RPC_Others(typeof(SandboxController), nameof(RPCA_Request), (int)act, playerID, key ?? "");
        }

        /// <summary>
        /// Runs on every other client; only the master client in the sandbox with a live controller
        /// acts on it.
        /// </summary>
        [UnboundRPC]
        private static void RPCA_Request(int act, int playerID, string key)
        {
            if (!PhotonNetwork.IsMasterClient || !InSandbox || Instance == null) return;
            Instance.Do((Act)act, playerID, key);
        }

        /// <summary>
        /// Everyone is expanded to the players present on the host when the action runs. TakeAt
        /// keeps its "index|name" key for CardIndex, so no card is looked up for it.
        /// </summary>
        private void Do(Act act, int playerID, string key)
        {
            // A map request that arrives during a change is dropped.
            if (act == Act.Map) { if (!ChangingMap) StartCoroutine(MapRoutine(string.IsNullOrEmpty(key) ? null : key)); return; }
            var targets = playerID == Everyone ? Players() : Players().Where(p => p.playerID == playerID).ToList();
            var card = string.IsNullOrEmpty(key) || act == Act.TakeAt ? null : CardManager.GetCardInfoWithName(key);
            foreach (var p in targets) DoFor(act, p, card, key);
        }

        /// <summary>
        /// Runs the action for one player; each case skips players it does not apply to instead of
        /// failing.
        /// </summary>
        private void DoFor(Act act, Player p, CardInfo card, string key)
        {
            switch (act)
            {
                case Act.TakeAt:
                    // Re-resolved against the host's own card list, which may differ from what the
                    // asker saw.
                    int found = CardIndex(p, key);
                    if (found < 0) break;
                    string what = p.data.currentCards[found]?.cardName ?? "a card";
                    // HasCardBar decides whether the card bar is updated as well.
                    try { ModdingUtils.Utils.Cards.instance.RemoveCardFromPlayer(p, found, HasCardBar(p)); }
                    catch (System.Exception e) { Log.LogWarning($"Taking {what} failed: {e.Message}"); }
                    busyUntil = Time.unscaledTime + 0.35f;
                    Log.LogInfo($"Took {what} (card {found + 1}) from {PlayerName(p)}.");
                    break;
                case Act.Give:
                    // An unknown card name gives no card and nothing happens.
                    if (card == null) break;
                    bool bar = HasCardBar(p);
                    try { ModdingUtils.Utils.Cards.instance.AddCardToPlayer(p, card, false, "", 0f, 0f, bar); }
                    catch (System.Exception e) { Log.LogWarning($"Giving {card.cardName} to {PlayerName(p)} failed: {e.Message}"); break; }
                    Log.LogInfo($"Gave {card.cardName} to {PlayerName(p)}" + (bar ? "" : " (they have no card bar, so it isn't shown there)") + ".");
                    break;
                case Act.Take:
                    // Removes the newest copy of that card, and only from players who have one.
                    if (card == null || !HasCard(p, card)) break;
                    try { ModdingUtils.Utils.Cards.instance.RemoveCardFromPlayer(p, card, ModdingUtils.Utils.Cards.SelectionType.Newest, HasCardBar(p)); }
                    catch (System.Exception e) { Log.LogWarning($"Taking {card.cardName} failed: {e.Message}"); }
                    busyUntil = Time.unscaledTime + 0.35f;
                    Log.LogInfo($"Took {card.cardName} from {PlayerName(p)}.");
                    break;
                case Act.Undo:
                    if (p.data.currentCards.Count == 0) break;
                    // The last entry in currentCards is the one taken back.
                    try { ModdingUtils.Utils.Cards.instance.RemoveCardFromPlayer(p, p.data.currentCards.Count - 1, HasCardBar(p)); }
                    catch (System.Exception e) { Log.LogWarning($"Undo failed: {e.Message}"); }
                    busyUntil = Time.unscaledTime + 0.35f;
                    break;
                case Act.Clear:
                    if (p.data.currentCards.Count == 0) break;
                    try { ModdingUtils.Utils.Cards.instance.RemoveAllCardsFromPlayer(p, HasCardBar(p)); }
                    catch (System.Exception e) { Log.LogWarning($"Clear failed: {e.Message}"); }
                    // A clear settles for a shorter time than a single take.
                    busyUntil = Time.unscaledTime + 0.2f;
                    Log.LogInfo($"Cleared {PlayerName(p)}'s cards.");
                    break;
            }
        }

        // Card-bar copies only reach someone whose card bar exists in the loaded scene.
        private static readonly FieldInfo CardBarsField = AccessTools.Field(typeof(CardBarHandler), "cardBars");

        /// <summary>
        /// True only when the id falls inside the bars array and that slot is filled; any exception
        /// counts as no bar.
        /// </summary>
        internal static bool HasCardBar(Player p)
        {
            try
            {
                var bars = CardBarsField?.GetValue(CardBarHandler.instance) as CardBar[];
                return bars != null && p != null && p.playerID >= 0 && p.playerID < bars.Length && bars[p.playerID] != null;
            }
            catch { return false; }
        }

        // ---- map change (host loads the map; every client follows) ----

        // Load the map, then put the players on its spawns and unfreeze them once everyone
        // is playing again.
        private IEnumerator MapRoutine(string key)
        {
            // Offline, players are frozen first and unfrozen by RestorePlayers whether or not the
            // load worked.
            if (MapManager.instance == null || PlayerManager.instance == null) yield break;
            changingMap = true;
            // Refreshed at both ends, so the menus show the loading state and then its end.
            RefreshPanels();
            bool offline = Offline;
            if (offline) PlayerManager.instance.SetPlayersSimulated(false);

            // A null key makes LoadMap pick a random map.
            var load = new MapLoad { Key = key };
            yield return LoadMap(load);
            if (load.Ok) yield return CallInMap(load, offline);
            else { RestorePlayers(offline); Flash("MAP DIDN'T LOAD"); }

            changingMap = false;
            RefreshPanels();
        }

        /// <summary>
        /// Carries results between LoadMap and CallInMap, since an iterator cannot return a value.
        /// </summary>
        private class MapLoad
        {
            public string Key;
            public string Label;
            public bool Ok;
            public float StartedAt;
        }

        /// <summary>
        /// Lets HideVanillaHelp pass a font back to SandboxHelp, since an iterator cannot take ref
        /// or out parameters.
        /// </summary>
        private class FontHolder
        {
            public TMP_FontAsset Font;
        }

        /// <summary>
        /// Lets ScorePoint report a won round back to RoundEnd.
        /// </summary>
        private class ScoreResult
        {
            public bool RoundWon;
        }

        /// <summary>
        /// Forces the chosen level for one load and waits for currentMap to change; load.Ok records
        /// whether it did.
        /// </summary>
        private IEnumerator LoadMap(MapLoad load)
        {
            var mm = MapManager.instance;

            // Stays null when the manager lists no levels, and then no level is forced.
            if (load.Key == null) load.Key = RandomMapKey(mm);
            load.Label = MapLabel(load.Key);

            var old = mm.currentMap;
            load.StartedAt = Time.unscaledTime;
            bool started = false;
            try
            {
                // forceMap is set only around this call and always reset in finally, so later
                // ordinary loads are not forced.
                if (!string.IsNullOrEmpty(load.Key)) mm.forceMap = load.Key;
                mm.LoadNextLevel(false, true);
                started = true;
            }
            catch (System.Exception e) { Log.LogWarning("Map load failed: " + e); }
            finally { mm.forceMap = ""; }
            // If the load call threw, Ok stays false and the caller restores the players.
            if (!started) yield break;

            // Loading is async; give up after a while.
            float giveUp = Time.unscaledTime + 10f;
            while (mm.currentMap == old && Time.unscaledTime < giveUp) yield return null;
            // Success means currentMap is no longer the object from before the load; 10 seconds of
            // real time without a change counts as failure.
            load.Ok = mm.currentMap != old;
            if (!load.Ok) Log.LogWarning(load.Label + " didn't finish loading within 10 seconds.");
        }

        /// <summary>
        /// Moves players into the loaded map, revives them, then waits for them to settle before
        /// unfreezing.
        /// </summary>
        private IEnumerator CallInMap(MapLoad load, bool offline)
        {
            var mm = MapManager.instance;

            yield return new WaitForSecondsRealtime(0.3f); // let the level objects come alive
            // The map is called in by its current level id, then everyone is revived.
            mm.CallInNewMapAndMovePlayers(mm.currentLevelID);
            PlayerManager.instance.RevivePlayers();
            // Recorded only after a successful call-in, so RandomMapKey avoids this map next time.
            lastMapKey = load.Key;
            Log.LogInfo("Changed map to " + load.Label + ".");
            Flash("MAP: " + load.Label);

            // Returns once WaitForMoves has unfrozen the players.
            yield return WaitForMoves(offline);

            // The change takes at least this long, so the feedback doesn't flicker by.
            while (Time.unscaledTime - load.StartedAt < 2.3f) yield return null;
        }

        // Waits up to three seconds while everyone is still playing, then up to ten seconds in
        // all for anyone not playing yet, then unfreezes the players.
        private IEnumerator WaitForMoves(bool offline)
        {
            // Example: if someone leaves play at 0.5 s and everyone is playing again at 2 s,
            // players unfreeze at 2.2 s; if nobody ever leaves play, after 3.2 s.
            float t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 3f && Players().All(p => p.data.isPlaying)) yield return null;
            while (Time.unscaledTime - t0 < 10f
                && Players().Any(p => !p.data.isPlaying)) yield return null;
            yield return new WaitForSecondsRealtime(0.2f);
            RestorePlayers(offline);
        }

        /// <summary>
        /// Offline everyone is set simulated and playing first; then each player still frozen is
        /// fixed by hand.
        /// </summary>
        private static void RestorePlayers(bool offline)
        {
            var m = PlayerManager.instance;
            if (m == null) return;
            if (offline) { m.SetPlayersSimulated(true); m.SetPlayersPlaying(true); }
            // Anyone of ours still frozen (not simulated, kinematic, not playing or without
            // input) is unfrozen by hand.
            foreach (var p in Players())
                if (offline || (p.data.view != null && p.data.view.IsMine))
                {
                    // Online only players this client owns are checked; offline, all of them.
                    var v = p.data.playerVel;
                    bool simulated = v == null || VelSimulated == null || (bool)VelSimulated.GetValue(v);
                    bool kinematic = v != null && VelKinematic != null && (bool)VelKinematic.GetValue(v);
                    var input = p.data.input;
                    // A player without an input component counts as having input on.
                    bool inputOn = input == null || input.enabled;
                    if (simulated && !kinematic && p.data.isPlaying && inputOn) continue;
                    Log.LogWarning($"{PlayerName(p)} was still frozen after the map change (playing={p.data.isPlaying}, simulated={simulated}, kinematic={kinematic}, input={inputOn}); unfreezing.");
                    if (v != null) { VelSimulated?.SetValue(v, true); VelKinematic?.SetValue(v, false); }
                    p.data.isPlaying = true;
                    if (input != null) input.enabled = true;
                }
        }

        /// <summary>
        /// Picks from the unique, non-empty level keys, excluding the last called-in key, or else
        /// the current level, whenever there is more than one; with a single level that one is
        /// picked again.
        /// </summary>
        private string RandomMapKey(MapManager mm)
        {
            var keys = (mm.levels ?? new string[0]).Where(l => !string.IsNullOrEmpty(l)).Distinct().ToArray();
            if (keys.Length == 0) return null;
            string current = lastMapKey;
            // The current level is used only when its id is inside the levels array.
            if (current == null && mm.currentLevelID >= 0 && mm.currentLevelID < mm.levels.Length)
                current = mm.levels[mm.currentLevelID];
            var other = keys.Length > 1 ? keys.Where(l => l != current).ToArray() : keys;
            if (other.Length == 0) other = keys;
            return other[UnityEngine.Random.Range(0, other.Length)];
        }

        /// <summary>
        /// Example: "some_level" becomes "SOME LEVEL"; labels over 20 characters are cut to 19 plus
        /// a dot.
        /// </summary>
        internal static string MapLabel(string key)
        {
            if (string.IsNullOrEmpty(key)) return "A RANDOM MAP";
            string label = key;
            try
            {
                // The level's name when it has one, then the level manager's visual name.
                if (LevelManager.levels != null && LevelManager.levels.TryGetValue(key, out var lvl) && lvl != null
                    && !string.IsNullOrEmpty(lvl.name))
                    label = lvl.name;
                // Any exception keeps the label found so far, or the raw key.
                label = LevelManager.GetVisualName(label);
            }
            catch { }
            string shown = label.Replace('_', ' ').Trim().ToUpper();
            return shown.Length > 20 ? shown.Substring(0, 19) + "." : shown;
        }

        // ---- round modes (last one standing ends the round) ----

        internal static bool RoundModeOn => BetterSandboxPlugin.SwitchMapWhenOneLeft.Value || BetterSandboxPlugin.KeepScoreWhenOneLeft.Value
                                || BetterSandboxPlugin.RandomCardEveryone.Value || BetterSandboxPlugin.RandomCardLosers.Value;

        // Every round switch starts off in a fresh sandbox.
        private static void TurnOffRoundSwitches()
        {
            // Only switches that are on are written.
            foreach (var roundSwitch in new[] { BetterSandboxPlugin.SwitchMapWhenOneLeft, BetterSandboxPlugin.RandomCardEveryone,
                BetterSandboxPlugin.RandomCardLosers, BetterSandboxPlugin.KeepScoreWhenOneLeft,
                BetterSandboxPlugin.RoundPick, BetterSandboxPlugin.RoundCardEveryone, BetterSandboxPlugin.RoundCardLosers })
                if (roundSwitch.Value) roundSwitch.Value = false;
        }

        // Card bar rebuild state, and when to check the bars next.
        private bool barsRebuilt;
        /// <summary>
        /// Unscaled time before which WatchCardBars does nothing.
        /// </summary>
        private float nextBarCheck;

        // Stops any round in progress and puts everyone back on the map's spawns, alive.
        internal string RespawnEveryone()
        {
            // Stops the round-end coroutine and clears the round and map flags first, so no
            // half-finished round keeps running.
            if (!Offline) return "OFFLINE ONLY";
            if (roundCoroutine != null) { StopCoroutine(roundCoroutine); roundCoroutine = null; }
            roundRunning = false;
            changingMap = false;
            heldDead.Clear();
            var m = PlayerManager.instance;
            // After the reset above, a missing manager only skips the respawn itself.
            if (m == null || MapManager.instance == null) return "NOBODY TO RESPAWN";

            // Frozen while being moved to the spawn points and revived; WaitForMoves unfreezes
            // them.
            m.SetPlayersSimulated(false);
            try { m.MovePlayers(MapManager.instance.GetSpawnPoints()); }
            catch (System.Exception e) { Log.LogWarning("Respawn move failed: " + e.Message); }
            m.RevivePlayers();
            // The wait runs as its own coroutine, so this returns at once.
            StartCoroutine(Safe(WaitForMoves(true)));
            return "EVERYONE RESPAWNED";
        }

        // Back to life only when no round mode is holding the dead.
        private void ReleaseHeldDead()
        {
            // Waits while a round end runs or any round mode is on, since RoundEnd revives
            // everyone itself.
            if (heldDead.Count == 0 || roundRunning || RoundModeOn) return;
            foreach (var p in heldDead)
            {
                if (p == null || p.data == null || !p.data.dead || GM_Test.instance == null || DelayReviveMethod == null) continue;
                // Revives through GM_Test's own DelayRevive coroutine, started on GM_Test; players
                // already alive are skipped.
                try { GM_Test.instance.StartCoroutine((IEnumerator)DelayReviveMethod.Invoke(GM_Test.instance, new object[] { p })); }
                catch (System.Exception e) { Log.LogWarning("Revive failed: " + e.Message); }
            }
            // Cleared even when some revives were skipped or failed.
            heldDead.Clear();
        }

        // Shows the score while keeping score is on in the offline sandbox, and forgets it
        // outside the sandbox.
        private void WatchScore()
        {
            // Wanted only 1.5 seconds after entering and with at least one player present.
            bool want = BetterSandboxPlugin.KeepScoreWhenOneLeft.Value && InSandbox && Offline
                        && Time.unscaledTime - sandboxEnteredAt > 1.5f && Players().Count > 0;
            if (!InSandbox)
            {
                // Scores are dropped outside the sandbox, so each visit starts at zero.
                if (teamPoints.Count > 0 || teamRounds.Count > 0) { teamPoints.Clear(); teamRounds.Clear(); }
            }
            // A change in what is wanted shows or hides the counter; outside the sandbox only the
            // flag is reset.
            if (want != scoreShown)
            {
                if (want) ShowScore();
                else if (InSandbox) HideScore();
                else scoreShown = false;
            }
            else if (want && Time.unscaledTime >= nextScoreCheck)
            {
                nextScoreCheck = Time.unscaledTime + 1f;
                // While shown, checked once a second; a change in the set of team ids redraws it.
                if (TeamsKey() != scoreTeams) ShowScore();
            }
        }

        // With a round mode on, the dead are held back, and the round ends once at most one
        // team is left standing.
        internal bool OnPlayerDied(Player player)
        {
            // Returns false when no round mode applies; true means the death was taken over here.
            if (!RoundModeOn || !Offline || !InSandbox) return false;
            if (player != null && !heldDead.Contains(player)) heldDead.Add(player);
            // Counts the distinct teams still alive: 0 or 1 ends the round. Example: with teams 0
            // and 1 and only team 1 alive the count is 1; with everyone dead it is 0, and the
            // round ends with no winner.
            if (!roundRunning && Players().Where(p => !p.data.dead).Select(p => p.teamID).Distinct().Count() <= 1)
                roundCoroutine = StartCoroutine(RoundEndGuarded());
            return true;
        }

        // A round end that stopped half-way brings everyone back.
        private System.Collections.IEnumerator RoundEndGuarded()
        {
            // If RoundEnd threw and left roundRunning set, RespawnEveryone stops everything and
            // brings players back.
            yield return Safe(RoundEnd());
            if (roundRunning)
            {
                Log.LogWarning("The round end stopped part-way; bringing everyone back.");
                // Cleared before RespawnEveryone, so it doesn't try to stop this coroutine while
                // it is running.
                roundCoroutine = null;
                RespawnEveryone();
            }
            roundCoroutine = null;
        }

        // Last one standing, with at least one of the round switches on.
        private System.Collections.IEnumerator RoundEnd()
        {
            // Set at once, so further deaths don't start a second round end.
            roundRunning = true;
            // The switches are read once here, so changes during the round end don't affect it;
            // the won-round options count only with keep score on.
            bool switchMap = BetterSandboxPlugin.SwitchMapWhenOneLeft.Value;
            bool cardsEveryone = BetterSandboxPlugin.RandomCardEveryone.Value;
            bool cardsLosers = BetterSandboxPlugin.RandomCardLosers.Value;
            bool keepScore = BetterSandboxPlugin.KeepScoreWhenOneLeft.Value;
            bool roundPick = keepScore && BetterSandboxPlugin.RoundPick.Value;
            bool roundEveryone = keepScore && BetterSandboxPlugin.RoundCardEveryone.Value;
            bool roundLosers = keepScore && BetterSandboxPlugin.RoundCardLosers.Value;
            var standing = Players().Where(p => !p.data.dead).ToList();
            // -1 when nobody is left; a point is scored only when exactly one team stands.
            int winningTeam = standing.Select(p => p.teamID).Distinct().Count() == 1 ? standing[0].teamID : -1;
            bool pointScored = keepScore && winningTeam >= 0;
            Log.LogInfo($"Last one standing: {(winningTeam >= 0 ? "team " + winningTeam : "nobody")}. "
                        + $"Switch map {On(switchMap)}, random card for everyone {On(cardsEveryone)}, "
                        + $"for losers {On(cardsLosers)}, keep score {On(keepScore)}; "
                        + $"when a round is won: card pick {On(roundPick)}, random card for everyone {On(roundEveryone)}, "
                        + $"for losers {On(roundLosers)}.");

            // Real-time wait, so time scaling doesn't stretch it.
            yield return new WaitForSecondsRealtime(1f); // let the deaths land
            // Leaving the sandbox during the wait ends the round end without respawning.
            if (!InSandbox) { roundRunning = false; yield break; }
            // Menus close before players are frozen and the round plays out.
            CloseAll();
            var pm = PlayerManager.instance;
            // Players stay frozen until RestorePlayers near the end.
            pm.SetPlayersSimulated(false);
            try { TimeHandler.instance.DoSpeedUp(); } catch { }

            var result = new ScoreResult();
            // Awaited so a won round is known before the pick phase is chosen.
            if (pointScored) yield return Safe(ScorePoint(winningTeam, standing[0], result));

            // Per-round cards are dealt before any map change; with no winner every player counts
            // as a loser.
            GiveRandomCards(winningTeam, cardsEveryone, cardsLosers);

            var load = new MapLoad();
            if (switchMap)
            {
                // Set before the load, so join checks, bar rebuilds and map requests wait.
                changingMap = true;
                yield return Safe(LoadMap(load));
            }

            // A won round: the losers pick, then the round's random cards.
            if (result.RoundWon)
            {
                // Losers are everyone not on the winning team, read after any map load.
                var losers = Players().Where(p => p.teamID != winningTeam).ToList();
                if (roundPick && losers.Count > 0) yield return Safe(PickPhase(losers));
                GiveRandomCards(winningTeam, roundEveryone, roundLosers);
            }
            // Leaving the sandbox during the picks ends the round end without respawning.
            if (!InSandbox) { changingMap = false; roundRunning = false; yield break; }

            // Calls the new map in if it loaded; otherwise players respawn on the current map's
            // spawn points.
            if (switchMap && load.Ok) yield return Safe(CallInMap(load, true));
            else
            {
                try { pm.MovePlayers(MapManager.instance.GetSpawnPoints()); }
                catch (System.Exception e) { Log.LogWarning("Respawn move failed: " + e.Message); }
                pm.RevivePlayers();
                yield return Safe(WaitForMoves(true));
            }
            // Runs after the wait as well, so anyone still frozen is fixed.
            RestorePlayers(true);
            heldDead.Clear();

            changingMap = false;
            roundRunning = false;
            roundCoroutine = null;
            // Redraws the counter after the round's score changes.
            if (BetterSandboxPlugin.KeepScoreWhenOneLeft.Value) ShowScore();
            RefreshPanels();
        }

        private static string On(bool b) => b ? "on" : "off";

        /// <summary>
        /// Calls Do directly, not Request; round ends run only offline, where Request would call Do
        /// anyway.
        /// </summary>
        private void GiveRandomCard(Player p)
        {
            try
            {
                string key = RandomCardKey(p);
                if (key != null) Do(Act.Give, p.playerID, key);
            }
            catch (System.Exception e) { Log.LogWarning($"Random card for {PlayerName(p)} failed: {e.Message}"); }
        }

        // One random card for everyone, and one for each player not on the winning team, as
        // switched on.
        private void GiveRandomCards(int winningTeam, bool everyone, bool losers)
        {
            // Example: with both switches on, each loser gets two cards and each winner one.
            if (!everyone && !losers) return;
            foreach (var p in Players())
                for (int i = (everyone ? 1 : 0) + (losers && p.teamID != winningTeam ? 1 : 0); i > 0; i--)
                    GiveRandomCard(p);
        }

        // The losers pick a card in turn, through the game's pick hooks; bots without the bots
        // mod get a random card instead.
        private IEnumerator PickPhase(List<Player> losers)
        {
            // Each loser picks through the game's own pick flow, wrapped in the game mode's pick
            // hooks.
            var pm = PlayerManager.instance;
            // Whether that bots plugin is loaded decides if a bot picks for itself.
            bool botsMod = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.kanty.rounds.bots");
            try { TimeHandler.instance.DoSpeedUp(); } catch { }
            yield return Safe(UnboundLib.GameModes.GameModeManager.TriggerHook("PickStart"));
            // Players are hidden through a private method for the picks; failures are ignored.
            try { SetPlayersVisibleMethod?.Invoke(pm, new object[] { false }); } catch { }
            foreach (var p in losers)
            {
                if (p == null || !InSandbox) continue;
                // Without that plugin a bot gets a random card instead of a pick.
                if (IsBot(p) && !botsMod) { GiveRandomCard(p); continue; }
                yield return Safe(UnboundLib.GameModes.GameModeManager.TriggerHook("PlayerPickStart"));
                try { CardChoiceVisuals.instance.Show(p.playerID, true); }
                catch (System.Exception e) { Log.LogDebug("Pick visuals: " + e.Message); }
                // One pick for this player, run to its end before the next player's turn.
                yield return Safe(CardChoice.instance.DoPick(1, p.playerID, PickerType.Player));
                yield return Safe(UnboundLib.GameModes.GameModeManager.TriggerHook("PlayerPickEnd"));
                yield return new WaitForSecondsRealtime(0.1f);
            }
            // Visuals are hidden and the closing hook runs once all picks are done.
            try { CardChoiceVisuals.instance.Hide(); } catch { }
            yield return Safe(UnboundLib.GameModes.GameModeManager.TriggerHook("PickEnd"));
        }

        // ---- score (arms race's rules: points win a round, rounds win the game) ----

        // The arms race handler's setting where it has a positive one, else the default.
        private static int Setting(string name, int fallback)
        {
            // Example: a stored value of 3 returns 3; a missing key, a non-int value, or 0 or less
            // falls back to the default.
            try
            {
                var handler = UnboundLib.GameModes.GameModeManager.GetHandler("Arms race");
                if (handler?.Settings != null && handler.Settings.TryGetValue(name, out object value)
                    && value is int n && n > 0) return n;
            }
            catch { }
            return fallback;
        }
        /// <summary>
        /// Two points win a round when the handler has no positive setting of its own.
        /// </summary>
        internal static int PointsToWinRound => Setting("pointsToWinRound", 2);
        /// <summary>
        /// Five rounds win the game unless the handler sets otherwise.
        /// </summary>
        internal static int RoundsToWinGame => Setting("roundsToWinGame", 5);

        // Makes sure the current game mode's settings hold the score limits.
        private static void EnsureScoreSettings()
        {
            // Adds only the keys that are missing, so existing settings are never overwritten.
            try
            {
                var settings = UnboundLib.GameModes.GameModeManager.CurrentHandler?.Settings;
                if (settings == null) return;
                if (!settings.ContainsKey("pointsToWinRound")) settings.Add("pointsToWinRound", PointsToWinRound);
                if (!settings.ContainsKey("roundsToWinGame")) settings.Add("roundsToWinGame", RoundsToWinGame);
            }
            catch (System.Exception e) { Log.LogDebug("Score settings: " + e.Message); }
        }

        // Every team present, zeroed if new.
        private void EnsureTeams()
        {
            // Adds a zero entry for every team present and keeps existing scores.
            foreach (var p in Players())
            {
                if (!teamPoints.ContainsKey(p.teamID)) teamPoints[p.teamID] = 0;
                if (!teamRounds.ContainsKey(p.teamID)) teamRounds[p.teamID] = 0;
            }
        }

        // One point for the winning team; enough points win a round, enough rounds win the game.
        private System.Collections.IEnumerator ScorePoint(int team, Player winner, ScoreResult result)
        {
            // Example with 2 points to win a round: the first point makes 1/2; the second makes
            // 2/2, adds a round to that team, and after a 2-second wait every team's points go
            // back to 0.
            EnsureScoreSettings();
            EnsureTeams();
            teamPoints[team]++;
            bool roundWon = teamPoints[team] >= PointsToWinRound;
            if (roundWon) teamRounds[team]++;
            result.RoundWon = roundWon;
            Log.LogInfo($"Team {team} wins a point: {teamPoints[team]}/{PointsToWinRound} points, {teamRounds[team]}/{RoundsToWinGame} rounds.");

            // The visuals get copies, since the points are reset below while the sequence may
            // still be playing.
            var beforePoints = new Dictionary<int, int>(teamPoints);
            var beforeRounds = new Dictionary<int, int>(teamRounds);
            System.Collections.IEnumerator sequence = null;
            // RwfScore is tried first; if that throws, the game's own two-team visuals are used.
            try { sequence = RwfScore.Sequence(beforePoints, beforeRounds, team, roundWon); }
            catch (System.Exception) { sequence = VanillaSequence(beforePoints, beforeRounds, team, roundWon); }
            // Run as a separate coroutine and not awaited; the fixed wait below stands in for it.
            if (sequence != null) StartCoroutine(Safe(sequence));

            yield return new WaitForSecondsRealtime(roundWon ? 2f : 1f);
            if (!roundWon) yield break;

            // The points start over when a round is won; the rounds when the game is won.
            foreach (var key in teamPoints.Keys.ToList()) teamPoints[key] = 0;
            // The game is won only when the winning team's rounds reach RoundsToWinGame.
            if (teamRounds[team] < RoundsToWinGame) yield break;
            try
            {
                // The winner's colour is used when known, else the colour for the team id.
                Color col = PlayerSkinBank.GetPlayerSkinColors(winner != null ? winner.colorID() : team).winText;
                UIHandler.instance.DisplayScreenText(col, "VICTORY!", 1f);
            }
            catch (System.Exception e) { Log.LogDebug("Victory text: " + e.Message); }
            Log.LogInfo($"Team {team} won the game ({RoundsToWinGame} rounds); the score starts over.");
            yield return new WaitForSecondsRealtime(1.5f);
            // Rounds reset 1.5 seconds after the victory text, so the counter clears after it.
            foreach (var key in teamRounds.Keys.ToList()) teamRounds[key] = 0;
        }

        // The game's own point visuals, for teams 0 and 1.
        private static IEnumerator VanillaSequence(Dictionary<int, int> points, Dictionary<int, int> rounds, int team, bool roundWon)
        {
            // A team with no entry counts as 0; only teams 0 and 1 are shown.
            int Get(Dictionary<int, int> d, int k) => d.TryGetValue(k, out int v) ? v : 0;
            if (!roundWon) return PointVisualizer.instance.DoSequence(Get(points, 0), Get(points, 1), team == 0);
            return PointVisualizer.instance.DoWinSequence(Get(points, 0), Get(points, 1), Get(rounds, 0), Get(rounds, 1), team == 0);
        }

        // Shows the round counter with the current score, through RWF where it's there, else
        // the game's own small counter.
        internal void ShowScore()
        {
            // Returns early without a UI handler, leaving scoreShown unchanged.
            int Get(Dictionary<int, int> d, int k) => d.TryGetValue(k, out int v) ? v : 0;
            if (UIHandler.instance == null) return;
            EnsureScoreSettings();
            EnsureTeams();
            // SetNumberOfRounds is found by reflection each time; if it is missing or throws,
            // nothing happens.
            try { HarmonyLib.AccessTools.Method(typeof(UIHandler), "SetNumberOfRounds")?.Invoke(UIHandler.instance, new object[] { RoundsToWinGame }); }
            catch { }
            try { RwfScore.ShowCounter(teamPoints, teamRounds); }
            catch (System.Exception)
            {
                // The fallback counter shows only teams 0 and 1.
                try { UIHandler.instance.ShowRoundCounterSmall(Get(teamRounds, 0), Get(teamRounds, 1), Get(teamPoints, 0), Get(teamPoints, 1)); }
                catch (System.Exception e) { Log.LogDebug("Score counter: " + e.Message); }
            }
            scoreShown = true;
            // Remembers which teams were drawn, so WatchScore can spot a change.
            scoreTeams = TeamsKey();
        }

        /// <summary>
        /// Clears both tables and redraws the counter if it is shown.
        /// </summary>
        internal string ResetScore()
        {
            teamPoints.Clear();
            teamRounds.Clear();
            if (scoreShown) ShowScore();
            return "SCORE RESET";
        }

        /// <summary>
        /// A sorted list of the distinct team ids; teams 1, 0, 1 give "0,1".
        /// </summary>
        private static string TeamsKey() => string.Join(",", Players().Select(p => p.teamID).Distinct().OrderBy(t => t));

        private void HideScore()
        {
            try { UIHandler.instance?.HideRoundCounterSmall(); }
            catch { }
            // Cleared even when hiding throws.
            scoreShown = false;
        }

        /// <summary>
        /// Team set the counter was last drawn for.
        /// </summary>
        private string scoreTeams = "";

        // ---- feedback ----

        internal void Flash(string message)
        {
            // Goes to the card panel when our menu is open, else the map picker when it is open,
            // else the hub's status line.
            if (menuOpen) panel?.Flash(message, 1.6f);
            else if (mapPicker.IsOpen) mapPicker.Flash(message);
            else hub.Status(message);
        }

        /// <summary>
        /// Asks the panel, the picker and the hub to redraw.
        /// </summary>
        private void RefreshPanels()
        {
            panel?.Refresh();
            mapPicker.Refresh();
            hub.Refresh();
        }

        // ---- typing and key capture ----

        private static bool BlockedByTyping(KeyCode key)
        {
            // Function keys F1 to F15 always pass, even while something is being typed.
            if (key >= KeyCode.F1 && key <= KeyCode.F15) return false;
            if (DevConsole.isTyping) return true;
            // A focused TMP or legacy input field on the selected object blocks the key.
            var sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (sel != null)
            {
                var tmp = sel.GetComponent<TMP_InputField>();
                if (tmp != null && tmp.isFocused) return true;
                var legacy = sel.GetComponent<InputField>();
                if (legacy != null && legacy.isFocused) return true;
            }
            return false;
        }

        /// <summary>
        /// While set, Update does nothing but PollCapture until a key comes in.
        /// </summary>
        internal void CaptureKey(ConfigEntry<KeyCode> entry, Action done)
        {
            captureEntry = entry;
            captureDone = done;
        }

        /// <summary>
        /// Mouse buttons and every KeyCode from JoystickButton0 on are ignored; Escape ends the
        /// capture without changing the binding. The callback is cleared before it runs, so it can
        /// start a new capture.
        /// </summary>
        private void PollCapture()
        {
            foreach (var key in AllKeys)
            {
                if (key == KeyCode.None || (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)) continue;
                if (key >= KeyCode.JoystickButton0) continue;
                if (!Input.GetKeyDown(key)) continue;
                if (key != KeyCode.Escape) captureEntry.Value = key;
                var done = captureDone;
                captureEntry = null;
                captureDone = null;
                done?.Invoke();
                return;
            }
        }

        // ---- reflected game members ----

        private static readonly FieldInfo VelSimulated = AccessTools.Field(typeof(PlayerVelocity), "simulated");
        /// <summary>
        /// AccessTools returns null when a member isn't found; each use checks for null before
        /// reading or calling.
        /// </summary>
        private static readonly FieldInfo VelKinematic = AccessTools.Field(typeof(PlayerVelocity), "isKinematic");
        private static readonly MethodInfo PlayerWasAddedMethod = AccessTools.Method(typeof(GM_Test), "PlayerWasAdded");
        private static readonly MethodInfo DelayReviveMethod = AccessTools.Method(typeof(GM_Test), "DelayRevive");
        private static readonly MethodInfo SetPlayersVisibleMethod = AccessTools.Method(typeof(PlayerManager), "SetPlayersVisible");

        // Players who died while a round mode is on; they're held back until the round is over.
        private readonly List<Player> heldDead = new List<Player>();

        /// <summary>
        /// The running RoundEndGuarded coroutine, so RespawnEveryone can stop it.
        /// </summary>
        private Coroutine roundCoroutine;

        /// <summary>
        /// Steps the inner enumerator by hand because C# doesn't allow yield return inside a try
        /// that has a catch; an exception from MoveNext is logged and ends the step. A nested
        /// IEnumerator yielded by the inner one is still run by Unity as a sub-coroutine.
        /// </summary>
        private static IEnumerator Safe(IEnumerator inner)
        {
            while (true)
            {
                object current;
                try { if (!inner.MoveNext()) yield break; current = inner.Current; }
                catch (System.Exception e) { Log.LogWarning("Round step failed: " + e); yield break; }
                yield return current;
            }
        }
    }
}
