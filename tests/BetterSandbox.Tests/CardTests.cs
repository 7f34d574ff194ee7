/*
 * Drives the sandbox card menu with scripted presses, clicks and waits, then checks the visible
 * text, the players' hands, the card bar and the log. Each test builds on the Sandbox fixture and
 * on shared game singletons such as CardManager and PlayerManager, so joining with Space and
 * opening the hub with F2 must come before any menu click. Private controller methods such as
 * CardIndex and RandomCardKey are reached by name through Call, so renaming one breaks these tests
 * at run time rather than at build. FancyCardBarTests reuses Tiles to check squares built when a
 * player has no card-bar square to copy.
 */
using System.Collections.Generic;
using System.Linq;
using UnboundLib.Utils;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BetterSandbox.Tests
{
    public class CardTests : Sandbox
    {
        // The card list's tiles, in the order they stand.
        internal static List<SbCardTile> Tiles()
            => Resources.FindObjectsOfTypeAll<SbCardTile>().Where(t => t.gameObject.activeInHierarchy)
                .OrderBy(t => t.transform.GetSiblingIndex()).ToList();

        /// <summary>
        /// Transform.Find returns null when any node on this path is renamed, so a layout change
        /// throws NullReferenceException here instead of failing an assert.
        /// </summary>
        private static bool CategoryToggleShown
            => ToggleCardsMenuHandler.cardMenuCanvas.transform.Find("CardMenu/Top/Categories/ButtonsScroll/Viewport/Content/Vanilla/Toggle").gameObject.activeSelf;

        /// <summary>
        /// The bot added here becomes player 2, so EVERYONE means two players and Hand(1) is the
        /// bot's hand.
        /// </summary>
        [Fact]
        public void CardMenuGivesTakesSwitchesModesAndGoesBack()
        {
            // Space joins player 1 and F2 opens the hub; the give target starts on player 1, who
            // holds 0 cards.
            Do("press Space", "press F2", "wait 1", "click ADD BOT", "wait 0.2", "click GIVE CARDS...", "wait 0.2");
            Assert.True(Shows("GIVE TO: PLAYER 1 (0)"));
            // In give mode the category toggles are hidden.
            Assert.False(CategoryToggleShown);
            Do("click Fireball", "wait 0.5");
            Assert.Equal("Fireball", Hand(0));
            // Bar(0) shows the card-bar square's two letters, "Fi" for Fireball.
            Assert.Equal("Fi", Bar(0));
            // A right click takes the card away; on a player without it, the menu only reports and
            // removes nothing.
            Do("rightclick Big Bullet");
            Assert.True(Shows("DOESN'T HAVE IT"));

            // With the target on EVERYONE, one click gives Big Bullet to both players, after
            // player 1's Fireball.
            Do("click GIVE TO", "click > EVERYONE", "click Big Bullet", "wait 0.5");
            Assert.Equal("Fireball,Big Bullet", Hand(0));
            Assert.Equal("Big Bullet", Hand(1));
            // With EVERYONE, a right click removes Fireball from whoever holds it, so player 1
            // keeps only Big Bullet.
            Do("rightclick Fireball", "wait 0.5");
            Assert.Equal("Big Bullet", Hand(0));
            Do("rightclick Fireball");
            Assert.True(Shows("NOBODY HAS IT"));

            // The other click mode gives the menu its own on/off click back, with the categories.
            Do("click CLICK: GIVE CARD", "click Fireball");
            Assert.True(Shows("FIREBALL (OFF)"));
            Assert.True(CategoryToggleShown);
            // The unchanged hand shows that the click only toggled the card and gave nothing.
            Assert.Equal("Big Bullet", Hand(0));
            Do("click CLICK: TURN ON/OFF", "click RANDOM CARD", "wait 0.5");
            Assert.False(CategoryToggleShown);
            Assert.True(Shows("+ A RANDOM CARD FOR EVERYONE"));
            // Each player held one Big Bullet, so one random card for everyone brings both to two.
            Assert.All(Players, p => Assert.Equal(2, p.data.currentCards.Count));
            Do("click UNDO LAST CARD", "wait 0.5");
            Assert.True(Shows("- EVERYONE'S LAST CARD"));
            // Undo removes only the newest card from each player, taking the bot back to Big
            // Bullet.
            Assert.Equal("Big Bullet", Hand(1));
            Do("click CLEAR CARDS", "wait 0.5");
            Assert.True(Shows("EVERYONE'S CARDS CLEARED"));
            // The joined string is empty only if both hands and the bar are all empty.
            Assert.Equal("", Hand(0) + Hand(1) + Bar(0));

            Do("click BACK", "wait 0.5");
            // BACK hides the card menu canvas and returns to the hub, where PICK MAP... shows
            // again.
            Assert.False(ToggleCardsMenuHandler.cardMenuCanvas.activeSelf);
            Assert.True(Shows("PICK MAP..."));

            // Closed by its own button, the menu is tidied up after: our column and mode are gone.
            Do("click GIVE CARDS...", "wait 0.2", "click CLICK: GIVE CARD", "click CLOSE", "wait 0.1");
            Assert.False(Controller.AnyOpen);
            Assert.True(CategoryToggleShown);
            // Host.Find returning null shows that the added RANDOM CARD button was removed from
            // the shared card menu.
            Assert.Null(Host.Find("RANDOM CARD"));
        }

        [Fact]
        public void CardsPanelListsSquaresAndTakesExactlyTheClickedCard()
        {
            // Before anyone joins there is no player, so RANDOM CARD refuses with JOIN FIRST.
            Do("press F2", "wait 1", "click RANDOM CARD");
            Assert.True(Shows("JOIN FIRST"));
            Do("press Space", "wait 0.5", "click UNDO LAST CARD");
            // Undo on an empty hand reports NO CARDS and changes nothing.
            Assert.True(Shows("NO CARDS"));
            Give(0, "Fireball");
            Give(0, "Big Bullet");
            // Fireball is given twice, so taking by square must remove the clicked first copy, not
            // the newest one.
            Give(0, "Fireball");
            Do("click GIVE TO", "wait 0.5", "click EVERYONE", "wait 0.5");
            Assert.True(Shows("> EVERYONE  1 PLAYER"));
            Do("click PLAYER 1", "wait 1");
            // Choosing PLAYER 1 in the target list lists that player's three cards.
            Assert.True(Shows("> PLAYER 1  3 CARDS"));
            // One square per card, copied from the player's own card-bar squares.
            Assert.Equal(new[] { "Fi", "Bi", "Fi" }, Tiles().Select(t => t.GetComponentInChildren<TMPro.TMP_Text>().text));

            // The first square is card index 0, the first Fireball; the log counts from 1, so it
            // says "card 1", and the hand keeps Big Bullet,Fireball in order.
            EngineHost.Click(Tiles()[0].gameObject, UnityEngine.EventSystems.PointerEventData.InputButton.Left);
            Do("wait 1");
            Assert.Equal("Big Bullet,Fireball", Hand(0));
            Assert.Contains("Took Fireball (card 1) from PLAYER 1.", Log);
            Assert.True(Shows("- FIREBALL"));
            // The list is rebuilt after the take, leaving two squares.
            Assert.Equal(2, Tiles().Count);

            CardManager.cards["Fireball"].enabled = false;
            Do("click RANDOM CARD", "wait 0.5");
            // Even with Fireball disabled the random give adds one card, taking the hand from two
            // to three.
            Assert.Equal(3, Players[0].data.currentCards.Count);
            string last = Players[0].data.currentCards.Last().cardName;
            Do("click UNDO LAST CARD", "wait 0.5");
            Assert.True(Shows("- " + last.ToUpper()));
            // Undo removes exactly the random card, named in upper case, and leaves the earlier
            // two.
            Assert.Equal("Big Bullet,Fireball", Hand(0));
            Do("click CLEAR CARDS", "wait 0.5");
            Assert.True(Shows("CARDS CLEARED"));
            Assert.True(Shows("NO CARDS YET"));
        }

        /// <summary>
        /// Hovering a square builds a preview copy of the card; leaving lets it go after a short
        /// delay.
        /// </summary>
        [Fact]
        public void HoveringASquareRaisesACopyOfTheCardAndLeavingLetsItGo()
        {
            Do("press Space", "wait 0.5");
            Give(0, "Shield Charge");
            Do("press F2", "wait 1", "click GIVE TO", "wait 0.5", "click > PLAYER 1", "wait 1");
            // Low on the screen, the card doesn't fit under the MAP panel, which moves up.
            var slot = (RectTransform)Host.Find("MapSlot").transform;
            slot.anchoredPosition = new Vector2(0f, -400f);
            var map = (RectTransform)slot.GetChild(0);

            // "hover Sh" points at the square by its two letters.
            Do("hover Sh", "wait 0.5");
            var copy = Host.Find("Preview Shield Charge");
            Assert.NotNull(copy);
            Assert.Null(copy.transform.Find("Back"));
            Assert.Null(copy.transform.Find("Damagable"));
            // The copy keeps the card's Canvas but drops its Back and Damagable children.
            Assert.NotNull(copy.transform.Find("Canvas"));
            // The map panel's y rises above 50 to make room for the copy.
            Assert.True(map.anchoredPosition.y > 50f);
            Assert.Contains("Card preview 'Shield Charge'", Log);

            // An empty hover leaves the square; the copy is still there after 0.05 s and gone
            // after 0.55 s, with the map back at y 0.
            Do("hover", "wait 0.05");
            Assert.NotNull(Host.Find("Preview Shield Charge"));
            Do("wait 0.5");
            Assert.Null(Host.Find("Preview Shield Charge"));
            Assert.Equal(0f, map.anchoredPosition.y);

            Do("hover Sh", "wait 0.5", "press F2", "wait 0.5");
            // FindObjectsOfTypeAll also returns inactive objects, so this proves that closing the
            // menu while hovering destroyed the copy rather than hiding it.
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<CardInfo>(), c => c.name.StartsWith("Preview"));
        }

        [Fact]
        public void CardIndexPinsTheCopyOrFallsBackToTheNewestByName()
        {
            Do("press Space", "wait 0.2");
            // The card object is renamed so that its name holds a pipe, the same character that
            // splits a key.
            CardManager.GetCardInfoWithName("Shield Charge").name = "Shield|Charge";
            Give(0, "Fireball");
            Give(0, "Big Bullet");
            Give(0, "Fireball");
            Give(0, "Shield Charge");
            // Hand order is Fireball, Big Bullet, Fireball, Shield|Charge at indexes 0 to 3.
            var p = Players[0];
            Assert.Equal(1, Call<int>("CardIndex", p, "1|Big Bullet"));
            // Index 1 holds Big Bullet, so "1|Fireball" falls back to the newest Fireball, at
            // index 2.
            Assert.Equal(2, Call<int>("CardIndex", p, "1|Fireball"));
            Assert.Equal(0, Call<int>("CardIndex", p, "0"));
            // A plain index past the end gives -1.
            Assert.Equal(-1, Call<int>("CardIndex", p, "9"));
            // A name nobody holds gives -1 even when the index exists.
            Assert.Equal(-1, Call<int>("CardIndex", p, "0|Nowhere"));
            // Everything after the first pipe is the name, so "Shield|Charge" still matches index
            // 3.
            Assert.Equal(3, Call<int>("CardIndex", p, "3|Shield|Charge"));
        }

        /// <summary>
        /// With two players the order is 0, 1, EVERYONE, 0; an out-of-range target such as 7 moves
        /// to player 0.
        /// </summary>
        [Fact]
        public void CycleTargetRunsThroughThePlayersThenEveryone()
        {
            Do("press Space", "press F2", "wait 1", "click ADD BOT", "wait 0.2");
            Controller.SetTarget(0);
            Controller.CycleTarget();
            Assert.Equal(1, Controller.Target().playerID);
            Controller.CycleTarget();
            Assert.True(Controller.TargetsEveryone);
            Controller.CycleTarget();
            Assert.Equal(0, Controller.Target().playerID);
            Controller.SetTarget(7);
            Controller.CycleTarget();
            Assert.Equal(0, Controller.Target().playerID);
        }

        [Fact]
        public void RandomCardKeyPrefersAllowedThenEnabledThenAnyCard()
        {
            Do("press Space", "wait 0.2");
            var p = Players[0];
            Give(0, "Fireball");
            Give(0, "Big Bullet");
            foreach (var card in CardManager.cards.Values) card.cardInfo.allowMultiple = false;
            // With every card single-copy, Shield Charge is the only enabled card player 1 doesn't
            // hold, so all twenty draws must return it.
            for (int i = 0; i < 20; i++) Assert.Equal("Shield Charge", Call<string>("RandomCardKey", p));
            CardManager.cards["Shield Charge"].enabled = false;
            // With no enabled card left to give, the draw falls back to enabled cards already
            // held.
            Assert.Contains(Call<string>("RandomCardKey", p), new[] { "Fireball", "Big Bullet" });
            foreach (var card in CardManager.cards.Values) card.enabled = false;
            // With every card disabled, a key is still returned.
            Assert.NotNull(Call<string>("RandomCardKey", p));
        }

        [Fact]
        public void ALongCardListShrinksItsSquaresToStayWithinFourRows()
        {
            Do("press Space", "wait 0.2");
            for (int i = 0; i < 40; i++) Give(0, "Fireball");
            Do("press F2", "wait 1", "click GIVE TO", "wait 0.5", "click > PLAYER 1", "wait 1");
            var grid = Tiles()[0].transform.parent.GetComponent<GridLayoutGroup>();
            // Forty squares at ten per row make exactly four rows, and the cells shrink to 27 wide
            // so the grid stays at 120 high.
            Assert.Equal(27f, grid.cellSize.x);
            Assert.Equal(10, grid.constraintCount);
            Assert.Equal(120f, grid.GetComponent<LayoutElement>().preferredHeight);
        }

        [Fact]
        public void AbbreviationTakesTwoLetters()
        {
            // The first letter is capitalised, surrounding spaces are trimmed, a one-letter name
            // gives one letter, and null gives "?".
            Assert.Equal("Fi", CardSquares.Abbreviation("fireball"));
            Assert.Equal("X", CardSquares.Abbreviation(" x "));
            Assert.Equal("?", CardSquares.Abbreviation(null));
        }
    }

    /// <summary>
    /// Runs the card menu with "fancycardbar" passed to the Sandbox base, and checks squares built
    /// for cards given without a card-bar square.
    /// </summary>
    public class FancyCardBarTests : Sandbox
    {
        public FancyCardBarTests() : base("fancycardbar") { }

        /// <summary>
        /// The true argument includes inactive children, so letters are found even when hidden.
        /// </summary>
        private static TMPro.TMP_Text Letters(SbCardTile tile) => tile.GetComponentInChildren<TMPro.TMP_Text>(true);

        [Fact]
        public void SquaresFromTheTemplateShowTheFancyPictureInsteadOfLetters()
        {
            var icon = new GameObject("BulletIcon", typeof(RectTransform));
            // Big Bullet gets a FancyIcon that points at a new BulletIcon object; Fireball gets
            // none, so its square is expected to use BlankIcon with the card's Art.
            CardManager.GetCardInfoWithName("Big Bullet").gameObject.AddComponent<FancyCardBar.FancyIcon>().fancyIcon = icon;
            Do("press Space", "wait 0.2");
            // Cards another mod gave without the card bar have no square of their own to copy.
            Give(0, "Fireball", bar: false);
            Give(0, "Big Bullet", bar: false);
            Do("press F2", "wait 1", "click GIVE TO", "wait 0.5", "click > PLAYER 1", "wait 1");
            var tiles = CardTests.Tiles();
            Assert.NotNull(tiles[0].transform.Find("Square Fireball/BlankIcon(Clone)/Art(Clone)"));
            Assert.NotNull(tiles[1].transform.Find("Square Big Bullet/BulletIcon(Clone)"));
            // Every picture square hides its letters.
            Assert.All(tiles, t => Assert.False(Letters(t).enabled));

            // Switched off, it leaves the letters.
            Resources.FindObjectsOfTypeAll<FancyCardBar.FancyCardBar>().Single().active = false;
            Give(0, "Fireball", bar: false);
            Do("wait 1");
            tiles = CardTests.Tiles();
            Assert.Equal("Fi", Letters(tiles[2]).text);
            Assert.True(Letters(tiles[2]).enabled);
            // The third square, built after switching the component off, shows enabled letters and
            // has no BlankIcon.
            Assert.Null(tiles[2].transform.Find("Square Fireball/BlankIcon(Clone)"));
        }
    }
}
