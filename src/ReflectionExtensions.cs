/*
 * Builds Harmony field refs to non-public game fields once, when the class is first used, each
 * found by owner type, field type and name. Calling one with an instance yields a ref to that
 * instance's field, so it can be read or assigned, as Host does with RightItemRef(player) = item.
 */
using HarmonyLib;
using UnityEngine;

namespace ArcadeHoe
{
    /// <summary>
    /// Ref-returning accessors for the game's non-public fields, so a caller can read and assign them.
    /// </summary>
    public static class ReflectionExtensions
    {
        public static readonly AccessTools.FieldRef<Player, ItemDrop.ItemData> RightItemRef = AccessTools.FieldRefAccess<Player, ItemDrop.ItemData>("m_rightItem");
        public static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhostRef = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        public static readonly AccessTools.FieldRef<Player, GameObject> PlacementMarkerRef = AccessTools.FieldRefAccess<Player, GameObject>("m_placementMarkerInstance");
        /// <summary>
        /// ItemDrop and ItemStand each have their own m_nview, hence two refs to a field of the
        /// same name.
        /// </summary>
        public static readonly AccessTools.FieldRef<ItemDrop, ZNetView> ItemDropNViewRef = AccessTools.FieldRefAccess<ItemDrop, ZNetView>("m_nview");
        public static readonly AccessTools.FieldRef<ItemStand, ZNetView> ItemStandNViewRef = AccessTools.FieldRefAccess<ItemStand, ZNetView>("m_nview");
        /// <summary>
        /// The TerrainComp refs reach its heightmap, width, ready flag and its level, smooth,
        /// modified and paint arrays.
        /// </summary>
        public static readonly AccessTools.FieldRef<TerrainComp, Heightmap> HMapRef = AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
        public static readonly AccessTools.FieldRef<TerrainComp, int> TCWidthRef = AccessTools.FieldRefAccess<TerrainComp, int>("m_width");
        public static readonly AccessTools.FieldRef<TerrainComp, bool> TCInitializedRef = AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");
        public static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDeltaRef = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
        public static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDeltaRef = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
        public static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedHeightRef = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");
        public static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedPaintRef = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");
        public static readonly AccessTools.FieldRef<TerrainComp, Color[]> PaintMaskRef = AccessTools.FieldRefAccess<TerrainComp, Color[]>("m_paintMask");
    }
}
