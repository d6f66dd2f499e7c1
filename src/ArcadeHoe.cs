/*
 * Adds a custom hoe to the game through BepInEx and Harmony, registering its prefab with ObjectDB
 * and ZNetScene and patching item drops, pickups and item stands so that copies without a working
 * network view still load, pick up or clear. While ArcadeHoeController reports the hoe as held,
 * the terrain patches set level, smooth, raise and paint radii from the controller's current
 * radius, pin ghost, marker, placement and terrain-operation heights to its locked height when the
 * lock is on, and turn off depth limits. TerrainComp's leveling is replaced while the hoe is held,
 * and its heightmap application is replaced for all terrain, both keeping changes within 50 of the
 * base. The plugin's Awake binds settings, picks the starting radius preset, applies every patch
 * and adds the overlay, and its Update drives the controller each frame. The overlay draws a
 * status and hotkey panel from the controller's state.
 */
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;

namespace ArcadeHoe
{
    // =========================================================================
    // Harmony Patches to Register Our Prefab in ObjectDB and ZNetScene
    // =========================================================================
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_Patch
    {
        /// <summary>
        /// Runs after ObjectDB.Awake, so the database has finished its own setup before it is
        /// passed to ArcadeHoeItem.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            ArcadeHoeItem.RegisterInObjectDB(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_Patch
    {
        /// <summary>
        /// CopyOtherDB is a second path that fills ObjectDB, so it ends with the same registration
        /// call as Awake.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            ArcadeHoeItem.RegisterInObjectDB(__instance);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Patch
    {
        /// <summary>
        /// Runs after ZNetScene.Awake and passes the scene to ArcadeHoeItem for prefab
        /// registration.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            ArcadeHoeItem.RegisterInZNetScene(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "LoadFromExternalZDO")]
    internal static class ItemDrop_LoadFromExternalZDO_Patch
    {
        /// <summary>
        /// Returning true runs the original LoadFromExternalZDO and returning false skips it. The
        /// original is skipped only when no network view with a ZDO can be found, even after
        /// filling the cached field from the component. In that case the item data is read straight
        /// from the given zdo and its quality is reapplied.
        /// </summary>
        private static bool Prefix(ItemDrop __instance, ZDO zdo)
        {
            if (__instance == null) return true;
            // The accessor returns the private field by reference, so the assignment below writes
            // the component into the ItemDrop's own field and later reads see it.
            ZNetView nview = ReflectionExtensions.ItemDropNViewRef.Invoke(__instance);
            if (nview == null)
            {
                nview = __instance.GetComponent<ZNetView>();
                ReflectionExtensions.ItemDropNViewRef.Invoke(__instance) = nview;
            }

            if (nview == null || nview.GetZDO() == null)
            {
                try
                {
                    // Any error here is only logged as a warning, and the original is still
                    // skipped by the return that follows.
                    ItemDrop.LoadFromZDO(__instance.m_itemData, zdo);
                    __instance.SetQuality(__instance.m_itemData.m_quality);
                }
                catch(Exception e)
                {
                    ArcadeHoePlugin.Log.LogWarning($"Fallback LoadFromZDO warning: {e.Message}");
                }
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(ItemStand), "DropItem")]
    internal static class ItemStand_DropItem_Patch
    {
        /// <summary>
        /// A Harmony finalizer runs whether or not DropItem threw, but this one acts only when an
        /// exception escaped and the stand has a valid network view. It returns nothing, so Harmony
        /// still lets the original exception propagate after the cleanup.
        /// </summary>
        private static void Finalizer(ItemStand __instance, Exception __exception)
        {
            if (__exception != null && __instance != null)
            {
                ZNetView nview = ReflectionExtensions.ItemStandNViewRef.Invoke(__instance);
                if (nview != null && nview.IsValid())
                {
                    ArcadeHoePlugin.Log.LogError($"Caught exception during ItemStand.DropItem, forcing item clear to prevent duplication: {__exception}");
                    try
                    {
                        // Zeroing the stored item and type in the ZDO leaves the stand holding
                        // nothing, so a later DropItem finds no item to drop again.
                        nview.GetZDO().Set(ZDOVars.s_item, 0);
                        nview.GetZDO().Set(ZDOVars.s_type, 0);
                        // Broadcasting to everybody makes every client refresh the stand's visual,
                        // not only the local one.
                        nview.InvokeRPC(ZNetView.Everybody, "SetVisualItem", new object[] { 0, 0, 0, 0 });
                    }
                    catch { }
                }
            }
        }
    }

    // =========================================================================
    // Main Plugin Class
    // =========================================================================
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public class ArcadeHoePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID doubles as the Harmony id below, so UnpatchSelf in OnDestroy removes only the
        /// patches made under this id.
        /// </summary>
        public const string PluginGuid = "arcade.valheim.arcadehoe";
        public const string PluginName = "ArcadeHoe";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// These entries are static so that the patches, the controller and the overlay can read
        /// them without a plugin instance. They are null until Awake binds them.
        /// </summary>
        public static ConfigEntry<KeyCode> KeyRadiusIncrease;
        public static ConfigEntry<KeyCode> KeyRadiusDecrease;
        public static ConfigEntry<KeyCode> KeyToggleHeightLock;
        public static ConfigEntry<KeyCode> KeyResetHeight;
        public static ConfigEntry<float> DefaultRadius;
        public static ConfigEntry<bool> SmoothEdges;

        /// <summary>
        /// Set in Awake; the patches log through it, so it must be assigned before any patched
        /// method runs, which the order in Awake ensures.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }
        internal static ArcadeHoePlugin Instance { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Binding order matches the config sections, and each default appears in its own
            // description text.
            KeyRadiusIncrease = Config.Bind("Controls", "RadiusIncreaseKey", KeyCode.RightBracket, "Key to increase leveling radius (default: ']')");
            KeyRadiusDecrease = Config.Bind("Controls", "RadiusDecreaseKey", KeyCode.LeftBracket, "Key to decrease leveling radius (default: '[')");
            KeyToggleHeightLock = Config.Bind("Controls", "ToggleHeightLockKey", KeyCode.H, "Key to toggle True Flat Height Lock (default: 'H')");
            KeyResetHeight = Config.Bind("Controls", "ResetHeightKey", KeyCode.J, "Key to reset locked height to current aim height (default: 'J')");
            DefaultRadius = Config.Bind("Settings", "DefaultRadius", 6.0f, "Default leveling radius in meters");
            SmoothEdges = Config.Bind("Settings", "SmoothEdges", true, "Automatically smooth edges of leveled pads to blend into natural terrain");
            // Picks the preset closest to the configured default radius. For a preset list such as
            // 4, 6, 8 and a configured 6.5, the distances are 2.5, 0.5 and 1.5, so index 1 is
            // chosen. OrderBy is stable, so on a tie the earlier preset wins.
            ArcadeHoeController.RadiusIndex = Array.IndexOf(ArcadeHoeController.RadiusPresets, ArcadeHoeController.RadiusPresets.OrderBy(r => Mathf.Abs(r - DefaultRadius.Value)).First());

            _harmony = new Harmony(PluginGuid);
            // Applies every HarmonyPatch-attributed class in this assembly, including ObjectDB,
            // ZNetScene, item and terrain patches.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            // The overlay lives on the plugin's own GameObject, so it exists exactly as long as
            // the plugin does.
            gameObject.AddComponent<ArcadeHoeUI>();

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded successfully.");
        }

        private void Update()
        {
            // The controller has no MonoBehaviour of its own and is driven from here once per
            // frame.
            ArcadeHoeController.Update();
        }

        private void OnDestroy()
        {
            // The null check covers a plugin destroyed before Awake created the Harmony instance.
            _harmony?.UnpatchSelf();
        }
    }

    // =========================================================================
    // Terrain & Pickup Patches
    // =========================================================================
    [HarmonyPatch]
    public static class ArcadeHoeTerrainPatches
    {
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetIcon")]
        [HarmonyPrefix]
        private static bool ItemData_GetIcon_Prefix(ItemDrop.ItemData __instance, ref Sprite __result)
        {
            // The custom sprite replaces the result only when one is available. Otherwise the
            // original GetIcon runs, so a missing icon falls back to the game's.
            if (ArcadeHoeItem.IsArcadeHoe(__instance))
            {
                Sprite icon = ArcadeHoeItem.GetCustomIcon();
                if (icon != null)
                {
                    __result = icon;
                    return false;
                }
            }
            return true;
        }

        [HarmonyPatch(typeof(ItemDrop), "Pickup")]
        [HarmonyPrefix]
        private static bool ItemDrop_Pickup_Prefix(ItemDrop __instance, Humanoid character)
        {
            // Returns true to let the original Pickup run and false to skip it.
            if (__instance == null || character == null) return true;

            // If ZNetView is null or not valid, this prefab clone was dropped on the client side!
            ZNetView nview = __instance.GetComponent<ZNetView>();
            // Only drops without a valid network view take the direct path. Networked drops always
            // go through the original.
            if (nview == null || !nview.IsValid())
            {
                if (character.GetInventory() != null && __instance.m_itemData != null)
                {
                    // The local object is destroyed only after AddItem succeeds, so a refused add
                    // leaves the drop in the world and hands it to the original Pickup.
                    if (character.GetInventory().AddItem(__instance.m_itemData))
                    {
                        character.ShowPickupMessage(__instance.m_itemData, __instance.m_itemData.m_stack);
                        UnityEngine.Object.Destroy(__instance.gameObject);
                        return false; // Skip original Pickup logic
                    }
                }
            }
            return true;
        }

        [HarmonyPatch(typeof(ZSyncTransform), "Awake")]
        [HarmonyPrefix]
        private static bool ZSyncTransform_Awake_Prefix(ZSyncTransform __instance)
        {
            // This prefix applies to every ZSyncTransform in the game, not only the hoe.
            if (__instance == null) return true;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null)
            {
                // This transform does not have a ZNetView! Disable it to prevent spawning null-ZDO network objects and crashing!
                __instance.enabled = false;
                // Returning false skips Awake, and the component stays disabled, so it never runs
                // its per-frame updates.
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(Player), "GetBuildStamina")]
        [HarmonyPostfix]
        private static void Player_GetBuildStamina_Postfix(Player __instance, ref float __result)
        {
            // Reads the player's private right-hand item through the accessor. IsArcadeHoe
            // receives it even when the hand is empty.
            ItemDrop.ItemData rightItem = ReflectionExtensions.RightItemRef.Invoke(__instance);
            if (ArcadeHoeItem.IsArcadeHoe(rightItem))
            {
                __result = 0f; // Infinite Ground Hoe Stamina!
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        [HarmonyPrefix]
        private static void Player_UpdatePlacement_Prefix(Player __instance)
        {
            // Runs before each UpdatePlacement, so durability is topped up before the game checks
            // it that frame.
            ItemDrop.ItemData rightItem = ReflectionExtensions.RightItemRef.Invoke(__instance);
            if (ArcadeHoeItem.IsArcadeHoe(rightItem) && rightItem != null)
            {
                // Force maximum durability at all times. This completely bypasses
                // Valheim's native "Tool doesn't have enough durability for levelling" error
                // when clicking or pressing L, allowing the player to level indefinitely!
                rightItem.m_durability = rightItem.GetMaxDurability();
            }
        }

        // Helper to override CircleProjector radius to match our custom leveling circle
        public static void ApplyRadiusToCircleProjectors(GameObject root, float targetRadius)
        {
            // Resizes every CircleProjector under root, inactive ones included, to targetRadius.
            if (root == null) return;
            CircleProjector[] projectors = root.GetComponentsInChildren<CircleProjector>(true);
            foreach (CircleProjector proj in projectors)
            {
                if (proj == null) continue;
                // Only update projectors whose radius differs from the target radius
                if (Mathf.Abs(proj.m_radius - targetRadius) > 0.05f)
                {
                    proj.m_radius = targetRadius;
                    // Segment count grows with the radius but never drops below 32. A radius of 4
                    // gives 24, raised to 32, while a radius of 10 gives 60.
                    proj.m_nrOfSegments = Mathf.Max(32, (int)(targetRadius * 6));
                    try
                    {
                        // CreateSegments is private, so it is found by reflection on every resize.
                        // If it is not found or throws, the new radius is kept without rebuilt
                        // segments.
                        var method = typeof(CircleProjector).GetMethod("CreateSegments", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                        method?.Invoke(proj, null);
                    }
                    catch {}
                }
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        private static void Player_UpdatePlacementGhost_Postfix(Player __instance, bool flashGuardStone)
        {
            // Runs after the game has positioned the ghost and marker this frame, so the overrides
            // below win for the frame.
            if (!ArcadeHoeController.IsHoldingArcadeHoe()) return;

            float targetRadius = ArcadeHoeController.CurrentRadius;

            GameObject ghost = ReflectionExtensions.PlacementGhostRef.Invoke(__instance);
            if (ghost != null)
            {
                // With the lock on, only Y is replaced, so the ghost still follows the aim point
                // horizontally.
                if (ArcadeHoeController.IsHeightLocked)
                {
                    Vector3 pos = ghost.transform.position;
                    pos.y = ArcadeHoeController.LockedHeight;
                    ghost.transform.position = pos;
                }
                ApplyRadiusToCircleProjectors(ghost, targetRadius);
            }

            GameObject marker = ReflectionExtensions.PlacementMarkerRef.Invoke(__instance);
            if (marker != null)
            {
                if (ArcadeHoeController.IsHeightLocked)
                {
                    Vector3 pos = marker.transform.position;
                    pos.y = ArcadeHoeController.LockedHeight;
                    marker.transform.position = pos;
                }
                // The marker gets the same height and radius as the ghost so both circles match.
                ApplyRadiusToCircleProjectors(marker, targetRadius);
            }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPrefix]
        private static void Player_PlacePiece_Prefix(Player __instance, Piece piece, ref Vector3 pos, Quaternion rot, bool doAttack, bool cheated)
        {
            // pos is passed by reference, so the locked Y reaches the original PlacePiece and the
            // terrain operation it creates.
            if (!ArcadeHoeController.IsHoldingArcadeHoe()) return;

            // Force flat height lock on the projection position before terrain command is placed on the network!
            GameObject ghost = ReflectionExtensions.PlacementGhostRef.Invoke(__instance);
            if (ArcadeHoeController.IsHeightLocked)
            {
                // The ghost is moved too, so anything the original reads from the ghost sees the
                // same height as pos.
                pos.y = ArcadeHoeController.LockedHeight;
                if (ghost != null)
                {
                    Vector3 gPos = ghost.transform.position;
                    gPos.y = ArcadeHoeController.LockedHeight;
                    ghost.transform.position = gPos;
                }
            }
        }

        [HarmonyPatch(typeof(TerrainOp), "Awake")]
        [HarmonyPrefix]
        private static void TerrainOp_Awake_Prefix(TerrainOp __instance)
        {
            // Runs before TerrainOp.Awake, so the changed settings and position are in place
            // before the operation applies.
            if (!ArcadeHoeController.IsHoldingArcadeHoe()) return;

            float targetRadius = ArcadeHoeController.CurrentRadius;

            // Only one shape branch runs. Level wins over smooth, and smooth over raise, while
            // paint is handled separately below.
            if (__instance.m_settings.m_level)
            {
                __instance.m_settings.m_levelRadius = targetRadius;
                if (ArcadeHoePlugin.SmoothEdges.Value)
                {
                    __instance.m_settings.m_smooth = true;
                    // The smoothing band reaches past the leveled area. A 6 m radius levels 6 m
                    // and smooths out to 8.1 m with power 2.
                    __instance.m_settings.m_smoothRadius = targetRadius * 1.35f;
                    __instance.m_settings.m_smoothPower = 2.0f;
                }
            }
            else if (__instance.m_settings.m_smooth)
            {
                // Smooth-only operations use a wider band. A 6 m radius gives 8.4 m with power
                // 2.5.
                __instance.m_settings.m_smoothRadius = targetRadius * 1.4f;
                __instance.m_settings.m_smoothPower = 2.5f;
            }
            else if (__instance.m_settings.m_raise)
            {
                // Raise is resized only when the operation neither levels nor smooths.
                __instance.m_settings.m_raiseRadius = targetRadius;
            }

            if (__instance.m_settings.m_paintCleared)
            {
                // Paint clearing follows the radius whichever shape branch ran.
                __instance.m_settings.m_paintRadius = targetRadius;
            }

            // If in height lock mode, strictly set the origin Y position of the TerrainOp to the LockedHeight!
            // This makes Valheim's vertex reach `y = max(y, originY - maxDepth)` check a completely deterministic,
            // un-jittered, constant value, ensuring every single pixel is modified uniformly to a perfect flat pad.
            if (ArcadeHoeController.IsHeightLocked)
            {
                Vector3 pos = __instance.transform.position;
                pos.y = ArcadeHoeController.LockedHeight;
                __instance.transform.position = pos;
            }
        }

        [HarmonyPatch(typeof(TerrainModifier), "Awake")]
        [HarmonyPrefix]
        private static void TerrainModifier_Awake_Prefix(TerrainModifier __instance)
        {
            // Mirrors the TerrainOp prefix for TerrainModifier, which has no raise branch, using
            // the same radius factors.
            if (!ArcadeHoeController.IsHoldingArcadeHoe()) return;

            float targetRadius = ArcadeHoeController.CurrentRadius;

            if (__instance.m_level)
            {
                __instance.m_levelRadius = targetRadius;
                if (ArcadeHoePlugin.SmoothEdges.Value)
                {
                    __instance.m_smooth = true;
                    __instance.m_smoothRadius = targetRadius * 1.35f;
                    __instance.m_smoothPower = 2.0f;
                }
            }
            else if (__instance.m_smooth)
            {
                __instance.m_smoothRadius = targetRadius * 1.4f;
                __instance.m_smoothPower = 2.5f;
            }

            if (__instance.m_paintCleared)
            {
                __instance.m_paintRadius = targetRadius;
            }

            // If in height lock mode, strictly set the origin Y position of the TerrainModifier to the LockedHeight!
            if (ArcadeHoeController.IsHeightLocked)
            {
                // Only Y is replaced, so the modifier stays centered where it was placed.
                Vector3 pos = __instance.transform.position;
                pos.y = ArcadeHoeController.LockedHeight;
                __instance.transform.position = pos;
            }
        }

        [HarmonyPatch(typeof(Heightmap), "AtMaxWorldLevelDepth")]
        [HarmonyPrefix]
        private static bool Heightmap_AtMaxWorldLevelDepth_Prefix(ref bool __result)
        {
            // While the hoe is held the depth check always reports false and the original never
            // runs. Otherwise the original decides.
            if (ArcadeHoeController.IsHoldingArcadeHoe())
            {
                __result = false; // Never stop leveling due to world min-level limits!
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(Heightmap), "AtMaxLevelDepth")]
        [HarmonyPrefix]
        private static bool Heightmap_AtMaxLevelDepth_Prefix(ref bool __result)
        {
            if (ArcadeHoeController.IsHoldingArcadeHoe())
            {
                __result = false; // Never stop leveling due to structural limits!
                return false;
            }
            return true;
        }

        // Intercept and rewrite the vanilla TerrainComp.LevelTerrain completely, clamping level deltas to +/-50!
        [HarmonyPatch(typeof(TerrainComp), "LevelTerrain")]
        [HarmonyPrefix]
        private static bool TerrainComp_LevelTerrain_Prefix(TerrainComp __instance, Vector3 worldPos, float radius, bool square)
        {
            // Without the hoe the original LevelTerrain runs. With it, this loop replaces it and
            // returns false.
            if (!ArcadeHoeController.IsHoldingArcadeHoe()) return true;

            try
            {
                Heightmap hm = ReflectionExtensions.HMapRef.Invoke(__instance);
                if (hm == null) return true;

                // Converts the target to a vertex index and the radius to vertex units. With
                // radius 6 and m_scale 1, vertexRadius is 6 and reach is 6, so a 13 by 13 block
                // around the center is visited, and unless square is set only vertices within
                // distance 6 are changed.
                hm.WorldToVertex(worldPos, out int centerX, out int centerY);
                // The target height is taken relative to this component's position, so it is
                // compared with heightmap heights in the same local frame.
                Vector3 localPos = worldPos - __instance.transform.position;
                float vertexRadius = radius / hm.m_scale;
                int vertexReach = Mathf.CeilToInt(vertexRadius);
                
                // The stored width counts cells, and a side has one more vertex than cells, so the
                // arrays are tcWidth by tcWidth.
                int tcWidth = ReflectionExtensions.TCWidthRef.Invoke(__instance) + 1;

                Vector2 center = new Vector2(centerX, centerY);
                float[] smoothDelta = ReflectionExtensions.SmoothDeltaRef.Invoke(__instance);
                float[] levelDelta = ReflectionExtensions.LevelDeltaRef.Invoke(__instance);
                bool[] modifiedHeight = ReflectionExtensions.ModifiedHeightRef.Invoke(__instance);

                for (int i = centerY - vertexReach; i <= centerY + vertexReach; i++)
                {
                    for (int j = centerX - vertexReach; j <= centerX + vertexReach; j++)
                    {
                        if (square || Vector2.Distance(center, new Vector2(j, i)) <= vertexRadius)
                        {
                            // Vertices outside the grid are skipped, so a circle overhanging the
                            // edge changes only the part inside.
                            if (j >= 0 && i >= 0 && j < tcWidth && i < tcWidth)
                            {
                                float height = hm.GetHeight(j, i);
                                // toMove is how far the vertex must move to reach the target. A
                                // vertex at 3 with a target of 1 gives -2.
                                float toMove = localPos.y - height;

                                // Arrays are row-major with i as the row, so index is row times
                                // row length plus column.
                                int index = i * tcWidth + j;
                                if (smoothDelta != null && index < smoothDelta.Length)
                                {
                                    // Pending smoothing is folded into the move and cleared, so
                                    // leveling overrides earlier smoothing. With -2 and a smooth
                                    // delta of 0.5, toMove becomes -1.5.
                                    toMove += smoothDelta[index];
                                    smoothDelta[index] = 0f;
                                }

                                if (levelDelta != null && index < levelDelta.Length)
                                {
                                    levelDelta[index] += toMove;
                                    // The accumulated delta is kept within ±50. An existing -49
                                    // plus a move of -3 gives -52, stored as -50.
                                    levelDelta[index] = Mathf.Clamp(levelDelta[index], -50f, 50f);
                                }

                                if (modifiedHeight != null && index < modifiedHeight.Length)
                                {
                                    // Marks the vertex as changed so it is treated as modified
                                    // terrain afterwards.
                                    modifiedHeight[index] = true;
                                }
                            }
                        }
                    }
                }
                return false; // Skip original
            }
            catch (Exception ex)
            {
                ArcadeHoePlugin.Log.LogError($"Error in custom TerrainComp.LevelTerrain: {ex}");
                // Any error is logged and the original LevelTerrain runs instead.
                return true;
            }
        }

        // Intercept and completely replace TerrainComp.ApplyToHeightmap to commit the leveled and smoothed heights
        // directly into heightmap vertices.
        [HarmonyPatch(typeof(TerrainComp), "ApplyToHeightmap")]
        [HarmonyPrefix]
        private static bool TerrainComp_ApplyToHeightmap_Prefix(
            TerrainComp __instance,
            Texture2D clearedMask,
            List<float> heights,
            float[] baseHeights,
            float[] levelOnlyHeights,
            Heightmap hm)
        {
            // Replaces ApplyToHeightmap for every TerrainComp, whether or not the hoe is held. An
            // uninitialized component writes nothing at all. heights, baseHeights and
            // levelOnlyHeights are indexed up to tcWidth squared, so they must hold at least that
            // many entries.
            if (!ReflectionExtensions.TCInitializedRef.Invoke(__instance)) return false;

            int tcWidth = ReflectionExtensions.TCWidthRef.Invoke(__instance) + 1;
            float[] levelDelta = ReflectionExtensions.LevelDeltaRef.Invoke(__instance);
            float[] smoothDelta = ReflectionExtensions.SmoothDeltaRef.Invoke(__instance);

            for (int x = 0; x < tcWidth; x++)
            {
                for (int y = 0; y < tcWidth; y++)
                {
                    // The same flat index is used to read the delta arrays and to write the height
                    // outputs, so all of them share one layout.
                    int index = x * tcWidth + y;
                    float ld = (levelDelta != null && index < levelDelta.Length) ? levelDelta[index] : 0f;
                    float sd = (smoothDelta != null && index < smoothDelta.Length) ? smoothDelta[index] : 0f;

                    // Vertices with no delta keep whatever value heights and levelOnlyHeights already
                    // hold. The others become base + level + smooth, and base + level for the
                    // level-only output, kept within 50 of the base.
                    if (ld != 0f || sd != 0f)
                    {
                        float baseH = baseHeights[index];
                        // A vertex with base 10, level delta -3 and smooth delta 0.5 becomes 7.5.
                        // With a level delta of 60 the sum is 70, clamped to 60.
                        float newHeight = baseH + ld + sd;
                        // Clamp height change relative to base height
                        newHeight = Mathf.Clamp(newHeight, baseH - 50f, baseH + 50f);
                        heights[index] = newHeight;
                        // The level-only output leaves out smoothing. For the first example it
                        // becomes 7, clamped the same way.
                        if (levelOnlyHeights != null) levelOnlyHeights[index] = Mathf.Clamp(baseH + ld, baseH - 50f, baseH + 50f);
                    }
                }
            }

            // Apply paint cleared mask
            bool[] modifiedPaint = ReflectionExtensions.ModifiedPaintRef.Invoke(__instance);
            // Paint is copied only for vertices flagged in modifiedPaint and only when the mask,
            // flags and colors are all present.
            Color[] paintMask = ReflectionExtensions.PaintMaskRef.Invoke(__instance);

            if (clearedMask != null && modifiedPaint != null && paintMask != null)
            {
                for (int x = 0; x < tcWidth; x++)
                {
                    for (int y = 0; y < tcWidth; y++)
                    {
                        int index = x * tcWidth + y;
                        if (index < modifiedPaint.Length && modifiedPaint[index])
                        {
                            if (index < paintMask.Length)
                            {
                                // SetPixel takes column then row, so the pixel at column y, row x
                                // gets the color stored at index x * tcWidth + y.
                                clearedMask.SetPixel(y, x, paintMask[index]);
                            }
                        }
                    }
                }
            }

            return false; // Skip original ApplyToHeightmap
        }
    }

    // =========================================================================
    // Screen-Space GUI Overlay Panel
    // =========================================================================
    public class ArcadeHoeUI : MonoBehaviour
    {
        /// <summary>
        /// The texture and font are static, so they are built once and shared by every instance of
        /// the overlay.
        /// </summary>
        private static Texture2D _panelTex;
        private static Font _valheimFont;

        private GUIStyle _boxStyle;
        private GUIStyle _titleStyle;
        private GUIStyle _statusLabelStyle;
        private GUIStyle _statusValStyle;
        private GUIStyle _tooltipHeaderStyle;
        private GUIStyle _tooltipItemStyle;

        private void OnGUI()
        {
            // The panel is drawn only while the hoe is held and a local player exists. OnGUI can
            // run several times per frame, so the checks repeat each call.
            if (!ArcadeHoeController.IsHoldingArcadeHoe()) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Resources must exist before styles are built, because the box style takes the panel
            // texture as its background.
            EnsureResources();
            InitStyles();

            float panelWidth = 340f;
            float panelHeight = 215f;

            // Anchors the panel to the bottom-right corner. On a 1920 by 1080 screen it starts at
            // x 1560 and y 745.
            float x = Screen.width - panelWidth - 20f;
            float y = Screen.height - panelHeight - 120f;

            GUILayout.BeginArea(new Rect(x, y, panelWidth, panelHeight), _boxStyle);

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label("◆ ARCADE RUNIC LEVELER ◆", _titleStyle);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Radius:", _statusLabelStyle, GUILayout.Width(75f));
            // The radius is shown with one decimal, so 6 reads as 6.0m.
            GUILayout.Label($"<color=#00ffff><b>{ArcadeHoeController.CurrentRadius:F1}m</b></color>", _statusValStyle);
            // Hotkey labels are fixed text and do not follow keys rebound in the config.
            GUILayout.Label("<color=#e2b24b>[ - ] / [ + ]</color>", _statusLabelStyle, GUILayout.Width(80f));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Elevation:", _statusLabelStyle, GUILayout.Width(75f));
            if (ArcadeHoeController.IsHeightLocked)
            {
                // The locked value shown is the same LockedHeight the patches write into
                // positions.
                GUILayout.Label($"<color=#57f287><b>LOCKED ({ArcadeHoeController.LockedHeight:F1}m)</b></color>", _statusValStyle);
            }
            else
            {
                GUILayout.Label("<color=#aaaaaa>FOLLOW FEET</color>", _statusValStyle);
            }
            GUILayout.Label("<color=#e2b24b>[ H ]</color>", _statusLabelStyle, GUILayout.Width(80f));
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            GUILayout.Label("<color=#e2b24b><b>Controls & Hotkeys:</b></color>", _tooltipHeaderStyle);
            GUILayout.Label("• <color=#e2b24b>[ - ] / [ + ]</color> Change Radius (or Shift/Alt + Scroll)", _tooltipItemStyle);
            GUILayout.Label("• <color=#e2b24b>[ H ]</color> Freeze Elevation (Height Lock)", _tooltipItemStyle);
            GUILayout.Label("• <color=#e2b24b>[ J ]</color> Lock Elevation to Aim Point", _tooltipItemStyle);
            GUILayout.Label("• <color=#e2b24b>[ L-Click ]</color> Deep True Flat Leveling", _tooltipItemStyle);
            GUILayout.Label("• <color=#e2b24b>[ R-Click ]</color> Open Hoe Menu (Raise, Pave)", _tooltipItemStyle);

            GUILayout.EndArea();
        }

        /// <summary>
        /// Builds the 64 by 64 frame texture once: the outer two pixels are the light frame, the
        /// next ring is dark wood, and the rest is the dark interior.
        /// </summary>
        private void EnsureResources()
        {
            if (_panelTex == null)
            {
                int w = 64;
                int h = 64;
                _panelTex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                
                // Valheim wood frame colors
                Color woodFrame = new Color(0.85f, 0.68f, 0.32f, 1.0f);
                Color darkWood = new Color(0.48f, 0.38f, 0.18f, 0.9f);
                // Dark charcoal interior
                Color charcoalInner = new Color(0.08f, 0.10f, 0.12f, 0.93f);

                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        // Rows and columns 0, 1, 62 and 63 form the outer frame. The ring at 2 and
                        // 61 is caught by the next test.
                        if (x < 2 || x >= w - 2 || y < 2 || y >= h - 2)
                        {
                            _panelTex.SetPixel(x, y, woodFrame);
                        }
                        else if (x == 2 || x == w - 3 || y == 2 || y == h - 3)
                        {
                            _panelTex.SetPixel(x, y, darkWood);
                        }
                        else
                        {
                            _panelTex.SetPixel(x, y, charcoalInner);
                        }
                    }
                }
                // Apply uploads the pixels set above, so the texture shows them when drawn.
                _panelTex.Apply();
            }

            if (_valheimFont == null)
            {
                // Takes the first loaded font whose name contains Averia, then one containing
                // Norse. If neither is found the field stays null and the search repeats on the
                // next call.
                Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
                if (fonts != null && fonts.Length > 0)
                {
                    _valheimFont = fonts.FirstOrDefault(f => f != null && f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (_valheimFont == null)
                    {
                        _valheimFont = fonts.FirstOrDefault(f => f != null && f.name.IndexOf("Norse", StringComparison.OrdinalIgnoreCase) >= 0);
                    }
                }
            }
        }

        /// <summary>
        /// Styles are built once, and the _boxStyle check gates all six. GUI.skin is only available
        /// inside OnGUI, which is why this runs from there. Each style takes the font as it is when
        /// the styles are first built.
        /// </summary>
        private void InitStyles()
        {
            if (_boxStyle == null)
            {
                // The padding keeps the text clear of the drawn frame.
                _boxStyle = new GUIStyle(GUI.skin.box)
                {
                    normal = { background = _panelTex },
                    padding = new RectOffset(12, 12, 8, 8)
                };

                _titleStyle = new GUIStyle(GUI.skin.label)
                {
                    font = _valheimFont,
                    fontStyle = FontStyle.Bold,
                    fontSize = 13,
                    richText = true,
                    normal = { textColor = new Color(0.96f, 0.78f, 0.35f) }
                };

                _statusLabelStyle = new GUIStyle(GUI.skin.label)
                {
                    font = _valheimFont,
                    fontSize = 11,
                    richText = true,
                    normal = { textColor = new Color(0.8f, 0.8f, 0.8f) }
                };

                _statusValStyle = new GUIStyle(GUI.skin.label)
                {
                    font = _valheimFont,
                    fontSize = 11,
                    richText = true,
                    normal = { textColor = Color.white }
                };

                _tooltipHeaderStyle = new GUIStyle(GUI.skin.label)
                {
                    font = _valheimFont,
                    fontSize = 10,
                    richText = true,
                    normal = { textColor = new Color(0.9f, 0.75f, 0.35f) }
                };

                // The thin margins and zero padding keep the hotkey lines close enough to fit the
                // panel's fixed 215 px height.
                _tooltipItemStyle = new GUIStyle(GUI.skin.label)
                {
                    font = _valheimFont,
                    fontSize = 10,
                    richText = true,
                    normal = { textColor = new Color(0.85f, 0.85f, 0.85f) },
                    margin = new RectOffset(0, 0, 1, 1),
                    padding = new RectOffset(0, 0, 0, 0)
                };
            }
        }
    }
}
