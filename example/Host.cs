// The host's part: boots the stand-in game with the given content, loads the mods and
// BetterSandbox the way BepInEx does, enters the sandbox, and carries out typed actions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Runs a scripted session. Boot wipes the previous world and rebuilds it. Do then handles one
/// action per line through EngineHost and advances a frame, so the plug-ins react before the next
/// line. Clicks and hovers go to whatever Find picks from the text on screen, which Visible gathers
/// canvas by canvas, skipping faded text and marking switch rows [on] or [off]. Show uses the same
/// scan and adds a summary of the players, the map and the score. Boot must run before Do or Show,
/// since both read the managers and UI that Boot builds.
/// </summary>
public static class Host
{
    // Optional mods, loaded only when asked for: their assembly and plugin type.
    private static readonly Dictionary<string, (string Assembly, string Type)> Optional = new Dictionary<string, (string, string)>
    {
        // Keys are lower case because Boot lowers the requested name before the lookup, so "RWF"
        // and "rwf" both load RWF.RWFMod.
        ["rwf"] = ("RWF", "RWF.RWFMod"),
        ["simulpicks"] = ("SimulPicks", "EveryonePicks.EveryonePicksPlugin"),
        ["fancycardbar"] = ("FancyCardBar", "FancyCardBar.FancyCardBar"),
    };

    // A clean world each time: no objects, patches, plugins or project statics left from before.
    public static void Boot(string[] cards, string[] maps, params string[] mods)
    {
        EngineHost.Reset();
        PhotonNetwork.LeaveRoom();
        Chainloader.PluginInfos.Clear();
        // Removes every patch made under the plug-in's Harmony ID, so loading it again does not
        // stack a second copy of each patch on the same methods.
        new Harmony(BetterSandbox.BetterSandboxPlugin.Guid).UnpatchAll(BetterSandbox.BetterSandboxPlugin.Guid);
        // Sets every writable static field of the plug-in's assembly to zero or null, so settings
        // and caches from the last run do not leak into this one; readonly and const fields keep
        // their values.
        foreach (var t in typeof(BetterSandbox.BetterSandboxPlugin).Assembly.GetTypes())
            foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.IsInitOnly && !f.IsLiteral) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);

        RoundsGame.Build(cards, maps);
        // UnboundLib and ModdingUtils always load, then the mods asked for, then BetterSandbox
        // last; Chainloader.Load may still reorder them by their declared dependencies.
        var plugins = new List<Type> { typeof(UnboundLib.Unbound), typeof(ModdingUtils.ModdingUtilsPlugin) };
        foreach (var mod in mods)
        {
            if (!Optional.TryGetValue(mod.ToLowerInvariant(), out var m)) throw new ArgumentException("Unknown mod: " + mod);
            // Passing true makes GetType throw when the type is missing from that assembly,
            // instead of returning null.
            plugins.Add(Assembly.Load(m.Assembly).GetType(m.Type, true));
        }
        plugins.Add(typeof(BetterSandbox.BetterSandboxPlugin));
        Chainloader.Load(plugins.ToArray());
        EngineHost.Frame();
        RoundsGame.EnterSandbox();
        // MapManager builds the map one frame after the load is asked for, so this frame leaves a
        // map in place before the first action.
        EngineHost.Frame();
    }

    // One action line; returns what it prints.
    public static string Do(string line)
    {
        line = line.Trim();
        // Blank lines and lines starting with # print nothing.
        if (line.Length == 0 || line.StartsWith("#")) return "";
        // The line is split at the first space only: "online host" gives verb "online" and arg
        // "host"; with no space, arg is empty.
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line.Substring(0, space);
        string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
        switch (verb.ToLowerInvariant())
        {
            // Key names ignore case ("press space" gives KeyCode.Space); an unknown name makes
            // Enum.Parse throw.
            case "press": EngineHost.Press((KeyCode)Enum.Parse(typeof(KeyCode), arg, true)); EngineHost.Frame(); return "";
            case "click": return Pointer(arg, PointerEventData.InputButton.Left);
            case "rightclick": return Pointer(arg, PointerEventData.InputButton.Right);
            case "hover":
                // An empty argument hovers over nothing (null); a text that finds nothing is
                // reported instead of hovering.
                var over = arg.Length == 0 ? null : Find(arg);
                if (arg.Length > 0 && over == null) return $"nothing shows '{arg}'";
                EngineHost.Hover(over);
                EngineHost.Frame();
                return "";
            // Invariant culture, so "0.5" means half a second whatever the machine's locale.
            case "wait": EngineHost.Run(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); return "";
            case "kill":
                // Actions and output number players from 1 while playerID starts at 0, so "kill 2"
                // finds playerID 1.
                var p = PlayerManager.instance.players.FirstOrDefault(x => x.playerID == int.Parse(arg) - 1);
                if (p == null) return "no player " + arg;
                // Sent as RPCA_Die, the name HealthHandler handles.
                p.data.view.RPC("RPCA_Die", RpcTarget.All, Vector2.up);
                EngineHost.Frame();
                return "";
            // Any argument other than "on" turns typing off.
            case "typing": DevConsole.isTyping = arg == "on"; return "";
            case "online":
                if (arg == "off") PhotonNetwork.LeaveRoom();
                else PhotonNetwork.JoinRoom(arg == "host");
                return "";
            case "leave": RoundsGame.LeaveSandbox(); EngineHost.Frame(); return "";
            // A normal game's pick phase starting: the game mode runs its PickStart hooks.
            case "pick": UIHandler.instance.StartCoroutine(UnboundLib.GameModes.GameModeManager.TriggerHook("PickStart")); EngineHost.Frame(); return "";
            case "sandbox": RoundsGame.EnterSandbox(); EngineHost.Frame(); return "";
            case "show": return Show();
            default: return "unknown action: " + verb;
        }
    }

    private static string Pointer(string text, PointerEventData.InputButton button)
    {
        var target = Find(text);
        if (target == null) return $"nothing shows '{text}'";
        bool reached = EngineHost.Click(target, button);
        EngineHost.Frame();
        // EngineHost.Click reports whether the click reached something that takes it.
        return reached ? "" : $"'{text}' takes no clicks";
    }

    // A visible label (whole, then its start), else an active object of that name; the top
    // canvas first.
    public static GameObject Find(string text)
    {
        // Canvases come in rising sortingOrder, so Reverse puts the top canvas first. An exact
        // match on any canvas wins over a prefix match on a higher one. Toggle labels carry "
        // [on]" or " [off]", so an exact match needs that suffix, while the bare label still
        // matches by prefix.
        var labels = Canvases().Reverse().SelectMany(Visible).ToList();
        var hit = labels.FirstOrDefault(l => string.Equals(l.Text, text, StringComparison.OrdinalIgnoreCase))
                  ?? labels.FirstOrDefault(l => l.Text.StartsWith(text, StringComparison.OrdinalIgnoreCase));
        if (hit != null) return hit.Object;
        // scene.IsValid leaves out objects that live in no scene, such as assets, so only objects
        // in the world are found.
        return Resources.FindObjectsOfTypeAll<Transform>()
            .FirstOrDefault(t => t.gameObject.activeInHierarchy && t.gameObject.scene.IsValid() && string.Equals(t.name, text, StringComparison.OrdinalIgnoreCase))?.gameObject;
    }

    private class Label { public string Text; public GameObject Object; }

    /// <summary>
    /// Only root canvases are listed; nested ones are reached through their root's children.
    /// OrderBy is stable, so canvases with equal sortingOrder keep the order they were found in.
    /// </summary>
    private static IEnumerable<Canvas> Canvases()
        => Resources.FindObjectsOfTypeAll<Canvas>().Where(c => c.gameObject.scene.IsValid() && c.gameObject.activeInHierarchy && c.rootCanvas == c)
            .OrderBy(c => c.sortingOrder);

    // The texts a person sees under a canvas, in order; toggles say on or off.
    private static IEnumerable<Label> Visible(Canvas canvas)
    {
        // Passing false leaves out inactive objects.
        foreach (var t in canvas.GetComponentsInChildren<Transform>(false))
        {
            // CanvasGroup alphas multiply, so groups at 0.5 and 0.03 give 0.015 and hide the text.
            if (Alpha(t) < 0.02f) continue;
            var text = t.GetComponent<TMP_Text>();
            if (text == null || !text.enabled || text.alpha < 0.02f) continue;
            // Rich-text tags are stripped: "<b>PLAY</b>" reads as "PLAY".
            string plain = Regex.Replace(text.text ?? "", "<[^>]*>", "").Trim();
            if (plain.Length == 0) continue;
            // A Toggle above the text wins; otherwise the nearest object with an Entry field
            // decides the state.
            var owner = t.GetComponentInParent<Toggle>() as Component ?? Switch(t);
            if (owner != null) plain += On(owner) ? " [on]" : " [off]";
            yield return new Label { Text = plain, Object = t.gameObject };
        }
    }

    // A row that switches a setting (the plug-in's own toggles hold it in Entry).
    private static Component Switch(Transform t)
    {
        // Walks from the text up to the top of its hierarchy and returns the first component with
        // a public field named Entry.
        for (var p = t; p != null; p = p.parent)
            foreach (var c in p.GetComponents<Component>())
                if (c.GetType().GetField("Entry") != null) return c;
        return null;
    }

    private static bool On(Component c)
    {
        if (c is Toggle toggle) return toggle.isOn;
        // The Entry's Value must be a bool, since it is cast to one.
        var entry = c.GetType().GetField("Entry").GetValue(c);
        return (bool)entry.GetType().GetProperty("Value").GetValue(entry);
    }

    private static float Alpha(Transform t)
    {
        float a = 1f;
        for (var p = t; p != null; p = p.parent)
            foreach (var g in p.GetComponents<CanvasGroup>()) a *= g.alpha;
        return a;
    }

    public static string Show()
    {
        var lines = new List<string>();
        // Unlike Find, canvases are listed bottom first, and a canvas without visible text gets no
        // heading.
        foreach (var canvas in Canvases())
        {
            var texts = Visible(canvas).Select(l => "  " + l.Text).ToList();
            if (texts.Count == 0) continue;
            lines.Add($"[{canvas.name}]");
            lines.AddRange(texts);
        }
        // Players are listed by playerID but printed from 1. A player counts as a bot when it
        // carries a PlayerAI.
        foreach (var p in PlayerManager.instance.players.OrderBy(p => p.playerID))
            lines.Add($"player {p.playerID + 1}: team {p.teamID}, {(p.GetComponent<PlayerAI>() != null ? "bot" : "human")}, "
                      + $"{(p.data.dead ? "dead" : "alive")}{(p.data.isPlaying ? "" : ", not playing")}, cards: "
                      + (p.data.currentCards.Count == 0 ? "none" : string.Join(", ", p.data.currentCards.Select(c => c.cardName))));
        lines.Add("map: " + (MapManager.instance.currentMap != null ? MapManager.instance.currentMap.name : "none"));
        // The counter is looked up by its path under UIHandler, and its text is only read while
        // the counter is active.
        var counter = UIHandler.instance.transform.Find("Canvas/RoundCounterSmall");
        lines.Add("score: " + (counter.gameObject.activeSelf ? counter.GetComponent<TMP_Text>().text : "not shown"));
        return string.Join(Environment.NewLine, lines);
    }
}
