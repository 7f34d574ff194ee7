// Stand-in for the game's scenes: builds the managers, the cards, the pause menu and the sandbox
// (GM_Test, inactive until entered) from the content the caller gives. Not the game's code.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class RoundsGame
{
    public static void Build(string[] cards, string[] maps)
    {
        EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
        var font = new TMP_FontAsset { name = "RoundsFont" };

        var managers = new GameObject("Managers");
        managers.AddComponent<SoundImplementation.SoundPlayerStatic>();
        managers.AddComponent<PlayerManager>();
        managers.AddComponent<PlayerAssigner>();
        managers.AddComponent<TimeHandler>();
        managers.AddComponent<MapManager>().levels = maps;
        managers.AddComponent<CardChoiceVisuals>();
        managers.AddComponent<PointVisualizer>();
        managers.AddComponent<CardChoice>().cards = cards.Select((c, i) => Card(c, i, font)).ToArray();

        var ui = new GameObject("UI");
        var uiHandler = ui.AddComponent<UIHandler>();
        var canvas = Child(ui.transform, "Canvas");
        canvas.AddComponent<Canvas>();
        uiHandler.jointGameText = Text(canvas.transform, "JoinText", "", font);
        uiHandler.counter = Text(canvas.transform, "RoundCounterSmall", "", font);
        uiHandler.counter.gameObject.SetActive(false);
        uiHandler.screenText = Text(canvas.transform, "ScreenText", "", font);
        uiHandler.screenText.gameObject.SetActive(false);
        var bars = Child(canvas.transform, "CardBars").AddComponent<CardBarHandler>();
        bars.Build(4);

        var escape = Child(canvas.transform, "EscapeMenu");
        var group = Child(Child(escape.transform, "Main").transform, "Group");
        var resume = Child(group.transform, "Resume");
        resume.AddComponent<Image>();
        Text(resume.transform, "Text", "RESUME", font);
        var handler = canvas.AddComponent<EscapeMenuHandler>();
        handler.menu = escape;
        resume.AddComponent<Button>().onClick.AddListener(handler.ToggleEsc);
        escape.SetActive(false);

        // The sandbox, with the game's help lines, each on a dark bar.
        var sandbox = new GameObject("GM_Test");
        sandbox.SetActive(false);
        sandbox.AddComponent<GM_Test>();
        var help = Child(sandbox.transform, "SandboxHelp");
        help.AddComponent<Canvas>();
        HelpLine(help.transform, "ChatHelp", "PRESS ENTER TO CHAT", font);
        HelpLine(help.transform, "CardHelp", "PRESS TAB FOR CARDS, CLICK CARDS TO SPAWN THEM", font);
    }

    // Enters the sandbox: the mode starts, a map loads, and players can join with Space.
    public static void EnterSandbox()
    {
        GM_Test.instance.gameObject.SetActive(true);
        PlayerAssigner.instance.playersCanJoin = true;
        MapManager.instance.LoadNextLevel(false, true);
    }

    // Back to the main menu: the sandbox stops and its players are gone.
    public static void LeaveSandbox()
    {
        GM_Test.instance.gameObject.SetActive(false);
        PlayerAssigner.instance.playersCanJoin = false;
        foreach (var p in PlayerManager.instance.players) Object.Destroy(p.gameObject);
        PlayerManager.instance.players.Clear();
        PlayerAssigner.instance.Clear();
        CardBarHandler.instance.Build(4);
    }

    private static CardInfo Card(string name, int index, TMP_FontAsset font)
    {
        var go = new GameObject(name);
        var card = go.AddComponent<CardInfo>();
        card.cardName = name;
        card.colorTheme = (CardThemeColorType)(index % 4);
        go.AddComponent<CardVisuals>();
        var face = Child(go.transform, "Canvas");
        face.AddComponent<Canvas>();
        ((RectTransform)face.transform).sizeDelta = new Vector2(500f, 700f);
        Text(face.transform, "Title", name.ToUpper(), font);
        card.cardArt = Child(face.transform, "Art");
        card.cardArt.AddComponent<Image>();
        Child(go.transform, "Back");
        Child(go.transform, "Damagable");
        EngineHost.MakeAsset(go);
        return card;
    }

    private static void HelpLine(Transform parent, string name, string line, TMP_FontAsset font)
    {
        var bar = Child(parent, name);
        bar.AddComponent<Image>().color = new Color(0.1f, 0.1f, 0.12f, 0.8f);
        Text(bar.transform, "Text", line, font);
        Child(bar.transform, "Key").AddComponent<Image>().color = Color.white;
    }

    private static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    private static TextMeshProUGUI Text(Transform parent, string name, string text, TMP_FontAsset font)
    {
        var t = Child(parent, name).AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.font = font;
        return t;
    }
}
