/*
 * Builds a small world around a player holding the arcade hoe and drives it from lines of text.
 * The constructor loads the plug-in, wakes a game root that holds the Hoe prefab, and lays a
 * heightmap with a TerrainComp. It then gives the player the hoe, a ghost and a marker through the
 * field refs. Frame parses one line, sets Input and sends Update to the plug-in, then to the
 * player. It can also place the level piece at the ghost and print the ground around it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ArcadeHoe.Example
{
    /// <summary>
    /// The host's part: loads the plug-in as BepInEx does, sets up a small piece of the game around a
    /// player holding the Arcade Hoe, and runs frames as Unity does.
    /// </summary>
    public class Host
    {
        public ArcadeHoePlugin Plugin { get; private set; }
        public readonly Player Player;
        public readonly GameObject Ghost;
        public readonly GameObject Marker;
        public readonly Heightmap Ground;
        public readonly Piece LevelPiece;

        public Host()
        {
            // The arcade hoe looked up for the player below must be in ObjectDB by then. This file
            // adds only Hoe, and a missing prefab makes GetComponent throw on null.
            LoadPlugin();

            GameObject hoe = Prefab("Hoe");
            hoe.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_hoe";
            var game = new GameObject("_GameMain");
            // The root is kept inactive while it is filled, so SetActive(true) runs every Awake at
            // once with the Hoe already listed.
            game.SetActive(false);
            game.AddComponent<ObjectDB>().m_items.Add(hoe);
            game.AddComponent<ZNetScene>().m_prefabs.Add(hoe);
            game.AddComponent<MessageHud>();
            game.SetActive(true);

            var terrain = new GameObject("Terrain");
            Ground = terrain.AddComponent<Heightmap>();
            for (int i = 0; i < Ground.m_baseHeights.Length; i++)
            {
                // Vertices run row by row, 65 to a row at width 64: index 70 is x 5, z 1, with
                // height 2·sin(5/3) + 1.5·cos(0.25) ≈ 3.4.
                int x = i % (Ground.m_width + 1), z = i / (Ground.m_width + 1);
                Ground.m_baseHeights[i] = Ground.m_heights[i] = (float)Math.Round(2 * Math.Sin(x / 3.0) + 1.5 * Math.Cos(z / 4.0), 1);
            }
            terrain.AddComponent<TerrainComp>();

            Player = new GameObject("Player").AddComponent<Player>();
            ReflectionExtensions.RightItemRef(Player) = ObjectDB.instance.GetItemPrefab(ArcadeHoeItem.PrefabName).GetComponent<ItemDrop>().m_itemData;
            ReflectionExtensions.PlacementGhostRef(Player) = Ghost = WithCircle("ghost");
            ReflectionExtensions.PlacementMarkerRef(Player) = Marker = WithCircle("marker");

            GameObject level = Prefab("level_ground");
            LevelPiece = level.AddComponent<Piece>();
            // The prefab sleeps, so only the copies that PlacePiece makes wake and level the
            // ground.
            level.AddComponent<TerrainOp>().m_settings.m_level = true;
            Aim(0f, 0f);
        }

        /// <summary>As BepInEx loads a plug-in, with its config from BepInEx/config where there is one.</summary>
        public void LoadPlugin()
        {
            Plugin = new GameObject("BepInEx_Manager").AddComponent<ArcadeHoePlugin>();
        }

        // A prefab is kept asleep; the game wakes its copies.
        private static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            return prefab;
        }

        private static GameObject WithCircle(string name)
        {
            var circle = new GameObject("circle");
            circle.AddComponent<CircleProjector>();
            var root = new GameObject(name);
            circle.transform.parent = root.transform;
            return root;
        }

        /// <summary>Moves the ghost and the marker to the ground at (x, z).</summary>
        public void Aim(float x, float z)
        {
            Ghost.transform.position = Marker.transform.position = new Vector3(x, GroundHeight(x, z), z);
        }

        public float GroundHeight(float x, float z)
        {
            // With the terrain at the origin, scale 1 and width 64, vertex = floor(coord + 0.5) +
            // 32. So x 3.4 gives 35, while x 40 gives 72, which is off the map and gives NaN.
            Ground.WorldToVertex(new Vector3(x, 0f, z), out int vx, out int vz);
            if (vx < 0 || vz < 0 || vx > Ground.m_width || vz > Ground.m_width) return float.NaN;
            return Ground.transform.position.y + Ground.GetHeight(vx, vz);
        }

        /// <summary>
        /// One frame. Words: KeyCode names pressed (and held), scroll=N, aim=X,Z, level, look.
        /// </summary>
        public void Frame(string line)
        {
            var keys = new List<KeyCode>();
            float scroll = 0f;
            bool level = false, look = false;
            // Tests run in this order: level, look, scroll=, aim=, KeyCode name. A later scroll=
            // replaces an earlier one, and each aim= moves the ghost at once. IsDefined rejects
            // numbers such as 99 that Enum.TryParse accepts.
            foreach (string word in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] xz = word.StartsWith("aim=") ? word.Substring(4).Split(',') : null;
                if (word == "level") level = true;
                else if (word == "look") look = true;
                else if (word.StartsWith("scroll=") && Number(word.Substring(7), out float s)) scroll = s;
                else if (xz?.Length == 2 && Number(xz[0], out float x) && Number(xz[1], out float z)) Aim(x, z);
                else if (Enum.TryParse(word, out KeyCode key) && Enum.IsDefined(typeof(KeyCode), key)) keys.Add(key);
                else Console.WriteLine($"Unknown word: {word}");
            }

            // Input is set before either Update so both see this frame's keys. Placing and Look
            // come after, so Look sees any change that placing made.
            Input.SetFrame(new Vector2(0f, scroll), keys.ToArray());
            Plugin.gameObject.SendMessage("Update");
            Player.gameObject.SendMessage("Update");
            if (level) Player.PlacePiece(LevelPiece, Ghost.transform.position, Quaternion.identity, true, false);
            if (look) Look();
        }

        private static bool Number(string text, out float value) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        private void Look()
        {
            Plugin.gameObject.SendMessage("OnGUI");
            Vector3 at = Ghost.transform.position;
            CircleProjector circle = Ghost.GetComponentsInChildren<CircleProjector>(true)[0];
            // Offsets run radius + 2 on either side: radius 5 gives Range(-7, 15), that is -7 to
            // 7.
            IEnumerable<int> span = Enumerable.Range(-(int)circle.m_radius - 2, 2 * (int)circle.m_radius + 5);
            Console.WriteLine($"Ground along x through ({at.x}, {at.z}): " + string.Join(" ", span.Select(d => $"{GroundHeight(at.x + d, at.z):F1}")));
            Console.WriteLine($"Ground along z through ({at.x}, {at.z}): " + string.Join(" ", span.Select(d => $"{GroundHeight(at.x, at.z + d):F1}")));
            ItemDrop.ItemData tool = ReflectionExtensions.RightItemRef(Player);
            Console.WriteLine($"Ghost height {at.y:F1}, circle {circle.m_radius:F1}m in {circle.m_nrOfSegments} segments; " +
                $"stamina {Player.GetStamina():F0}, durability {tool.m_durability:F0}/{tool.GetMaxDurability():F0}");
        }
    }
}
