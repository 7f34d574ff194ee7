// Stand-in for the game: cards, card bars, maps, the pause menu, picks and score visuals, and the
// sandbox scene built from the content the caller gives. A plain stand-in, not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public enum CardThemeColorType { Red, Yellow, Blue, White }

public class CardInfo : MonoBehaviour
{
    public string cardName;
    public CardInfo sourceCard;
    public GameObject cardArt;
    public CardThemeColorType colorTheme;
    public bool allowMultiple = true;
}

public class CardVisuals : MonoBehaviour
{
    public bool firstValueToSet;
}

public class ScaleShake : MonoBehaviour { }
public class SetScaleToZero : MonoBehaviour { }
public class PositionNoise : MonoBehaviour { }

public class CardBarButton : MonoBehaviour
{
    private CardInfo card;
    internal CardInfo Card { get { return card; } set { card = value; } }
}

// One player's row of card squares, copied from its template square.
public class CardBar : MonoBehaviour
{
    private GameObject source;

    internal void SetSource(GameObject template) => source = template;

    public void AddCard(CardInfo card)
    {
        var square = Instantiate(source, transform);
        square.name = card.cardName;
        square.SetActive(true);
        square.GetComponent<CardBarButton>().Card = card;
        var n = card.cardName.Trim();
        square.GetComponentInChildren<TextMeshProUGUI>(true).text = n.Length < 2 ? n.ToUpper() : char.ToUpper(n[0]) + n.Substring(1, 1).ToLower();
    }

    public void ClearBar()
    {
        foreach (Transform t in transform)
            if (t.gameObject != source) DestroyImmediate(t.gameObject);
    }
}

public class CardBarHandler : MonoBehaviour
{
    public static CardBarHandler instance;
    private CardBar[] cardBars = new CardBar[0];

    private void Awake() => instance = this;

    public void AddCard(int playerID, CardInfo card)
    {
        if (playerID >= 0 && playerID < cardBars.Length && cardBars[playerID] != null) cardBars[playerID].AddCard(card);
    }

    // A bar a player, each with its template square.
    public void Build(int count)
    {
        foreach (var bar in cardBars) if (bar != null) DestroyImmediate(bar.gameObject);
        cardBars = new CardBar[count];
        for (int i = 0; i < count; i++)
        {
            var go = new GameObject("Bar" + (i + 1), typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var square = new GameObject("Square", typeof(RectTransform));
            square.transform.SetParent(go.transform, false);
            ((RectTransform)square.transform).sizeDelta = new Vector2(40f, 40f);
            square.AddComponent<Image>().color = new Color(0.2f, 0.2f, 0.2f, 1f);
            square.AddComponent<CardBarButton>();
            var letters = new GameObject("Text", typeof(RectTransform));
            letters.transform.SetParent(square.transform, false);
            letters.AddComponent<TextMeshProUGUI>();
            square.SetActive(false);
            cardBars[i] = go.AddComponent<CardBar>();
            cardBars[i].SetSource(square);
        }
    }
}

public class SpawnPoint : MonoBehaviour
{
    public Vector3 localStartPos;
}

public class Map : MonoBehaviour
{
    public SpawnPoint[] spawnPoints = new SpawnPoint[0];
}

public class MapManager : MonoBehaviour
{
    public static MapManager instance;
    public string[] levels = new string[0];
    public int currentLevelID = -1;
    public Map currentMap;
    public string forceMap = "";

    private void Awake() => instance = this;

    // Loads forceMap when it is set, else a level of its own choice.
    public void LoadNextLevel(bool callEarly = false, bool forceLoad = false)
    {
        if (levels.Length == 0) return;
        string key = !string.IsNullOrEmpty(forceMap) ? forceMap : levels[UnityEngine.Random.Range(0, levels.Length)];
        currentLevelID = Array.IndexOf(levels, key);
        RPCA_LoadLevel(key);
    }

    // The level is there a frame later.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_LoadLevel(string sceneName)
    {
        // Instead of loading a scene of that name, as the game does, Load builds an empty map with
        // four spawn points in a row at x = -15, -5, 5 and 15, a frame later.
        StartCoroutine(Load(sceneName));
    }

    private IEnumerator Load(string sceneName)
    {
        yield return null;
        if (Array.IndexOf(levels, sceneName) < 0) { Debug.Log($"There is no map {sceneName}."); yield break; }
        if (currentMap != null) Destroy(currentMap.gameObject);
        var go = new GameObject(sceneName);
        var map = go.AddComponent<Map>();
        map.spawnPoints = new SpawnPoint[4];
        for (int i = 0; i < 4; i++)
        {
            var s = new GameObject("SpawnPoint" + i);
            s.transform.SetParent(go.transform, false);
            map.spawnPoints[i] = s.AddComponent<SpawnPoint>();
            map.spawnPoints[i].localStartPos = new Vector3(-15f + 10f * i, 0f, 0f);
        }
        currentMap = map;
        Debug.Log($"Loaded map {sceneName}.");
    }

    public void CallInNewMapAndMovePlayers(int levelID) => PlayerManager.instance.MovePlayers(GetSpawnPoints());

    public SpawnPoint[] GetSpawnPoints() => currentMap != null ? currentMap.spawnPoints : new SpawnPoint[0];
}

public class EscapeMenuHandler : MonoBehaviour
{
    public static bool isEscMenu;
    public GameObject menu;

    // A new pause menu starts shut.
    private void Awake() => isEscMenu = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) ToggleEsc();
    }

    public void ToggleEsc()
    {
        isEscMenu = !isEscMenu;
        menu.SetActive(isEscMenu);
    }
}

public class UIHandler : MonoBehaviour
{
    public static UIHandler instance;
    public TextMeshProUGUI jointGameText;
    internal TextMeshProUGUI counter, screenText;
    private int numberOfRounds = 5;

    private void Awake() => instance = this;

    public void ShowRoundCounterSmall(int p1Rounds, int p2Rounds, int p1Points, int p2Points)
    {
        ShowCounter($"ROUNDS {p1Rounds}-{p2Rounds} OF {numberOfRounds}  POINTS {p1Points}-{p2Points}");
    }

    public void ShowCounter(string text)
    {
        counter.text = text;
        counter.gameObject.SetActive(true);
    }

    public void HideRoundCounterSmall() => counter.gameObject.SetActive(false);
    private void SetNumberOfRounds(int rounds) => numberOfRounds = rounds;

    public void DisplayScreenText(Color color, string text, float speed)
    {
        StartCoroutine(Announce(text, 2f));
        // Announce has shown the line by now; it keeps the caller's colour.
        screenText.color = color;
    }

    // Shows a line on the screen for a while (the point visuals use it).
    public IEnumerator Announce(string text, float seconds)
    {
        screenText.text = text;
        screenText.color = Color.white;
        screenText.gameObject.SetActive(true);
        yield return new WaitForSecondsRealtime(seconds);
        screenText.gameObject.SetActive(false);
    }
}

public class PointVisualizer : MonoBehaviour
{
    public static PointVisualizer instance;
    private void Awake() => instance = this;

    /// <summary>
    /// Only a line of text is announced here; the game's point visuals draw an animation.
    /// </summary>
    public IEnumerator DoSequence(int currentPoints1, int currentPoints2, bool p1)
        => UIHandler.instance.Announce($"POINT TO {(p1 ? "TEAM 1" : "TEAM 2")}: {currentPoints1}-{currentPoints2}", 1f);

    public IEnumerator DoWinSequence(int currentPoints1, int currentPoints2, int currentRounds1, int currentRounds2, bool p1)
        => UIHandler.instance.Announce($"ROUND TO {(p1 ? "TEAM 1" : "TEAM 2")}: {currentRounds1}-{currentRounds2}", 1.5f);
}

public enum PickerType { Team, Player }

// A pick gives the picker a card that they may have.
public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public CardInfo[] cards = new CardInfo[0];

    private void Awake() => instance = this;

    /// <summary>
    /// Gives the player a random allowed card every half second, with no cards shown and no choice
    /// made; the game's DoPick lays out cards and waits for the picker to choose. picketIDToSet is
    /// matched against playerID, and pickerType is ignored.
    /// </summary>
    public IEnumerator DoPick(int picks, int picketIDToSet, PickerType pickerType)
    {
        var player = PlayerManager.instance.players.FirstOrDefault(p => p.playerID == picketIDToSet);
        for (int i = 0; i < picks && player != null; i++)
        {
            yield return new WaitForSecondsRealtime(0.5f);
            var choices = cards.Where(c => c.allowMultiple || !player.data.currentCards.Contains(c)).ToArray();
            if (choices.Length == 0) yield break;
            var card = choices[UnityEngine.Random.Range(0, choices.Length)];
            player.data.currentCards.Add(card);
            CardBarHandler.instance.AddCard(player.playerID, card);
            Debug.Log($"Player {player.playerID + 1} picked {card.cardName}.");
        }
    }

    public Color GetCardColor(CardThemeColorType colorType)
        => colorType == CardThemeColorType.Red ? new Color(0.8f, 0.2f, 0.2f) : colorType == CardThemeColorType.Yellow ? new Color(0.9f, 0.8f, 0.2f)
            : colorType == CardThemeColorType.Blue ? new Color(0.2f, 0.4f, 0.9f) : new Color(0.9f, 0.9f, 0.9f);
}

public class CardChoiceVisuals : MonoBehaviour
{
    public static CardChoiceVisuals instance;
    private void Awake() => instance = this;

    // The pick screen draws nothing here; CardChoice does the pick.
    public void Show(int pickerID, bool animateIn = false) { }
    public void Hide() { }
}
