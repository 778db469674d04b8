/*
 * Tests drive the area-fill build flow through scripted Run commands and check the log text,
 * placed wood_floor counts, the player's wood and the single HUD Text. The first test follows the
 * HUD's material summary as the inventory changes, then drags it with Alt and the left mouse,
 * checks the config file and reloads a fresh Host to confirm the saved position. The other tests
 * confirm with F9 and cover one placement per frame, running short of wood, free build, and the
 * cases where confirmation is refused.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class AreaFillBuildTests : HostTest
    {
        /// <summary>
        /// Returns the scene's Text only when exactly one exists, and null otherwise, so
        /// Assert.Null(Hud) shows the HUD has been removed.
        /// </summary>
        private static Text Hud => Object.FindObjectsOfType<Text>().Length == 1 ? Object.FindObjectsOfType<Text>()[0] : null;

        /// <summary>
        /// Counts "$item_wood" in the host player's inventory; the build tests start with 36.
        /// </summary>
        private int Wood => Host.Player.GetInventory().CountItems("$item_wood");

        [Fact]
        public void Hud_SummarisesMaterials_FollowsTheInventory_AndIsDraggedToASavedPosition()
        {
            EnterFreeCam();
            SelectGrid();
            // Ten missing pieces at 2 wood each gives 20 required, against the 36 wood held.
            Assert.Equal("Area Fill: 10 pieces — 20 Wood required (36 available)\nPress F9 to fill · F10 to cancel", Hud.text);
            Assert.Equal(new Vector2(0f, 105f), ((RectTransform)Hud.transform).anchoredPosition);
            // The HUD is read only after 13 frames, so the new total of 36 + 10 = 46 has time to
            // appear.
            Run("give wood 10", "frames 13");
            Assert.StartsWith("Area Fill: 10 pieces — 20 Wood required (46 available)", Hud.text);

            // Dragging with LeftAlt held from (100,100) to (130,120) moves the HUD by (30,20),
            // from (0,105) to (30,125).
            Run("press LeftAlt", "mouse 100 100", "press Mouse0", "frames 1", "mouse 130 120", "frames 1", "release Mouse0", "release LeftAlt");
            Assert.Equal(new Vector2(30f, 125f), ((RectTransform)Hud.transform).anchoredPosition);
            // The drag's mouse click does not place a floor; the count stays at the two from
            // SelectGrid.
            Assert.Equal(2, PiecesNamed("wood_floor").Length);
            string config = File.ReadAllText(ConfigPath);
            Assert.Contains("PositionX = 30", config);
            Assert.Contains("PositionY = 125", config);

            // A new Host after quit must read the position back from the config file.
            Run("quit");
            Host = new Example.Host();
            EnterFreeCam();
            SelectGrid();
            Assert.Equal(new Vector2(30f, 125f), ((RectTransform)Hud.transform).anchoredPosition);
            // wood_wall is costed in stone, and none is held.
            Assert.Contains("10 Stone required (0 available)", Run("select wood_wall", "frames 13", "status"));
        }

        [Fact]
        public void Confirm_PlacesOnePiecePerFrame_ChargingEach()
        {
            EnterFreeCam();
            SelectGrid();
            // The first placement happens in the same frame as F9: 2 + 1 = 3 floors and 36 - 2 =
            // 34 wood.
            Assert.Contains("[Area Fill] Building: 10 missing pieces, freeBuild=False. One placement per frame.", Run("tap F9"));
            Assert.Equal(3, PiecesNamed("wood_floor").Length);
            Assert.Equal(34, Wood);
            Run("frames 1");
            Assert.Equal(4, PiecesNamed("wood_floor").Length);
            // F8 and F10 are both ignored until the build finishes.
            string whileBuilding = Run("tap F8", "tap F10");
            Assert.Contains("Area Fill is currently building; toggle ignored until it finishes.", whileBuilding);
            Assert.Contains("Area Fill is currently building; cancel ignored until it finishes.", whileBuilding);

            // After ten more frames all ten are placed: 2 + 10 = 12 floors and 36 - 20 = 16 wood.
            Assert.Contains("[Area Fill] COMPLETE: placed 10/10 missing pieces.", Run("frames 10"));
            Assert.Equal(12, PiecesNamed("wood_floor").Length);
            Assert.Equal(16, Wood);
            Assert.Empty(Live<LineRenderer>());
            Assert.Null(Hud);
        }

        [Fact]
        public void Confirm_PlacesNothingWhenShort_AndChargesNothingInFreeBuild()
        {
            EnterFreeCam();
            SelectGrid();
            // 36 - 18 leaves 18 wood, two short of the 20 needed, so nothing is placed.
            Host.Player.GetInventory().RemoveItem("$item_wood", 18);
            Assert.Contains("Insufficient resources for all 10 missing pieces. Nothing was placed.", Run("tap F9", "frames 10"));
            Assert.Equal(2, PiecesNamed("wood_floor").Length);
            // The selected piece's recipe still lists 2 wood after the failed attempt.
            Assert.Equal(2, Host.Player.GetSelectedPiece().m_resources[0].m_amount);

            Assert.Contains("freeBuild=True", Run("nocost", "tap F9"));
            Assert.Contains("COMPLETE: placed 10/10", Run("frames 10"));
            // In free build the ten floors cost nothing and the wood stays at 18.
            Assert.Equal(18, Wood);
        }

        [Fact]
        public void Confirm_IsRefused_AfterCancel_ForAnotherPiece_OrWithoutAGhost()
        {
            EnterFreeCam();
            SelectGrid();
            Assert.Contains("Build not started: selected piece changed from wood_floor to wood_wall; fill not started.", Run("select wood_wall", "tap F9"));
            // The ghost is removed for one F9 and then restored so the cancel step below has a
            // ghost to work with.
            GameObject ghost = Host.Player.m_placementGhost;
            Host.Player.m_placementGhost = null;
            Assert.Contains("Build not started: placement ghost is unavailable.", Run("tap F9"));
            Host.Player.m_placementGhost = ghost;

            Assert.Contains("[Area Fill] Selection and preview cleared.", Run("tap F10"));
            Assert.Contains("No preview is waiting for confirmation.", Run("select wood_floor", "tap F9"));
            Assert.Equal(2, PiecesNamed("wood_floor").Length);
        }
    }
}
