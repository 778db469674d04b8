/*
 * Checks what loading the plug-in leaves behind: the load log line, the default config file at
 * ConfigPath, and Harmony patches owned by BetterBuildingMode on each listed game method. A second
 * test hand-edits the saved toggle key between an unload and a reload, showing that the file is
 * read back rather than overwritten with defaults.
 */
using System.IO;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace Tests
{
    public class LoadTests : HostTest
    {
        /// <summary>
        /// Once the host has loaded, each method here must carry a patch owned by
        /// BetterBuildingMode.
        /// </summary>
        private static readonly MethodBase[] PatchedMethods =
        {
            AccessTools.Method(typeof(Player), "SetControls"),
            AccessTools.Method(typeof(Player), "PlacePiece"),
            AccessTools.Method(typeof(Player), "Repair"),
            AccessTools.Method(typeof(WearNTear), "Repair"),
            AccessTools.Method(typeof(GameCamera), "LateUpdate")
        };

        [Fact]
        public void Load_WritesDefaultConfig_PatchesTheGame_AndLogs()
        {
            Assert.Contains("[Info   :Better Building Mode] Better Building Mode 1.1.0 loaded.", Output);
            string config = File.ReadAllText(ConfigPath);
            Assert.Contains("1. ToggleAreaFill = F8", config);
            Assert.Contains("CameraMoveSpeed = 10", config);
            Assert.Contains("PositionY = 105", config);
            foreach (MethodBase method in PatchedMethods)
            {
                Assert.Contains("BetterBuildingMode", Harmony.GetPatchInfo(method).Owners);
            }
        }

        [Fact]
        public void HandEditedToggleKey_IsHonouredOnTheNextLoad()
        {
            // Quitting first unloads the plug-in, so the edited file is read only by the next
            // Host.
            Run("quit");
            File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("1. ToggleAreaFill = F8", "1. ToggleAreaFill = LeftAlt + F7"));
            Host = new Example.Host();

            // After the edit, neither the old F8 nor F7 without its modifier toggles area fill.
            Assert.DoesNotContain("ENABLED", Run("tap F8", "tap F7"));
            Assert.Contains("[Area Fill] ENABLED", Run("press LeftAlt", "tap F7"));
            Assert.Contains("1. ToggleAreaFill = LeftAlt + F7", File.ReadAllText(ConfigPath));
        }
    }
}
