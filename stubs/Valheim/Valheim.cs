// Stand-in for the game's assembly_valheim: the game cannot be had here. It holds only the members
// that the plug-in and the example call. The methods that the plug-in patches carry the names and
// parameter names that its patches give, with plain bodies that do the game's part and no more;
// they are kept from inlining so that a patch takes effect wherever they are called. The game's
// own leveling, smoothing and painting are not rebuilt, there is no network, and nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

#pragma warning disable CS0169, CS0414 // fields that the plug-in reads through reflection

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) => m_items = new List<GameObject>(other.m_items);

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item.name.GetHashCode() == hash);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}

public class ZDO
{
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public void Set(int hash, int value) => m_ints[hash] = value;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
}

public static class ZDOVars
{
    public static readonly int s_item = "item".GetHashCode();
    public static readonly int s_type = "type".GetHashCode();
    public static readonly int s_stack = "stack".GetHashCode();
    public static readonly int s_quality = "quality".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    private ZDO m_zdo;

    /// <summary>A networked object gets its ZDO when it wakes; ResetZDO leaves it without one.</summary>
    private void Awake() => m_zdo = new ZDO();

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public void ResetZDO() => m_zdo = null;

    /// <summary>No network here: the call reaches this peer's handler, RPC_method(long sender, object[] parameters).</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        foreach (MonoBehaviour c in GetComponentsInChildren<MonoBehaviour>(true))
        {
            c.GetType().GetMethod("RPC_" + method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, new object[] { Everybody, parameters });
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>The character takes the item where it has room, and the drop is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pickup(Humanoid character)
    {
        if (!m_nview.IsValid()) return;
        if (character.GetInventory().AddItem(m_itemData))
        {
            character.ShowPickupMessage(m_itemData, m_itemData.m_stack);
            Destroy(gameObject);
        }
    }

    /// <summary>Takes the item from another ZDO and keeps it in the drop's own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadFromExternalZDO(ZDO zdo)
    {
        LoadFromZDO(m_itemData, zdo);
        m_nview.GetZDO().Set(ZDOVars.s_stack, m_itemData.m_stack);
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, itemData.m_stack);
        itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, itemData.m_quality);
    }

    public void SetQuality(int quality) => m_itemData.m_quality = quality;

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon() => m_shared.m_icons.FirstOrDefault();

        public float GetMaxDurability() => m_shared.m_maxDurability;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public float m_maxDurability = 100f;
            public float m_useDurabilityDrain = 1f;
            public float m_attackStamina = 10f;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    public Inventory(int width, int height) => m_slots = width * height;

    /// <summary>False when every slot is taken.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Count >= m_slots) return false;
        m_inventory.Add(item);
        return true;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class Character : MonoBehaviour { }

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;
    protected Inventory m_inventory = new Inventory(8, 4);

    public Inventory GetInventory() => m_inventory;

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) =>
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private GameObject m_placementGhost;
    private GameObject m_placementMarkerInstance;
    private float m_stamina = 100f;

    private void Awake() => m_localPlayer = this;
    private void Update() => UpdatePlacement();

    public float GetStamina() => m_stamina;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBuildStamina() => m_rightItem == null ? 0f : m_rightItem.m_shared.m_attackStamina;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement() => UpdatePlacementGhost(false);

    /// <summary>The game moves the ghost and the marker to where the player aims; here the host places them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone) { }

    /// <summary>Spends the build stamina and one use of the tool, and makes the piece at pos.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool cheated)
    {
        m_stamina -= GetBuildStamina();
        if (m_rightItem != null) m_rightItem.m_durability -= m_rightItem.m_shared.m_useDurabilityDrain;
        Object.Instantiate(piece.gameObject, pos, rot);
    }
}

public class ItemStand : MonoBehaviour
{
    private ZNetView m_nview;
    /// <summary>What the stand shows, as the last SetVisualItem call set it.</summary>
    public object[] m_visualItem;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Drops the item that the stand's ZDO names and empties the stand; throws where the database has no such item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItem()
    {
        ZDO zdo = m_nview.GetZDO();
        Object.Instantiate(ObjectDB.instance.GetItemPrefab(zdo.GetInt(ZDOVars.s_item)), transform.position, Quaternion.identity);
        zdo.Set(ZDOVars.s_item, 0);
        m_nview.InvokeRPC(ZNetView.Everybody, "SetVisualItem", 0, 0, 0, 0);
    }

    private void RPC_SetVisualItem(long sender, object[] visual) => m_visualItem = visual;
}

public class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType { TopLeft = 1, Center = 2 }

    private void Awake() => instance = this;

    /// <summary>Writes the text to standard output as the screen shows it.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool unique = false) =>
        Console.WriteLine(Regex.Replace(text, "<[^>]*>", ""));
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;

    private void CreateSegments() { } // The game lays out the circle's segments; nothing is drawn here.
}

public class Piece : MonoBehaviour { }

public class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new Settings();

    /// <summary>Hands the operation to the terrain under it.</summary>
    private void Awake() => TerrainComp.FindTerrainCompiler(transform.position)?.ApplyOperation(this);

    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public bool m_paintCleared;
        public float m_paintRadius = 2f;
    }
}

public class TerrainModifier : MonoBehaviour
{
    public bool m_level;
    public float m_levelRadius = 2f;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 3f;
    public bool m_paintCleared;
    public float m_paintRadius = 2f;

    private void Awake() { } // The game registers the modifier with the terrain; not rebuilt here.
}

public class Heightmap : MonoBehaviour
{
    private const float MaxLevelDepth = 8f;
    public int m_width = 64;
    public float m_scale = 1f;
    /// <summary>The ground as the world made it, and as it is now: (m_width + 1)² vertices, row by row.</summary>
    public float[] m_baseHeights;
    public List<float> m_heights;
    /// <summary>The ground with only the leveling laid on the world's, as the terrain compiler last wrote it.</summary>
    public float[] m_levelOnlyHeights;

    private void Awake()
    {
        m_baseHeights = new float[(m_width + 1) * (m_width + 1)];
        m_heights = new List<float>(m_baseHeights);
    }

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = (int)Math.Floor(local.x / m_scale + 0.5f) + m_width / 2;
        y = (int)Math.Floor(local.z / m_scale + 0.5f) + m_width / 2;
    }

    public float GetHeight(int x, int y) => m_heights[y * (m_width + 1) + x];

    /// <summary>Leveling stops where the ground is dug 8 m below what the world made.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AtMaxLevelDepth(Vector3 worldPos)
    {
        WorldToVertex(worldPos, out int x, out int y);
        return GetHeight(x, y) <= m_baseHeights[y * (m_width + 1) + x] - MaxLevelDepth;
    }

    /// <summary>And where the ground is 8 m below the heightmap's own level, the world's floor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AtMaxWorldLevelDepth(Vector3 worldPos)
    {
        WorldToVertex(worldPos, out int x, out int y);
        return GetHeight(x, y) <= -MaxLevelDepth;
    }
}

public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private Heightmap m_hmap;
    private int m_width;
    private bool m_initialized;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedHeight;
    private bool[] m_modifiedPaint;
    private Color[] m_paintMask;

    private void Awake()
    {
        m_hmap = GetComponent<Heightmap>();
        m_width = m_hmap.m_width;
        int vertices = (m_width + 1) * (m_width + 1);
        m_levelDelta = new float[vertices];
        m_smoothDelta = new float[vertices];
        m_modifiedHeight = new bool[vertices];
        m_modifiedPaint = new bool[vertices];
        m_paintMask = new Color[vertices];
        m_initialized = true;
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    public static TerrainComp FindTerrainCompiler(Vector3 point) => s_instances.FirstOrDefault(tc =>
    {
        tc.m_hmap.WorldToVertex(point, out int x, out int y);
        return x >= 0 && y >= 0 && x <= tc.m_width && y <= tc.m_width;
    });

    /// <summary>Levels where the depth limits allow, then builds the heightmap's heights anew from the world's.</summary>
    public void ApplyOperation(TerrainOp op)
    {
        Vector3 pos = op.transform.position;
        if (op.m_settings.m_level && !m_hmap.AtMaxWorldLevelDepth(pos) && !m_hmap.AtMaxLevelDepth(pos))
        {
            LevelTerrain(pos, op.m_settings.m_levelRadius, false);
        }
        var heights = new List<float>(m_hmap.m_baseHeights);
        m_hmap.m_levelOnlyHeights = (float[])m_hmap.m_baseHeights.Clone();
        ApplyToHeightmap(null, heights, m_hmap.m_baseHeights, m_hmap.m_levelOnlyHeights, m_hmap);
        m_hmap.m_heights = heights;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LevelTerrain(Vector3 worldPos, float radius, bool square) { } // The game's own leveling, not rebuilt.

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyToHeightmap(Texture2D clearedMask, List<float> heights, float[] baseHeights, float[] levelOnlyHeights, Heightmap hm)
    {
        for (int i = 0; i < heights.Count; i++)
        {
            heights[i] = baseHeights[i] + m_levelDelta[i] + m_smoothDelta[i];
            levelOnlyHeights[i] = baseHeights[i] + m_levelDelta[i];
        }
    }
}
