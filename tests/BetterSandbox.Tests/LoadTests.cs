/*
 * Checks what loading the plugin leaves behind: the log line, the default settings with F2 as menu
 * key and every round switch off, exactly three Harmony patches owned by the plugin Guid, the
 * remembered map key, and the SandboxController object with its menu entry.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BetterSandbox.Tests
{
    public class LoadTests : Sandbox
    {
        [Fact]
        public void LoadBindsSettingsPatchesTheGameAndRegistersTheMenu()
        {
            Assert.Contains("BetterSandbox 2.2.5 loaded. In sandbox: F2 = sandbox menu.", Log);
            Assert.Equal(KeyCode.F2, BetterSandboxPlugin.MenuKey.Value);
            Assert.All(new[] { BetterSandboxPlugin.SwitchMapWhenOneLeft, BetterSandboxPlugin.KeepScoreWhenOneLeft, BetterSandboxPlugin.RandomCardEveryone,
                BetterSandboxPlugin.RandomCardLosers, BetterSandboxPlugin.RoundPick, BetterSandboxPlugin.RoundCardEveryone, BetterSandboxPlugin.RoundCardLosers },
                e => Assert.False(e.Value));

            // Only methods whose patch owners include the plugin Guid are kept, and the names are
            // sorted so that patching order can't matter.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(BetterSandboxPlugin.Guid)).Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
            Assert.Equal(new[] { "EscapeMenuHandler.Update", "GM_Test.PlayerDied", "MapManager.RPCA_LoadLevel" }, patched);
            // Entering the sandbox loaded a map through RPCA_LoadLevel, whose prefix remembered it.
            Assert.Equal(MapManager.instance.currentMap.name, SandboxController.CurrentMapKey);

            Assert.NotNull(SandboxController.Instance);
            Assert.Equal("BetterSandbox", SandboxController.Instance.gameObject.name);
            // A Transform named BetterSandbox under a parent named List counts even when inactive,
            // because FindObjectsOfTypeAll includes inactive objects.
            Assert.Contains(Resources.FindObjectsOfTypeAll<Transform>(), t => t.name == "BetterSandbox" && t.parent?.name == "List");
        }
    }
}
