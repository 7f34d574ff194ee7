// Small working replacement for the UnboundLib mod, written from its callers: the card and
// level lists, the Toggle Cards and Toggle Maps menus built from them, and the menu builders
// that mods use. Not UnboundLib's code.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnboundLib.Utils;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnboundLib.Utils
{
    public class Card
    {
        public CardInfo cardInfo;
        public bool enabled = true;
        public string category;
    }

    public class Level
    {
        public string name;
        public bool enabled = true;
        public string category;
    }

    public static class CardManager
    {
        public static Dictionary<string, Card> cards = new Dictionary<string, Card>();
        internal static readonly Dictionary<string, bool> categories = new Dictionary<string, bool>();

        // The game's cards, keyed by their object's name, in the category "Vanilla".
        internal static void Load()
        {
            // Only the game's own cards are listed, and nothing here ever adds the cards that mods
            // build, unlike UnboundLib, which registers those as well.
            cards = CardChoice.instance.cards.ToDictionary(c => c.name, c => new Card { cardInfo = c, category = "Vanilla" });
            categories.Clear();
            categories["Vanilla"] = true;
        }

        public static CardInfo GetCardInfoWithName(string cardName) => cards.TryGetValue(cardName ?? "", out var c) ? c.cardInfo : null;
        public static bool IsCategoryActive(string category) => categories.TryGetValue(category, out var on) && on;
    }

    public static class LevelManager
    {
        public static Dictionary<string, Level> levels = new Dictionary<string, Level>();
        internal static readonly Dictionary<string, bool> categories = new Dictionary<string, bool>();

        internal static void Load()
        {
            levels = MapManager.instance.levels.Distinct().ToDictionary(l => l, l => new Level { name = l, category = "Default" });
            categories.Clear();
            categories["Default"] = true;
        }

        public static bool IsCategoryActive(string category) => categories.TryGetValue(category, out var on) && on;

        // The name a person reads: the last part of a scene path.
        public static string GetVisualName(string level) => level.Substring(level.LastIndexOf('/') + 1);
    }
}

namespace UnboundLib.Utils.UI
{
    public static class MenuHandler
    {
        public static GameObject CreateText(string text, GameObject parent, out TextMeshProUGUI uiText, int fontSize = 60)
        {
            uiText = Ui.Text(parent.transform, text, fontSize);
            return uiText.gameObject;
        }

        public static GameObject CreateToggle(bool value, string text, GameObject parent, UnityAction<bool> onValueChangedAction = null, int fontSize = 60)
        {
            var go = Ui.Panel(parent.transform, "Toggle");
            var toggle = go.AddComponent<Toggle>();
            toggle.graphic = Ui.Panel(go.transform, "Checkmark").AddComponent<Image>();
            toggle.graphic.enabled = false;
            toggle.isOn = value;
            if (onValueChangedAction != null) toggle.onValueChanged.AddListener(onValueChangedAction);
            Ui.Text(go.transform, text, fontSize);
            return go;
        }

        public static GameObject CreateButton(string text, GameObject parent, UnityAction onClickAction = null, int fontSize = 60, bool forceUpper = true)
        {
            var go = Ui.Button(parent.transform, forceUpper ? text.ToUpper() : text, onClickAction);
            go.GetComponentInChildren<TextMeshProUGUI>(true).fontSize = fontSize;
            return go;
        }
    }

    // Shared by both menus: a canvas with a top block (amount, category rows) and a scroll view
    // a category, each with its Darken cover and its buttons.
    internal static class MenuCanvas
    {
        internal static GameObject RowTemplate()
        {
            var row = new GameObject("CategoryButton", typeof(RectTransform));
            ((RectTransform)row.transform).sizeDelta = new Vector2(220f, 40f);
            row.AddComponent<Image>();
            row.AddComponent<Button>();
            row.AddComponent<LayoutElement>().preferredHeight = 40f;
            Ui.Text(row.transform, "");
            var toggle = Ui.Panel(row.transform, "Toggle").AddComponent<Toggle>();
            toggle.graphic = Ui.Panel(toggle.transform, "Checkmark").AddComponent<Image>();
            toggle.targetGraphic = toggle.GetComponent<Image>() ?? toggle.gameObject.AddComponent<Image>();
            EngineHost.MakeAsset(row);
            return row;
        }

        internal static GameObject Build(string name, string top, string amount, GameObject template,
            Dictionary<string, bool> categories, Action<string, Transform> fill)
        {
            var canvas = Ui.Panel(null, name);
            canvas.AddComponent<Canvas>();
            var menu = Ui.Panel(canvas.transform, top);
            var topRow = Ui.Panel(menu.transform, "Top");
            ((RectTransform)topRow.transform).sizeDelta = new Vector2(1800f, 300f);
            Ui.Text(Ui.Panel(topRow.transform, amount).transform, "");
            var content = Ui.Panel(Ui.Panel(Ui.Panel(Ui.Panel(topRow.transform, "Categories").transform, "ButtonsScroll").transform, "Viewport").transform, "Content");
            var views = Ui.Panel(menu.transform, "ScrollViews");
            foreach (var category in categories.Keys.ToList())
            {
                var row = UnityEngine.Object.Instantiate(template, content.transform);
                row.name = category;
                row.GetComponentInChildren<TextMeshProUGUI>(true).text = category.ToUpper();
                var toggle = row.transform.Find("Toggle").GetComponent<Toggle>();
                toggle.isOn = categories[category];
                var view = Ui.Panel(views.transform, category);
                var darken = Ui.Panel(view.transform, "Darken");
                darken.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
                darken.SetActive(!categories[category]);
                toggle.onValueChanged.AddListener(on => { categories[category] = on; darken.SetActive(!on); });
                fill(category, Ui.Panel(Ui.Panel(view.transform, "Viewport").transform, "Content").transform);
            }
            canvas.SetActive(false);
            return canvas;
        }

        // A button's label shows whether its entry is on.
        internal static void Label(GameObject button, string text, bool on)
            => button.GetComponentInChildren<TextMeshProUGUI>(true).text = on ? text : text + " (OFF)";
    }

    public class ToggleCardsMenuHandler : MonoBehaviour
    {
        public static ToggleCardsMenuHandler instance;
        public static GameObject cardMenuCanvas;
        public static Dictionary<GameObject, Action> cardObjs = new Dictionary<GameObject, Action>();
        public static bool menuOpenFromOutside;
        private GameObject categoryButtonAsset;

        private void Awake()
        {
            instance = this;
            menuOpenFromOutside = false;
            cardObjs = new Dictionary<GameObject, Action>();
            categoryButtonAsset = MenuCanvas.RowTemplate();
            cardMenuCanvas = MenuCanvas.Build("CardMenuCanvas", "CardMenu", "CardAmount", categoryButtonAsset, CardManager.categories, (category, content) =>
            {
                foreach (var pair in CardManager.cards.Where(c => c.Value.category == category))
                {
                    var button = Ui.Button(content, pair.Value.cardInfo.cardName.ToUpper(), null);
                    button.name = pair.Key;
                    cardObjs[button] = null;
                }
            });
            var top = cardMenuCanvas.transform.Find("CardMenu/Top");
            top.Find("CardAmount").GetComponentInChildren<TextMeshProUGUI>(true).text = CardManager.cards.Count + " CARDS";
            Ui.Panel(top, "CardsPresetPanel");
            Ui.Button(top, "CLOSE", Close);
            ResetCardActions();
        }

        public static void Open(bool toggleCategories, bool fromOutside, Action[] actions, string[] cardNames)
        {
            cardMenuCanvas.SetActive(true);
            menuOpenFromOutside = fromOutside;
            foreach (Transform row in cardMenuCanvas.transform.Find("CardMenu/Top/Categories/ButtonsScroll/Viewport/Content"))
                row.Find("Toggle").gameObject.SetActive(toggleCategories);
            if (actions != null) SetAllButtonActions(actions);
        }

        public static void Close()
        {
            cardMenuCanvas.SetActive(false);
            menuOpenFromOutside = false;
            ResetCardActions();
        }

        public static void SetAllButtonActions(Action[] actions)
        {
            var buttons = cardObjs.Keys.ToList();
            for (int i = 0; i < buttons.Count && i < actions.Length; i++) Wire(buttons[i], actions[i]);
        }

        // Each card button's own click again: it turns its card on or off.
        public static void ResetCardActions()
        {
            foreach (var button in cardObjs.Keys.ToList())
            {
                var card = CardManager.cards[button.name];
                MenuCanvas.Label(button, card.cardInfo.cardName.ToUpper(), card.enabled);
                Wire(button, () =>
                {
                    // The on or off state lives only in memory here, whereas UnboundLib keeps each
                    // card's state in its config so that it survives a restart.
                    card.enabled = !card.enabled;
                    MenuCanvas.Label(button, card.cardInfo.cardName.ToUpper(), card.enabled);
                });
            }
        }

        private static void Wire(GameObject button, Action action)
        {
            cardObjs[button] = action;
            var click = new Button.ButtonClickedEvent();
            click.AddListener(() => action());
            button.GetComponent<Button>().onClick = click;
        }
    }

    public class ToggleLevelMenuHandler : MonoBehaviour
    {
        public static ToggleLevelMenuHandler instance;
        public GameObject mapMenuCanvas;
        public List<GameObject> lvlObjs = new List<GameObject>();
        public bool isDrawingLevels;
        private GameObject categoryButton;

        private void Awake()
        {
            instance = this;
            categoryButton = MenuCanvas.RowTemplate();
            mapMenuCanvas = MenuCanvas.Build("MapMenuCanvas", "MapMenu", "MapAmount", categoryButton, LevelManager.categories, (category, content) =>
            {
                foreach (var pair in LevelManager.levels.Where(l => l.Value.category == category))
                {
                    var level = pair.Value;
                    string label = LevelManager.GetVisualName(level.name).ToUpper();
                    GameObject button = null;
                    button = Ui.Button(content, label, () => { level.enabled = !level.enabled; MenuCanvas.Label(button, label, level.enabled); });
                    button.name = pair.Key;
                    lvlObjs.Add(button);
                }
            });
            var top = mapMenuCanvas.transform.Find("MapMenu/Top");
            top.Find("MapAmount").GetComponentInChildren<TextMeshProUGUI>(true).text = LevelManager.levels.Count + " MAPS";
            Ui.Button(top, "ToggleAll", null);
            Ui.Button(top, "RedrawAll", null);
            Ui.Button(top, "Help", null);
            Ui.Panel(top, "MapsPresetPanel");
            Ui.Button(top, "CLOSE", () => SetActive(false));
        }

        private bool drawn;

        // Shows the menu; the first time, it draws a preview of each level by loading it, and
        // loads the current one again after.
        public void SetActive(bool active)
        {
            mapMenuCanvas.SetActive(active);
            var maps = MapManager.instance;
            if (!active || drawn || maps.currentLevelID < 0) return;
            drawn = true;
            isDrawingLevels = true;
            foreach (var level in LevelManager.levels.Keys) maps.RPCA_LoadLevel(level);
            maps.RPCA_LoadLevel(maps.levels[maps.currentLevelID]);
            isDrawingLevels = false;
        }
    }
}
