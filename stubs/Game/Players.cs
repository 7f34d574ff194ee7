// Stand-in for the game: players, joining, dying and reviving, in the sandbox (GM_Test). A plain
// stand-in that lets the plug-in run, not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Player : MonoBehaviour
{
    public int playerID;
    public int teamID;
    public CharacterData data;

    public void AssignPlayerID(int ID) => playerID = ID;
    public void AssignTeamID(int ID) => teamID = ID;
}

public class CharacterData : MonoBehaviour
{
    public Player player;
    public List<CardInfo> currentCards = new List<CardInfo>();
    public bool dead;
    public bool isPlaying;
    public PlayerVelocity playerVel;
    public PhotonView view;
    public GeneralInput input;
    public HealthHandler healthHandler;
}

public class GeneralInput : MonoBehaviour
{
    public bool controlledElseWhere;
}

// A bot's brain; the game's bots carry a behaviour of this kind.
public class PlayerAI : MonoBehaviour { }

public class PlayerVelocity : MonoBehaviour
{
    private bool simulated = true;
    private bool isKinematic;

    internal void Simulate(bool on) { simulated = on; isKinematic = !on; }
}

public class HealthHandler : MonoBehaviour
{
    private CharacterData Data => GetComponent<CharacterData>();

    public void RPCA_Die(Vector2 deathDirection)
    {
        if (Data.dead) return;
        Data.dead = true;
        Debug.Log($"Player {Data.player.playerID + 1} died.");
        PlayerManager.instance.PlayerDied(Data.player);
    }

    public void Revive() => Data.dead = false;
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();
    public Action<Player> PlayerJoinedAction;

    private void Awake() => instance = this;

    public void PlayerJoined(Player player)
    {
        players.Add(player);
        PlayerJoinedAction?.Invoke(player);
    }

    public void PlayerDied(Player player)
    {
        int alive = players.FindAll(p => !p.data.dead).Count;
        GM_Test.instance?.PlayerDied(player, alive);
    }

    public void SetPlayersSimulated(bool simulated) { foreach (var p in players) p.data.playerVel.Simulate(simulated); }
    public void SetPlayersPlaying(bool playing) { foreach (var p in players) p.data.isPlaying = playing; }
    public void RevivePlayers() { foreach (var p in players) p.data.healthHandler.Revive(); }
    // Nothing is drawn, so there is nothing to hide.
    private void SetPlayersVisible(bool visible) { }

    public void MovePlayers(SpawnPoint[] spawnPoints)
    {
        for (int i = 0; i < players.Count; i++)
        {
            if (spawnPoints.Length > 0) players[i].transform.localPosition = spawnPoints[i % spawnPoints.Length].localStartPos;
            players[i].data.isPlaying = true;
        }
    }
}

public class PlayerAssigner : MonoBehaviour
{
    public static PlayerAssigner instance;
    public List<CharacterData> players = new List<CharacterData>();
    public int maxPlayers = 4;
    public bool playersCanJoin;
    private bool keyboardJoined;

    private void Awake() => instance = this;

    /// <summary>
    /// Only the keyboard can join in this stub; the game's assigner also lets each controller join
    /// as a player of its own.
    /// </summary>
    private void Update()
    {
        // Space joins the keyboard player, once.
        if (playersCanJoin && !keyboardJoined && Input.GetKeyDown(KeyCode.Space))
        {
            keyboardJoined = true;
            StartCoroutine(CreatePlayer(null, false));
        }
    }

    public IEnumerator CreatePlayer(object inputDevice, bool isAI)
    {
        if (players.Count >= maxPlayers) yield break;
        var go = new GameObject(isAI ? "Bot" : "Player");
        var data = go.AddComponent<CharacterData>();
        var player = go.AddComponent<Player>();
        player.data = data;
        data.player = player;
        data.playerVel = go.AddComponent<PlayerVelocity>();
        data.playerVel.Simulate(false);
        data.input = go.AddComponent<GeneralInput>();
        data.healthHandler = go.AddComponent<HealthHandler>();
        data.view = go.AddComponent<PhotonView>();
        data.view.Owner = PhotonNetwork.LocalPlayer;
        if (isAI) go.AddComponent<PlayerAI>();
        int id = PlayerManager.instance.players.Count;
        player.AssignPlayerID(id);
        player.AssignTeamID(id % 2);
        players.Add(data);
        Debug.Log($"{(isAI ? "A bot" : "A player")} joined as player {id + 1}.");
        PlayerManager.instance.PlayerJoined(player);
        yield return null;
    }

    internal void Clear()
    {
        keyboardJoined = false;
        players.Clear();
    }
}

// The sandbox game mode: a player who joins is spawned, and the dead come back after a while.
public class GM_Test : MonoBehaviour
{
    public static GM_Test instance;

    private void Awake()
    {
        instance = this;
        PlayerManager.instance.PlayerJoinedAction += PlayerWasAdded;
    }

    // A newcomer is spawned and set going, unless the game is paused then.
    private void PlayerWasAdded(Player player)
    {
        if (EscapeMenuHandler.isEscMenu) return;
        var spawns = MapManager.instance.GetSpawnPoints();
        if (spawns.Length > 0) player.transform.localPosition = spawns[player.playerID % spawns.Length].localStartPos;
        player.data.playerVel.Simulate(true);
        player.data.isPlaying = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDied(Player player, int playersAlive)
    {
        StartCoroutine(DelayRevive(player));
    }

    private IEnumerator DelayRevive(Player player)
    {
        yield return new WaitForSecondsRealtime(2f);
        if (player == null || !player.data.dead) yield break;
        player.data.healthHandler.Revive();
        Debug.Log($"Player {player.playerID + 1} revived.");
    }
}

public class DevConsole : MonoBehaviour
{
    public static bool isTyping;
}

public class TimeHandler : MonoBehaviour
{
    public static TimeHandler instance;
    private void Awake() => instance = this;
    public void DoSpeedUp() { }
}

public static class PlayerSkinBank
{
    private static readonly Color[] Colors =
    {
        new Color(1f, 0.5f, 0.15f), new Color(0.2f, 0.55f, 1f), new Color(0.9f, 0.2f, 0.2f), new Color(0.3f, 0.85f, 0.3f),
    };

    /// <summary>
    /// Four fixed colours, chosen by the ID modulo four (ID 5 gives the second); the game's
    /// PlayerSkin carries more colours than winText, such as the player's colour and background
    /// colour.
    /// </summary>
    public static PlayerSkin GetPlayerSkinColors(int colorID) => new PlayerSkin { winText = Colors[Math.Abs(colorID) % Colors.Length] };
}

public class PlayerSkin
{
    public Color winText;
}

namespace SoundImplementation
{
    // Sound is a device: this plays nothing.
    public class SoundPlayerStatic : MonoBehaviour
    {
        public static SoundPlayerStatic Instance;
        private void Awake() => Instance = this;
        public void PlayButtonClick() { }
        public void PlayButtonHover() { }
    }
}
