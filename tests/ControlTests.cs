/*
 * Drives the example host one frame at a time with key and scroll inputs, then checks the static
 * state of ArcadeHoeController and the text that a frame or a GUI pass writes to the console. That
 * state covers the radius preset index, the current radius and the height lock. Every test starts
 * from Game.Reset, which holds the tool in hand, sets preset index 2 (6 m) and clears the lock.
 * The tests share this static state, so the Game collection runs them one at a time.
 */
using System.Linq;
using ArcadeHoe.Example;
using UnityEngine;
using Xunit;

namespace ArcadeHoe.Tests
{
    [Collection("Game")]
    public class ControlTests : GameTest
    {
        public ControlTests(Game game) : base(game) { }

        [Fact]
        public void KeysAndShiftOrAltWithTheWheelStepThePresetsAndTheCirclesFollow()
        {
            // This starts from the lowest preset. The up inputs in the list climb to 20 m. The
            // next RightBracket reaches 25 m, and the one after that stays at 25 m and adds (MAX),
            // which shows that 25 m is the top.
            ArcadeHoeController.RadiusIndex = 0;
            foreach (string up in new[] { "RightBracket", "Equals", "Plus", "KeypadPlus", "LeftShift scroll=1", "RightAlt scroll=1", "scroll=1" })
            {
                _game.Frame(up);
            }
            Assert.Equal(20f, ArcadeHoeController.CurrentRadius);
            Assert.Contains("Radius: 25.0m", _game.Frame("RightBracket"));
            Assert.Contains("Radius: 25.0m (MAX)", _game.Frame("RightBracket"));
            Assert.Equal(25f, ArcadeHoeController.CurrentRadius);

            foreach (string down in new[] { "LeftBracket", "Minus", "KeypadMinus", "RightShift scroll=-1", "LeftAlt scroll=-1", "scroll=-1", "LeftBracket" })
            {
                _game.Frame(down);
            }
            // The down inputs bring the radius back to 4 m, and one more LeftBracket reaches 2.5
            // m, the bottom. Pressing again there leaves 2.5 m and reports (MIN).
            Assert.Equal(4f, ArcadeHoeController.CurrentRadius);
            _game.Frame("LeftBracket");
            Assert.Contains("Radius: 2.5m (MIN)", _game.Frame("LeftBracket"));
            // Steps back up from 2.5 m to 4 m, so the circle check below starts at a known radius.
            _game.Frame("RightBracket");

            // Passing true includes inactive projectors, so every circle under the ghost and the
            // marker is checked whether or not it is shown.
            CircleProjector[] circles = _game.Host.Ghost.GetComponentsInChildren<CircleProjector>(true)
                .Concat(_game.Host.Marker.GetComponentsInChildren<CircleProjector>(true)).ToArray();
            // At 4 m each circle has radius 4 and 32 segments. One step up to 6 m gives 36
            // segments, so the segment count follows the radius.
            Assert.All(circles, c => Assert.Equal((4f, 32), (c.m_radius, c.m_nrOfSegments)));
            _game.Frame("RightBracket");
            Assert.All(circles, c => Assert.Equal((6f, 36), (c.m_radius, c.m_nrOfSegments)));
        }

        [Fact]
        public void HLocksAtTheGhostElseTheMarkerElseTheFeetAndJRelocksAtTheAim()
        {
            Host host = _game.Host;
            host.Aim(3f, 2f);
            float ground = host.GroundHeight(3f, 2f);
            // H with the ghost at the aim locks to the ground height there, and the message prints
            // that height with one decimal.
            Assert.Contains($"Height Lock: ON ({ground:F1}m)", _game.Frame("H"));
            Assert.Equal((true, ground), (ArcadeHoeController.IsHeightLocked, ArcadeHoeController.LockedHeight));
            // A second H turns the lock off but leaves LockedHeight at its last value.
            _game.Frame("H");
            Assert.Equal((false, ground), (ArcadeHoeController.IsHeightLocked, ArcadeHoeController.LockedHeight));

            host.Aim(-5f, 7f);
            // J locks at the current aim's ground height, and pressing it while already locked
            // moves the lock to the new aim.
            _game.Frame("J");
            Assert.Equal((true, host.GroundHeight(-5f, 7f)), (ArcadeHoeController.IsHeightLocked, ArcadeHoeController.LockedHeight));
            host.Aim(6f, -4f);
            _game.Frame("J");
            Assert.Equal((true, host.GroundHeight(6f, -4f)), (ArcadeHoeController.IsHeightLocked, ArcadeHoeController.LockedHeight));

            // Unlocks first, so the next H takes a fresh height. With the ghost gone, that height
            // comes from the marker's y of 4.5.
            _game.Frame("H");
            ReflectionExtensions.PlacementGhostRef(host.Player) = null;
            host.Marker.transform.position = new Vector3(0f, 4.5f, 0f);
            _game.Frame("H");
            Assert.Equal(4.5f, ArcadeHoeController.LockedHeight);
            // Unlocks again and removes the marker as well, so H falls back to the player's own y
            // of -1.5.
            _game.Frame("H");
            ReflectionExtensions.PlacementMarkerRef(host.Player) = null;
            host.Player.transform.position = new Vector3(0f, -1.5f, 0f);
            _game.Frame("H");
            Assert.Equal(-1.5f, ArcadeHoeController.LockedHeight);
        }

        [Fact]
        public void TheOverlayShowsWhileTheToolIsHeldWithTheRadiusAndTheLock()
        {
            // Runs the plug-in's OnGUI through SendMessage and returns whatever it writes to the
            // console.
            string OnGui() => Game.Output(() => _game.Host.Plugin.gameObject.SendMessage("OnGUI"));
            Assert.Contains("Radius: 6.0m", OnGui());
            Assert.Contains("Elevation: FOLLOW FEET", OnGui());
            ArcadeHoeController.IsHeightLocked = true;
            ArcadeHoeController.LockedHeight = 3.5f;
            Assert.Contains("Elevation: LOCKED (3.5m)", OnGui());
            // With nothing in the right hand, the overlay writes nothing at all.
            ReflectionExtensions.RightItemRef(_game.Host.Player) = null;
            Assert.Equal("", OnGui());
        }
    }
}
