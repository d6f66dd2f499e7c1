/*
 * Checks game behaviour that changes while the tool is held. The tool costs no build stamina and
 * its durability is refilled, while the stock Hoe keeps both. The tool also shows its own icon.
 * The file also covers picking up drops that have no network view, loading drop data and syncing
 * transforms without a view, and clearing an item stand whose drop fails. Every test runs on the
 * shared Host, reset with the tool in hand.
 */
using System;
using UnityEngine;
using Xunit;

namespace ArcadeHoe.Tests
{
    [Collection("Game")]
    public class GameFixTests : GameTest
    {
        public GameFixTests(Game game) : base(game) { }

        [Fact]
        public void TheToolCostsNoStaminaAndKeepsItsDurabilityWhileOtherToolsPay()
        {
            Player player = _game.Host.Player;
            // Durability is lowered to 10 so that a single frame can be seen to refill it to the
            // maximum.
            _game.ArcadeHoe.m_durability = 10f;
            _game.Frame("");
            Assert.Equal(_game.ArcadeHoe.GetMaxDurability(), _game.ArcadeHoe.m_durability);
            Assert.Equal(0f, player.GetBuildStamina());

            // The stock Hoe prefab from ZNetScene is the control case. After a frame its
            // durability stays at 10 and its build stamina equals its attack stamina, so the
            // refill and the zero cost apply only to the tool.
            ItemDrop.ItemData hoe = ZNetScene.instance.GetPrefab("Hoe").GetComponent<ItemDrop>().m_itemData;
            hoe.m_durability = 10f;
            ReflectionExtensions.RightItemRef(player) = hoe;
            _game.Frame("");
            Assert.Equal(10f, hoe.m_durability);
            Assert.Equal(hoe.m_shared.m_attackStamina, player.GetBuildStamina());
        }

        [Fact]
        public void TheArcadeHoeShowsItsOwnIconAndOtherItemsTheirs()
        {
            // An item carrying its own sprite gets that first sprite back from GetIcon. The tool
            // instead returns the very sprite that GetCustomIcon supplies.
            var other = new ItemDrop.ItemData();
            other.m_shared.m_icons = new[] { new Sprite() };
            Assert.NotNull(_game.ArcadeHoe.GetIcon());
            Assert.Same(ArcadeHoeItem.GetCustomIcon(), _game.ArcadeHoe.GetIcon());
            Assert.Same(other.m_shared.m_icons[0], other.GetIcon());
        }

        [Fact]
        public void ADropTheNetworkDoesNotKnowGoesIntoTheInventoryWhereThereIsRoom()
        {
            Humanoid viking = new GameObject("viking").AddComponent<Humanoid>();
            ItemDrop drop = new GameObject("drop").AddComponent<ItemDrop>();
            // This drop has no ZNetView. Pickup still moves its item into the inventory and
            // destroys the drop, which Unity's null comparison shows.
            drop.Pickup(viking);
            Assert.Contains(drop.m_itemData, viking.GetInventory().GetAllItems());
            Assert.True(drop == null);

            // Adds items until AddItem returns false, so the inventory has no room. A drop that
            // does have a view then stays in the world and out of the inventory.
            while (viking.GetInventory().AddItem(new ItemDrop.ItemData())) { }
            var dropped = new GameObject("dropped");
            dropped.AddComponent<ZNetView>().ResetZDO();
            ItemDrop kept = dropped.AddComponent<ItemDrop>();
            kept.Pickup(viking);
            Assert.DoesNotContain(kept.m_itemData, viking.GetInventory().GetAllItems());
            Assert.False(kept == null);
        }

        [Fact]
        public void ObjectsWithoutANetworkViewLoadDropItemsAndStopSyncingWithoutBreaking()
        {
            ItemDrop drop = new GameObject("drop").AddComponent<ItemDrop>();
            var zdo = new ZDO();
            zdo.Set(ZDOVars.s_stack, 5);
            zdo.Set(ZDOVars.s_quality, 3);
            // A drop with no view still reads stack 5 and quality 3 from a standalone ZDO.
            drop.LoadFromExternalZDO(zdo);
            Assert.Equal((5, 3), (drop.m_itemData.m_stack, drop.m_itemData.m_quality));

            // Without a ZNetView the ZSyncTransform ends up disabled. With a view it stays
            // enabled.
            Assert.False(new GameObject("cart").AddComponent<ZSyncTransform>().enabled);
            var boat = new GameObject("boat");
            boat.AddComponent<ZNetView>();
            Assert.True(boat.AddComponent<ZSyncTransform>().enabled);
        }

        [Fact]
        public void AnItemStandWhoseDropThrowsIsClearedForEverybodyAndTheErrorStillReachesTheCaller()
        {
            var go = new GameObject("stand");
            ZDO zdo = go.AddComponent<ZNetView>().GetZDO();
            ItemStand stand = go.AddComponent<ItemStand>();
            // These item and type values make DropItem throw. The exception still reaches the
            // caller, yet afterwards both ZDO fields are 0 and m_visualItem holds four zeros.
            zdo.Set(ZDOVars.s_item, 12345);
            zdo.Set(ZDOVars.s_type, 2);
            Assert.ThrowsAny<Exception>(() => stand.DropItem());
            Assert.Equal((0, 0), (zdo.GetInt(ZDOVars.s_item), zdo.GetInt(ZDOVars.s_type)));
            Assert.Equal(new object[] { 0, 0, 0, 0 }, stand.m_visualItem);
        }
    }
}
