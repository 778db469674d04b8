/*
 * Drives the host through equip, key-hold and frame commands, then checks the build free camera by
 * its console lines, the player's placement distance and where the camera and player end up. Every
 * test starts from the fresh world that HostTest builds. Most tests begin with EnterFreeCam, and
 * the range checks rely on the player starting at the origin.
 */
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FreeCamTests : HostTest
    {
        /// <summary>
        /// Evaluated on every access rather than cached, so each assertion sees the camera's
        /// position after the frames just run.
        /// </summary>
        private static Vector3 Camera => GameCamera.instance.transform.position;

        [Fact]
        public void EquippingInStationRange_EntersFreeCam_AndUnequippingExits()
        {
            string entered = EnterFreeCam();
            // Entering raises the placement range to 108 m from the 8 m default, and exiting must
            // restore the exact original value.
            Assert.Contains("[Build Free Cam] Placement range temporarily 108 m (original 8 m).", entered);
            Assert.Contains("[Build Free Cam] ENTER", entered);
            Assert.Equal(108f, Host.Player.m_maxPlaceDistance);

            Assert.Contains("[Build Free Cam] EXIT", Run("unequip", "frames 1"));
            Assert.Equal(8f, Host.Player.m_maxPlaceDistance);
            // On exit the camera returns to (0, 2, -4) relative to the character at the origin.
            Near(new Vector3(0f, 2f, -4f), Camera);
        }

        [Fact]
        public void FreeCam_FliesAlongTheHeading_RisesAndRuns_WithinTheLeash()
        {
            EnterFreeCam();
            Vector3 start = Camera;
            Run("press W", "frames 50", "release W");
            // Fifty frames of W move the camera 10 m along +Z, which is 0.2 m a frame, while the
            // character stays at the origin.
            Near(start + new Vector3(0f, 0f, 10f), Camera);
            Near(Vector3.zero, Host.Player.transform.position);

            Run("press Space", "frames 50", "release Space");
            Near(start + new Vector3(0f, 10f, 10f), Camera);

            // With LeftShift held, ten frames add 6 m, which is 0.6 m a frame and three times the
            // normal rate.
            Run("press LeftShift", "press W", "frames 10", "release W");
            Near(start + new Vector3(0f, 10f, 16f), Camera);
            Run("press W", "frames 500", "release W", "release LeftShift");
            // Holding W for 500 frames would cover far more than the leash allows, so the camera
            // ends clamped at exactly 100 m from the character, to three decimals.
            Assert.Equal(100f, (Camera - Host.Player.transform.position).magnitude, 3);
            Near(Vector3.zero, Host.Player.transform.position);
        }

        [Fact]
        public void FreeCam_PicksUpDropsNearTheCamera_NotNearTheCharacter()
        {
            EnterFreeCam();
            // Of three stones dropped after the camera flew 10 m forward, exactly one reaches the
            // inventory and two stay as world drops.
            Run("press W", "frames 50", "release W", "drop stone 0 2 9", "drop stone 0 2 14", "drop stone 0 0 1", "frames 8");
            Assert.Equal(1, Host.Player.GetInventory().CountItems("$item_stone"));
            Assert.Equal(2, Live<ItemDrop>().Length);
        }

        [Fact]
        public void FreeCam_StartsOnlyOnEquipInsideRange_AndEndsWhenRangeCameraOrPlayerIsLost()
        {
            Host.Player.transform.position = new Vector3(30f, 0f, 0f);
            // At 30 m out, equipping does not enter free cam; turning and walking back brings the
            // player inside 20 m.
            Assert.DoesNotContain("ENTER", Run("frames 1", "equip", "frames 1", "look -90 0", "press W", "frames 150", "release W"));
            Assert.True(Host.Player.transform.position.x < 20f);
            // Coming into range while already equipped still does not start free cam.
            Assert.DoesNotContain("ENTER", Run("frames 1"));

            Run("unequip", "frames 1");
            // Only a fresh equip inside range enters.
            Assert.Contains("ENTER", Run("equip", "frames 1"));
            // Moving the player out of range, destroying the camera and destroying the player each
            // end free cam within one frame.
            Host.Player.transform.position = new Vector3(0f, 0f, 30f);
            Assert.Contains("[Build Free Cam] EXIT", Run("frames 1"));
            Assert.Equal(8f, Host.Player.m_maxPlaceDistance);

            Host.Player.transform.position = Vector3.zero;
            Run("unequip", "frames 1", "equip", "frames 1");
            Object.Destroy(GameCamera.instance.gameObject);
            Assert.Contains("[Build Free Cam] EXIT", Run("frames 1"));
            Assert.Equal(8f, Host.Player.m_maxPlaceDistance);

            // A replacement camera is needed so the next equip can enter again.
            new GameObject("GameCamera").AddComponent<GameCamera>();
            Assert.Contains("ENTER", Run("unequip", "frames 1", "equip", "frames 1"));
            Object.Destroy(Host.Player.gameObject);
            Assert.Contains("[Build Free Cam] EXIT", Run("frames 1"));
        }

        [Fact]
        public void CameraLookingStraightDown_FliesAlongTheCharactersForward()
        {
            Run("look 90 90");
            EnterFreeCam();
            Vector3 start = Camera;
            Run("press W", "frames 50", "release W");
            // With the camera pitched straight down, W moves along +X, the character's forward
            // after the look, instead of along the camera's view.
            Near(start + new Vector3(10f, 0f, 0f), Camera);
        }
    }
}
