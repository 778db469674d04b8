/*
 * Adds three building aids to the game, driven by per-frame polling in Update and by Harmony
 * patches on the game's Player, WearNTear and GameCamera types. Equipping a build tool inside
 * crafting-station range starts a free camera: a SetControls prefix captures and zeroes the
 * character's movement, and a camera LateUpdate postfix writes the stored camera position back
 * every frame. Area fill treats two PlacePiece calls as corners, derives a grid or line from the
 * piece's snap points, previews the missing cells with a material HUD, and builds them one per
 * frame after a batch resource check. A successful direct repair in free cam also repairs other
 * damaged objects near the camera.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BetterBuildingMode
{
    /// <summary>
    /// The identifier here is PluginGuid, which Awake also uses as the Harmony instance id, so
    /// UnpatchAll(PluginGuid) in OnDestroy removes exactly the patches applied by this plugin.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "BetterBuildingMode";
        public const string PluginName = "Better Building Mode";
        public const string PluginVersion = "1.1.0";
        /// <summary>
        /// Radius of the sphere around the character that the free camera may not leave;
        /// EnableCameraBasedPlacementRange also adds it to the game's placement distance so pieces
        /// can be placed anywhere the camera can reach.
        /// </summary>
        private const float MaxFreeCamDistance = 100f;
        /// <summary>
        /// Items within this many metres of the camera position, not of the character, are picked
        /// up; scans run at most once per FreeCamPickupScanInterval seconds of unscaled time.
        /// </summary>
        private const float FreeCamPickupRadius = 5f;
        private const float FreeCamPickupScanInterval = 0.15f;
        /// <summary>
        /// Radius in metres, measured from the free-camera position, inside which
        /// CompleteAreaRepair looks for further damaged objects.
        /// </summary>
        private const float AreaRepairRadius = 50f;

        private float nextFreeCamPickupScanTime;
        internal static Plugin Instance;
        /// <summary>
        /// Each resolver runs once when the type is initialized and scans instance methods by name
        /// and parameter shape, because the members can be non-public or overloaded; a null result
        /// disables only the feature that checks for it, without throwing.
        /// </summary>
        private static readonly MethodInfo ItemDropInteractMethod = ResolveItemDropInteractMethod();
        private static readonly MethodInfo PlayerPlacePieceMethod = ResolvePlayerPlacePieceMethod();
        private static readonly MethodInfo PlayerHaveRequirementsPieceMethod = ResolvePlayerHaveRequirementsPieceMethod();
        private static readonly MethodInfo PlayerConsumeResourcesMethod = ResolvePlayerConsumeResourcesMethod();
        /// <summary>
        /// Field lookups by name that yield null when the member is absent; every reader checks for
        /// null before calling GetValue or SetValue.
        /// </summary>
        private static readonly FieldInfo PieceSnapPointsField = typeof(Piece).GetField("m_snapPoints", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo PlacementGhostField = typeof(Player).GetField("m_placementGhost", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo MaxPlaceDistanceField = typeof(Player).GetField("m_maxPlaceDistance", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo StationRangeField = typeof(CraftingStation).GetField("m_rangeBuild", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Returns the first Interact overload taking a Player-compatible first parameter and two
        /// bools; IsAssignableFrom lets a parameter typed as a base class of Player match too.
        /// Returns null if no overload fits.
        /// </summary>
        private static MethodInfo ResolveItemDropInteractMethod()
        {
            foreach (MethodInfo method in typeof(ItemDrop).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method.Name != "Interact")
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 3
                    && parameters[0].ParameterType.IsAssignableFrom(typeof(Player))
                    && parameters[1].ParameterType == typeof(bool)
                    && parameters[2].ParameterType == typeof(bool))
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts a four-parameter overload or a five-parameter one with a trailing bool;
        /// PlaceAreaFillCoroutine reads the parameter count of the result to decide whether to pass
        /// a fifth argument.
        /// </summary>
        private static MethodInfo ResolvePlayerPlacePieceMethod()
        {
            foreach (MethodInfo method in typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method.Name != "PlacePiece")
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if ((parameters.Length == 4 || parameters.Length == 5)
                    && parameters[0].ParameterType == typeof(Piece)
                    && parameters[1].ParameterType == typeof(Vector3)
                    && parameters[2].ParameterType == typeof(Quaternion)
                    && parameters[3].ParameterType == typeof(bool)
                    && (parameters.Length == 4 || parameters[4].ParameterType == typeof(bool)))
                {
                    return method;
                }
            }

            return null;
        }
        /// <summary>
        /// Matches the bool-returning overload whose second parameter is any enum, so the enum type
        /// never has to be named; HasAreaFillBuildRequirements builds the argument from that
        /// parameter's type at call time.
        /// </summary>
        private static MethodInfo ResolvePlayerHaveRequirementsPieceMethod()
        {
            foreach (MethodInfo method in typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method.Name != "HaveRequirements" || method.ReturnType != typeof(bool))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 2
                    && parameters[0].ParameterType == typeof(Piece)
                    && parameters[1].ParameterType.IsEnum)
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// Requires exactly a Requirement array followed by three ints, the argument shape that
        /// ConsumeAreaFillBuildResources passes.
        /// </summary>
        private static MethodInfo ResolvePlayerConsumeResourcesMethod()
        {
            foreach (MethodInfo method in typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method.Name != "ConsumeResources")
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 4
                    && parameters[0].ParameterType == typeof(Piece.Requirement[])
                    && parameters[1].ParameterType == typeof(int)
                    && parameters[2].ParameterType == typeof(int)
                    && parameters[3].ParameterType == typeof(int))
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// Free build holds when either named bool field exists on Player and is true, or when the
        /// global key returned by the piece's FreeBuildKey is set in the world; missing or non-bool
        /// fields are skipped, and without a ZoneSystem instance the key check yields false.
        /// </summary>
        private bool IsAreaFillFreeBuild(Player player, Piece piece)
        {
            foreach (string fieldName in new[] { "m_noPlacementCost", "m_noCostCheat" })
            {
                FieldInfo field = typeof(Player).GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null && field.FieldType == typeof(bool) && (bool)field.GetValue(player))
                {
                    return true;
                }
            }

            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
        }

        private bool HasAreaFillBuildRequirements(Player player, Piece piece)
        {
            // An unresolved overload is reported as "cannot afford", so callers place nothing
            // rather than building without a cost check.
            if (PlayerHaveRequirementsPieceMethod == null)
            {
                Logger.LogError("[Area Fill] Player.HaveRequirements(Piece, RequirementMode) could not be resolved; nothing was placed.");
                return false;
            }

            // The mode argument is the member with underlying value 0 of whatever enum type the
            // resolved overload declares.
            object mode = Enum.ToObject(PlayerHaveRequirementsPieceMethod.GetParameters()[1].ParameterType, 0);
            return (bool)PlayerHaveRequirementsPieceMethod.Invoke(player, new[] { piece, mode });
        }

        /// <summary>
        /// Charges one piece's worth of resources through the resolved overload with fixed
        /// arguments; false means nothing could be charged, and the coroutine stops on it.
        /// </summary>
        private bool ConsumeAreaFillBuildResources(Player player, Piece piece)
        {
            if (PlayerConsumeResourcesMethod == null)
            {
                Logger.LogError("[Area Fill] Player.ConsumeResources(Requirement[], int, int, int) could not be resolved.");
                return false;
            }

            PlayerConsumeResourcesMethod.Invoke(player, new object[] { piece.m_resources, 0, -1, 1 });
            return true;
        }

        /// <summary>
        /// Configuration entries bound in Awake; the two HUD position entries are also written
        /// while the HUD is dragged, so the position is kept between sessions.
        /// </summary>
        private ConfigEntry<float> CameraMoveSpeed;
        private ConfigEntry<float> VerticalMoveSpeed;
        private ConfigEntry<float> FastMoveMultiplier;
        private ConfigEntry<KeyboardShortcut> ForwardKey;
        private ConfigEntry<KeyboardShortcut> BackwardKey;
        private ConfigEntry<KeyboardShortcut> LeftKey;
        private ConfigEntry<KeyboardShortcut> RightKey;
        private ConfigEntry<KeyboardShortcut> UpKey;
        private ConfigEntry<KeyboardShortcut> DownKey;
        private ConfigEntry<KeyboardShortcut> FastMoveKey;
        private ConfigEntry<KeyboardShortcut> AreaFillToggleKey;
        private ConfigEntry<KeyboardShortcut> AreaFillCancelKey;
        private ConfigEntry<KeyboardShortcut> AreaFillConfirmKey;
        private ConfigEntry<KeyboardShortcut> AreaFillMoveHudKey;
        private ConfigEntry<KeyboardShortcut> AreaFillPoleSpacingKey;
        private ConfigEntry<float> AreaFillHudPositionX;
        private ConfigEntry<float> AreaFillHudPositionY;
        /// <summary>
        /// Point A reference data (position, rotation, world size, cleaned name) is filled by the
        /// first placement and read by the second; ClearAreaFillSelection resets every field in
        /// this group to the initial values shown here.
        /// </summary>
        private bool areaFillEnabled;
        private bool areaFillHasPointA;
        private Vector3 areaFillPointA;
        private Quaternion areaFillReferenceRotation;
        private Vector3 areaFillReferenceSize;
        private string areaFillReferencePieceName = "";
        /// <summary>
        /// Axis indices 0, 1 and 2 stand for the piece's local X, Y and Z; -1 marks that no Point A
        /// has been resolved.
        /// </summary>
        private int areaFillAxisA = -1;
        private int areaFillAxisB = -1;
        /// <summary>
        /// Grid step lengths in metres along the two axes; in linear mode A holds the diagonal step
        /// length and B is 0.
        /// </summary>
        private float areaFillSpacingA;
        private float areaFillSpacingB;
        private bool areaFillReferencePoleLike;
        private bool areaFillReferenceLinear;
        /// <summary>
        /// Diagonal-piece data: the local-space step between its two snap points, the width of each
        /// wire outline, and the renderer-centre offset that moves outlines onto the visible mesh
        /// rather than the pivot.
        /// </summary>
        private Vector3 areaFillLinearLocalVector;
        private float areaFillLinearPreviewWidth;
        private Vector3 areaFillLinearPreviewCenterOffsetLocal;
        /// <summary>
        /// World positions still to build, excluding both corners and every cell already holding a
        /// matching piece; cleared together with the summary text and HUD.
        /// </summary>
        private readonly List<Vector3> areaFillPendingPositions = new List<Vector3>();
        private GameObject areaFillPreviewRoot;
        /// <summary>
        /// Upper limit on total grid positions for one selection; checked when Point B is placed
        /// and again before building starts.
        /// </summary>
        private const int MaxAreaFillPreviewPositions = 500;
        /// <summary>
        /// Holds the running fill coroutine and is null otherwise; while set, toggle, cancel, a
        /// second confirm and the Point B rotation lock are all refused.
        /// </summary>
        private Coroutine areaFillPlacementCoroutine;
        /// <summary>
        /// True only around each PlacePiece call made by the fill coroutine, so the PlacePiece
        /// postfix does not record those placements as a new Point A or Point B.
        /// </summary>
        private bool areaFillInternalPlacement;
        private bool areaFillShowSummary;
        private string areaFillSummaryText = "";
        private GameObject areaFillHudRoot;
        private Component areaFillHudText;
        private Component areaFillHudRect;
        private Component areaFillHudCanvas;
        private float areaFillHudRefreshTimer;
        private bool areaFillHudDragging;
        private Vector3 areaFillHudLastMousePosition;
        /// <summary>
        /// Cycles 0 → 1 → 2 → 0, standing for Normal, 2 m and 4 m horizontal pole spacing, and is
        /// read when Point A's grid is resolved.
        /// </summary>
        private int areaFillPoleSpacingMode;
        /// <summary>
        /// UnityEngine.Input members found by scanning loaded assemblies in ResolveInputReflection
        /// and reused by every later input read.
        /// </summary>
        private static MethodInfo InputGetMouseButtonMethod;
        private static PropertyInfo InputMousePositionProperty;
        private static MethodInfo InputGetKeyMethod;
        private static bool inputReflectionResolved;
        private bool freeCamActive;
        /// <summary>
        /// Previous frame's tool and station-range results, used by Update to detect the moment a
        /// build tool is equipped.
        /// </summary>
        private bool wasBuildToolEquipped;
        private bool wasBuildStationInRange;
        private Vector3 freeCamPosition;
        /// <summary>
        /// Movement inputs captured by the SetControls prefix before it zeroes them;
        /// UpdateFreeCamPosition reads the configured keys instead.
        /// </summary>
        private Vector3 capturedMoveDir;
        private bool capturedJump;
        private bool capturedCrouch;
        private bool capturedRun;
        private Harmony harmony;
        /// <summary>
        /// The player's placement distance before the free-camera override; only meaningful while
        /// placementRangeOverridden is true.
        /// </summary>
        private float originalMaxPlaceDistance;
        private bool placementRangeOverridden;
        /// <summary>
        /// Repair tracking spanning one Player.Repair call: whether the local player is repairing
        /// in free cam, which WearNTear reported a successful repair, and whether the batch is
        /// running so its own Repair calls are not taken for the direct one.
        /// </summary>
        private Piece areaRepairDirectTarget;
        private WearNTear areaRepairDirectWear;
        private bool areaRepairDirectRepairSucceeded;
        private bool areaRepairPlayerRepairInProgress;
        private WearNTear areaRepairSuccessfulWear;
        private bool areaRepairBatchInProgress;

        private void Awake()
        {
            // Instance is assigned before patching because every patch reaches the plugin through
            // it and does nothing while it is null.
            Instance = this;
            CameraMoveSpeed = Config.Bind("General", "CameraMoveSpeed", 10f,
                new ConfigDescription("Normal free-camera movement speed in metres per second.",
                    new AcceptableValueRange<float>(1f, 50f)));
            VerticalMoveSpeed = Config.Bind("General", "VerticalMoveSpeed", 10f,
                new ConfigDescription("Free-camera rise/descend speed in metres per second.",
                    new AcceptableValueRange<float>(1f, 50f)));
            FastMoveMultiplier = Config.Bind("General", "FastMoveMultiplier", 3f,
                new ConfigDescription("Movement-speed multiplier while holding the FastMove key.",
                    new AcceptableValueRange<float>(1f, 10f)));
            ForwardKey = Config.Bind("Controls", "1. Forward", new KeyboardShortcut(KeyCode.W), "Free-camera forward key.");
            BackwardKey = Config.Bind("Controls", "2. Backward", new KeyboardShortcut(KeyCode.S), "Free-camera backward key.");
            LeftKey = Config.Bind("Controls", "3. Left", new KeyboardShortcut(KeyCode.A), "Free-camera left key.");
            RightKey = Config.Bind("Controls", "4. Right", new KeyboardShortcut(KeyCode.D), "Free-camera right key.");
            UpKey = Config.Bind("Controls", "5. Up", new KeyboardShortcut(KeyCode.Space), "Free-camera rise key.");
            DownKey = Config.Bind("Controls", "6. Down", new KeyboardShortcut(KeyCode.LeftControl), "Free-camera descend key.");
            FastMoveKey = Config.Bind("Controls", "7. FastMove", new KeyboardShortcut(KeyCode.LeftShift), "Free-camera speed modifier.");
            // Area-fill keys are read with IsDown in UpdateAreaFill, so each press acts once; the
            // HUD move key is read with IsShortcutHeld because it acts for as long as it stays
            // down.
            AreaFillToggleKey = Config.Bind("Area Fill", "1. ToggleAreaFill", new KeyboardShortcut(KeyCode.F8),
                "Enable or disable placement-based Area Fill mode.");
            AreaFillCancelKey = Config.Bind("Area Fill", "2. Cancel", new KeyboardShortcut(KeyCode.F10),
                "Clear the current Area Fill selection and preview.");
            AreaFillConfirmKey = Config.Bind("Area Fill", "3. ConfirmFill", new KeyboardShortcut(KeyCode.F9),
                "Confirm the current Area Fill preview and build all missing positions.");
            AreaFillMoveHudKey = Config.Bind("Area Fill", "4. MoveHud", new KeyboardShortcut(KeyCode.LeftAlt),
                "Hold this key to unlock the Area Fill HUD. While held, normal building placement is blocked; left-click and drag the HUD to reposition it.");
            AreaFillPoleSpacingKey = Config.Bind("Area Fill", "5. PoleSpacing", new KeyboardShortcut(KeyCode.F11),
                "Toggle compatible vertical pole pieces between normal adjacent Area Fill spacing and fixed 2 metre horizontal spacing.");
            AreaFillHudPositionX = Config.Bind("Area Fill HUD", "PositionX", 0f,
                "Saved horizontal Area Fill HUD position. Updated automatically when the HUD is dragged.");
            AreaFillHudPositionY = Config.Bind("Area Fill HUD", "PositionY", 105f,
                "Saved vertical Area Fill HUD position. Updated automatically when the HUD is dragged.");
            harmony = new Harmony(PluginGuid);
            // PatchAll applies every nested class marked HarmonyPatch in this assembly:
            // SetControls, PlacePiece, Player.Repair, WearNTear.Repair and GameCamera.LateUpdate.
            harmony.PatchAll();
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            GameCamera camera = GameCamera.instance;
            // Without a local player or camera, free cam is left and both edge flags are cleared.
            // A tool still equipped when the world returns then does not enter free cam: the first
            // frame fails the previous-range check, and later frames see no new equip.
            if (player == null || camera == null)
            {
                if (freeCamActive)
                {
                    ExitFreeCam();
                }

                wasBuildToolEquipped = false;
                wasBuildStationInRange = false;
                return;
            }

            // Area-fill input and HUD run before the free-camera logic, so selection, preview and
            // confirm also work while the camera is not free.
            UpdateAreaFill(player);
            UpdateAreaFillHud(player);
            UpdateAreaFillHudDrag();
            bool buildToolEquipped = HasBuildToolEquipped(player);
            bool buildStationInRange = HasValidBuildStationInRange(player);

            if (freeCamActive)
            {
                // Losing either the build tool or the station range ends free cam on the same
                // frame.
                if (!buildToolEquipped || !buildStationInRange)
                {
                    ExitFreeCam();
                }
                else
                {
                    UpdateFreeCamPosition(player, camera);
                    UpdateFreeCamItemPickup(player);
                }
            }
            else if (buildToolEquipped && !wasBuildToolEquipped && wasBuildStationInRange && buildStationInRange)
            {
                EnterFreeCam(camera);
                // Moving the camera on the entry frame too means input already held takes effect
                // at once.
                UpdateFreeCamPosition(player, camera);
            }

            wasBuildToolEquipped = buildToolEquipped;
            wasBuildStationInRange = buildStationInRange;
        }

        private void UpdateFreeCamItemPickup(Player player)
        {
            if (!freeCamActive || player == null || Time.unscaledTime < nextFreeCamPickupScanTime)
            {
                return;
            }

            // The next scan time advances before the reflection check, so a missing Interact
            // overload costs only this comparison on later frames.
            nextFreeCamPickupScanTime = Time.unscaledTime + FreeCamPickupScanInterval;
            if (ItemDropInteractMethod == null)
            {
                return;
            }

            // FindObjectsOfType walks the whole scene, which is why scans are throttled to the
            // interval above.
            ItemDrop[] drops = FindObjectsOfType<ItemDrop>();
            float radiusSquared = FreeCamPickupRadius * FreeCamPickupRadius;
            foreach (ItemDrop drop in drops)
            {
                if (drop == null || !drop.isActiveAndEnabled)
                {
                    continue;
                }

                // Distance is taken from the free-camera position, so items are picked up around
                // the camera rather than around the character.
                if ((drop.transform.position - freeCamPosition).sqrMagnitude > radiusSquared)
                {
                    continue;
                }

                // Each failed Interact is logged and skipped, so one broken drop does not end the
                // scan for the rest.
                try
                {
                    ItemDropInteractMethod.Invoke(drop, new object[] { player, false, false });
                }
                catch (Exception exception)
                {
                    Logger.LogWarning("[Build Free Cam] Item pickup failed for " + drop.name + ": " + exception.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Starting from the game camera's current position keeps the view from jumping; resetting
        /// the scan time lets the first pickup scan run on the next eligible frame.
        /// </summary>
        private void EnterFreeCam(GameCamera camera)
        {
            freeCamActive = true;
            freeCamPosition = camera.transform.position;
            nextFreeCamPickupScanTime = 0f;
            EnableCameraBasedPlacementRange(Player.m_localPlayer);
            Logger.LogInfo("[Build Free Cam] ENTER");
        }

        private void ExitFreeCam()
        {
            // Placement range is restored, the preview, its pending cells and the HUD are
            // cleared, and the captured inputs are zeroed.
            RestorePlacementRange(Player.m_localPlayer);
            ClearAreaFillPreview();
            ClearAreaFillPendingPositions();
            DestroyAreaFillHud();
            freeCamActive = false;
            capturedMoveDir = Vector3.zero;
            capturedJump = false;
            capturedCrouch = false;
            capturedRun = false;
            Logger.LogInfo("[Build Free Cam] EXIT");
        }

        private void UpdateFreeCamPosition(Player player, GameCamera camera)
        {
            // Movement follows the camera heading flattened onto the ground plane; when the camera
            // looks almost straight down or up the flattened vector is near zero, so the
            // character's forward is used instead.
            Vector3 forward = camera.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = player.transform.forward;
            }
            forward.y = 0f;
            forward.Normalize();
            // Rotates the flat forward 90 degrees clockwise about Y: forward (0, 0, 1) gives right
            // (1, 0, 0).
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);

            // Horizontal motion reads the configured Forward, Backward, Left and Right keys.
            float strafe = 0f;
            float advance = 0f;
            if (IsShortcutHeld(RightKey.Value)) strafe += 1f;
            if (IsShortcutHeld(LeftKey.Value)) strafe -= 1f;
            if (IsShortcutHeld(ForwardKey.Value)) advance += 1f;
            if (IsShortcutHeld(BackwardKey.Value)) advance -= 1f;
            Vector3 movement = right * strafe + forward * advance;
            // Diagonal input such as (1, 0, 1) has length about 1.41, so normalizing keeps
            // diagonal speed equal to straight speed.
            if (movement.sqrMagnitude > 1f)
            {
                movement.Normalize();
            }

            float vertical = 0f;
            // Vertical motion reads the Up and Down keys directly rather than the captured jump
            // and crouch flags.
            if (IsShortcutHeld(UpKey.Value)) vertical += 1f;
            if (IsShortcutHeld(DownKey.Value)) vertical -= 1f;

            // Example: speed 10, multiplier 3 and a 0.02 s frame move the camera 0.6 m; unscaled
            // delta time keeps the speed independent of the game's time scale.
            float speedMultiplier = IsShortcutHeld(FastMoveKey.Value) ? FastMoveMultiplier.Value : 1f;
            Vector3 next = freeCamPosition;
            next += movement * (CameraMoveSpeed.Value * speedMultiplier * Time.unscaledDeltaTime);
            next += Vector3.up * (vertical * VerticalMoveSpeed.Value * speedMultiplier * Time.unscaledDeltaTime);

            Vector3 fromPlayer = next - player.transform.position;
            // A step that would end 110 m from the character is pulled back along the same
            // direction to exactly 100 m.
            if (fromPlayer.sqrMagnitude > MaxFreeCamDistance * MaxFreeCamDistance)
            {
                next = player.transform.position + fromPlayer.normalized * MaxFreeCamDistance;
            }

            freeCamPosition = next;
        }

        private void UpdateAreaFill(Player player)
        {
            if (AreaFillToggleKey.Value.IsDown())
            {
                // While a fill is building, toggle returns from the whole method, so confirm is
                // not read on that frame either.
                if (areaFillPlacementCoroutine != null)
                {
                    Logger.LogInfo("[Area Fill] Area Fill is currently building; toggle ignored until it finishes.");
                    return;
                }
                // Toggling either way discards Point A, the preview and the pending cells, so
                // enabling always starts from an empty selection.
                areaFillEnabled = !areaFillEnabled;
                ClearAreaFillSelection();
                ClearAreaFillPreview();
                ClearAreaFillPendingPositions();
                Logger.LogInfo(areaFillEnabled
                    ? "[Area Fill] ENABLED - place one piece for Point A, then place the same piece at Point B."
                    : "[Area Fill] DISABLED");
            }

            if (!areaFillEnabled)
            {
                return;
            }

            if (AreaFillPoleSpacingKey.Value.IsDown())
            {
                // Example: mode 2 becomes (2 + 1) % 3 = 0, back to Normal. An active Point A is
                // dropped because its horizontal spacing was set when Point A was resolved and
                // would not reflect the new mode.
                areaFillPoleSpacingMode = (areaFillPoleSpacingMode + 1) % 3;
                string label = areaFillPoleSpacingMode == 1 ? "2m" : areaFillPoleSpacingMode == 2 ? "4m" : "Normal";
                ShowAreaFillTransientMessage(player, "Area Fill Pole Spacing: " + label);
                Logger.LogInfo("[Area Fill] Pole spacing mode: " + label + ".");
                if (areaFillHasPointA)
                {
                    ClearAreaFillSelection();
                    Logger.LogInfo("[Area Fill] Active Point A cleared because pole spacing mode changed.");
                }
            }

            if (AreaFillCancelKey.Value.IsDown())
            {
                if (areaFillPlacementCoroutine != null)
                {
                    Logger.LogInfo("[Area Fill] Area Fill is currently building; cancel ignored until it finishes.");
                    return;
                }
                ClearAreaFillSelection();
                ClearAreaFillPreview();
                ClearAreaFillPendingPositions();
                Logger.LogInfo("[Area Fill] Selection and preview cleared.");
            }

            if (AreaFillConfirmKey.Value.IsDown())
            {
                // Confirm is only a request; TryStartAreaFill checks every precondition and may
                // refuse with a log message.
                TryStartAreaFill(player);
            }
        }
        /// <summary>
        /// Uses the first Player.Message overload whose first parameter is an enum and second a
        /// string; the enum argument is the member with underlying value 1, and later parameters
        /// take their declared defaults, else 0, false or null. Reflection failures only log a
        /// warning.
        /// </summary>
        private void ShowAreaFillTransientMessage(Player player, string text)
        {
            if (player == null || string.IsNullOrEmpty(text)) return;
            try
            {
                foreach (MethodInfo method in typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (method.Name != "Message") continue;
                    ParameterInfo[] ps = method.GetParameters();
                    if (ps.Length < 2 || !ps[0].ParameterType.IsEnum || ps[1].ParameterType != typeof(string)) continue;
                    object[] args = new object[ps.Length];
                    args[0] = Enum.ToObject(ps[0].ParameterType, 1);
                    args[1] = text;
                    for (int i = 2; i < ps.Length; i++)
                    {
                        if (ps[i].HasDefaultValue) args[i] = ps[i].DefaultValue;
                        else if (ps[i].ParameterType == typeof(int)) args[i] = 0;
                        else if (ps[i].ParameterType == typeof(bool)) args[i] = false;
                        else args[i] = null;
                    }
                    method.Invoke(player, args);
                    return;
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("[Area Fill] Could not show pole-spacing indicator: " + exception.Message);
            }
        }

        /// <summary>
        /// Runs from the PlacePiece postfix. The first call records Point A from the placement
        /// ghost; the next call with the same piece and rotation becomes Point B and produces the
        /// preview. Placements made by the fill coroutine are ignored through
        /// areaFillInternalPlacement.
        /// </summary>
        internal void OnSuccessfulAreaFillPlacement(Player player)
        {
            if (!areaFillEnabled || player == null || areaFillInternalPlacement)
            {
                return;
            }

            GameObject ghost = GetPlacementGhost(player);
            if (ghost == null)
            {
                Logger.LogWarning("[Area Fill] A piece was placed, but the placement ghost could not be read.");
                return;
            }

            // The ghost's name, transform and renderer bounds stand in for the placed piece;
            // "(Clone)" is stripped so names compare equal between ghost and placed instances.
            string pieceName = CleanCloneName(ghost.name);
            Vector3 position = ghost.transform.position;
            Quaternion rotation = ghost.transform.rotation;
            Vector3 size = GetGhostWorldSize(ghost);

            if (!areaFillHasPointA)
            {
                // A new Point A discards any preview that was never confirmed, so a fresh
                // two-click selection replaces it.
                ClearAreaFillPreview();
                ClearAreaFillPendingPositions();
                areaFillHasPointA = true;
                areaFillPointA = position;
                areaFillReferenceRotation = rotation;
                areaFillReferenceSize = size;
                areaFillReferencePieceName = pieceName;
                areaFillLinearPreviewCenterOffsetLocal = GetGhostRendererCenterOffsetLocal(ghost);
                ResolveAreaFillGrid(ghost);
                Logger.LogInfo("[Area Fill] Point A placed: piece=" + areaFillReferencePieceName + ", pos=" + FormatVector(areaFillPointA) + ", rot=" + FormatVector(areaFillReferenceRotation.eulerAngles) + ", gridAxes=" + AxisName(areaFillAxisA) + "/" + AxisName(areaFillAxisB) + ", " +
                    string.Format("spacing={0:0.###}/{1:0.###}. ", areaFillSpacingA, areaFillSpacingB) +
                    "Place the same piece at the opposite corner for Point B.");
                return;
            }

            // A different piece leaves Point A active, so the player can try Point B again with
            // the right piece.
            if (!string.Equals(pieceName, areaFillReferencePieceName, StringComparison.OrdinalIgnoreCase))
            {
                Logger.LogWarning("[Area Fill] Point B rejected: expected " + areaFillReferencePieceName + ", but placed " + pieceName + ". Point A is still active.");
                return;
            }

            // Point B must be within 1 degree of Point A; ApplyAreaFillPointBRotationLock holds
            // the ghost at Point A's rotation while Point B is pending, so normal use passes this
            // check.
            float angle = Quaternion.Angle(areaFillReferenceRotation, rotation);
            if (angle > 1f)
            {
                Logger.LogWarning(string.Format("[Area Fill] Point B rejected: rotation differs from Point A by {0:0.###} degrees. Point A is still active.", angle));
                return;
            }

            // Rotating the world offset by the inverse reference rotation expresses B relative to
            // A along the piece's own axes, so counts do not depend on the piece's yaw.
            Vector3 delta = Quaternion.Inverse(areaFillReferenceRotation) * (position - areaFillPointA);
            float deltaA;
            float deltaB;
            float deltaOffPlane;
            int countA;
            int countB;
            int total;
            float snapErrorA;
            float snapErrorB;

            // Projects the offset onto the snap vector. Example: vector (2, 1, 0), offset (6.2, 3,
            // 0): dot 15.4 over squared length 5 gives 3.08 steps, rounded to 3 intervals and 4
            // positions; aligned (6, 3, 0) leaves a lateral error of 0.2. A near-zero vector
            // yields one position.
            if (areaFillReferenceLinear)
            {
                float squaredVectorLength = areaFillLinearLocalVector.sqrMagnitude;
                float dotProduct = squaredVectorLength > 0.0001f ? Vector3.Dot(delta, areaFillLinearLocalVector) : 0f;
                float rawAlongSteps = squaredVectorLength > 0.0001f ? dotProduct / squaredVectorLength : 0f;
                int roundedAlongSteps = Mathf.Max(0, Mathf.RoundToInt(Mathf.Abs(rawAlongSteps)));
                float direction = rawAlongSteps < 0f ? -1f : 1f;
                Vector3 alignedDelta = areaFillLinearLocalVector * (roundedAlongSteps * direction);
                Vector3 lateralError = delta - alignedDelta;

                countA = roundedAlongSteps + 1;
                countB = 1;
                total = countA;
                deltaA = rawAlongSteps;
                deltaB = 0f;
                snapErrorA = lateralError.magnitude;
                snapErrorB = 0f;
                deltaOffPlane = lateralError.magnitude;

                Logger.LogInfo("[Area Fill] Point B placed (linear): piece=" + pieceName + ", A=" + FormatVector(areaFillPointA) + ", B=" + FormatVector(position) +
                    ", " + string.Format("localDelta={0}, linearVector={1}, intervals={2}, line={3} positions, ", FormatVector(delta), FormatVector(areaFillLinearLocalVector), roundedAlongSteps, countA) +
                    string.Format("vectorError={0:0.###}.", snapErrorA));
            }
            else
            {
                deltaA = GetAxis(delta, areaFillAxisA);
                deltaB = GetAxis(delta, areaFillAxisB);
                deltaOffPlane = GetAxis(delta, RemainingAxis(areaFillAxisA, areaFillAxisB));
                // Example: spacing 2 and deltaA -4.1 give 4.1 / 2 = 2.05, rounded to 2, so 3
                // positions with snap error |4.1 − 4| = 0.1. Max(1, …) keeps at least one row when
                // B lies on A's line.
                countA = Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(deltaA) / areaFillSpacingA) + 1);
                countB = Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(deltaB) / areaFillSpacingB) + 1);
                total = countA * countB;
                snapErrorA = Mathf.Abs(Mathf.Abs(deltaA) - (countA - 1) * areaFillSpacingA);
                snapErrorB = Mathf.Abs(Mathf.Abs(deltaB) - (countB - 1) * areaFillSpacingB);

                Logger.LogInfo("[Area Fill] Point B placed: piece=" + pieceName + ", A=" + FormatVector(areaFillPointA) + ", B=" + FormatVector(position) +
                    ", " + string.Format("localDelta={0}, grid={1} x {2} = {3} positions, ", FormatVector(delta), countA, countB, total) +
                    string.Format("snapError={0:0.###}/{1:0.###}, offPlane={2:0.###}.", snapErrorA, snapErrorB, deltaOffPlane));
            }

            // Oversized selections drop both Point A and the preview, while the two pieces already
            // placed stay in the world.
            if (total > MaxAreaFillPreviewPositions)
            {
                ClearAreaFillPreview();
                ClearAreaFillPendingPositions();
                areaFillHasPointA = false;
                Logger.LogWarning(string.Format("[Area Fill] Fill rejected: {0} total grid positions exceeds the safety limit of {1}. The two endpoint pieces remain placed.", total, MaxAreaFillPreviewPositions));
                return;
            }

            if (areaFillReferenceLinear)
            {
                PrepareLinearAreaFillPositions(countA, deltaA);
            }
            else
            {
                PrepareAreaFillPositions(countA, countB, deltaA, deltaB);
            }
            // CreateAreaFillWirePreview first clears the preview and HUD, so UpdateAreaFillSummary
            // has to run after it to create the HUD. Point A is cleared so the next placement
            // starts a new selection while pending cells wait for confirm.
            CreateAreaFillWirePreview(total);
            areaFillHasPointA = false;
            UpdateAreaFillSummary(player);
            Logger.LogInfo(string.Format("[Area Fill] Preview ready: {0} missing positions. Press {1} to build, or {2} to cancel.", areaFillPendingPositions.Count, AreaFillConfirmKey.Value, AreaFillCancelKey.Value));
        }

        private void UpdateAreaFillSummary(Player player)
        {
            // The HUD is shown only while at least one cell is pending; an empty list clears the
            // text and returns before any HUD is created.
            areaFillShowSummary = areaFillPendingPositions.Count > 0;

            if (!areaFillShowSummary)
            {
                areaFillSummaryText = "";
                return;
            }

            // Costs come from the currently selected piece, not the Point A reference; without a
            // selected piece or resource list the HUD shows only the count and keys.
            Piece piece = player != null ? player.GetSelectedPiece() : null;
            if (piece == null || piece.m_resources == null || piece.m_resources.Length == 0)
            {
                areaFillSummaryText = string.Format(
                    "Area Fill: {0} pieces\nPress {1} to fill · {2} to cancel",
                    areaFillPendingPositions.Count,
                    AreaFillConfirmKey.Value,
                    AreaFillCancelKey.Value);
                EnsureAreaFillHud();
                SetAreaFillHudText(areaFillSummaryText);
                return;
            }

            List<string> lines = new List<string>();

            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0)
                {
                    continue;
                }

                // Each requirement's per-piece amount is multiplied by the pending count, and the
                // available count is read from the player's inventory. Example: 2 per piece and 12
                // cells gives 24 required. Requirements with no item or a non-positive amount are
                // left out.
                int required = requirement.m_amount * areaFillPendingPositions.Count;
                string resourceName = LocalizeAreaFillResourceName(requirement.m_resItem.m_itemData.m_shared.m_name);
                int available = GetInventoryItemCount(player, requirement.m_resItem.m_itemData.m_shared.m_name);

                lines.Add(string.Format(
                    "{0} {1} required ({2} available)",
                    required,
                    resourceName,
                    available));
            }

            string materials = lines.Count > 0 ? string.Join(", ", lines.ToArray()) : "No materials required";
            areaFillSummaryText = string.Format(
                "Area Fill: {0} pieces — {1}\nPress {2} to fill · {3} to cancel",
                areaFillPendingPositions.Count,
                materials,
                AreaFillConfirmKey.Value,
                AreaFillCancelKey.Value);
            EnsureAreaFillHud();
            SetAreaFillHudText(areaFillSummaryText);
        }

        /// <summary>
        /// Looks up the Localization type, its static instance field and Localize(string) by name;
        /// any failure or empty result silently falls through to the fallback.
        /// </summary>
        private string LocalizeAreaFillResourceName(string sharedName)
        {
            try
            {
                Type localizationType = AccessTools.TypeByName("Localization");
                if (localizationType != null)
                {
                    FieldInfo instanceField = localizationType.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    object localization = instanceField != null ? instanceField.GetValue(null) : null;
                    MethodInfo localizeMethod = localizationType.GetMethod("Localize", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);

                    if (localization != null && localizeMethod != null)
                    {
                        string result = localizeMethod.Invoke(localization, new object[] { sharedName }) as string;
                        if (!string.IsNullOrEmpty(result))
                        {
                            return result;
                        }
                    }
                }
            }
            catch
            {
            }

            // Fallback example: "$item_stone" becomes "stone" and then "Stone"; any other leading
            // "$" is removed, and a null or empty result becomes "Material".
            string fallback = sharedName ?? "Material";
            if (fallback.StartsWith("$item_", StringComparison.OrdinalIgnoreCase))
            {
                fallback = fallback.Substring(6);
            }
            else if (fallback.StartsWith("$", StringComparison.Ordinal))
            {
                fallback = fallback.Substring(1);
            }

            if (fallback.Length == 0)
            {
                return "Material";
            }
            return char.ToUpperInvariant(fallback[0]) + fallback.Substring(1);
        }

        private void UpdateAreaFillHud(Player player)
        {
            // The HUD exists only while area fill is enabled and a preview with pending cells is
            // shown; otherwise it is destroyed each frame.
            if (!areaFillEnabled || areaFillPreviewRoot == null || areaFillPendingPositions.Count == 0)
            {
                DestroyAreaFillHud();
                return;
            }

            // The summary is rebuilt every 0.25 s so inventory counts stay current without
            // reformatting the text every frame.
            areaFillHudRefreshTimer -= Time.unscaledDeltaTime;
            if (areaFillHudRefreshTimer <= 0f)
            {
                areaFillHudRefreshTimer = 0.25f;
                UpdateAreaFillSummary(player);
            }
        }

        /// <summary>
        /// Builds a screen-overlay canvas with a text child entirely through reflection by type
        /// name. If required UI types are missing it returns with no HUD, and SetAreaFillHudText
        /// then does nothing; any exception destroys the partial object so the next call starts
        /// over.
        /// </summary>
        private void EnsureAreaFillHud()
        {
            // An existing HUD is reused, so periodic refreshes only change its text.
            if (areaFillHudRoot != null && areaFillHudText != null)
            {
                return;
            }

            try
            {
                Type canvasType = AccessTools.TypeByName("UnityEngine.Canvas");
                Type scalerType = AccessTools.TypeByName("UnityEngine.UI.CanvasScaler");
                Type textType = AccessTools.TypeByName("UnityEngine.UI.Text");
                Type rectType = AccessTools.TypeByName("UnityEngine.RectTransform");
                if (canvasType == null || textType == null || rectType == null)
                {
                    Logger.LogWarning("[Area Fill] Static HUD UI types are unavailable; material summary will remain in the log only.");
                    return;
                }

                areaFillHudRoot = new GameObject("BetterBuildingMode_AreaFillHud");
                areaFillHudCanvas = areaFillHudRoot.AddComponent(canvasType);
                // Overlay mode with a high sorting order draws above the game's own UI; the scaler
                // treats 1920×1080 as reference, weighting width and height equally, so the HUD
                // keeps its relative size across resolutions.
                SetEnumProperty(areaFillHudCanvas, "renderMode", "ScreenSpaceOverlay");
                SetProperty(areaFillHudCanvas, "sortingOrder", 1000);

                if (scalerType != null)
                {
                    Component scaler = areaFillHudRoot.AddComponent(scalerType);
                    SetEnumProperty(scaler, "uiScaleMode", "ScaleWithScreenSize");
                    SetProperty(scaler, "referenceResolution", new Vector2(1920f, 1080f));
                    SetProperty(scaler, "matchWidthOrHeight", 0.5f);
                }

                GameObject textObject = new GameObject("AreaFillStatus", new Type[] { rectType });
                textObject.transform.SetParent(areaFillHudRoot.transform, false);
                areaFillHudText = textObject.AddComponent(textType);
                areaFillHudRect = textObject.GetComponent(rectType);
                // Anchor and pivot sit at the screen centre, so PositionX and PositionY are
                // canvas-unit offsets from the centre; the default (0, 105) places the HUD above
                // it.
                SetProperty(areaFillHudRect, "anchorMin", new Vector2(0.5f, 0.5f));
                SetProperty(areaFillHudRect, "anchorMax", new Vector2(0.5f, 0.5f));
                SetProperty(areaFillHudRect, "pivot", new Vector2(0.5f, 0.5f));
                SetProperty(areaFillHudRect, "anchoredPosition", new Vector2(AreaFillHudPositionX.Value, AreaFillHudPositionY.Value));
                SetProperty(areaFillHudRect, "sizeDelta", new Vector2(760f, 70f));

                SetProperty(areaFillHudText, "fontSize", 18);
                SetProperty(areaFillHudText, "color", Color.white);
                SetEnumProperty(areaFillHudText, "alignment", "MiddleCenter");
                SetEnumProperty(areaFillHudText, "horizontalOverflow", "Overflow");
                SetEnumProperty(areaFillHudText, "verticalOverflow", "Overflow");
                SetProperty(areaFillHudText, "supportRichText", true);

                // A Text component renders nothing without a font, so one is assigned if any can
                // be found.
                object loadedFont = FindLoadedUiFont();
                if (loadedFont != null)
                {
                    SetProperty(areaFillHudText, "font", loadedFont);
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("[Area Fill] Could not create static HUD: " + exception.Message);
                DestroyAreaFillHud();
            }
        }

        /// <summary>
        /// Returns the first font already loaded in memory, otherwise a dynamic OS font named Arial
        /// at size 18, and null if neither step succeeds or reflection throws.
        /// </summary>
        private object FindLoadedUiFont()
        {
            try
            {
                Type fontType = AccessTools.TypeByName("UnityEngine.Font");
                if (fontType == null)
                {
                    return null;
                }

                MethodInfo findAll = typeof(Resources).GetMethod("FindObjectsOfTypeAll", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Type) }, null);
                if (findAll == null)
                {
                    return null;
                }

                Array loadedFonts = findAll.Invoke(null, new object[] { fontType }) as Array;
                if (loadedFonts != null && loadedFonts.Length > 0)
                {
                    return loadedFonts.GetValue(0);
                }

                MethodInfo create = fontType.GetMethod("CreateDynamicFontFromOSFont", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string), typeof(int) }, null);
                return create != null ? create.Invoke(null, new object[] { "Arial", 18 }) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Dragging needs the move key and left mouse button held. The first frame of a press only
        /// records the mouse position; later frames move the HUD by the difference.
        /// </summary>
        private void UpdateAreaFillHudDrag()
        {
            if (areaFillHudRect == null || areaFillHudRoot == null || AreaFillMoveHudKey == null)
            {
                areaFillHudDragging = false;
                return;
            }

            if (!IsShortcutHeld(AreaFillMoveHudKey.Value))
            {
                areaFillHudDragging = false;
                return;
            }

            Vector3 mousePosition;
            bool leftHeld;
            if (!TryGetMouseState(out mousePosition, out leftHeld))
            {
                return;
            }

            if (!leftHeld)
            {
                areaFillHudDragging = false;
                return;
            }

            if (!areaFillHudDragging)
            {
                areaFillHudDragging = true;
                areaFillHudLastMousePosition = mousePosition;
                return;
            }

            Vector3 screenDelta = mousePosition - areaFillHudLastMousePosition;
            areaFillHudLastMousePosition = mousePosition;

            // Example: a 30-pixel mouse move with a canvas scale factor of 1.5 moves the HUD 20
            // canvas units. Scale factors at or below 0.001 are ignored, keeping the divisor at 1.
            float scaleFactor = 1f;
            if (areaFillHudCanvas != null)
            {
                PropertyInfo scaleProperty = areaFillHudCanvas.GetType().GetProperty("scaleFactor", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (scaleProperty != null)
                {
                    object value = scaleProperty.GetValue(areaFillHudCanvas, null);
                    if (value is float && (float)value > 0.001f)
                    {
                        scaleFactor = (float)value;
                    }
                }
            }

            PropertyInfo anchoredPosition = areaFillHudRect.GetType().GetProperty("anchoredPosition", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (anchoredPosition == null)
            {
                return;
            }

            Vector2 current = (Vector2)anchoredPosition.GetValue(areaFillHudRect, null);
            // Screen pixels do not always map 1:1 to a ScreenSpaceOverlay canvas.
            // Divide by the canvas scaleFactor so HUD movement under the cursor is
            // measured in the same canvas-pixel units used by anchoredPosition.
            Vector2 next = current + new Vector2(screenDelta.x / scaleFactor, screenDelta.y / scaleFactor);
            anchoredPosition.SetValue(areaFillHudRect, next, null);
            // The config values are updated on every drag frame, so the last position is kept even
            // without a separate save step.
            AreaFillHudPositionX.Value = next.x;
            AreaFillHudPositionY.Value = next.y;
        }

        /// <summary>
        /// Outputs stay zero and false is returned when Input cannot be reached or reading it
        /// throws; callers then do nothing for that frame.
        /// </summary>
        private static bool TryGetMouseState(out Vector3 position, out bool leftHeld)
        {
            position = Vector3.zero;
            leftHeld = false;

            try
            {
                ResolveInputReflection();

                if (InputMousePositionProperty == null || InputGetMouseButtonMethod == null)
                {
                    return false;
                }

                position = (Vector3)InputMousePositionProperty.GetValue(null, null);
                leftHeld = (bool)InputGetMouseButtonMethod.Invoke(null, new object[] { 0 });
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void ResolveInputReflection()
        {
            // Returns early only once both mouse members are cached; otherwise loaded assemblies
            // are scanned for UnityEngine.Input again on every call. GetKey is kept once found.
            if (inputReflectionResolved && InputGetMouseButtonMethod != null && InputMousePositionProperty != null)
            {
                return;
            }

            inputReflectionResolved = true;

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type inputType = assembly.GetType("UnityEngine.Input", false);
                if (inputType != null)
                {
                    if (InputGetKeyMethod == null)
                    {
                        InputGetKeyMethod = inputType.GetMethod("GetKey", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(KeyCode) }, null);
                    }

                    InputGetMouseButtonMethod = inputType.GetMethod("GetMouseButton", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(int) }, null);
                    InputMousePositionProperty = inputType.GetProperty("mousePosition", BindingFlags.Public | BindingFlags.Static);
                    return;
                }
            }
        }

        internal bool IsAreaFillHudMoveModeActive
        {
            get
            {
                // Read by the SetControls prefix, which clears attack input while this is true, so
                // left-click drags the HUD instead of placing a piece. False whenever no HUD
                // exists.
                return areaFillHudRoot != null && AreaFillMoveHudKey != null && IsShortcutHeld(AreaFillMoveHudKey.Value);
            }
        }

        private void SetAreaFillHudText(string text)
        {
            if (areaFillHudText == null)
            {
                return;
            }

            SetProperty(areaFillHudText, "text", text);
        }

        /// <summary>
        /// Missing or read-only properties are skipped silently, so HUD setup continues with
        /// whatever properties the UI types expose.
        /// </summary>
        private static void SetProperty(object target, string propertyName, object value)
        {
            if (target == null)
            {
                return;
            }

            PropertyInfo property = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (property != null && property.CanWrite)
            {
                property.SetValue(target, value, null);
            }
        }

        private static void SetEnumProperty(object target, string propertyName, string enumName)
        {
            if (target == null)
            {
                return;
            }

            PropertyInfo property = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (property != null && property.CanWrite && property.PropertyType.IsEnum)
            {
                // Enum.Parse throws when the name is not a member; during HUD creation
                // EnsureAreaFillHud's catch handles it.
                property.SetValue(target, Enum.Parse(property.PropertyType, enumName), null);
            }
        }

        /// <summary>
        /// Can be called when no HUD exists; the zeroed refresh timer makes a recreated HUD refresh
        /// its text on the next frame.
        /// </summary>
        private void DestroyAreaFillHud()
        {
            if (areaFillHudRoot != null)
            {
                UnityEngine.Object.Destroy(areaFillHudRoot);
            }

            areaFillHudRoot = null;
            areaFillHudText = null;
            areaFillHudRect = null;
            areaFillHudCanvas = null;
            areaFillHudDragging = false;
            areaFillHudRefreshTimer = 0f;
        }

        /// <summary>
        /// Tries each int-returning CountItems overload with a string first parameter; extra
        /// parameters take declared defaults, else -1 for int and true for bool, and overloads with
        /// other parameter types are skipped. The first call that does not throw supplies the
        /// count; 0 if none succeeds.
        /// </summary>
        private int GetInventoryItemCount(Player player, string sharedName)
        {
            if (player == null)
            {
                return 0;
            }

            object inventory = player.GetInventory();
            if (inventory == null)
            {
                return 0;
            }

            foreach (MethodInfo method in inventory.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method.Name != "CountItems" || method.ReturnType != typeof(int))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 0 || parameters[0].ParameterType != typeof(string))
                {
                    continue;
                }

                object[] arguments = new object[parameters.Length];
                arguments[0] = sharedName;
                bool unsupported = false;

                for (int i = 1; i < parameters.Length; i++)
                {
                    if (parameters[i].HasDefaultValue)
                    {
                        arguments[i] = parameters[i].DefaultValue;
                    }
                    else if (parameters[i].ParameterType == typeof(int))
                    {
                        arguments[i] = -1;
                    }
                    else if (parameters[i].ParameterType == typeof(bool))
                    {
                        arguments[i] = true;
                    }
                    else
                    {
                        unsupported = true;
                        break;
                    }
                }

                if (unsupported)
                {
                    continue;
                }

                try
                {
                    return (int)method.Invoke(inventory, arguments);
                }
                catch
                {
                }
            }

            return 0;
        }

        private void PrepareLinearAreaFillPositions(int count, float alongDelta)
        {
            ClearAreaFillPendingPositions();
            // The step runs toward Point B: a negative projection flips the snap vector so the
            // line grows from A in B's direction.
            float direction = alongDelta < 0f ? -1f : 1f;
            Vector3 localStep = areaFillLinearLocalVector.normalized * areaFillLinearLocalVector.magnitude * direction;
            Vector3 step = areaFillReferenceRotation * localStep;
            Piece[] existingPieces = FindObjectsOfType<Piece>();
            int skipped = 0;
            // Indices run from 1 to count − 2, skipping index 0 (Point A) and count − 1 (Point B),
            // which are already placed. Example: count 4 yields indices 1 and 2.
            for (int index = 1; index < count - 1; index++)
            {
                Vector3 target = areaFillPointA + step * index;
                if (HasMatchingAreaFillPiece(existingPieces, target))
                {
                    skipped++;
                }
                else
                {
                areaFillPendingPositions.Add(target);
                }
            }
            if (skipped > 0)
            {
                Logger.LogInfo(string.Format("[Area Fill] Existing-piece check: skipped {0} matching occupied linear position(s).", skipped));
            }
        }

        /// <summary>
        /// Walks countA × countB cells out from Point A, stepping along each axis in the sign of
        /// its delta. Cell (0, 0) is Point A and (countA − 1, countB − 1) is Point B, so both are
        /// skipped. Example: 3 × 2 gives 6 cells, minus 2 corners, leaving 4 candidates before the
        /// occupancy check.
        /// </summary>
        private void PrepareAreaFillPositions(int countA, int countB, float deltaA, float deltaB)
        {
            ClearAreaFillPendingPositions();

            float directionA = deltaA < 0f ? -1f : 1f;
            float directionB = deltaB < 0f ? -1f : 1f;
            Vector3 stepA = areaFillReferenceRotation * AxisVector(areaFillAxisA);
            Vector3 stepB = areaFillReferenceRotation * AxisVector(areaFillAxisB);
            // Existing pieces are gathered once per preparation and reused for every cell rather
            // than scanned per cell.
            Piece[] existingPieces = FindObjectsOfType<Piece>();
            int skipped = 0;

            for (int indexA = 0; indexA < countA; indexA++)
            {
                for (int indexB = 0; indexB < countB; indexB++)
                {
                    bool isEndpoint = (indexA == 0 && indexB == 0) || (indexA == countA - 1 && indexB == countB - 1);
                    if (isEndpoint)
                    {
                        continue;
                    }

                    Vector3 target = areaFillPointA + stepA * (indexA * areaFillSpacingA * directionA) +
                                     stepB * (indexB * areaFillSpacingB * directionB);
                    if (HasMatchingAreaFillPiece(existingPieces, target))
                    {
                        skipped++;
                        continue;
                    }
                    areaFillPendingPositions.Add(target);
                }
            }
            if (skipped > 0)
            {
                Logger.LogInfo(string.Format("[Area Fill] Existing-piece check: skipped {0} matching occupied grid position(s).", skipped));
            }
        }

        /// <summary>
        /// A cell counts as occupied only by a piece with the same cleaned name within 0.15 m and 2
        /// degrees of the reference rotation; a different piece type at the same spot does not
        /// count.
        /// </summary>
        private bool HasMatchingAreaFillPiece(Piece[] pieces, Vector3 target)
        {
            if (pieces == null)
            {
                return false;
            }

            float allowedDistanceSqr = 0.15f * 0.15f;
            foreach (Piece piece in pieces)
            {
                if (piece == null || piece.gameObject == null || !string.Equals(CleanCloneName(piece.gameObject.name), areaFillReferencePieceName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if ((piece.transform.position - target).sqrMagnitude > allowedDistanceSqr || Quaternion.Angle(piece.transform.rotation, areaFillReferenceRotation) > 2f)
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks all pieces at once by multiplying each requirement's amount in place and asking
        /// the single-piece HaveRequirements overload. Example: 2 wood per piece and 30 cells asks
        /// for 60. True without checking when there are no cells, free build holds, or the piece
        /// has no resources.
        /// </summary>
        private bool HasAreaFillBatchRequirements(Player player, Piece piece, int pieceCount)
        {
            if (pieceCount <= 0 || IsAreaFillFreeBuild(player, piece))
            {
                return true;
            }

            if (piece.m_resources == null || piece.m_resources.Length == 0)
            {
                return true;
            }

            int[] originalAmounts = new int[piece.m_resources.Length];
            try
            {
                for (int i = 0; i < piece.m_resources.Length; i++)
                {
                    Piece.Requirement requirement = piece.m_resources[i];
                    if (requirement == null)
                    {
                        continue;
                    }

                    originalAmounts[i] = requirement.m_amount;
                    // The product is computed as a long, and a total above int.MaxValue reports
                    // the batch as unaffordable.
                    long scaledAmount = (long)requirement.m_amount * pieceCount;
                    if (scaledAmount > int.MaxValue)
                    {
                        return false;
                    }
                    requirement.m_amount = (int)scaledAmount;
                }

                return HasAreaFillBuildRequirements(player, piece);
            }
            finally
            {
                // After the check, the saved per-piece amounts are written back into the piece's
                // requirements.
                for (int i = 0; i < piece.m_resources.Length; i++)
                {
                    Piece.Requirement requirement = piece.m_resources[i];
                    if (requirement != null)
                    {
                        requirement.m_amount = originalAmounts[i];
                    }
                }
            }
        }

        /// <summary>
        /// Refuses while a fill runs, with no preview, beyond the cap, without PlacePiece, or when
        /// the selected piece's name no longer matches Point A. Resources are checked for every
        /// pending cell up front, so either all can be afforded or nothing is placed; exceptions
        /// from the check also place nothing.
        /// </summary>
        private void TryStartAreaFill(Player player)
        {
            if (areaFillPlacementCoroutine != null)
            {
                Logger.LogInfo("[Area Fill] Fill is already running.");
                return;
            }
            if (areaFillPendingPositions.Count == 0)
            {
                Logger.LogInfo("[Area Fill] No preview is waiting for confirmation. Place Point A and Point B first.");
                return;
            }
            if (areaFillPendingPositions.Count > MaxAreaFillPreviewPositions)
            {
                Logger.LogWarning(string.Format("[Area Fill] Fill refused: {0} missing positions exceeds the safety limit of {1}.", areaFillPendingPositions.Count, MaxAreaFillPreviewPositions));
                return;
            }
            if (PlayerPlacePieceMethod == null)
            {
                Logger.LogError("[Area Fill] Build failed: compatible Valheim Player.PlacePiece overload could not be resolved.");
                return;
            }
            GameObject ghost = GetPlacementGhost(player);
            if (ghost == null)
            {
                Logger.LogWarning("[Area Fill] Build not started: placement ghost is unavailable.");
                return;
            }
            string selectedPieceName = CleanCloneName(ghost.name);
            if (!string.Equals(selectedPieceName, areaFillReferencePieceName, StringComparison.OrdinalIgnoreCase))
            {
                Logger.LogWarning("[Area Fill] Build not started: selected piece changed from " + areaFillReferencePieceName + " to " + selectedPieceName + "; fill not started.");
                return;
            }
            Piece selectedPiece = player.GetSelectedPiece();
            if (selectedPiece == null)
            {
                Logger.LogWarning("[Area Fill] Build not started: selected piece is unavailable.");
                return;
            }

            bool freeBuild = IsAreaFillFreeBuild(player, selectedPiece);
            try
            {
                if (!freeBuild && !HasAreaFillBatchRequirements(player, selectedPiece, areaFillPendingPositions.Count))
                {
                    Logger.LogWarning(string.Format("[Area Fill] Insufficient resources for all {0} missing pieces. Nothing was placed.", areaFillPendingPositions.Count));
                    return;
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(string.Format("[Area Fill] Resource precheck failed; nothing was placed: {0}", exception));
                return;
            }

            Logger.LogInfo(string.Format("[Area Fill] Building: {0} missing pieces, freeBuild={1}. One placement per frame.", areaFillPendingPositions.Count, freeBuild));
            areaFillPlacementCoroutine = StartCoroutine(PlaceAreaFillCoroutine(player, selectedPiece, freeBuild));
        }

        /// <summary>
        /// Iterates a copy of the pending cells, so clearing the list does not disturb the loop,
        /// and places one piece per frame. The first failure stops the fill, leaving earlier pieces
        /// placed; full completion clears preview, pending cells and selection. The outer finally
        /// clears the running flags on every exit from the loop.
        /// </summary>
        private IEnumerator PlaceAreaFillCoroutine(Player player, Piece selectedPiece, bool freeBuild)
        {
            List<Vector3> positions = new List<Vector3>(areaFillPendingPositions);
            int placed = 0;
            try
            {
                foreach (Vector3 target in positions)
                {
                    if (player == null || selectedPiece == null)
                    {
                        Logger.LogWarning(string.Format("[Area Fill] Build stopped after {0}/{1}: player or selected piece became unavailable.", placed, positions.Count));
                        yield break;
                    }
                    GameObject ghost = GetPlacementGhost(player);
                    if (ghost == null)
                    {
                        Logger.LogWarning(string.Format("[Area Fill] Build stopped after {0}/{1}: placement ghost became unavailable.", placed, positions.Count));
                        yield break;
                    }
                    // The ghost is moved to the target at the reference rotation for the call and
                    // put back in finally, so the player's live preview returns to where it was.
                    Vector3 originalPosition = ghost.transform.position;
                    Quaternion originalRotation = ghost.transform.rotation;
                    try
                    {
                        ghost.transform.position = target;
                        ghost.transform.rotation = areaFillReferenceRotation;
                        areaFillInternalPlacement = true;
                        // The argument count follows whichever overload was resolved, adding a
                        // fifth false for the five-parameter form.
                        object[] arguments = PlayerPlacePieceMethod.GetParameters().Length == 5
                            ? new object[] { selectedPiece, target, areaFillReferenceRotation, false, false }
                            : new object[] { selectedPiece, target, areaFillReferenceRotation, false };
                        PlayerPlacePieceMethod.Invoke(player, arguments);
                        // Resources are charged after each piece is placed, not in one deduction
                        // at the start.
                        if (!freeBuild && !ConsumeAreaFillBuildResources(player, selectedPiece))
                        {
                            Logger.LogError(string.Format("[Area Fill] Build stopped after placing {0}/{1}: resource consumption could not be invoked.", placed + 1, positions.Count));
                            yield break;
                        }
                        placed++;
                    }
                    catch (Exception exception)
                    {
                        Logger.LogError(string.Format("[Area Fill] Placement failed at {0} after {1}/{2}: {3}", FormatVector(target), placed, positions.Count, exception));
                        yield break;
                    }
                    finally
                    {
                        areaFillInternalPlacement = false;
                    if (ghost != null)
                    {
                        ghost.transform.position = originalPosition;
                        ghost.transform.rotation = originalRotation;
                    }
                    }

                    // Yielding null resumes on the next frame, which spreads the placements one
                    // per frame.
                    yield return null;
                }
                Logger.LogInfo(string.Format("[Area Fill] COMPLETE: placed {0}/{1} missing pieces. Endpoints were excluded.", placed, positions.Count));
                ClearAreaFillPreview();
                ClearAreaFillPendingPositions();
                ClearAreaFillSelection();
            }
            finally
            {
                areaFillInternalPlacement = false;
                areaFillPlacementCoroutine = null;
            }
        }
        private void ClearAreaFillPendingPositions()
        {
            areaFillPendingPositions.Clear();
            areaFillShowSummary = false;
            areaFillSummaryText = "";
            DestroyAreaFillHud();
        }

        /// <summary>
        /// Draws one wire rectangle per pending cell under a single root object, so
        /// ClearAreaFillPreview removes them all by destroying the root.
        /// </summary>
        private void CreateAreaFillWirePreview(int total)
        {
            ClearAreaFillPreview();
            if (total > MaxAreaFillPreviewPositions)
            {
                Logger.LogWarning(string.Format("[Area Fill] Preview skipped: {0} positions exceeds the safety limit of {1}.", total, MaxAreaFillPreviewPositions));
                return;
            }
            areaFillPreviewRoot = new GameObject("BetterBuildingMode_AreaFillPreview");
            Vector3 axisA;
            Vector3 axisB;
            float cellSizeA;
            float cellSizeB;
            if (areaFillReferenceLinear)
            {
                Vector3 localDirection = areaFillLinearLocalVector.normalized;
                axisA = areaFillReferenceRotation * localDirection;
                // The outline's second axis is perpendicular to the line and local forward; when
                // the line is nearly parallel to forward (cross length squared under 0.01), local
                // up is used instead.
                Vector3 referenceCross = Vector3.Cross(localDirection, Vector3.forward);
                if (referenceCross.sqrMagnitude < 0.01f)
                {
                    referenceCross = Vector3.up;
                }
                axisB = areaFillReferenceRotation * referenceCross.normalized;
                cellSizeA = areaFillLinearLocalVector.magnitude;
                cellSizeB = areaFillLinearPreviewWidth;
            }
            else
            {
                axisA = areaFillReferenceRotation * AxisVector(areaFillAxisA);
                axisB = areaFillReferenceRotation * AxisVector(areaFillAxisB);
                cellSizeA = areaFillSpacingA;
                cellSizeB = areaFillSpacingB;
            }

            // Pole-like pieces get a narrow 0.5 m outline across the row.
            if (areaFillReferencePoleLike)
            {
                cellSizeB = 0.5f;
            }

            foreach (Vector3 position in areaFillPendingPositions)
            {
                Vector3 previewCenter = position;
                if (areaFillReferenceLinear)
                {
                    // Linear outlines are shifted by the renderer-centre offset, rotated into
                    // world space, so they sit over the visible mesh.
                    previewCenter += areaFillReferenceRotation * areaFillLinearPreviewCenterOffsetLocal;
                }
                CreateWireCell(previewCenter, axisA, axisB, cellSizeA, cellSizeB);
            }
            // Total minus pending covers the two corners plus every occupied cell.
            int skipped = Mathf.Max(0, total - areaFillPendingPositions.Count);
            Logger.LogInfo(string.Format("[Area Fill] Preview created: {0} missing positions shown ({1} total grid positions; endpoints and matching existing pieces excluded, {2} excluded/occupied total).", areaFillPendingPositions.Count, total, skipped));
        }

        /// <summary>
        /// Each outline spans 0.46 of the cell on each side of centre, 92% overall, so neighbouring
        /// outlines leave a gap; a 2 m cell draws 1.84 m. Five points with the last repeating the
        /// first close the rectangle with loop off.
        /// </summary>
        private void CreateWireCell(Vector3 center, Vector3 axisA, Vector3 axisB, float sizeA, float sizeB)
        {
            GameObject cell = new GameObject("AreaFillPreviewCell");
            cell.transform.SetParent(areaFillPreviewRoot.transform, false);
            LineRenderer line = cell.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = false;
            line.positionCount = 5;
            line.startWidth = 0.035f;
            line.endWidth = 0.035f;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader != null)
            {
                Material material = new Material(shader);
                material.color = new Color(1f, 1f, 1f, 0.8f);
                line.material = material;
            }
            Vector3 halfA = axisA.normalized * (sizeA * 0.46f);
            Vector3 halfB = axisB.normalized * (sizeB * 0.46f);
            line.SetPosition(0, center - halfA - halfB);
            line.SetPosition(1, center + halfA - halfB);
            line.SetPosition(2, center + halfA + halfB);
            line.SetPosition(3, center - halfA + halfB);
            line.SetPosition(4, center - halfA - halfB);
        }

        /// <summary>
        /// Also destroys the HUD, which is why callers that show a new preview refresh the summary
        /// afterwards.
        /// </summary>
        private void ClearAreaFillPreview()
        {
            if (areaFillPreviewRoot != null)
            {
                UnityEngine.Object.Destroy(areaFillPreviewRoot);
                areaFillPreviewRoot = null;
            }

            DestroyAreaFillHud();
        }

        /// <summary>
        /// Any value other than 0 or 1 maps to forward, including the unresolved -1.
        /// </summary>
        private static Vector3 AxisVector(int axis)
        {
            switch (axis)
            {
                case 0: return Vector3.right;
                case 1: return Vector3.up;
                default: return Vector3.forward;
            }
        }

        /// <summary>
        /// Tries four strategies in order: a two-snap-point diagonal line, a pole with snap span
        /// only on Y, a grid on the two largest snap spans, and a fallback from rounded visual
        /// size. Each sets axes, spacings and the pole and linear flags and returns.
        /// </summary>
        private void ResolveAreaFillGrid(GameObject ghost)
        {
            areaFillReferenceLinear = false;
            areaFillLinearLocalVector = Vector3.zero;
            areaFillLinearPreviewWidth = 0.5f;

            Vector3 linearVector;
            if (TryGetDiagonalLinearSnapVector(ghost, out linearVector))
            {
                areaFillReferenceLinear = true;
                areaFillReferencePoleLike = false;
                areaFillLinearLocalVector = linearVector;
                areaFillSpacingA = linearVector.magnitude;
                areaFillSpacingB = 0f;
                areaFillAxisA = 0;
                areaFillAxisB = 1;

                // Keep highlighted cells within the selected item envelope instead of expanding every diagonal into a fixed grid.
                float shortestVisualSide = Mathf.Min(Mathf.Abs(areaFillReferenceSize.x), Mathf.Abs(areaFillReferenceSize.y), Mathf.Abs(areaFillReferenceSize.z));
                areaFillLinearPreviewWidth = Mathf.Clamp(shortestVisualSide, 0.35f, 0.75f);
                Logger.LogInfo(string.Format("[Area Fill] Linear diagonal geometry detected: vector={0}, step={1:0.###}m, previewWidth={2:0.###}m.", FormatVector(linearVector), linearVector.magnitude, areaFillLinearPreviewWidth));
                return;
            }

            float[] snapRanges = GetSnapPointRanges(ghost);
            // The primary axis has the largest snap span, with ties keeping the lower index.
            // Example: spans (2, 0, 2) choose X as primary, and Z then beats Y as secondary.
            int primaryAxis = 0;
            for (int axis = 1; axis < 3; axis++)
            {
                if (snapRanges[axis] > snapRanges[primaryAxis])
                {
                    primaryAxis = axis;
                }
            }
            int secondaryAxis = primaryAxis == 0 ? 1 : 0;
            for (int axis = 0; axis < 3; axis++)
            {
                if (axis != primaryAxis && snapRanges[axis] > snapRanges[secondaryAxis])
                {
                    secondaryAxis = axis;
                }
            }

            // Pole-like means more than 0.1 m of snap span along Y and at most 0.1 m along X and
            // Z.
            bool poleLike = primaryAxis == 1 && snapRanges[primaryAxis] > 0.1f && snapRanges[0] <= 0.1f && snapRanges[2] <= 0.1f;
            areaFillReferencePoleLike = poleLike;

            if (poleLike)
            {
                Vector3 referenceLocalSize = Quaternion.Inverse(areaFillReferenceRotation) * areaFillReferenceSize;
                // Sizes round to the nearest half metre with a 0.5 m minimum: 1.3 becomes
                // Round(2.6) / 2 = 1.5. The horizontal axis with the larger rounded size is used
                // for rows.
                float roundedHorizontalSizeA = Mathf.Max(0.5f, Mathf.Round(Mathf.Abs(referenceLocalSize.x) * 2f) / 2f);
                float roundedHorizontalSizeB = Mathf.Max(0.5f, Mathf.Round(Mathf.Abs(referenceLocalSize.z) * 2f) / 2f);
                areaFillAxisA = 1;
                areaFillAxisB = roundedHorizontalSizeA >= roundedHorizontalSizeB ? 0 : 2;
                areaFillSpacingA = snapRanges[1];
                float roundedHorizontalSizeAlongB = Mathf.Max(0.5f, areaFillAxisB == 0 ? roundedHorizontalSizeA : roundedHorizontalSizeB);
                areaFillSpacingB = areaFillPoleSpacingMode == 1 ? 2f : areaFillPoleSpacingMode == 2 ? 4f : roundedHorizontalSizeAlongB;
                string poleSpacingLabel = areaFillPoleSpacingMode == 1 ? "2m" : areaFillPoleSpacingMode == 2 ? "4m" : "Normal";
                Logger.LogInfo(string.Format("[Area Fill] Pole geometry detected: vertical={0:0.###}m, horizontal={1:0.###}m, mode={2}.", areaFillSpacingA, areaFillSpacingB, poleSpacingLabel));
                return;
            }

            // Uses snap spans directly when both chosen axes exceed 0.1 m.
            if (snapRanges[primaryAxis] > 0.1f && snapRanges[secondaryAxis] > 0.1f)
            {
                areaFillAxisA = primaryAxis;
                areaFillAxisB = secondaryAxis;
                areaFillSpacingA = snapRanges[primaryAxis];
                areaFillSpacingB = snapRanges[secondaryAxis];
                Logger.LogInfo(string.Format("[Area Fill] Using snap-hierarchy geometry: axes={0}/{1}, spacing={2:0.###}/{3:0.###}.", AxisName(primaryAxis), AxisName(secondaryAxis), areaFillSpacingA, areaFillSpacingB));
                return;
            }

            // Fallback rounds each local visual size to whole metres with a 0.5 m minimum: 1.6
            // becomes 2 and 0.3 becomes 0.5. X starts as primary, the larger of Y and Z as
            // secondary, and they swap if the secondary is larger.
            Vector3 localSize = Quaternion.Inverse(areaFillReferenceRotation) * areaFillReferenceSize;
            float[] absSize = new float[]
            {
                Mathf.Max(0.5f, Mathf.Round(Mathf.Abs(localSize.x))),
                Mathf.Max(0.5f, Mathf.Round(Mathf.Abs(localSize.y))),
                Mathf.Max(0.5f, Mathf.Round(Mathf.Abs(localSize.z)))
            };
            int globalPrimaryAxis = 0;
            int globalSecondaryAxis = 1;
            if (absSize[2] > absSize[globalSecondaryAxis]) globalSecondaryAxis = 2;
            if (absSize[globalSecondaryAxis] > absSize[globalPrimaryAxis])
            {
                int swap = globalPrimaryAxis;
                globalPrimaryAxis = globalSecondaryAxis;
                globalSecondaryAxis = swap;
            }

            areaFillAxisA = globalPrimaryAxis;
            areaFillAxisB = globalSecondaryAxis;
            areaFillSpacingA = absSize[globalPrimaryAxis];
            areaFillSpacingB = absSize[globalSecondaryAxis];
            Logger.LogWarning("[Area Fill] No usable snap hierarchy found; using rounded visual-size fallback.");
        }

        /// <summary>
        /// Collects child transforms whose name contains "snappoint", merging points closer than
        /// 0.01 m. A line is reported only for exactly two points whose difference exceeds 0.1 m on
        /// at least two axes; a purely axis-aligned pair goes on to the grid rules.
        /// </summary>
        private static bool TryGetDiagonalLinearSnapVector(GameObject ghost, out Vector3 vector)
        {
            vector = Vector3.zero;
            if (ghost == null)
            {
                return false;
            }

            try
            {
                List<Vector3> points = new List<Vector3>();
                Transform[] transforms = ghost.GetComponentsInChildren<Transform>(true);
                foreach (Transform transform in transforms)
                {
                    if (transform == null || transform == ghost.transform || transform.name.IndexOf("snappoint", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    Vector3 localPoint = ghost.transform.InverseTransformPoint(transform.position);
                    bool duplicate = false;
                    foreach (Vector3 knownPoint in points)
                    {
                        if ((knownPoint - localPoint).sqrMagnitude < 0.0001f)
                        {
                            duplicate = true;
                            break;
                        }
                    }

                    if (!duplicate)
                    {
                        points.Add(localPoint);
                    }
                }

                if (points.Count != 2)
                {
                    return false;
                }

                Vector3 delta = points[1] - points[0];
                int nonZeroAxes = 0;
                if (Mathf.Abs(delta.x) > 0.1f) nonZeroAxes++;
                if (Mathf.Abs(delta.y) > 0.1f) nonZeroAxes++;
                if (Mathf.Abs(delta.z) > 0.1f) nonZeroAxes++;
                if (nonZeroAxes < 2 || delta.magnitude <= 0.1f)
                {
                    return false;
                }

                vector = delta;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the extent of the snap points along each local axis of the ghost; all zeros when
        /// there is no ghost or no snap point is found.
        /// </summary>
        private static float[] GetSnapPointRanges(GameObject ghost)
        {
            float[] ranges = new float[] { 0f, 0f, 0f };
            if (ghost == null)
            {
                return ranges;
            }

            // Prefer the live ghost's actual child snap markers.
            try
            {
                // Child transforms named "snappoint" are tried first; the Piece's m_snapPoints
                // list is read only when none exist or enumerating children throws.
                Transform[] children = ghost.GetComponentsInChildren<Transform>(true);
                bool foundLiveChildPoints = false;
                Vector3 liveMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 liveMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                foreach (Transform child in children)
                {
                    if (child == null || child == ghost.transform || child.name.IndexOf("snappoint", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    Vector3 localPoint = ghost.transform.InverseTransformPoint(child.position);
                    liveMin = Vector3.Min(liveMin, localPoint);
                    liveMax = Vector3.Max(liveMax, localPoint);
                    foundLiveChildPoints = true;
                }

                if (foundLiveChildPoints)
                {
                    Vector3 liveSpan = liveMax - liveMin;
                    ranges[0] = Mathf.Abs(liveSpan.x);
                    ranges[1] = Mathf.Abs(liveSpan.y);
                    ranges[2] = Mathf.Abs(liveSpan.z);
                    return ranges;
                }
            }
            catch
            {
            }

            if (PieceSnapPointsField == null)
            {
                return ranges;
            }

            Piece piece = ghost.GetComponent<Piece>();
            if (piece == null)
            {
                return ranges;
            }

            try
            {
                System.Collections.IEnumerable snapPoints = PieceSnapPointsField.GetValue(piece) as System.Collections.IEnumerable;
                if (snapPoints == null)
                {
                    return ranges;
                }

                bool foundPoint = false;
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);

                foreach (object value in snapPoints)
                {
                    Transform transform = value as Transform;
                    if (transform == null)
                    {
                        continue;
                    }

                    Vector3 localPoint = ghost.transform.InverseTransformPoint(transform.position);
                    min = Vector3.Min(min, localPoint);
                    max = Vector3.Max(max, localPoint);
                    foundPoint = true;
                }

                if (foundPoint)
                {
                    Vector3 span = max - min;
                    ranges[0] = Mathf.Abs(span.x);
                    ranges[1] = Mathf.Abs(span.y);
                    ranges[2] = Mathf.Abs(span.z);
                }
            }
            catch
            {
            }

            return ranges;
        }

        /// <summary>
        /// Returns the axis not named by either argument: (0, 1) gives 2 and (1, 2) gives 0.
        /// </summary>
        private static int RemainingAxis(int a, int b)
        {
            for (int axis = 0; axis < 3; axis++)
            {
                if (axis != a && axis != b)
                {
                    return axis;
                }
            }
            return 2;
        }

        private static float GetAxis(Vector3 value, int axis)
        {
            switch (axis)
            {
                case 0: return value.x;
                case 1: return value.y;
                default: return value.z;
            }
        }

        private static string AxisName(int axis)
        {
            switch (axis)
            {
                case 0: return "X";
                case 1: return "Y";
                case 2: return "Z";
                default: return "?";
            }
        }

        /// <summary>
        /// Returns null when the field could not be resolved or reading it throws, so callers treat
        /// an unreadable ghost like a missing one.
        /// </summary>
        private static GameObject GetPlacementGhost(Player player)
        {
            if (player == null || PlacementGhostField == null)
            {
                return null;
            }

            try
            {
                return PlacementGhostField.GetValue(player) as GameObject;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Size of the world-space box enclosing every renderer, inactive ones included; zero when
        /// the ghost has none.
        /// </summary>
        private static Vector3 GetGhostWorldSize(GameObject ghost)
        {
            Renderer[] renderers = ghost.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0)
            {
                return Vector3.zero;
            }

            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }

            return bounds.size;
        }

        /// <summary>
        /// Offset from the ghost's pivot to the centre of its renderer bounds, expressed in the
        /// ghost's local space so it can be rotated onto any other cell.
        /// </summary>
        private static Vector3 GetGhostRendererCenterOffsetLocal(GameObject ghost)
        {
            if (ghost == null)
            {
                return Vector3.zero;
            }

            Renderer[] renderers = ghost.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0)
            {
                return Vector3.zero;
            }

            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }

            return Quaternion.Inverse(ghost.transform.rotation) * (bounds.center - ghost.transform.position);
        }

        private void ClearAreaFillSelection()
        {
            areaFillHasPointA = false;
            areaFillPointA = Vector3.zero;
            areaFillReferenceRotation = Quaternion.identity;
            areaFillReferenceSize = Vector3.zero;
            areaFillReferencePieceName = "";
            areaFillAxisA = -1;
            areaFillAxisB = -1;
            areaFillSpacingA = 0f;
            areaFillSpacingB = 0f;
            areaFillReferencePoleLike = false;
            areaFillReferenceLinear = false;
            areaFillLinearPreviewCenterOffsetLocal = Vector3.zero;
            areaFillLinearLocalVector = Vector3.zero;
            areaFillLinearPreviewWidth = 0.5f;
        }

        /// <summary>
        /// Null or empty names become "&lt;unknown&gt;"; every "(Clone)" occurrence is removed so
        /// ghost and instance names compare equal.
        /// </summary>
        private static string CleanCloneName(string value)
        {
            return string.IsNullOrEmpty(value) ? "<unknown>" : value.Replace("(Clone)", "");
        }

        private static string FormatVector(Vector3 value)
        {
            return string.Format("({0:0.###}, {1:0.###}, {2:0.###})", value.x, value.y, value.z);
        }

        private void EnableCameraBasedPlacementRange(Player player)
        {
            // The flag keeps a second call from storing the already enlarged distance as the
            // original.
            if (player == null || MaxPlaceDistanceField == null || placementRangeOverridden)
            {
                return;
            }

            try
            {
                originalMaxPlaceDistance = (float)MaxPlaceDistanceField.GetValue(player);
                // Example: an original distance of 8 m becomes 108 m while free cam is active.
                float overrideDistance = MaxFreeCamDistance + originalMaxPlaceDistance;
                MaxPlaceDistanceField.SetValue(player, overrideDistance);
                placementRangeOverridden = true;
                Logger.LogInfo(string.Format("[Build Free Cam] Placement range temporarily {0:0.##} m (original {1:0.##} m).", overrideDistance, originalMaxPlaceDistance));
            }
            catch (Exception exception)
            {
                Logger.LogWarning("[Build Free Cam] Could not override placement range: " + exception.Message);
            }
        }

        private void RestorePlacementRange(Player player)
        {
            if (!placementRangeOverridden)
            {
                return;
            }

            try
            {
                if (player != null && MaxPlaceDistanceField != null)
                {
                    MaxPlaceDistanceField.SetValue(player, originalMaxPlaceDistance);
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("[Build Free Cam] Could not restore placement range: " + exception.Message);
            }
            finally
            {
                // The flag is cleared even when the player is gone or the write fails, so the next
                // entry captures a fresh original.
                placementRangeOverridden = false;
            }
        }

        /// <summary>
        /// Called from the SetControls prefix only while free cam is active.
        /// </summary>
        internal void CapturePlayerControls(Vector3 movedir, bool jump, bool crouch, bool run)
        {
            capturedMoveDir = movedir;
            capturedJump = jump;
            capturedCrouch = crouch;
            capturedRun = run;
        }

        internal bool IsFreeCamActive
        {
            get { return freeCamActive; }
        }

        /// <summary>
        /// Overrides only the camera position after the game's own LateUpdate; rotation is left to
        /// the game. The Point B rotation lock runs here too so it is applied every frame.
        /// </summary>
        internal void ApplyCameraOverride(GameCamera camera)
        {
            if (freeCamActive && camera != null)
            {
                camera.transform.position = freeCamPosition;
            }

            ApplyAreaFillPointBRotationLock();
        }

        /// <summary>
        /// While Point B is pending, the ghost of the reference piece is forced to Point A's
        /// rotation so the second placement passes the 1-degree check; other pieces and running
        /// fills are left alone.
        /// </summary>
        private void ApplyAreaFillPointBRotationLock()
        {
            if (!areaFillEnabled || !areaFillHasPointA || areaFillPlacementCoroutine != null)
            {
                return;
            }

            GameObject ghost = GetPlacementGhost(Player.m_localPlayer);
            if (ghost == null)
            {
                return;
            }

            if (!string.Equals(CleanCloneName(ghost.name), areaFillReferencePieceName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ghost.transform.rotation = areaFillReferenceRotation;
        }

        /// <summary>
        /// Reports a held key: the main key and every modifier must be down according to
        /// UnityEngine.Input.GetKey. When GetKey is unavailable or throws,
        /// KeyboardShortcut.IsPressed decides instead; a shortcut without a main key is never held.
        /// </summary>
        private static bool IsShortcutHeld(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None)
            {
                return false;
            }

            ResolveInputReflection();

            if (InputGetKeyMethod == null)
            {
                return shortcut.IsPressed();
            }

            try
            {
                if (!(bool)InputGetKeyMethod.Invoke(null, new object[] { shortcut.MainKey }))
                {
                    return false;
                }

                foreach (KeyCode modifier in shortcut.Modifiers)
                {
                    if (!(bool)InputGetKeyMethod.Invoke(null, new object[] { modifier }))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return shortcut.IsPressed();
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class PlayerSetControlsPatch
        {
            /// <summary>
            /// Clears attack input while the HUD move key is held, and in free cam captures
            /// movement, then zeroes movement, jump, crouch, run and auto-run so the
            /// character stays put while the keys fly the camera.
            /// </summary>
            private static void Prefix(ref Vector3 movedir,
                ref bool attack,
                ref bool attackHold,
                ref bool secondaryAttack,
                ref bool block,
                ref bool blockHold,
                ref bool jump,
                ref bool crouch,
                ref bool run,
                ref bool autoRun)
            {
                if (Plugin.Instance == null)
                {
                    return;
                }

                if (Plugin.Instance.IsAreaFillHudMoveModeActive)
                {
                    attack = false;
                    attackHold = false;
                }

                if (!Plugin.Instance.IsFreeCamActive)
                {
                    return;
                }

                Plugin.Instance.CapturePlayerControls(movedir, jump, crouch, run);

                movedir = Vector3.zero;
                jump = false;
                crouch = false;
                run = false;
                autoRun = false;
            }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class PlayerPlacePiecePatch
        {
            /// <summary>
            /// Runs after every PlacePiece call, including the coroutine's own, which
            /// OnSuccessfulAreaFillPlacement filters out.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.OnSuccessfulAreaFillPlacement(__instance);
                }
            }
        }

        /// <summary>
        /// Resets all tracking first, then marks a repair as tracked only for the local player
        /// while free cam is active; other callers leave everything cleared, so the later steps do
        /// nothing.
        /// </summary>
        private void BeginAreaRepair(Player player, Piece targetPiece)
        {
            areaRepairBatchInProgress = false;
            areaRepairPlayerRepairInProgress = false;
            areaRepairDirectTarget = null;
            areaRepairDirectWear = null;
            areaRepairDirectRepairSucceeded = false;
            areaRepairSuccessfulWear = null;
            areaRepairPlayerRepairInProgress = player != null && player == Player.m_localPlayer && freeCamActive;
            if (!areaRepairPlayerRepairInProgress || targetPiece == null)
            {
                return;
            }

            areaRepairDirectTarget = targetPiece;
            areaRepairDirectWear = targetPiece.GetComponent<WearNTear>();
        }

        /// <summary>
        /// Records the first successful WearNTear repair of a tracked player repair; ignored while
        /// the batch runs, since its own Repair calls also reach this observer.
        /// </summary>
        private void ObserveAreaRepairWearRepair(WearNTear wear, bool repaired)
        {
            if (!areaRepairBatchInProgress && areaRepairPlayerRepairInProgress && repaired && wear != null)
            {
                areaRepairDirectRepairSucceeded = true;
                areaRepairSuccessfulWear = wear;
            }
        }

        /// <summary>
        /// Batch repair follows only a successful direct repair by the local player in free cam
        /// inside station range. Every active WearNTear within 50 m of the camera, other than the
        /// directly repaired one and those at full health, gets Repair called; tracking is reset in
        /// finally whatever the outcome.
        /// </summary>
        private void CompleteAreaRepair(Player player)
        {
            try
            {
                if (player == null || player != Player.m_localPlayer || !areaRepairDirectRepairSucceeded || areaRepairSuccessfulWear == null)
                {
                    return;
                }

                if (!freeCamActive)
                {
                    Logger.LogInfo("[Area Repair] Successful normal repair detected, but Free Cam is not active; Area Repair did not trigger.");
                    return;
                }

                if (!HasValidBuildStationInRange(player))
                {
                    Logger.LogInfo("[Area Repair] Successful normal repair detected, but the character is not inside crafting-station range; Area Repair did not trigger.");
                    return;
                }
                if (areaRepairBatchInProgress)
                {
                    return;
                }

                Vector3 repairCenter = freeCamPosition;
                float radiusSquared = AreaRepairRadius * AreaRepairRadius;
                WearNTear[] candidates = FindObjectsOfType<WearNTear>();
                int considered = 0;
                int repaired = 0;
                int failed = 0;
                areaRepairBatchInProgress = true;
                // Batch only objects distinct from the successful direct-repair target; do not repair it twice.
                foreach (WearNTear candidate in candidates)
                {
                    if (candidate == null || !candidate.isActiveAndEnabled || candidate == areaRepairSuccessfulWear)
                    {
                        continue;
                    }

                    if ((candidate.transform.position - repairCenter).sqrMagnitude > radiusSquared)
                    {
                        continue;
                    }

                    // Skip objects already at full health.
                    if (candidate.GetHealthPercentage() >= 0.9999f)
                    {
                        continue;
                    }

                    considered++;
                    bool result = false;
                    try
                    {
                        result = candidate.Repair();
                    }
                    catch (Exception exception)
                    {
                        Logger.LogWarning("[Area Repair] Repair call failed for " + CleanCloneName(candidate.gameObject.name) + ": " + exception.GetBaseException().Message);
                    }

                    if (result)
                    {
                        repaired++;
                        CreateAreaRepairPieceEffect(candidate);
                    }
                    else
                    {
                        failed++;
                    }
                }

                Logger.LogInfo(string.Format("[Area Repair] COMPLETE: found {0} additional damaged object(s) within {1:0}m of Free Cam; repaired {2}, failed {3}. Directly repaired target excluded from batch count.", considered, AreaRepairRadius, repaired, failed));
            }
            catch (Exception exception)
            {
                Logger.LogWarning("[Area Repair] Batch repair failed: " + exception.GetBaseException().Message);
            }
            finally
            {
                ResetAreaRepairTracking("Player.Repair completed");
            }
        }

        /// <summary>
        /// Plays the piece's placement effect at the repaired object through the first
        /// EffectList.Create overload starting with a position and rotation; later parameters get
        /// null, 1, -1, false or their defaults. Any failure only logs a warning and does not
        /// affect the repair.
        /// </summary>
        private void CreateAreaRepairPieceEffect(WearNTear wear)
        {
            if (wear == null)
            {
                return;
            }

            try
            {
                Piece piece = wear.GetComponent<Piece>();
                if (piece == null)
                {
                    Logger.LogWarning("[Area Repair VFX] No Piece component found for " + CleanCloneName(wear.gameObject.name) + "; native repair effect skipped.");
                    return;
                }

                FieldInfo field = typeof(Piece).GetField("m_placeEffect", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                EffectList effectList = field != null ? field.GetValue(piece) as EffectList : null;
                if (effectList == null)
                {
                    Logger.LogWarning("[Area Repair VFX] No Piece.m_placeEffect found for " + CleanCloneName(wear.gameObject.name) + "; native repair effect skipped.");
                    return;
                }

                foreach (MethodInfo method in typeof(EffectList).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != "Create")
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length < 2 || parameters[0].ParameterType != typeof(Vector3) || parameters[1].ParameterType != typeof(Quaternion))
                    {
                        continue;
                    }

                    object[] arguments = new object[parameters.Length];
                    arguments[0] = wear.transform.position;
                    arguments[1] = wear.transform.rotation;
                    bool compatible = true;
                    for (int i = 2; i < parameters.Length; i++)
                    {
                        Type parameterType = parameters[i].ParameterType;
                        if (parameterType == typeof(Transform))
                        {
                            arguments[i] = null;
                        }
                        else if (parameterType == typeof(float))
                        {
                            arguments[i] = 1f;
                        }
                        else if (parameterType == typeof(int))
                        {
                            arguments[i] = -1;
                        }
                        else if (parameterType == typeof(bool))
                        {
                            arguments[i] = false;
                        }
                        else if (parameters[i].HasDefaultValue)
                        {
                            arguments[i] = parameters[i].DefaultValue;
                        }
                        else
                        {
                            compatible = false;
                            break;
                        }
                    }

                    if (compatible)
                    {
                        method.Invoke(effectList, arguments);
                        return;
                    }
                }

                Logger.LogWarning("[Area Repair VFX] Could not resolve EffectList.Create for " + CleanCloneName(wear.gameObject.name) + "; repair itself still succeeded.");
            }
            catch (Exception exception)
            {
                Logger.LogWarning("[Area Repair VFX] Native piece effect failed for " + CleanCloneName(wear.gameObject.name) + ": " + exception.GetBaseException().Message);
            }
        }

        private void ResetAreaRepairTracking(string reason)
        {
            areaRepairBatchInProgress = false;
            areaRepairPlayerRepairInProgress = false;
            areaRepairDirectTarget = null;
            areaRepairDirectWear = null;
            areaRepairSuccessfulWear = null;
            areaRepairDirectRepairSucceeded = false;
        }

        [HarmonyPatch(typeof(Player), "Repair")]
        private static class PlayerRepairAreaRepairPatch
        {
            /// <summary>
            /// Prefix and postfix bracket every Player.Repair call; the WearNTear.Repair postfix
            /// reports successes in between.
            /// </summary>
            private static void Prefix(Player __instance, Piece repairPiece)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.BeginAreaRepair(__instance, repairPiece);
                }
            }

            private static void Postfix(Player __instance)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.CompleteAreaRepair(__instance);
                }
            }

            /// <summary>
            /// Returns the exception unchanged so it still propagates; only the tracking is reset.
            /// </summary>
            private static Exception Finalizer(Exception __exception)
            {
                if (__exception != null && Plugin.Instance != null)
                {
                    Plugin.Instance.ResetAreaRepairTracking("Player.Repair exception: " + __exception.GetBaseException().Message);
                }

                return __exception;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Repair")]
        private static class WearNTearAreaRepairPatch
        {
            /// <summary>
            /// Fires for every WearNTear.Repair call, including those made by the batch.
            /// </summary>
            private static void Postfix(WearNTear __instance, bool __result)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.ObserveAreaRepairWearRepair(__instance, __result);
                }
            }
        }

        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static class GameCameraLateUpdatePatch
        {
            private static void Postfix(GameCamera __instance)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.ApplyCameraOverride(__instance);
                }
            }
        }

        /// <summary>
        /// True when any equipped item's shared data has a build-piece list; a missing inventory or
        /// any exception counts as no tool.
        /// </summary>
        private static bool HasBuildToolEquipped(Player player)
        {
            try
            {
                Inventory inventory = player.GetInventory();
                if (inventory == null)
                {
                    return false;
                }

                foreach (ItemDrop.ItemData item in inventory.GetEquippedItems())
                {
                    if (item != null && item.m_shared != null && item.m_shared.m_buildPieces != null)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Any active station counts. Distance is horizontal only, so a station 15 m away and 30 m
        /// higher is in range of 20 m; 20 m is used when the station's range field cannot be read.
        /// </summary>
        private static bool HasValidBuildStationInRange(Player player)
        {
            CraftingStation[] stations = FindObjectsOfType<CraftingStation>();
            Vector3 playerPosition = player.transform.position;
            foreach (CraftingStation station in stations)
            {
                if (station == null || !station.isActiveAndEnabled)
                {
                    continue;
                }

                float stationRange = 20f;
                try
                {
                    if (StationRangeField != null)
                    {
                        object value = StationRangeField.GetValue(station);
                        if (value is float)
                        {
                            stationRange = (float)value;
                        }
                    }
                }
                catch
                {
                }

                Vector3 flatStationOffset = station.transform.position - playerPosition;
                flatStationOffset.y = 0f;
                if (flatStationOffset.sqrMagnitude <= stationRange * stationRange)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Undoes the placement-range change, removes preview and HUD, and unpatches, clearing
        /// Instance only if it still points here so patches that still run return early.
        /// </summary>
        private void OnDestroy()
        {
            RestorePlacementRange(Player.m_localPlayer);
            ClearAreaFillPreview();
            DestroyAreaFillHud();
            freeCamActive = false;
            if (harmony != null)
            {
                harmony.UnpatchAll(PluginGuid);
            }

            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
