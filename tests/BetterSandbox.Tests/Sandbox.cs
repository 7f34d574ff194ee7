// Boots the plug-in in the stand-in host as the example does, one test at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterSandbox.Tests
{
    public abstract class Sandbox : IDisposable
    {
        protected static readonly string[] Cards = { "Fireball", "Big Bullet", "Shield Charge" };
        protected static readonly string[] Maps = { "Forest_01", "Castle_Yard", "Sky_Bridge" };
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;

        protected Sandbox(params string[] mods)
        {
            Console.SetOut(log);
            Host.Boot(Cards, Maps, mods);
        }

        public void Dispose() => Console.SetOut(console);

        protected string Log => log.ToString();

        // Each line is an action, as a person types it in the example.
        protected static void Do(params string[] lines)
        {
            foreach (var line in lines) Assert.Equal("", Host.Do(line));
        }

        protected static string Screen => Host.Show();
        protected static List<Player> Players => PlayerManager.instance.players.OrderBy(p => p.playerID).ToList();

        protected static CardBar[] CardBars
            => (CardBar[])typeof(CardBarHandler).GetField("cardBars", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(CardBarHandler.instance);

        // A card handed over by another mod, as ModdingUtils does it, on the card bar or not.
        protected static void Give(int id, string card, bool bar = true)
            => ModdingUtils.Utils.Cards.instance.AddCardToPlayer(Players[id], UnboundLib.Utils.CardManager.GetCardInfoWithName(card), false, "", 0f, 0f, bar);

        protected static string Hand(int id) => string.Join(",", Players[id].data.currentCards.Select(c => c.cardName));

        protected static string Bar(int id)
            => string.Join(",", CardBars[id].GetComponentsInChildren<TMPro.TMP_Text>(false).Select(t => t.text));

        internal static SandboxController Controller => SandboxController.Instance;

        // A private method of the controller, static or not.
        protected static T Call<T>(string name, params object[] args)
        {
            var method = typeof(SandboxController).GetMethod(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic);
            return (T)method.Invoke(method.IsStatic ? null : Controller, args);
        }

        protected static int TeamCount() => Call<int>("TeamCount");
        protected static bool Shows(string text) => Screen.Split('\n').Any(l => l.Trim() == text);
    }
}
