/*
 * The example host: it does the game's and the loader's part for src/Plugin.cs and no more. It
 * builds a small world on the stand-ins in stubs/, adds the plug-in to a GameObject as the loader
 * does, and runs 0.02 s frames from typed commands (README.md lists them).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Example
{
    public sealed class Host
    {
        /// <summary>
        /// Each frame advances the clock by this much, and Player.SetControls scales movement by
        /// Time.deltaTime, so a frame with W held at walking speed 4 moves the player at most 4 ×
        /// 0.02 = 0.08 units.
        /// </summary>
        private const float FrameSeconds = 0.02f;
        /// <summary>
        /// Maps the short names "wood" and "stone" to inactive template drops. Cost, give and drop
        /// all share each template's SharedData, so inventory counts by name line up.
        /// </summary>
        private readonly Dictionary<string, ItemDrop> resources = new Dictionary<string, ItemDrop>();
        /// <summary>
        /// This single hammer item serves the whole run. It goes into the inventory once, and equip
        /// and unequip flip its flag in place. Player.GetSelectedPiece reaches its piece table only
        /// while that flag is set.
        /// </summary>
        private readonly ItemDrop.ItemData hammer = new ItemDrop.ItemData();
        /// <summary>
        /// Holds every plug-in component; quit destroys it so they get OnDestroy before the last
        /// status.
        /// </summary>
        private readonly GameObject loader;

        /// <summary>Builds the world that README.md describes and loads the plug-in.</summary>
        public Host()
        {
            // Scene, held keys and coroutines live in static lists, so this clears whatever an
            // earlier Host in the same process left behind.
            FrameLoop.Reset();
            Player = new GameObject("Player").AddComponent<Player>();
            // Set before the camera exists, because the camera's LateUpdate follows m_localPlayer
            // and does nothing while it is null.
            Player.m_localPlayer = Player;
            new GameObject("CraftingStation").AddComponent<CraftingStation>().transform.position = new Vector3(0f, 0f, 2f);
            new GameObject("GameCamera").AddComponent<GameCamera>();
            foreach (string name in new[] { "wood", "stone" })
            {
                GameObject resource = new GameObject("$item_" + name);
                // Inactive templates are skipped by FindObjectsOfType and the frame loop; they
                // only lend their SharedData.
                resource.SetActive(false);
                resources[name] = resource.AddComponent<ItemDrop>();
                // The item name is the identity. AddItem stacks by m_name and CountItems counts by
                // it, so "give wood 3" meets a floor's wood cost through this string.
                resources[name].m_itemData.m_shared.m_name = "$item_" + name;
            }

            hammer.m_shared.m_name = "$item_hammer";
            hammer.m_shared.m_buildPieces = new PieceTable();
            foreach (string name in new[] { "wood_floor", "wood_wall", "wood_pole", "wood_beam_26" })
            {
                // The prefab's object name equals its kind, which Select matches on; PlacePiece
                // names copies from it, e.g. "wood_wall(Clone)".
                GameObject prefab = MakePiece(name, name);
                prefab.SetActive(false);
                hammer.m_shared.m_buildPieces.m_pieces.Add(prefab.GetComponent<Piece>());
            }

            // The hammer starts with m_equipped false, so nothing can be placed before an "equip"
            // command.
            Player.GetInventory().AddItem(hammer);
            loader = new GameObject("BepInEx_Manager");
            // If the assembly cannot be loaded, this throws out of the constructor. AddComponent
            // runs each plug-in's Awake at once, so plug-ins start before the first command.
            foreach (Type type in Assembly.Load("BetterBuildingMode").GetTypes())
            {
                // BaseUnityPlugin's constructor reads this attribute for its logger and config
                // names, so only types that carry it are built.
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                {
                    loader.AddComponent(type);
                }
            }
        }

        public Player Player { get; }

        /// <summary>Runs one command line; false once the run has ended.</summary>
        public bool Execute(string line)
        {
            // Any run of spaces or tabs separates words. A blank line, or one whose first word
            // starts with "#", is skipped and the run continues.
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                return true;
            }

            // Missing words, bad numbers, unknown keys or items, and an empty scene print a
            // message and the run goes on; any other exception leaves Execute.
            try
            {
                return Run(words);
            }
            catch (Exception exception) when (exception is FormatException || exception is IndexOutOfRangeException || exception is ArgumentException)
            {
                Console.WriteLine("Cannot run '" + line.Trim() + "': " + exception.Message);
                return true;
            }
        }

        private bool Run(string[] words)
        {
            switch (words[0])
            {
                case "equip":
                case "unequip":
                    hammer.m_equipped = words[0] == "equip";
                    break;
                case "select":
                    Select(words[1]);
                    break;
                // This guarded case must come before the plain "ghost" case, which dereferences
                // the ghost.
                case "ghost" when Player.m_placementGhost == null:
                    Console.WriteLine("No piece is selected.");
                    break;
                case "ghost":
                    Transform ghost = Player.m_placementGhost.transform;
                    // Words 1–3 give the position and optional word 4 the yaw. For example, "ghost
                    // 0 0 4 90" puts the ghost at (0, 0, 4) turned a quarter about the vertical
                    // axis; without word 4 the yaw resets to 0.
                    ghost.position = ReadVector(words, 1);
                    ghost.rotation = Quaternion.Euler(0f, words.Length > 4 ? Number(words[4]) : 0f, 0f);
                    break;
                case "press":
                    // The key stays held until "release". GetKeyDown sees it only during the next
                    // frame, because each frame clears the went-down set at its end.
                    Input.Press(Key(words[1]));
                    break;
                case "release":
                    Input.Release(Key(words[1]));
                    break;
                case "tap":
                    // The key is down and held for exactly one frame, so a "tap Mouse0" places at
                    // most once.
                    Input.Press(Key(words[1]));
                    RunFrame();
                    Input.Release(Key(words[1]));
                    break;
                case "mouse":
                    Input.mousePosition = new Vector3(Number(words[1]), Number(words[2]), 0f);
                    break;
                case "look":
                    // Yaw turns the camera, the player body and the walking direction; pitch turns
                    // only the camera. The camera moves to match in the next frame's LateUpdate.
                    GameCamera.instance.m_yaw = Number(words[1]);
                    GameCamera.instance.m_pitch = Number(words[2]);
                    Player.transform.rotation = Quaternion.Euler(0f, Number(words[1]), 0f);
                    break;
                case "frames":
                    // A count of zero or less runs no frame.
                    for (int frame = int.Parse(words[1], CultureInfo.InvariantCulture); frame > 0; frame--)
                    {
                        RunFrame();
                    }
                    break;
                case "give":
                    // The new stack merges into any stack of the same name, so "give wood 5" twice
                    // shows $item_wood x10.
                    Player.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = Resource(words[1]).m_itemData.m_shared, m_stack = int.Parse(words[2], CultureInfo.InvariantCulture) });
                    break;
                case "drop":
                    // The drop is active, named like its template ("$item_wood"), holds a stack of
                    // 1, and sits at the position in words 2–4.
                    ItemDrop drop = new GameObject(Resource(words[1]).name).AddComponent<ItemDrop>();
                    drop.m_itemData.m_shared = Resource(words[1]).m_itemData.m_shared;
                    drop.transform.position = ReadVector(words, 2);
                    break;
                case "damage":
                    WearNTear wear = Nearest(ReadVector(words, 1));
                    // Takes half of the current health each time, so 100 becomes 50, then 25, then
                    // 12.5; it never reaches zero.
                    wear.m_health -= wear.m_health / 2f;
                    break;
                case "repair":
                    // Repairs the nearest placed piece whatever its distance from the player.
                    Player.Repair(hammer, Nearest(ReadVector(words, 1)).GetComponent<Piece>());
                    break;
                case "nocost":
                    Player.m_noPlacementCost = !Player.m_noPlacementCost;
                    break;
                case "status":
                    Status();
                    break;
                case "quit":
                    // Destroying first lets the final report show the scene after the plug-ins'
                    // OnDestroy; returning false ends Program's loop.
                    UnityEngine.Object.Destroy(loader);
                    Status();
                    return false;
                default:
                    Console.WriteLine("Unknown command: " + words[0]);
                    break;
            }

            return true;
        }

        /// <summary>The game's controller feeds the held keys to the player, then the frame runs.</summary>
        private void RunFrame()
        {
            // Each axis is +1, −1 or 0, and opposite keys cancel. W with D gives (1, 0, 1), which
            // is not normalized, so a diagonal moves √2 times as far.
            Vector3 move = new Vector3(Held(KeyCode.D) - Held(KeyCode.A), 0f, Held(KeyCode.W) - Held(KeyCode.S));
            // Controls go in before FrameLoop.Step because Step clears the key-down set at its
            // end. Attack is Mouse0 going down this frame, attackHold is Mouse0 held, and Space,
            // LeftControl and LeftShift give jump, crouch and run.
            Player.SetControls(move, Input.GetKeyDown(KeyCode.Mouse0), Input.GetKey(KeyCode.Mouse0), false, false, false,
                Input.GetKey(KeyCode.Space), Input.GetKey(KeyCode.LeftControl), Input.GetKey(KeyCode.LeftShift), false);
            FrameLoop.Step(FrameSeconds);
        }

        private static float Held(KeyCode key) => Input.GetKey(key) ? 1f : 0f;

        /// <summary>Selects the piece on the hammer; the placement ghost becomes a fresh copy of it.</summary>
        private void Select(string name)
        {
            Piece piece = hammer.m_shared.m_buildPieces.m_pieces.Find(candidate => candidate.name == name);
            // An unknown name leaves the previous selection and ghost untouched.
            if (piece == null)
            {
                Console.WriteLine("Unknown piece: " + name);
                return;
            }

            hammer.m_shared.m_buildPieces.m_selectedPiece = piece;
            // Removing the old ghost keeps one ghost in the scene; on the first selection it is
            // null and Destroy does nothing.
            UnityEngine.Object.Destroy(Player.m_placementGhost);
            // The ghost is active but has no WearNTear, so Nearest and Status never count it as a
            // placed piece.
            Player.m_placementGhost = MakePiece(name, name + "(Clone)");
        }

        /// <summary>A piece with its renderer box, "_snappoint" children and cost, as README.md lists them.</summary>
        private GameObject MakePiece(string kind, string objectName)
        {
            GameObject piece = new GameObject(objectName);
            Renderer renderer = piece.AddComponent<Renderer>();
            Piece component = piece.AddComponent<Piece>();
            Vector3[] snapPoints;
            switch (kind)
            {
                case "wood_floor":
                    // A 2 × 0.2 × 2 box on the origin, with snap points at its four corners at y
                    // 0.
                    renderer.localBounds = new Bounds(Vector3.zero, new Vector3(2f, 0.2f, 2f));
                    snapPoints = new[] { new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 1f) };
                    component.m_resources = new[] { Cost("wood", 2) };
                    break;
                case "wood_wall":
                    // Centered one unit up so the wall spans y 0 to 2, with snap points at its
                    // bottom and top ends.
                    renderer.localBounds = new Bounds(Vector3.up, new Vector3(2f, 2f, 0.2f));
                    snapPoints = new[] { new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(-1f, 2f, 0f), new Vector3(1f, 2f, 0f) };
                    component.m_resources = new[] { Cost("wood", 2), Cost("stone", 1) };
                    break;
                case "wood_pole":
                    renderer.localBounds = new Bounds(Vector3.up, new Vector3(0.2f, 2f, 0.2f));
                    snapPoints = new[] { Vector3.zero, new Vector3(0f, 2f, 0f) };
                    component.m_resources = new[] { Cost("wood", 1) };
                    break;
                default:
                    renderer.localBounds = new Bounds(Vector3.zero, new Vector3(2f, 1f, 0.2f));
                    // Any other kind, here wood_beam_26, gets a 2 × 1 × 0.2 box with snap points
                    // at opposite corners (−1, −0.5) and (1, 0.5).
                    snapPoints = new[] { new Vector3(-1f, -0.5f, 0f), new Vector3(1f, 0.5f, 0f) };
                    component.m_resources = new[] { Cost("wood", 1) };
                    break;
            }

            foreach (Vector3 point in snapPoints)
            {
                GameObject snapPoint = new GameObject("_snappoint");
                // Parenting without keeping the world position and then setting localPosition
                // makes each point follow the piece's moves and turns.
                snapPoint.transform.SetParent(piece.transform, false);
                snapPoint.transform.localPosition = point;
            }

            return piece;
        }

        /// <summary>
        /// The resources dictionary must already hold the item, which the constructor ensures by
        /// filling it first; an unknown key throws KeyNotFoundException.
        /// </summary>
        private Piece.Requirement Cost(string item, int amount) => new Piece.Requirement { m_resItem = resources[item], m_amount = amount };

        private ItemDrop Resource(string name)
        {
            ItemDrop resource;
            if (!resources.TryGetValue(name, out resource))
            {
                // Throws ArgumentException so that Execute reports the unknown item and continues.
                throw new ArgumentException("unknown item " + name);
            }

            return resource;
        }

        private static WearNTear Nearest(Vector3 point)
        {
            // Only active WearNTear components count, ranked by squared distance; on a tie the
            // first in scene order wins, because OrderBy keeps order.
            WearNTear nearest = UnityEngine.Object.FindObjectsOfType<WearNTear>().OrderBy(wear => (wear.transform.position - point).sqrMagnitude).FirstOrDefault();
            return nearest ?? throw new ArgumentException("no piece is placed");
        }

        /// <summary>
        /// Names are case-sensitive, such as W, Mouse0 or LeftShift; an unknown name throws
        /// ArgumentException.
        /// </summary>
        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name);

        /// <summary>
        /// Invariant culture, so "1.5" reads the same under any machine locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static Vector3 ReadVector(string[] words, int first) => new Vector3(Number(words[first]), Number(words[first + 1]), Number(words[first + 2]));

        private static string Format(Vector3 value) => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", value.x, value.y, value.z);

        /// <summary>Positions, placement distance, inventory, placed pieces, preview cells and the HUD.</summary>
        private void Status()
        {
            // The camera may have been destroyed; engine equality treats that as null, and the
            // line prints "none".
            Console.WriteLine("status: player " + Format(Player.transform.position) + ", camera " + (GameCamera.instance != null ? Format(GameCamera.instance.transform.position) : "none") +
                ", m_maxPlaceDistance " + Player.m_maxPlaceDistance.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("inventory: " + string.Join(", ", Player.GetInventory().m_inventory.Select(item => item.m_shared.m_name + " x" + item.m_stack + (item.m_equipped ? " (equipped)" : ""))));
            foreach (WearNTear wear in UnityEngine.Object.FindObjectsOfType<WearNTear>())
            {
                // A piece at 50 of 100 health shows "health 50 %".
                Console.WriteLine("piece " + wear.name + " at " + Format(wear.transform.position) + ", health " + Math.Round(wear.GetHealthPercentage() * 100f) + " %");
            }

            // The world built here adds no LineRenderer, so any counted are ones other components
            // created.
            Console.WriteLine("preview cells: " + UnityEngine.Object.FindObjectsOfType<LineRenderer>().Length);
            UnityEngine.UI.Text hud = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>().FirstOrDefault();
            // The cast assumes the first Text sits on a RectTransform; otherwise it throws
            // InvalidCastException, which Execute does not catch.
            Vector2 at = hud != null ? ((RectTransform)hud.transform).anchoredPosition : new Vector2();
            Console.WriteLine(hud == null ? "hud: none" : "hud: \"" + hud.text.Replace("\n", " / ") + "\" at " + string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", at.x, at.y));
        }
    }
}
