// Small working replacement for the ModdingUtils mod, written from its callers: giving and taking
// cards for real, on the hand and on the card bar, and the AI-minion mark. Not ModdingUtils' code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace ModdingUtils
{
    [BepInPlugin("pykess.rounds.plugins.moddingutils", "Modding Utils", "0.4.8")]
    public class ModdingUtilsPlugin : BaseUnityPlugin
    {
        private void Awake() => gameObject.AddComponent<Utils.Cards>();
    }
}

namespace ModdingUtils.Utils
{
    public class Cards : MonoBehaviour
    {
        public enum SelectionType { All, Oldest, Newest, Random }

        public static Cards instance;

        private void Awake() => instance = this;

        // A card may be had once unless it allows more.
        public bool PlayerIsAllowedCard(Player player, CardInfo card)
            => card.allowMultiple || !player.data.currentCards.Any(c => c != null && c.name == card.name);

        /// <summary>
        /// Only appends the card to the hand and to the bar, so the card's stat changes never reach
        /// the player here, unlike ModdingUtils, which applies them; reassign is ignored.
        /// </summary>
        public void AddCardToPlayer(Player player, CardInfo card, bool reassign = false, string twoLetterCode = "", float forceDisplay = 0f, float forceDisplayDelay = 0f, bool addToCardBar = true)
        {
            player.data.currentCards.Add(card);
            if (addToCardBar) SilentAddToCardBar(player.playerID, card, twoLetterCode, forceDisplay, forceDisplayDelay);
        }

        public void RemoveCardFromPlayer(Player player, int idx, bool editCardBar = true)
        {
            player.data.currentCards.RemoveAt(idx);
            if (editCardBar) Rebar(player);
        }

        public void RemoveCardFromPlayer(Player player, CardInfo card, SelectionType selectType = SelectionType.All, bool editCardBar = true)
        {
            var cards = player.data.currentCards;
            var at = Enumerable.Range(0, cards.Count).Where(i => cards[i] != null && cards[i].name == card.name).ToList();
            if (at.Count == 0) return;
            if (selectType == SelectionType.All) cards.RemoveAll(c => c != null && c.name == card.name);
            else cards.RemoveAt(selectType == SelectionType.Oldest ? at.First() : selectType == SelectionType.Newest ? at.Last() : at[UnityEngine.Random.Range(0, at.Count)]);
            if (editCardBar) Rebar(player);
        }

        public void RemoveAllCardsFromPlayer(Player player, bool clearBar = true)
        {
            player.data.currentCards.Clear();
            if (clearBar) Rebar(player);
        }

        /// <summary>
        /// The two-letter code and both display timings are ignored here, while ModdingUtils uses
        /// them for the bar button's label and to show the card for a while.
        /// </summary>
        public static void SilentAddToCardBar(int playerID, CardInfo card, string twoLetterCode = "", float forceDisplay = 0f, float forceDisplayDelay = 0f)
            => CardBarHandler.instance.AddCard(playerID, card);

        // The bar is emptied and filled again from the hand.
        private static void Rebar(Player player)
        {
            var bars = Bars(CardBarHandler.instance);
            if (bars == null || player.playerID < 0 || player.playerID >= bars.Length || bars[player.playerID] == null) return;
            bars[player.playerID].ClearBar();
            foreach (var c in player.data.currentCards) SilentAddToCardBar(player.playerID, c);
        }

        // The game keeps its bars private.
        private static CardBar[] Bars(CardBarHandler handler)
            => typeof(CardBarHandler).GetField("cardBars", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(handler) as CardBar[];
    }
}

namespace ModdingUtils.AIMinion.Extensions
{
    public class CharacterDataAdditionalData
    {
        public bool isAIMinion;
    }

    public static class CharacterDataExtension
    {
        private static readonly ConditionalWeakTable<CharacterData, CharacterDataAdditionalData> data = new ConditionalWeakTable<CharacterData, CharacterDataAdditionalData>();

        public static CharacterDataAdditionalData GetAdditionalData(this CharacterData characterData) => data.GetOrCreateValue(characterData);
    }
}
