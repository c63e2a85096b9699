// Stand-in for the game's own types that DiagLayer and CrossModCompat call: the world objects,
// their network identities, the terrain, and the chat console. Lists of live objects fill as
// components wake, as the game's do.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public sealed class ZDO
{
    public ZDOID m_uid;
    internal long m_owner;
    internal Vector3 m_position;
    internal int m_prefab;

    public long GetOwner() => m_owner;
    public Vector3 GetPosition() => m_position;
    public int GetPrefab() => m_prefab;
}

public sealed class ZDOMan
{
    private static readonly long sessionID = new System.Random().Next(1, int.MaxValue) * 1000L + DateTime.UtcNow.Millisecond;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private uint next;

    public static ZDOMan instance { get; } = new ZDOMan();

    public static long GetSessionID() => sessionID;

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out var found) ? found : null;

    internal ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(sessionID, ++next), m_owner = sessionID, m_position = position, m_prefab = prefab };
        objects[zdo.m_uid] = zdo;
        return zdo;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    // The object is registered on first use, at the position it has then.
    public ZDO GetZDO() => m_zdo ??= ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.Hash(Utils.GetPrefabName(gameObject)));
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => Hash(prefab.name) == hash);

    // A hash that is the same in every process, unlike string.GetHashCode on .NET Core.
    internal static int Hash(string text) => text.Aggregate(23, (hash, c) => unchecked(hash * 31 + c));
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object other) => other is Vector2i zone && Equals(zone);
    public override int GetHashCode() => x * 7919 + y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
}

public interface IMonoUpdater
{
}

public class ZSyncTransform : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    private void Awake() => Instances.Add(this);
}

public class Floating : MonoBehaviour
{
    public bool m_haveLiquidLevel;

    public bool HaveLiquidLevel() => m_haveLiquidLevel;
}

public static class Utils
{
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone < 0 ? name : name.Substring(0, clone)).Trim();
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> characters = new List<Character>();
    public bool m_tamed;
    public float m_liquidLevel = -10000f;

    /// <summary>
    /// Nothing removes a character from this list in the stub, so destroyed characters stay in
    /// GetAllCharacters; the game drops a character from its list when it is destroyed.
    /// </summary>
    private void Awake() => characters.Add(this);

    public static List<Character> GetAllCharacters() => characters;
    public virtual bool IsPlayer() => false;
    public ZDOID GetZDOID() => GetComponent<ZNetView>()?.GetZDO().m_uid ?? ZDOID.None;
    public long GetOwner() => GetComponent<ZNetView>()?.GetZDO().GetOwner() ?? 0L;
    public bool IsTamed() => m_tamed;
    public float GetLiquidLevel() => m_liquidLevel;
    public bool IsSwimming() => transform.position.y < m_liquidLevel - 1f;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public string m_playerName = "";
    public long m_playerID;
    public CraftingStation m_currentStation;
    public Character m_hoveringCreature;
    private readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);

    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public Inventory GetInventory() => m_inventory;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public Character GetHoverCreature() => m_hoveringCreature;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack;

        public class SharedData
        {
            public string m_name = "";
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int slots;

    // The name is the game's label for the inventory; nothing here shows it.
    public Inventory(string name, int width, int height) => slots = width * height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int CountItems(string name) => m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);

    // Stacks of one name merge; a new name needs a free slot.
    public bool AddItem(string name, int stack)
    {
        // Keeps one stack per name with no size cap, and nothing checks weight or slot position;
        // the game splits items into stacks no larger than the item's maximum stack size.
        var item = m_inventory.Find(found => found.m_shared.m_name == name);
        if (item == null)
        {
            if (m_inventory.Count >= slots) return false;
            item = new ItemDrop.ItemData { m_shared = { m_name = name } };
            m_inventory.Add(item);
        }
        item.m_stack += stack;
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(found => found.m_shared.m_name == name).ToList())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }
}

public class Container : MonoBehaviour
{
    public int m_width = 4;
    public int m_height = 2;
    private Inventory m_inventory;

    // Every chest woken so far, for CrossModCompat's commands to search.
    internal static readonly List<Container> Instances = new List<Container>();

    private void Awake() => Instances.Add(this);

    public Inventory GetInventory() => m_inventory ??= new Inventory(name, m_width, m_height);
}

public class CraftingStation : MonoBehaviour
{
    public bool m_upgrader;
    public float m_rangeBuild = 20f;
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4
    }

    private static readonly List<EffectArea> areas = new List<EffectArea>();
    public Type m_type;

    private void Awake() => areas.Add(this);

    public static List<EffectArea> GetAllAreas() => areas;

    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f) =>
        areas.FirstOrDefault(area => (area.m_type & type) != 0 && area.GetComponent<Collider>() is SphereCollider sphere && sphere.enabled
            && Vector3.Distance(sphere.transform.TransformPoint(sphere.center), point) <= sphere.radius + radius);
}

public class HeightmapBuilder
{
    public class HMBuildData
    {
        public List<float> m_baseHeights;
    }
}

public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    private HeightmapBuilder.HMBuildData m_buildData;
    internal float[] m_heights;

    // The generated ground is a gentle slope along x.
    private void Awake()
    {
        int side = m_width + 1;
        m_buildData = new HeightmapBuilder.HMBuildData { m_baseHeights = Enumerable.Range(0, side * side).Select(index => index % side * 0.1f).ToList() };
        m_heights = m_buildData.m_baseHeights.ToArray();
        heightmaps.Add(this);
    }

    public static Heightmap FindHeightmap(Vector3 point) => heightmaps.FirstOrDefault(map =>
    {
        map.WorldToVertex(point, out int x, out int y);
        return x >= 0 && y >= 0 && x <= map.m_width && y <= map.m_width;
    });

    public void WorldToVertex(Vector3 point, out int x, out int y)
    {
        var local = point - transform.position;
        x = (int)Math.Round(local.x / m_scale + m_width / 2f);
        y = (int)Math.Round(local.z / m_scale + m_width / 2f);
    }

    public float GetHeight(int x, int y) => m_heights[y * (m_width + 1) + x];

    internal HeightmapBuilder.HMBuildData BuildData => m_buildData;
}

public class TerrainComp : MonoBehaviour
{
    private const int Side = 65;
    private static readonly List<TerrainComp> comps = new List<TerrainComp>();
    private float[] m_levelDelta = new float[Side * Side];
    private float[] m_smoothDelta = new float[Side * Side];
    private ZNetView m_nview;
    private int m_operations;

    private void Awake() => comps.Add(this);

    public static TerrainComp FindTerrainCompiler(Vector3 point) =>
        comps.FirstOrDefault(comp => Heightmap.FindHeightmap(comp.transform.position) == Heightmap.FindHeightmap(point));

    // Levels the ground within the radius to the given height.
    public void LevelTerrain(Vector3 center, float radius, float height) => Edit(center, radius, (map, index) => m_levelDelta[index] = height - map.transform.position.y - map.BuildData.m_baseHeights[index] - m_smoothDelta[index]);

    public void RaiseTerrain(Vector3 center, float radius, float delta) => Edit(center, radius, (map, index) => m_levelDelta[index] += delta);

    public void ApplyToHeightmap()
    {
        var map = Heightmap.FindHeightmap(transform.position);
        for (int index = 0; index < map.m_heights.Length; index++)
            map.m_heights[index] = map.BuildData.m_baseHeights[index] + m_levelDelta[index] + m_smoothDelta[index];
    }

    private void Edit(Vector3 center, float radius, Action<Heightmap, int> change)
    {
        m_nview = GetComponent<ZNetView>();
        var map = Heightmap.FindHeightmap(center);
        for (int y = 0; y < Side; y++)
            for (int x = 0; x < Side; x++)
            {
                var vertex = map.transform.position + new Vector3((x - map.m_width / 2f) * map.m_scale, 0, (y - map.m_width / 2f) * map.m_scale);
                if (Vector3.Distance(new Vector3(vertex.x, 0, vertex.z), new Vector3(center.x, 0, center.z)) <= radius) change(map, y * Side + x);
            }
        m_operations++;
        ApplyToHeightmap();
    }
}

public class SpawnSystem : MonoBehaviour
{
    private static List<SpawnSystem> m_instances = new List<SpawnSystem>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_instances.Add(this);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    private void Awake() => instance = this;

    public static Vector2i GetZone(Vector3 point) => new Vector2i((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));

    // Stands in for the ray cast against the terrain collider: the loaded heightmap's nearest vertex.
    public bool GetGroundHeight(Vector3 point, out float height)
    {
        var map = Heightmap.FindHeightmap(point);
        height = 0f;
        if (map == null) return false;
        map.WorldToVertex(point, out int x, out int y);
        height = map.GetHeight(x, y) + map.transform.position.y;
        return true;
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        internal readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            this.action = action;
            commands[command] = this;
        }
    }

    /// <summary>
    /// Prints to standard output in this stub; the game's Terminal adds the line to its own
    /// on-screen output.
    /// </summary>
    public virtual void AddString(string text) => Console.WriteLine(text);

    // A chat line that starts with '/' runs the console command of that name.
    public void TryRunCommand(string text)
    {
        string line = text.TrimStart('/').Trim();
        string[] args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0], out var command)) command.action(new ConsoleEventArgs { Args = args, Context = this });
        else AddString("Unknown command " + args[0]);
    }
}

public class Chat : Terminal
{
    public static Chat instance;

    private void Awake() => instance = this;
}
