using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnboundLib;
using UnityEngine;
using UnityEngine.UI;

namespace BetterSandbox
{
    /// <summary>
    /// The sandbox menu. It opens where the pause menu does: the pause button
    /// you click in practice, and escape.
    ///
    /// Kept rounded and fully opaque like the game's own UI, with an
    /// open/close curve on it so it feels like part of the game.
    /// </summary>
    internal class SandboxHub
    {
        // Column widths: the narrow columns, and the wider rounds column.
        private const float NarrowWidth = 390f;
        private const float WideWidth = 470f;

        // The width the card grids are fitted to, and their cell and gap.
        private const float CardListWidth = 314f;
        private const float MiniCard = 30f;
        private const float MiniGap = 4f;

        // Past this many rows the cells shrink instead of adding rows.
        private const int MaxCardRows = 4;

        // The marker before whoever the cards are currently given to.
        private const string Mark = "<color=#FF9A2E>> </color>";

        private readonly SandboxController owner;

        // The hover card the map slot and the card lists share.
        private SbCardPreview preview;

        private GameObject root;
        private CanvasGroup rootFade;

        private RectTransform title;
        private RectTransform statusRt;
        private TextMeshProUGUI status;
        private TextMeshProUGUI mapTitle;

        private SbButton giveToHeader;
        private SbButton botsHeader;
        private SbFold giveToFold;
        private SbFold botsFold;

        private bool giveToOpen;
        private bool botsOpen;

        // What the contents are built for, so only a change rebuilds them.
        private string playersShown;
        private string botsShown;

        private bool open;

        // IDs of the GIVE TO lists currently open, so the layout survives the
        // rebuilds a deal or an undo causes.
        private readonly HashSet<int> openLists = new HashSet<int>();

        // Lists that opened this refresh and should draw themselves shut.
        private readonly HashSet<int> justOpened = new HashSet<int>();

        // Lists that closed this refresh and should play their close instead
        // of leaving.
        private readonly HashSet<int> closingLists = new HashSet<int>();

        // The list that picking a player opened.
        private int pickOpened = int.MinValue;

        // How many cards each player's list was showing, so only the cards
        // added since are dealt in.
        private readonly Dictionary<int, int> shownCounts = new Dictionary<int, int>();

        private GameObject pauseButton;
        private UIHandler pauseFor;

        private float openedAt = -10f;
        private float closingAt = -1f;
        private float statusAt = -10f;

        // Each panel and its fade, animated in turn when the menu opens.
        private readonly List<RectTransform> panels = new List<RectTransform>();
        private readonly List<CanvasGroup> panelFades = new List<CanvasGroup>();

        public SandboxHub(SandboxController controller)
        {
            owner = controller;
        }

        public bool IsOpen
        {
            get { return open; }
        }

        public void Open()
        {
            if (!SandboxController.InSandbox) return;
            // Build leaves root null if it failed, so a failed build makes Open do nothing.
            if (root == null) Build();
            if (root == null) return;

            // Your pause button sitting under your own menu is asking to be
            // clicked, and it would fall on the menu behind the dimmer.
            ClosePauseMenu();

            open = true;
            closingAt = -1f;
            // Every opening starts over: folds closed, no open lists, no remembered counts. The
            // first rebuild then deals every list's cards in.
            openedAt = Time.unscaledTime;
            giveToOpen = false;
            botsOpen = false;
            openLists.Clear();
            justOpened.Clear();
            closingLists.Clear();
            pickOpened = int.MinValue;
            shownCounts.Clear();
            preview?.Clear();
            root.SetActive(true);
            // Alpha is zeroed before the rebuild, so the menu never shows at full opacity before
            // its fade starts.
            rootFade.alpha = 0f;
            Refresh(true);

            // Nothing is closed yet, so nothing animates in.
            foreach (SbFold fold in root.GetComponentsInChildren<SbFold>(true)) fold.Snap();
        }

        public void Close()
        {
            if (!open) return;
            open = false;
            // Only the timestamp is set here. Animate does the fade and turns the root off.
            closingAt = Time.unscaledTime;

            // The hover card is on top of everything, so it has to go first.
            preview?.ReleaseAll();
        }

        // Nothing closes the pause menu when escape does something else, so
        // ours would open on top of it and the pause button would be lost
        // behind the dimmer. Toggling it makes the game close it itself.
        private static void ClosePauseMenu()
        {
            try
            {
                // The toggle is only sent while the pause menu is actually up, because toggling it
                // otherwise would open it.
                if (!EscapeMenuHandler.isEscMenu || UIHandler.instance == null) return;
                UIHandler.instance.GetComponentInChildren<EscapeMenuHandler>(true)?.ToggleEsc();
            }
            catch { }
        }

        public void Watch()
        {
            EnsurePauseButton();

            // The game reads this the same way it reads its own exclusive
            // menus, so typing and space are left alone.
            Unbound.lockInputBools[BetterSandboxPlugin.Guid] = open;

            if (root == null) return;
            // Leaving the sandbox closes the menu, and Animate still runs its close.
            if (open && !SandboxController.InSandbox) Close();
            Animate();
            if (!open) return;

            // The contents are polled four times a second rather than every frame.
            if (Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 0.25f;
                Refresh(false);
            }
        }

        private float nextRefresh;

        // Fades and scales the menu and its panels in and out, and fades the
        // status line once it has been read.
        private void Animate()
        {
            float now = Time.unscaledTime;

            if (open)
            {
                float opened = now - openedAt;

                rootFade.alpha = SbStyle.EaseOutCubic(opened / 0.18f);
                rootFade.blocksRaycasts = true;
                // LerpUnclamped lets the overshoot of the back ease carry the scale past 1 before
                // it settles.
                title.localScale = Vector3.one * Mathf.LerpUnclamped(0.86f, 1f,
                    SbStyle.EaseOutBack(opened / 0.38f));

                for (int i = 0; i < panels.Count; i++)
                {
                    // Panel i starts 0.06 + 0.06 * i seconds after opening and takes 0.34 seconds.
                    // With four panels, the last one starts at 0.24 and finishes at 0.58. Panels
                    // are animated in the order Section added them: cards, map, bots, rounds.
                    float at = (opened - 0.06f - 0.06f * i) / 0.34f;
                    panelFades[i].alpha = SbStyle.EaseOutCubic(at);
                    panels[i].localScale = Vector3.one * Mathf.LerpUnclamped(0.9f, 1f,
                        SbStyle.EaseOutBack(at));
                }
            }
            else if (closingAt >= 0f)
            {
                // The close lasts 0.14 seconds. Raycasts are dropped at once, so nothing in the
                // fading menu can be clicked.
                float u = Mathf.Clamp01((now - closingAt) / 0.14f);

                rootFade.alpha = 1f - u;
                rootFade.blocksRaycasts = false;

                for (int i = 0; i < panels.Count; i++)
                    panels[i].localScale = Vector3.one * Mathf.Lerp(1f, 0.96f, u);

                // The root is only turned off once the fade is done. closingAt goes back to -1 so
                // this branch stops running.
                if (u >= 1f)
                {
                    // The hover card has to be back in its pool before the
                    // menu it hangs off is turned away.
                    preview?.Clear();
                    root.SetActive(false);
                    closingAt = -1f;
                }
            }

            // A confirmation fades once it has had time to be read.
            float shown = now - statusAt;
            // A status holds for 2.4 seconds, then fades over 0.4, so it is gone 2.8 seconds after
            // it was set. statusAt starts at -10, so nothing shows before the first message.
            status.alpha = shown < 2.4f
                ? 1f
                : 1f - Mathf.Clamp01((shown - 2.4f) / 0.4f);
            // Each new message pops from 1.12 scale down to 1 over 0.22 seconds.
            statusRt.localScale = Vector3.one * Mathf.LerpUnclamped(1.12f, 1f,
                SbStyle.EaseOutCubic(shown / 0.22f));
        }

        public void Status(string message)
        {
            if (status == null || string.IsNullOrEmpty(message)) return;
            status.text = message;
            statusAt = Time.unscaledTime;

            // Forced so that the lists show what the action just changed without waiting for the
            // poll.
            Refresh(true);
        }

        // ------------------------------------------------------------------
        // Building
        // ------------------------------------------------------------------

        private void Build()
        {
            try
            {
                // Borrow the game's own font if none has been set yet.
                if (SbStyle.Font == null)
                {
                    try { SbStyle.Font = UIHandler.instance?.jointGameText?.font; } catch { }
                }

                root = new GameObject("BetterSandboxMenu");
                // The menu is kept across scene loads and built only once.
                UnityEngine.Object.DontDestroyOnLoad(root);

                Canvas canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 45;

                CanvasScaler scaler = root.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Layout sizes are in 1920 by 1080 units. The scale follows width and height
                // equally.
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
                root.AddComponent<GraphicRaycaster>();

                rootFade = root.AddComponent<CanvasGroup>();

                // Blocks clicks from falling through to the menu behind it.
                Image backdrop = SbStyle.Box(root.transform, "Backdrop", null,
                    new Color(0.015f, 0.016f, 0.022f, 0.82f));
                backdrop.raycastTarget = true;
                SbStyle.Stretch(backdrop.rectTransform, 0f, 0f, 0f, 0f);

                TextMeshProUGUI titleText = SbStyle.Text(root.transform, "SANDBOX", 82f, Color.white,
                    TextAlignmentOptions.Center);
                titleText.characterSpacing = 8f;
                title = titleText.rectTransform;
                title.anchorMin = title.anchorMax = new Vector2(0.5f, 1f);
                title.pivot = new Vector2(0.5f, 0.5f);
                title.anchoredPosition = new Vector2(0f, -78f);
                title.sizeDelta = new Vector2(900f, 100f);

                status = SbStyle.Text(root.transform, " ", 26f, SbStyle.Orange,
                    TextAlignmentOptions.Center);
                statusRt = status.rectTransform;
                statusRt.anchorMin = statusRt.anchorMax = new Vector2(0.5f, 1f);
                statusRt.pivot = new Vector2(0.5f, 0.5f);
                statusRt.anchoredPosition = new Vector2(0f, -140f);
                statusRt.sizeDelta = new Vector2(1400f, 40f);
                status.alpha = 0f;

                GameObject sections = new GameObject("Sections", typeof(RectTransform));
                sections.transform.SetParent(root.transform, false);
                RectTransform sectionsRt = (RectTransform)sections.transform;
                sectionsRt.anchorMin = sectionsRt.anchorMax = new Vector2(0.5f, 1f);
                sectionsRt.pivot = new Vector2(0.5f, 1f);
                sectionsRt.anchoredPosition = new Vector2(0f, -178f);
                sectionsRt.sizeDelta = new Vector2(1780f, 840f);

                HorizontalLayoutGroup columns = sections.AddComponent<HorizontalLayoutGroup>();
                columns.spacing = 26f;
                columns.childAlignment = TextAnchor.UpperCenter;
                columns.childControlWidth = true;
                columns.childForceExpandWidth = false;
                columns.childControlHeight = false;
                columns.childForceExpandHeight = false;

                // Cards, map and bots keep their narrow-column sizes; the
                // rounds column is wider.
                BuildCards(sectionsRt);
                BuildMap(sectionsRt);
                BuildBots(sectionsRt);
                BuildRounds(sectionsRt);

                RectTransform hint = SbStyle.Text(root.transform,
                    BetterSandboxPlugin.MenuKey.Value
                        + " / ESCAPE CLOSES THIS MENU",
                    22f, SbStyle.Muted, TextAlignmentOptions.Center).rectTransform;
                hint.anchorMin = hint.anchorMax = new Vector2(0.5f, 0f);
                hint.pivot = new Vector2(0.5f, 0f);
                hint.anchoredPosition = new Vector2(0f, 28f);
                hint.sizeDelta = new Vector2(1200f, 34f);

                // The confirmation is made with the buttons, so it has to
                // draw above them.
                statusRt.SetAsLastSibling();

                root.SetActive(false);
                BetterSandboxPlugin.Log.LogInfo("Sandbox menu built.");
            }
            catch (Exception e)
            {
                BetterSandboxPlugin.Log.LogWarning("The sandbox menu could not be built: " + e);
                // A half-built menu is removed, so that Open sees root as null and never shows it.
                if (root != null) UnityEngine.Object.Destroy(root);
                root = null;
            }
        }

        // ------------------------------------------------------------------
        // Sections
        // ------------------------------------------------------------------

        /// <summary>
        /// One rounded panel under a heading: a column in the row Build lays out.
        /// </summary>
        private RectTransform Section(Transform parent, string name, float width,
            out TextMeshProUGUI heading)
        {
            GameObject panel = new GameObject(name, typeof(RectTransform));
            panel.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)panel.transform;
            rt.pivot = new Vector2(0.5f, 1f);   // each column hangs from the top edge

            LayoutElement panelWidth = panel.AddComponent<LayoutElement>();
            // The minimum equals the preferred width, so the row never squeezes a column below its
            // size.
            panelWidth.preferredWidth = width;
            panelWidth.minWidth = width;

            // Every panel is the same shape, so the stack reads as one.
            Image box = panel.AddComponent<Image>();
            box.sprite = SbStyle.Rounded;
            box.type = Image.Type.Sliced;
            box.color = SbStyle.Panel;

            VerticalLayoutGroup layout = panel.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(22, 22, 16, 22);
            layout.spacing = 10f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;

            ContentSizeFitter fit = panel.AddComponent<ContentSizeFitter>();
            // Panel height follows its contents, so opening a fold grows the panel. The row does
            // not control heights.
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The whole panel fades and rises with the menu, so the opening
            // is one motion rather than a curtain of things popping in.
            panelFades.Add(panel.AddComponent<CanvasGroup>());
            panels.Add(rt);

            heading = SbStyle.Text(rt, name, 32f, SbStyle.Orange, TextAlignmentOptions.Left);
            heading.enableAutoSizing = true;
            heading.fontSizeMin = 20f;
            heading.fontSizeMax = 32f;
            SbStyle.Fixed(heading.gameObject, 42f);

            Image rule = SbStyle.Box(rt, "Line", null, new Color(SbStyle.Orange.r, SbStyle.Orange.g,
                SbStyle.Orange.b, 0.8f));
            SbStyle.Fixed(rule.gameObject, 3f);

            return rt;
        }

        private static SbButton Button(Transform parent, string label, Action onClick,
            bool danger = false)
        {
            SbButton b = SbButton.Create(parent, label, onClick, 50f, 26f);
            if (danger) b.AccentColor = SbStyle.Danger;
            return b;
        }

        /// <summary>
        /// A button that owns its dropdown arrow, so the arrow sits in the
        /// button rather than floating at the panel's edge — the same row
        /// the heading buttons in GIVE TO and BOTS use.
        /// </summary>
        private static SbButton DropHeader(Transform parent, Action onClick, out RectTransform arrow)
        {
            SbButton header = SbButton.Create(parent, " ", onClick, 50f, 26f);

            // The label leaves room for the arrow it owns.
            SbStyle.Stretch(header.Label.rectTransform, 22f, 56f, 0f, 0f);

            Image glyph = SbStyle.Box(header.transform, "Arrow", SbStyle.Arrow,
                new Color(1f, 1f, 1f, 0.85f));
            arrow = glyph.rectTransform;
            arrow.anchorMin = arrow.anchorMax = new Vector2(1f, 0.5f);
            arrow.pivot = new Vector2(0.5f, 0.5f);
            arrow.anchoredPosition = new Vector2(-28f, 0f);
            arrow.sizeDelta = new Vector2(26f, 26f);

            return header;
        }

        private static void Note(Transform parent, string text, float height = 26f)
        {
            TextMeshProUGUI note = SbStyle.Text(parent, text, 20f, SbStyle.Muted,
                TextAlignmentOptions.Center);
            SbStyle.Fixed(note.gameObject, height);
        }

        private void BuildCards(Transform columns)
        {
            RectTransform panel = Section(columns, "CARDS", NarrowWidth, out _);

            // The credit line: a child the layout is told to leave alone,
            // sitting just above the panel's top-left corner.
            TextMeshProUGUI signature = SbStyle.Text(panel, " ", 20f, SbStyle.Orange,
                TextAlignmentOptions.BottomLeft);
            signature.text = SbStyle.Credit(signature.font);
            // The credit line sits outside the panel's layout, so it takes no space in the stack.
            signature.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            RectTransform sig = signature.rectTransform;
            sig.anchorMin = sig.anchorMax = new Vector2(0f, 1f);
            sig.pivot = new Vector2(0f, 0f);
            sig.anchoredPosition = new Vector2(4f, 6f);
            sig.sizeDelta = new Vector2(NarrowWidth, 26f);

            Button(panel, "GIVE CARDS...", () => owner.OpenCardMenu());

            // Who the dealt cards go to, as a header with the player list
            // under it, so picking a player isn't two clicks apart.
            giveToHeader = DropHeader(panel,
                () =>
                {
                    giveToOpen = !giveToOpen;
                    Refresh(true);
                }, out RectTransform giveToArrow);

            // The list hangs off the header and opens whenever giveToOpen is true.
            giveToFold = SbFold.CreateUnder(giveToHeader.gameObject, 10f, 10);
            giveToFold.IsOpen = () => giveToOpen;
            giveToFold.Arrow = giveToArrow;

            Button(panel, "RANDOM CARD", () => Status(owner.GiveRandomCard()));
            Button(panel, "UNDO LAST CARD", () => Status(owner.UndoLast()));
            Button(panel, "CLEAR CARDS", () => Status(owner.ClearCards()), danger: true);
        }

        private void BuildMap(Transform columns)
        {
            // A slot for the map column, so the panel and the hover card
            // can hang off it.
            GameObject mapGo = new GameObject("MapSlot", typeof(RectTransform));
            mapGo.transform.SetParent(columns, false);
            RectTransform slot = (RectTransform)mapGo.transform;
            slot.pivot = new Vector2(0.5f, 1f);
            // The slot, not the panel, is the row's child. The panel is anchored inside it and
            // fills its width.
            LayoutElement slotWidth = mapGo.AddComponent<LayoutElement>();
            slotWidth.preferredWidth = NarrowWidth;
            slotWidth.minWidth = NarrowWidth;

            RectTransform panel = Section(slot, "MAP", NarrowWidth, out mapTitle);

            // Fills the slot's width, hanging from its top edge.
            panel.anchorMin = new Vector2(0f, 1f);
            panel.anchorMax = new Vector2(1f, 1f);
            panel.pivot = new Vector2(0.5f, 1f);
            panel.anchoredPosition = Vector2.zero;
            panel.sizeDelta = new Vector2(0f, panel.sizeDelta.y);

            // The heading carries the map's name in a lighter colour.
            mapTitle.richText = true;

            Button(panel, "PICK MAP...", () => owner.OpenMapMenu());
            // The random pick passes no map key.
            Button(panel, "RANDOM MAP", () => Status(owner.ChangeMap(null)));

            // The hover card the card lists share, hung off the map slot.
            preview = SbCardPreview.Create(slot, panel);
        }

        private void BuildBots(Transform columns)
        {
            RectTransform panel = Section(columns, "BOTS", NarrowWidth, out _);
            Button(panel, "ADD BOT", () => Status(owner.AddBot()));

            // Header plus list, the same structure as the GIVE TO row.
            botsHeader = DropHeader(panel, () =>
                {
                    botsOpen = !botsOpen;
                    Refresh(true);
                }, out RectTransform botsArrow);

            botsFold = SbFold.CreateUnder(botsHeader.gameObject, 10f, 10);
            botsFold.IsOpen = () => botsOpen;
            botsFold.Arrow = botsArrow;

            Button(panel, "REMOVE ALL BOTS", () => Status(owner.RemoveAllBots()),
                danger: true);
            Button(panel, "KILL EVERYONE", () => Status(owner.KillEveryone()), danger: true);
            Button(panel, "RESPAWN EVERYONE", () => Status(owner.RespawnEveryone()));
        }

        private void BuildRounds(Transform columns)
        {
            RectTransform rounds = Section(columns, "WHEN ONE PLAYER IS LEFT", WideWidth, out _);

            SbToggle.Create(rounds, "SWITCH MAP", BetterSandboxPlugin.SwitchMapWhenOneLeft,
                null, 50f, 24f);

            SbToggle.Create(rounds, "EVERYONE GETS A RANDOM CARD",
                BetterSandboxPlugin.RandomCardEveryone, null, 50f, 24f);
            SbToggle.Create(rounds, "LOSERS GET A RANDOM CARD",
                BetterSandboxPlugin.RandomCardLosers, null, 50f, 24f);

            // What the keep-score path does at round end is its own option,
            // so the inner toggles sit in a reveal under it.
            SbFold keepScore = SbFold.CreateUnder(
                SbToggle.Create(rounds, "KEEP SCORE", BetterSandboxPlugin.KeepScoreWhenOneLeft,
                    null, 50f, 24f).gameObject, 10f, 10);
            // The inner toggles are shown only while KEEP SCORE is on.
            keepScore.IsOpen = () => BetterSandboxPlugin.KeepScoreWhenOneLeft.Value;
            SbStyle.Fixed(SbStyle.Text(keepScore.Content, "WHEN A PLAYER WINS A ROUND",
                22f, SbStyle.Orange, TextAlignmentOptions.Center).gameObject, MiniCard);
            SbToggle.Create(keepScore.Content, "CARD PICK PHASE",
                BetterSandboxPlugin.RoundPick, null, 44f, 22f);
            SbToggle.Create(keepScore.Content, "EVERYONE GETS A RANDOM CARD",
                BetterSandboxPlugin.RoundCardEveryone, null, 44f, 22f);
            SbToggle.Create(keepScore.Content, "LOSERS GET A RANDOM CARD",
                BetterSandboxPlugin.RoundCardLosers, null, 44f, 22f);
            Button(rounds, "RESET SCORE", () => Status(owner.ResetScore()));

            Note(rounds, "OFFLINE SANDBOX ONLY");
        }

        // ------------------------------------------------------------------
        // Refreshing
        // ------------------------------------------------------------------

        public void Refresh()
        {
            Refresh(false);
        }

        private void Refresh(bool force)
        {
            if (root == null) return;

            List<Player> players = SandboxController.Players();
            bool everyone = owner.TargetsEveryone;
            Player current = owner.Target();

            giveToHeader.Label.text =
                "GIVE TO: " + owner.TargetLabel();

            // Poll-rate, not only when things change.
            string playerKey = string.Join(",", players.Select(p => p.playerID + ":"
                + string.Join("/", p.data.currentCards.Select(c => c == null ? "" : c.name))))
                + "|" + (everyone ? SandboxController.Everyone : current?.playerID ?? -1);
            if (force || playerKey != playersShown)
            {
                // Rebuilding the contents while cards are settling would cut
                // their animation short, so the list waits until they are done.
                if (!owner.CardsSettling)
                {
                    playersShown = playerKey;

                    giveToFold.Clear();

                    // Lists of players who left are forgotten; everything still here
                    // keeps its state.
                    openLists.RemoveWhere(id => players.All(p => p.playerID != id));

                    if (players.Count == 0)
                    {
                        Note(giveToFold.Content, "NOBODY YET - PRESS SPACE TO JOIN",
                            MiniCard);
                    }
                    else
                    {
                        SbButton everyoneButton = SbButton.Create(giveToFold.Content, " ", () =>
                        {
                            ClosePickedList(int.MinValue);
                            owner.SetTarget(SandboxController.Everyone);
                            Refresh(true);
                        }, 40f, 22f);
                        everyoneButton.Label.text =
                            (everyone ? Mark : string.Empty)
                            + "EVERYONE  " + "<color=#9AA0AA><size=80%>" + players.Count + " "
                            + (players.Count == 1 ? "PLAYER" : "PLAYERS") + "</size></color>";
                    }

                    Transform col = giveToFold.Content;

                    foreach (Player player in players)
                    {
                        int id = player.playerID;

                        bool selected = !everyone && current != null && current.playerID == id;

                        SbButton row = SbButton.Create(col, " ", () => PickPlayer(id), 40f, 22f);
                        SbStyle.Stretch(row.Label.rectTransform, 22f, 46f, 0f, 0f);
                        row.Label.text = (selected ? Mark : string.Empty)
                            + SandboxController.ColoredName(player) + "  "
                            + "<color=#9AA0AA><size=80%>" + player.data.currentCards.Count + " CARDS</size></color>";

                        SbIconButton arrow = SbIconButton.Create(row.transform, SbStyle.Arrow,
                            () => ToggleList(id), MiniCard);

                        if (openLists.Contains(id))
                            BuildCardList(player, row, arrow.IconRect, closing: false);
                        else if (closingLists.Contains(id))
                            BuildCardList(player, row, arrow.IconRect, closing: true);
                    }

                    // Both sets describe a single rebuild, so they are cleared once it has used
                    // them.
                    justOpened.Clear();
                    closingLists.Clear();
                }
            }

            string map = SandboxController.CurrentMapKey;
            // With no map key, the heading is just MAP.
            mapTitle.text = string.IsNullOrEmpty(map)
                ? "MAP"
                : "MAP: <size=62%><color=#D8D8D8>" + SandboxController.MapLabel(map) + "</color></size>";

            List<Player> bots = players.Where(SandboxController.IsBot).ToList();

            // The count lives in the heading rather than a row of its own.
            botsHeader.Label.text = "BOTS (" + bots.Count + ")";

            // Bots are rebuilt only when the set of bot ids or their teams changes. The rows are
            // capped at ten, and the rest are counted in a note.
            string botsKey = string.Join(",", bots.Select(b => b.playerID + ":" + b.teamID));
            if (force || botsKey != botsShown)
            {
                botsShown = botsKey;

                botsFold.Clear();
                if (bots.Count == 0)
                    Note(botsFold.Content, "NO BOTS - ADD ONE ABOVE", MiniCard);

                foreach (Player bot in bots.Take(10))
                {
                    int id = bot.playerID;
                    SbButton row = SbButton.Create(botsFold.Content, " ", () =>
                    {
                        Status(owner.RemoveBot(id));
                        Refresh(true);
                    }, 40f, 22f);
                    row.AccentColor = SbStyle.Danger;
                    row.Label.text = SandboxController.ColoredName(bot);

                    TextMeshProUGUI x = SbStyle.Text(row.transform, "X", 24f, SbStyle.Danger,
                        TextAlignmentOptions.Right);
                    SbStyle.Stretch(x.rectTransform, 0f, 18f, 0f, 0f);
                }

                if (bots.Count > 10)
                    Note(botsFold.Content, "+" + (bots.Count - 10) + " MORE (REMOVE ALL BOTS CLEARS THEM)", 26f);
            }
        }

        private void PickPlayer(int id)
        {
            Player previous = owner.Target();
            bool wasEveryone = owner.TargetsEveryone;

            // Clicking the player it already gives to toggles their list.
            if (!wasEveryone && previous != null && previous.playerID == id)
            {
                ToggleList(id);
                if (openLists.Contains(id)) pickOpened = id;
                return;
            }

            ClosePickedList(id);
            owner.SetTarget(id);

            // Picking a player opens their list.
            if (openLists.Add(id))
            {
                justOpened.Add(id);
                pickOpened = id;
            }

            Refresh(true);
        }

        /// <summary>
        /// Closes the list that picking a player opened, so the menu does
        /// not pile up open lists.
        /// </summary>
        private void ClosePickedList(int keep)
        {
            // The list is moved to closingLists rather than just dropped, so the next rebuild
            // draws it once more and plays its close. keep stops the player being picked from
            // closing their own list.
            if (pickOpened != int.MinValue && pickOpened != keep && openLists.Remove(pickOpened))
                closingLists.Add(pickOpened);
            pickOpened = int.MinValue;
        }

        private void ToggleList(int id)
        {
            // A list the user toggles by hand is no longer the picked one, so picking another
            // player won't close it.
            if (id == pickOpened) pickOpened = int.MinValue;

            // A close needs no Refresh, because the fold sees the id gone and shuts itself. Only
            // opening needs a rebuild, so that justOpened is honoured.
            if (openLists.Remove(id)) return;

            openLists.Add(id);
            justOpened.Add(id);
            Refresh(true);
        }

        private bool RemoveCard(int playerID, int index, string cardName)
        {
            string message;
            bool removed = owner.RemoveCardAt(playerID, index, cardName, out message);
            Status(message);
            return removed;
        }

        /// <summary>
        /// A player's cards as a wrapping grid, hanging off the row and
        /// opening with the dropdown. Cards added since the list was last
        /// shown are dealt in; closing plays the list's close.
        /// </summary>
        private void BuildCardList(Player player, SbButton row, RectTransform arrow, bool closing)
        {
            int id = player.playerID;

            SbFold fold = SbFold.CreateUnder(row.gameObject, 6f, 6);
            // The fold reads openLists live. Removing an id is enough to close its fold without a
            // rebuild, which is why ToggleList can return early on a close.
            fold.IsOpen = () => openLists.Contains(id);
            fold.Arrow = arrow;
            bool opening = justOpened.Contains(id);

            List<CardInfo> cards = player.data.currentCards;
            List<CardInfo> shown = cards.Where(c => c != null).ToList();

            // How many were here before; the rest are dealt in. An opening
            // list deals every card in.
            int focus, before;
            // focus is the first card to deal in. An opening list deals from 0. A list seen before
            // deals from its old count, so 3 cards growing to 5 deal only the last two. A list
            // with no count on record starts at its full count and deals nothing.
            focus = opening
                ? 0
                : shownCounts.TryGetValue(id, out before) ? before : shown.Count;
            shownCounts[id] = shown.Count;

            if (shown.Count == 0)
            {
                Note(fold.Content, "NO CARDS YET", 24f);
            }
            else
            {
                float cell = MiniCard;

                // Cells are fitted to the grid width. At the default 30-unit cell and 4-unit gap,
                // floor(318 / 34) gives 9 per row, so 40 cards would need ceil(40 / 9) = 5 rows.
                int perRow = Mathf.FloorToInt(318f / (cell + MiniGap));
                int rows = Mathf.CeilToInt(shown.Count / (float)perRow);

                // Past four rows the stack is smaller cells, not more height.
                if (rows > MaxCardRows)
                {
                    // Past four rows the cell is sized so the cards fit in four rows. For 40
                    // cards, bigRows is 10 and the cell is floor((314 - 9 * 4) / 10) = 27, so the
                    // row holds floor(318 / 31) = 10 and the grid is 4 rows of 27 plus 3 gaps, 120
                    // high. Cells never go below 16, so at 100 cards the grid still grows to 7
                    // rows.
                    int bigRows = Mathf.CeilToInt(shown.Count / (float)MaxCardRows);
                    cell = Mathf.Max(16f, Mathf.Floor(
                        (CardListWidth - (bigRows - 1) * MiniGap) / bigRows));
                    perRow = Mathf.FloorToInt(318f / (cell + MiniGap));
                    rows = Mathf.CeilToInt(shown.Count / (float)perRow);
                }

                GameObject grid = new GameObject("Cards", typeof(RectTransform));
                grid.transform.SetParent(fold.Content, false);
                GridLayoutGroup layout = grid.AddComponent<GridLayoutGroup>();
                layout.cellSize = new Vector2(cell, cell);
                layout.spacing = new Vector2(MiniGap, MiniGap);
                layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                layout.constraintCount = perRow;
                layout.childAlignment = TextAnchor.UpperCenter;
                SbStyle.Fixed(grid, rows * cell + (rows - 1) * MiniGap);

                // One entry per card, taken once per refresh rather than
                // searching the whole list for every one of them.
                List<KeyValuePair<CardInfo, GameObject>> squares = CardSquares.LiveSquares(player);
                // Each square is taken at most once, so two copies of one card claim two different
                // squares. A square counts as a match if either its name or its cardName agrees. A
                // card with no free square gets a null square.
                bool[] taken = new bool[squares.Count];

                int drawn = 0;
                // This walks the raw list rather than the filtered one, so index is the card's
                // position in currentCards, null entries included. That is the position
                // RemoveCardAt is given.
                for (int i = 0; i < cards.Count; i++)
                {
                    CardInfo card = cards[i];
                    if (card == null) continue;

                    // The first square that still shows this card: two cards
                    // stacked are two squares, so each square is taken once.
                    GameObject square = null;
                    for (int s = 0; s < squares.Count; s++)
                    {
                        if (taken[s]) continue;
                        if (squares[s].Key == null) continue;
                        if (squares[s].Key.name != card.name && squares[s].Key.cardName != card.cardName)
                            continue;
                        taken[s] = true;
                        square = squares[s].Value;
                        break;
                    }

                    // What the index and name are captured for, so the
                    // tile's remove is this card's.
                    int index = i;
                    string cardName = card.name;

                    // Cards from focus on are dealt with a 0.025-second stagger capped at 0.4, so
                    // the 17th new card and every one after it share the last delay. Cards already
                    // shown get -1.
                    float delay = drawn >= focus ? Mathf.Min(0.4f, (drawn - focus) * 0.025f) : -1f;

                    SbCardTile.Create(grid.transform, player, card, square, preview, cell, delay,
                        () => RemoveCard(id, index, cardName));
                    drawn++;
                }
            }

            // A closing list is built open and then shuts, because IsOpen already reads false. An
            // opening one is built shut and then opens. Every other list appears at its final
            // state so that rebuilds don't animate it.
            if (closing) fold.StartOpen();
            else if (opening) fold.StartShut();
            else fold.Snap();
        }

        // ------------------------------------------------------------------
        // The pause menu's own button
        // ------------------------------------------------------------------

        /// <summary>
        /// Clones the pause menu's own button for the sandbox one, so it has
        /// exactly the same shape and gets its hover by being that button.
        /// </summary>
        private void EnsurePauseButton()
        {
            if (UIHandler.instance == null) return;

            // The clone is made again when the game's UI handler is replaced or the clone is
            // destroyed.
            if (pauseFor != UIHandler.instance || pauseButton == null)
            {
                pauseFor = UIHandler.instance;
                pauseButton = null;

                try
                {
                    Transform resume = UIHandler.instance.transform
                        .Find("Canvas/EscapeMenu/Main/Group/Resume");

                    if (resume != null)
                    {
                        pauseButton = UnityEngine.Object.Instantiate(resume.gameObject, resume.parent);
                        pauseButton.name = "Sandbox";
                        // The clone sits directly under Resume.
                        pauseButton.transform.SetSiblingIndex(resume.GetSiblingIndex() + 1);

                        TextMeshProUGUI label = pauseButton.GetComponentInChildren<TextMeshProUGUI>(true);
                        if (label != null) label.text = "SANDBOX";

                        Button b = pauseButton.GetComponent<Button>();
                        if (b != null)
                        {
                            // A fresh event drops the listeners copied with the Resume button, so
                            // clicking it only opens the sandbox.
                            b.onClick = new Button.ButtonClickedEvent();
                            b.onClick.AddListener(() =>
                            {
                                ClosePauseMenu();
                                owner.OpenHub();
                            });
                        }
                    }
                }
                catch (Exception e)
                {
                    BetterSandboxPlugin.Log.LogDebug("Pause menu button: " + e.Message);
                }
            }

            // The button is shown only in the sandbox, and is only touched when its state differs.
            if (pauseButton != null && pauseButton.activeSelf != SandboxController.InSandbox)
                pauseButton.SetActive(SandboxController.InSandbox);
        }
    }
}
