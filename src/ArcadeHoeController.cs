/*
 * Reads the player's key and wheel input once per frame while the local player holds the arcade
 * hoe. Presses step RadiusIndex through the fixed RadiusPresets table, and two other keys set
 * IsHeightLocked and record LockedHeight. These static fields are shared state, and CurrentRadius
 * reads from them. After each real radius change, the new radius is applied to the placement ghost
 * and marker at once. Each action reports its result through ShowStatus. Update must run every
 * frame, because GetKeyDown only reports a key in the frame it was pressed.
 */
using UnityEngine;
using HarmonyLib;

namespace ArcadeHoe
{
    public static class ArcadeHoeController
    {
        // Preset radius options
        public static readonly float[] RadiusPresets = { 2.5f, 4f, 6f, 8f, 12f, 16f, 20f, 25f };
        /// <summary>
        /// Starts on the preset nearest the DefaultRadius setting (6m, the third, by default); must
        /// stay within 0..RadiusPresets.Length-1 for the bounds checks in Update.
        /// </summary>
        public static int RadiusIndex = 2; 
        
        // Terrain height/flatten mode state tracking
        public static bool IsHeightLocked = false;
        /// <summary>
        /// Only meaningful while IsHeightLocked is true; turning the lock off leaves the last
        /// captured value in place.
        /// </summary>
        public static float LockedHeight = 0f;

        /// <summary>
        /// The clamp keeps the lookup in range if RadiusIndex is set from outside Update: index 9
        /// reads 25 and index -1 reads 2.5.
        /// </summary>
        public static float CurrentRadius => RadiusPresets[Mathf.Clamp(RadiusIndex, 0, RadiusPresets.Length - 1)];

        public static bool IsHoldingArcadeHoe()
        {
            var player = Player.m_localPlayer;
            if (player == null) return false;

            // The right-hand item is handed straight to IsArcadeHoe, which decides whether it
            // counts as the hoe.
            var rightItem = ReflectionExtensions.RightItemRef(player);
            return ArcadeHoeItem.IsArcadeHoe(rightItem);
        }

        public static void Update()
        {
            var player = Player.m_localPlayer;
            // Without the hoe in hand no input is read, so the same keys and Alt or Shift
            // scrolling are left alone.
            if (player == null || !IsHoldingArcadeHoe()) return;

            // Radius increase keys: the configured one, Equals, Plus, KeypadPlus and RightBracket
            bool upKey = Input.GetKeyDown(ArcadeHoePlugin.KeyRadiusIncrease.Value) ||
                         Input.GetKeyDown(KeyCode.Equals) || 
                         Input.GetKeyDown(KeyCode.Plus) || 
                         Input.GetKeyDown(KeyCode.KeypadPlus) || 
                         Input.GetKeyDown(KeyCode.RightBracket);
            // Scrolling only counts while Alt or Shift is held, and deltas within 0.1 of zero are
            // ignored.
            bool modifierForScroll = (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            bool scrollUp = modifierForScroll && Input.mouseScrollDelta.y > 0.1f;

            if (upKey || scrollUp)
            {
                // At the last index (25m) the index stays put and only "(MAX)" is shown; visuals
                // are not refreshed, since the radius did not change.
                if (RadiusIndex < RadiusPresets.Length - 1)
                {
                    // For example, index 2 (6m) becomes 3 and shows "Radius: 8.0m".
                    RadiusIndex++;
                    ShowStatus($"Radius: {CurrentRadius:F1}m");
                    UpdatePlacementVisuals(player);
                }
                else
                {
                    ShowStatus($"Radius: {CurrentRadius:F1}m (MAX)");
                }
            }

            // Radius decrease keys: the configured one, Minus, KeypadMinus and LeftBracket
            bool downKey = Input.GetKeyDown(ArcadeHoePlugin.KeyRadiusDecrease.Value) || 
                           Input.GetKeyDown(KeyCode.Minus) || 
                           Input.GetKeyDown(KeyCode.KeypadMinus) || 
                           Input.GetKeyDown(KeyCode.LeftBracket);
            bool scrollDown = modifierForScroll && Input.mouseScrollDelta.y < -0.1f;

            // If up and down both fire in one frame, both branches run and the index ends where it
            // started.
            if (downKey || scrollDown)
            {
                if (RadiusIndex > 0)
                {
                    RadiusIndex--;
                    ShowStatus($"Radius: {CurrentRadius:F1}m");
                    UpdatePlacementVisuals(player);
                }
                else
                {
                    ShowStatus($"Radius: {CurrentRadius:F1}m (MIN)");
                }
            }

            // Toggle Height Lock vs Terrain Following Mode
            if (Input.GetKeyDown(ArcadeHoePlugin.KeyToggleHeightLock.Value))
            {
                IsHeightLocked = !IsHeightLocked;
                if (IsHeightLocked)
                {
                    // The height is captured at the moment the lock turns on, from the ghost, the
                    // marker or the player.
                    LockedHeight = GetCurrentAimHeight(player);
                    ShowStatus($"Height Lock: ON ({LockedHeight:F1}m)");
                }
                else
                {
                    ShowStatus("Height Lock: OFF (Following Player Feet / Terrain)");
                }
            }

            // Reset action: lock to the current aim height
            if (Input.GetKeyDown(ArcadeHoePlugin.KeyResetHeight.Value))
            {
                // Unlike the toggle, this always ends locked and re-captures the height even when
                // a lock is already on.
                LockedHeight = GetCurrentAimHeight(player);
                IsHeightLocked = true;
                ShowStatus($"Height updated & locked to {LockedHeight:F1}m");
            }
        }

        // Update ghost and marker visuals immediately upon radius changes
        public static void UpdatePlacementVisuals(Player player)
        {
            if (player == null) return;

            // Update placement ghost
            var ghost = ReflectionExtensions.PlacementGhostRef(player);
            if (ghost != null)
            {
                // The ghost and marker are updated separately, so whichever of them exists gets
                // the new radius.
                ArcadeHoeTerrainPatches.ApplyRadiusToCircleProjectors(ghost, CurrentRadius);
            }

            // Update placement marker
            var marker = ReflectionExtensions.PlacementMarkerRef(player);
            if (marker != null)
            {
                ArcadeHoeTerrainPatches.ApplyRadiusToCircleProjectors(marker, CurrentRadius);
            }
        }

        // Height of the placement ghost, else the marker, else the player
        private static float GetCurrentAimHeight(Player player)
        {
            var ghost = ReflectionExtensions.PlacementGhostRef(player);
            if (ghost != null)
            {
                // Only the world Y coordinate is used; the horizontal position does not matter
                // here.
                return ghost.transform.position.y;
            }
            var marker = ReflectionExtensions.PlacementMarkerRef(player);
            if (marker != null)
            {
                return marker.transform.position.y;
            }
            return player.transform.position.y;
        }

        public static void ShowStatus(string msg)
        {
            // While there is no HUD instance, the message is dropped without error.
            if (MessageHud.instance != null)
            {
                // The msg text is prefixed with a tag coloured by rich-text markup and shown in
                // the top-left message area.
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, $"<color=#00ffff>[Arcade Leveler]</color> {msg}", 0, null, false, true);
            }
        }
    }
}
