/*
 * Tests cover batch repair in free cam, refusal of a batch, and unloading. PlaceAndDamage lays six
 * floors and damages five of them; each test then checks health percentages and the log. The
 * unload test checks that quitting restores the placement distance, removes the preview cells, the
 * HUD and every Harmony patch under "BetterBuildingMode", and lets the player move again.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AreaRepairTests : HostTest
    {
        /// <summary>
        /// Finds the single WearNTear within 0.01 of (x,0,z), since a sqrMagnitude of 0.0001 is a
        /// distance of 0.01; Single throws if there is none or more than one.
        /// </summary>
        private static float Health(float x, float z) => Live<WearNTear>().Single(piece => (piece.transform.position - new Vector3(x, 0f, z)).sqrMagnitude < 0.0001f).GetHealthPercentage();

        /// <summary>In free cam: floors at x = 0, 2, 4, 6, 8 (z = 4) and one at x = 70; the first four and the far one damaged.</summary>
        private void PlaceAndDamage()
        {
            EnterFreeCam();
            Run("select wood_floor", "nocost");
            foreach (int x in new[] { 0, 2, 4, 6, 8 })
            {
                Run("ghost " + x + " 0 4", "tap Mouse0");
            }

            // The floor at x = 8 is left undamaged; the others drop to 0.5 health.
            Run("ghost 70 0 0", "tap Mouse0", "damage 0 0 4", "damage 2 0 4", "damage 4 0 4", "damage 6 0 4", "damage 70 0 0");
        }

        [Fact]
        public void RepairInFreeCam_AlsoRepairsDamagedPiecesNearTheCamera()
        {
            PlaceAndDamage();
            // Repairing (0,0,4) also repairs the damaged floors at x = 2, 4 and 6, while the floor
            // at x = 70 stays at 0.5.
            Assert.Contains("[Area Repair] COMPLETE: found 3 additional damaged object(s) within 50m of Free Cam; repaired 3, failed 0.", Run("repair 0 0 4"));
            foreach (int x in new[] { 0, 2, 4, 6, 8 })
            {
                Assert.Equal(1f, Health(x, 4f));
            }

            Assert.Equal(0.5f, Health(70f, 0f));
            Vector3[] effects = Live<Transform>().Where(effect => effect.name == "PlaceEffect").Select(effect => effect.position).ToArray();
            // PlaceEffect objects appear only at the three floors repaired as a batch.
            Assert.Equal(new[] { 2f, 4f, 6f }, effects.Select(effect => effect.x).OrderBy(x => x));
        }

        [Fact]
        public void FailedRepair_OrRepairOutsideFreeCam_RepairsNoBatch()
        {
            PlaceAndDamage();
            // Repairing the undamaged floor at x = 8 starts no batch, so the floor at x = 2 stays
            // damaged.
            Assert.DoesNotContain("[Area Repair]", Run("repair 8 0 4"));
            Assert.Equal(0.5f, Health(2f, 4f));

            // After unequip, repairing (0,0,4) restores only that floor.
            Assert.DoesNotContain("[Area Repair]", Run("unequip", "frames 1", "repair 0 0 4"));
            Assert.Equal(1f, Health(0f, 4f));
            Assert.Equal(0.5f, Health(2f, 4f));
        }

        [Fact]
        public void Unload_RestoresTheGame_AndRemovesPreviewHudAndPatches()
        {
            EnterFreeCam();
            SelectGrid();
            string last = Run("quit");
            Assert.Contains("m_maxPlaceDistance 8", last);
            Assert.Contains("preview cells: 0", last);
            Assert.Contains("hud: none", last);
            Assert.False(Harmony.HasAnyPatches("BetterBuildingMode"));

            // Pressing W for ten frames must move the player past z = 0.5, which shows movement
            // input works again.
            Run("press W", "frames 10");
            Assert.True(Host.Player.transform.position.z > 0.5f);
        }
    }
}
