/*
 * Tests cover how two placed points become a preview of missing grid cells, each drawn as a
 * LineRenderer outline whose centre is the midpoint of its corners 0 and 2. They check the grid
 * axes, spacing and cell counts reported in the log, and the skipping of cells that already hold
 * the same piece. They also check the rejection of a mismatched Point B, the ghost's rotation
 * while Point B is pending, diagonal beams and the F11 pole spacing. The last tests cover the
 * visual-size fallback when snap points are absent, a tie between snap spans, and turning the mode
 * off with F8.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AreaFillSelectionTests : HostTest
    {
        private static Vector3[] Outline(LineRenderer line) => Enumerable.Range(0, line.positionCount).Select(line.GetPosition).ToArray();

        /// <summary>
        /// Corners 0 and 2 are opposite each other on the outline, so their midpoint is the cell's
        /// centre.
        /// </summary>
        private static Vector3[] PreviewCentres() => Live<LineRenderer>().Select(line => (Outline(line)[0] + Outline(line)[2]) / 2f).ToArray();

        [Fact]
        public void TwoPlacements_PreviewTheMissingGridCells()
        {
            EnterFreeCam();
            string log = SelectGrid();
            Assert.Contains("[Area Fill] ENABLED", log);
            Assert.Contains("Point A placed: piece=wood_floor, pos=(0, 0, 0), rot=(0, 0, 0), gridAxes=X/Z, spacing=2/2.", log);
            // From (0,0,0) with spacing 2, four X positions by three Z positions give 12 cells;
            // the two placed points leave 10 missing.
            Assert.Contains("grid=4 x 3 = 12 positions", log);
            Assert.Contains("[Area Fill] Preview ready: 10 missing positions. Press F9 to build, or F10 to cancel.", log);
            Assert.Equal(2, PiecesNamed("wood_floor").Length);

            Assert.Equal(10, Live<LineRenderer>().Length);
            // Picks the one outline centred on (2,0,0), within 0.01.
            Vector3[] points = Outline(Live<LineRenderer>().Single(line => ((Outline(line)[0] + Outline(line)[2]) / 2f - new Vector3(2f, 0f, 0f)).magnitude < 0.01f));
            Assert.Equal(5, points.Length);
            // The outline closes on itself: five points, with the last repeating the first.
            Assert.Equal(points[0], points[4]);
            // Each side is 1.84 long, against the 2m grid spacing.
            Near(new Vector3(1.84f, 0f, 0f), points[1] - points[0]);
            Near(new Vector3(0f, 0f, 1.84f), points[2] - points[1]);
        }

        [Fact]
        public void CellsHoldingTheSamePiece_AreSkipped()
        {
            EnterFreeCam();
            // A floor at (2,0,0) and a wall at (4,0,0) are placed before the fill starts.
            Run("give stone 1", "select wood_floor", "ghost 2 0 0", "tap Mouse0", "select wood_wall", "ghost 4 0 0", "tap Mouse0");
            Assert.Single(PiecesNamed("wood_wall"));
            string log = SelectGrid();
            Assert.Contains("[Area Fill] Existing-piece check: skipped 1 matching occupied grid position(s).", log);
            // Only the matching floor is skipped (10 - 1 = 9); the wall's cell is still listed as
            // missing.
            Assert.Contains("Preview ready: 9 missing positions", log);
        }

        [Fact]
        public void PointB_IsRefusedForAnotherPiece_AnotherRotation_OrTooManyPositions()
        {
            EnterFreeCam();
            Run("select wood_floor", "tap F8", "ghost 0 0 0", "tap Mouse0", "give stone 1", "select wood_wall", "ghost 6 0 4");
            Assert.Contains("Point B rejected: expected wood_floor, but placed wood_wall. Point A is still active.", Run("tap Mouse0"));
            Run("select wood_floor", "ghost 6 0 4 90");
            Assert.Contains("Point B rejected: rotation differs from Point A by 90 degrees. Point A is still active.", Run("tap Mouse0"));
            // From (0,0,0) to (60,0,40) at spacing 2 gives 60/2 + 1 = 31 by 40/2 + 1 = 21, which
            // is 651 positions and over the 500 limit.
            string tooMany = Run("frames 1", "ghost 60 0 40", "tap Mouse0");
            Assert.Contains("grid=31 x 21 = 651 positions", tooMany);
            Assert.Contains("Fill rejected: 651 total grid positions exceeds the safety limit of 500.", tooMany);
            Assert.Empty(Live<LineRenderer>());
            // After this rejection the next placement is logged as a new Point A.
            Assert.Contains("Point A placed", Run("ghost 2 0 2", "tap Mouse0"));
        }

        [Fact]
        public void PendingPointB_HoldsTheGhostAtPointARotation()
        {
            EnterFreeCam();
            Run("select wood_floor", "tap F8", "ghost 0 0 0", "tap Mouse0", "ghost 6 0 4 90", "frames 1");
            // The ghost was asked to turn 90 degrees but stays at Point A's identity rotation, so
            // Point B is accepted below.
            Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, Host.Player.m_placementGhost.transform.rotation));
            Assert.Contains("Preview ready: 10 missing positions", Run("tap Mouse0"));
        }

        [Fact]
        public void DiagonalPiece_FillsTheCellsAlongItsLine()
        {
            EnterFreeCam();
            string log = Run("select wood_beam_26", "tap F8", "ghost 0 0 0", "tap Mouse0", "ghost 6 3 0", "tap Mouse0");
            // Going from (0,0,0) to (6,3,0) in steps of (2,1,0) takes 3 intervals and 4 positions;
            // the two ends are placed, leaving (2,1,0) and (4,2,0).
            Assert.Contains("Linear diagonal geometry detected: vector=(2, 1, 0)", log);
            Assert.Contains("intervals=3, line=4 positions", log);
            Vector3[] centres = PreviewCentres().OrderBy(centre => centre.x).ToArray();
            Assert.Equal(2, centres.Length);
            Near(new Vector3(2f, 1f, 0f), centres[0]);
            Near(new Vector3(4f, 2f, 0f), centres[1]);
        }

        [Fact]
        public void Poles_FillAVerticalGrid_AtTheChosenSpacing()
        {
            EnterFreeCam();
            // F11 steps the pole spacing mode; its first press selects 2m.
            Assert.Contains("[Message] Area Fill Pole Spacing: 2m", Run("select wood_pole", "tap F8", "tap F11"));
            string log = Run("ghost 0 0 0", "tap Mouse0", "ghost 6 2 0", "tap Mouse0");
            Assert.Contains("Pole geometry detected: vertical=2m, horizontal=2m, mode=2m.", log);
            // 0 to 2 in height at 2m gives 2 positions, and 0 to 6 along X gives 4; 8 - 2 placed =
            // 6 missing.
            Assert.Contains("grid=2 x 4 = 8 positions", log);
            Assert.Contains("Preview ready: 6 missing positions", log);
            Vector3[] points = Outline(Live<LineRenderer>().First());
            Near(new Vector3(0f, 1.84f, 0f), points[1] - points[0]);
            // A pole cell's outline is 1.84 tall and 0.46 wide.
            Near(new Vector3(0.46f, 0f, 0f), points[3] - points[0]);

            Run("ghost 0 0 0", "tap Mouse0");
            Assert.Contains("Active Point A cleared because pole spacing mode changed.", Run("tap F11"));
            // A further F11 returns to Normal mode with 0.5m horizontal spacing.
            Assert.Contains("horizontal=0.5m, mode=Normal", Run("tap F11", "ghost 0 0 0", "tap Mouse0"));
        }

        [Fact]
        public void PieceWithoutSnapPoints_UsesItsRoundedVisualSize()
        {
            EnterFreeCam();
            Run("select wood_floor");
            // Every "_snappoint" child of the ghost is destroyed, so spacing must come from the
            // piece's size instead.
            foreach (Transform snapPoint in Host.Player.m_placementGhost.GetComponentsInChildren<Transform>(true).Where(child => child.name == "_snappoint"))
            {
                Object.Destroy(snapPoint.gameObject);
            }

            string log = Run("tap F8", "ghost 0 0 0", "tap Mouse0");
            Assert.Contains("No usable snap hierarchy found; using rounded visual-size fallback.", log);
            // The fallback still gives the X/Z axes with 2/2 spacing.
            Assert.Contains("gridAxes=X/Z, spacing=2/2.", log);
        }

        [Fact]
        public void TiedSnapSpans_KeepTheLowerAxisFirst()
        {
            EnterFreeCam();
            string log = Run("give stone 2", "select wood_wall", "tap F8", "ghost 0 0 0", "tap Mouse0", "ghost 4 2 0", "tap Mouse0");
            // The wall from (0,0,0) to (4,2,0) uses X then Y: 3 X positions by 2 Y positions gives
            // 6.
            Assert.Contains("gridAxes=X/Y, spacing=2/2.", log);
            Assert.Contains("grid=3 x 2 = 6 positions", log);
        }

        [Fact]
        public void SecondToggle_ClearsEverything_AndPlacementsWhileOffRecordNothing()
        {
            EnterFreeCam();
            SelectGrid();
            Assert.Contains("[Area Fill] DISABLED", Run("tap F8"));
            Assert.Empty(Live<LineRenderer>());
            // With the mode off, two more placements log nothing from Area Fill and simply add
            // floors: 2 + 2 = 4.
            Assert.DoesNotContain("[Area Fill]", Run("ghost 2 0 2", "tap Mouse0", "ghost 4 0 2", "tap Mouse0", "status"));
            Assert.Equal(4, PiecesNamed("wood_floor").Length);
            Assert.Contains("hud: none", Run("status"));
        }
    }
}
