using System;
using System.IO;
using ArcadeHoe.Example;
using UnityEngine;
using Xunit;

namespace ArcadeHoe.Tests
{
    /// <summary>
    /// Harmony patches once a process: the example's host loads the plug-in once for all tests, and
    /// the tests, which share the game's static state, run one at a time.
    /// </summary>
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<Game> { }

    public class Game
    {
        public readonly Host Host = new Host();
        public readonly ItemDrop.ItemData ArcadeHoe;

        public Game() => ArcadeHoe = ReflectionExtensions.RightItemRef(Host.Player);

        /// <summary>Each test starts with the tool in hand, the ghost and marker set, 6 m and no lock.</summary>
        public void Reset()
        {
            ReflectionExtensions.RightItemRef(Host.Player) = ArcadeHoe;
            ReflectionExtensions.PlacementGhostRef(Host.Player) = Host.Ghost;
            ReflectionExtensions.PlacementMarkerRef(Host.Player) = Host.Marker;
            ArcadeHoeController.RadiusIndex = 2;
            ArcadeHoeController.IsHeightLocked = false;
            ArcadeHoePlugin.SmoothEdges.Value = true;
        }

        /// <summary>What the screen and the log show while the action runs.</summary>
        public static string Output(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        public string Frame(string line) => Output(() => Host.Frame(line));
    }

    /// <summary>Each test starts from Game.Reset.</summary>
    public abstract class GameTest
    {
        protected readonly Game _game;

        protected GameTest(Game game)
        {
            _game = game;
            game.Reset();
        }
    }
}
