/*
 * Checks how the plug-in adds its item prefab to the game's databases, how it reads its radius
 * setting, and that destroying its object undoes its patches. Any test that destroys the plug-in
 * reloads it through the Host, including in a finally block, so the tests after it see the plug-in
 * in place again.
 */
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

namespace ArcadeHoe.Tests
{
    [Collection("Game")]
    public class PluginTests : GameTest
    {
        public PluginTests(Game game) : base(game) { }

        [Fact]
        public void ObjectDBAndZNetSceneFindOneArcadeHoeByNameOnceTheGamesHoeIsThere()
        {
            // This database is built without the Hoe, and at the end it returns null for the
            // tool's prefab name.
            ObjectDB menu = new GameObject("menu").AddComponent<ObjectDB>();
            GameObject hoe = ZNetScene.instance.GetPrefab("Hoe");
            var main = new GameObject("_GameMain");
            // The object is built inactive so that both components already hold the Hoe when
            // SetActive(true) wakes them.
            main.SetActive(false);
            ZNetScene scene = main.AddComponent<ZNetScene>();
            scene.m_prefabs.Add(hoe);
            ObjectDB db = main.AddComponent<ObjectDB>();
            db.m_items.Add(hoe);
            main.SetActive(true);
            // Copying the database into itself runs the copy path a second time. The tool must
            // still appear exactly once in m_items.
            db.CopyOtherDB(db);

            GameObject arcadeHoe = db.GetItemPrefab(ArcadeHoeItem.PrefabName);
            Assert.Same(arcadeHoe, scene.GetPrefab(ArcadeHoeItem.PrefabName));
            Assert.Single(db.m_items, item => item == arcadeHoe);
            Assert.True(ArcadeHoeItem.IsArcadeHoe(arcadeHoe.GetComponent<ItemDrop>().m_itemData));
            Assert.False(ArcadeHoeItem.IsArcadeHoe(hoe.GetComponent<ItemDrop>().m_itemData));
            Assert.Null(menu.GetItemPrefab(ArcadeHoeItem.PrefabName));
        }

        [Fact]
        public void TheRadiusStartsOnThePresetNearestTheConfiguredDefault()
        {
            string config = Path.Combine(Paths.ConfigPath, ArcadeHoePlugin.PluginGuid + ".cfg");
            Directory.CreateDirectory(Paths.ConfigPath);
            // The file is named after the plug-in GUID. 11 is not a preset, and the reloaded
            // plug-in starts on 12 m, the nearest one.
            File.WriteAllText(config, "[Settings]\nDefaultRadius = 11\n");
            try
            {
                Object.Destroy(_game.Host.Plugin.gameObject);
                _game.Host.LoadPlugin();
                Assert.Equal(12f, ArcadeHoeController.CurrentRadius);
            }
            finally
            {
                // Deletes the file and reloads, so the radius returns to the 6 m default that the
                // later tests expect.
                File.Delete(config);
                Object.Destroy(_game.Host.Plugin.gameObject);
                _game.Host.LoadPlugin();
            }
            Assert.Equal(6f, ArcadeHoeController.CurrentRadius);
        }

        [Fact]
        public void DestroyingThePluginRemovesItsPatches()
        {
            try
            {
                Object.Destroy(_game.Host.Plugin.gameObject);
                // While the plug-in is destroyed, the tool costs its normal attack stamina. After
                // the reload the cost is 0 again.
                Assert.Equal(_game.ArcadeHoe.m_shared.m_attackStamina, _game.Host.Player.GetBuildStamina());
            }
            finally
            {
                _game.Host.LoadPlugin();
            }
            Assert.Equal(0f, _game.Host.Player.GetBuildStamina());
        }
    }
}
