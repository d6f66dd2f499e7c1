/*
 * Checks how holding the tool changes terrain work. While a height lock is on, the ghost, the
 * marker and newly placed pieces are pinned to the locked height. TerrainOp and TerrainModifier
 * objects get the tool's radius, smoothing, paint radius and locked height as they wake. Leveling
 * rewrites the shared ground's height grid inside the circle. Lock sets the controller's static
 * lock directly instead of pressing H or J.
 */
using System;
using System.Linq;
using ArcadeHoe.Example;
using UnityEngine;
using Xunit;

namespace ArcadeHoe.Tests
{
    [Collection("Game")]
    public class TerrainTests : GameTest
    {
        public TerrainTests(Game game) : base(game) { }

        private static void Lock(float height)
        {
            ArcadeHoeController.IsHeightLocked = true;
            ArcadeHoeController.LockedHeight = height;
        }

        [Fact]
        public void WhileLockedTheGhostAndMarkerArePinnedAndPiecesArePlacedAtTheLockedHeight()
        {
            Lock(4.5f);
            _game.Host.Aim(-3f, -9f);
            _game.Frame("");
            // After one frame, both the ghost and the marker sit at the locked 4.5 no matter where
            // the aim points.
            Assert.Equal(4.5f, _game.Host.Ghost.transform.position.y);
            Assert.Equal(4.5f, _game.Host.Marker.transform.position.y);

            var stake = new GameObject("stake");
            stake.SetActive(false);
            // The piece is asked for y 9 but is placed at 4.5. Last() picks the newest Piece.
            _game.Host.Player.PlacePiece(stake.AddComponent<Piece>(), new Vector3(1f, 9f, 1f), Quaternion.identity, true, false);
            Assert.Equal(4.5f, Resources.FindObjectsOfTypeAll<Piece>().Last().transform.position.y);
        }

        // An operation off the terrain, woken once its settings are made.
        private static T Op<T>(Action<T> settings) where T : MonoBehaviour, new()
        {
            // The object is kept inactive so that AddComponent does not wake the component before
            // its settings are made. The far-off position with y 3 lets an untouched operation be
            // recognised by its height.
            var go = new GameObject("op");
            go.SetActive(false);
            go.transform.position = new Vector3(1000f, 3f, 1000f);
            T op = go.AddComponent<T>();
            settings(op);
            go.SetActive(true);
            return op;
        }

        [Fact]
        public void TerrainOpsAndModifiersTakeTheRadiusAndTheLockedHeightOnlyWhileTheToolIsHeld()
        {
            Lock(7f);
            // With a 6 m radius and a lock at 7, leveling gets level radius 6 and paint radius 6.
            // Smoothing is switched on with radius 6 × 1.35 = 8.1 and power 2, and the object is
            // moved to y 7.
            TerrainOp level = Op<TerrainOp>(o => o.m_settings.m_level = o.m_settings.m_paintCleared = true);
            TerrainOp.Settings s = level.m_settings;
            Assert.Equal((6f, true, 6f * 1.35f, 2f, 6f, 7f), (s.m_levelRadius, s.m_smooth, s.m_smoothRadius, s.m_smoothPower, s.m_paintRadius, level.transform.position.y));
            // A smooth-only operation gets radius 6 × 1.4 = 8.4 and power 2.5 instead.
            s = Op<TerrainOp>(o => o.m_settings.m_smooth = true).m_settings;
            Assert.Equal((6f * 1.4f, 2.5f), (s.m_smoothRadius, s.m_smoothPower));
            Assert.Equal(6f, Op<TerrainOp>(o => o.m_settings.m_raise = true).m_settings.m_raiseRadius);

            TerrainModifier m = Op<TerrainModifier>(o => o.m_level = o.m_paintCleared = true);
            Assert.Equal((6f, true, 6f * 1.35f, 2f, 6f, 7f), (m.m_levelRadius, m.m_smooth, m.m_smoothRadius, m.m_smoothPower, m.m_paintRadius, m.transform.position.y));
            m = Op<TerrainModifier>(o => o.m_smooth = true);
            Assert.Equal((6f * 1.4f, 2.5f), (m.m_smoothRadius, m.m_smoothPower));

            // With SmoothEdges off, leveling no longer turns smoothing on.
            ArcadeHoePlugin.SmoothEdges.Value = false;
            Assert.False(Op<TerrainOp>(o => o.m_settings.m_level = true).m_settings.m_smooth);
            // With the tool out of hand, the stock level radius of 2 and the starting y of 3 are
            // kept.
            ReflectionExtensions.RightItemRef(_game.Host.Player) = null;
            TerrainOp untouched = Op<TerrainOp>(o => o.m_settings.m_level = true);
            Assert.Equal((2f, 3f), (untouched.m_settings.m_levelRadius, untouched.transform.position.y));
        }

        [Fact]
        public void LevelingFlattensTheCircleFoldsInSmoothingKeepsTheDeltaWithin50AndDigsPastTheDepthLimits()
        {
            Host host = _game.Host;
            TerrainComp terrain = host.Ground.GetComponent<TerrainComp>();
            // Each row holds m_width + 1 vertices, so the vertex at (cx, cz) has index cz × width
            // + cx.
            int width = host.Ground.m_width + 1;
            // Index 1 is 4 m, so the vertices within a distance of 4 from the centre vertex are
            // levelled and the others are left as they were.
            ArcadeHoeController.RadiusIndex = 1;
            host.Aim(-20f, -20f);
            host.Ground.WorldToVertex(host.Ghost.transform.position, out int cx, out int cz);
            int centre = cz * width + cx;
            // A smooth stroke already in the heights, waiting to be folded in.
            ReflectionExtensions.SmoothDeltaRef(terrain)[centre] = 3f;
            // The heights are raised by the same 3 as the smooth delta, so the two agree before
            // leveling.
            host.Ground.m_heights[centre] += 3f;
            float[] before = host.Ground.m_heights.ToArray();

            Lock(1.25f);
            _game.Frame("level");
            for (int z = cz - 6; z <= cz + 6; z++)
            {
                for (int x = cx - 6; x <= cx + 6; x++)
                {
                    bool inside = Math.Sqrt((x - cx) * (x - cx) + (z - cz) * (z - cz)) <= 4;
                    Assert.Equal(inside ? 1.25f : before[z * width + x], host.Ground.m_heights[z * width + x], 4);
                }
            }
            // The level-only height at the centre is also 1.25, so the earlier smooth stroke of 3
            // is not left on top of the level.
            Assert.Equal(1.25f, host.Ground.m_levelOnlyHeights[centre], 4);

            // A lock at 80 asks for more than the limit, and the stored level delta at the centre
            // stops at 50.
            Lock(80f);
            _game.Frame("level");
            Assert.Equal(50f, ReflectionExtensions.LevelDeltaRef(terrain)[centre]);

            // Dug past both depths at which the game stops leveling, then deeper still.
            Lock(-12f);
            _game.Frame("level");
            // A second, deeper pass still lands exactly on -14 at the centre.
            Lock(-14f);
            _game.Frame("level");
            Assert.Equal(-14f, host.Ground.m_heights[centre], 4);
        }
    }
}
