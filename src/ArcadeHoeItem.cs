using UnityEngine;

namespace ArcadeHoe
{
    /// <summary>
    /// The Arcade Hoe: one copy of the game's "Hoe" prefab, so it keeps the hoe's build pieces, under
    /// its own prefab and item names, found by name in ObjectDB and ZNetScene.
    /// </summary>
    public static class ArcadeHoeItem
    {
        public const string PrefabName = "ArcadeHoe";
        public const string ItemName = "Arcade Hoe";

        private static GameObject _prefab;
        private static Sprite _icon;

        public static bool IsArcadeHoe(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_name == ItemName;
        }

        public static void RegisterInObjectDB(ObjectDB objectDB)
        {
            GameObject prefab = GetPrefab(objectDB.GetItemPrefab("Hoe"));
            if (prefab != null && objectDB.GetItemPrefab(PrefabName) == null)
            {
                objectDB.m_items.Add(prefab);
            }
        }

        public static void RegisterInZNetScene(ZNetScene zNetScene)
        {
            GameObject prefab = GetPrefab(zNetScene.GetPrefab("Hoe"));
            if (prefab != null && zNetScene.GetPrefab(PrefabName) == null)
            {
                zNetScene.m_prefabs.Add(prefab);
            }
        }

        // Made once, from whichever of the two wakes first with the game's Hoe in it.
        private static GameObject GetPrefab(GameObject hoe)
        {
            if (hoe == null) return null;
            if (_prefab == null)
            {
                _prefab = Object.Instantiate(hoe);
                _prefab.name = PrefabName;
                _prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = ItemName;
            }
            return _prefab;
        }

        /// <summary>
        /// A blank placeholder icon, made once.
        /// </summary>
        public static Sprite GetCustomIcon()
        {
            if (_icon == null)
            {
                _icon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            }
            return _icon;
        }
    }
}
