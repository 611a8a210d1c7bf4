/*
 * Stand-in for the game's fishing, world and network classes (fish, floats, spawn lists, scene
 * registry, zones, water, the player profile and the game log): plain game work, written from the
 * mod's callers, so the mod's patches show their effect against it. No game is needed or used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class ZLog
{
    public static void Log(object o) => Console.WriteLine(o);
    public static void LogWarning(object o) => Console.WriteLine("Warning: " + o);
    public static void LogError(object o) => Console.WriteLine("Error: " + o);
}

public static class StringExtensionMethods
{
    /// <summary>
    /// The same number for the same text in every run (FNV-1a).
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text)
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }
}

public interface IMonoUpdater
{
}

public class Fish : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public string m_name = "Fish";
    public string m_bait = "FishingBait";
    public float m_swimRange = 20f;
    public float m_minDepth = 1f;
    public float m_maxDepth = 4f;
    public float m_height = 0.2f;
    public float m_baseHookChance = 0.5f;
    public float m_escapeMin = 1f;
    public float m_escapeMax = 2f;
    public float m_staminaUse = 1f;
    public float m_escapeStaminaUse = 2f;
    /// <summary>
    /// Seconds left of the struggle that Escape started.
    /// </summary>
    public float m_escapeTime;
    private FishingFloat m_fishingFloat;

    private void Awake()
    {
        Instances.Add(this);
    }

    private void Update()
    {
        m_escapeTime = Mathf.Max(0f, m_escapeTime - Time.deltaTime);
    }

    /// <summary>
    /// The game's bait test: the float carries a bait this fish takes.
    /// </summary>
    public bool TestBate(FishingFloat ff) => ff.m_bait == m_bait;

    /// <summary>
    /// The nearest float in water that has this fish within its range.
    /// </summary>
    public FishingFloat FindFloat()
    {
        return FishingFloat.GetAllInstances()
            .Where(ff => ff != null && ff.IsInWater() && Vector3.Distance(ff.transform.position, transform.position) <= ff.m_range)
            .OrderBy(ff => Vector3.Distance(ff.transform.position, transform.position))
            .FirstOrDefault();
    }

    public void OnHooked(FishingFloat ff)
    {
        m_fishingFloat = ff;
        ff.m_catch = this;
    }

    public bool IsHooked() => m_fishingFloat != null;

    private void Escape()
    {
        m_escapeTime = UnityEngine.Random.Range(m_escapeMin, m_escapeMax);
    }
}

public class FishingFloat : MonoBehaviour
{
    private static readonly List<FishingFloat> AllInstances = new List<FishingFloat>();
    /// <summary>
    /// Every message shown to the player, in order.
    /// </summary>
    public static readonly List<string> MessagesShown = new List<string>();

    public float m_range = 10f;
    public float m_nibbleForce = 10f;
    public float m_breakDistance = 15f;
    public string m_bait = "FishingBait";
    public bool m_inWater;
    public Fish m_catch;

    private void Awake()
    {
        AllInstances.Add(this);
    }

    public static List<FishingFloat> GetAllInstances() => AllInstances;

    public bool IsInWater() => m_inWater;

    public Fish GetCatch() => m_catch;

    /// <summary>
    /// The game's nibble: jerks the float down by the nibble force.
    /// </summary>
    public void RPC_Nibble(long sender, Fish fish, bool correctBait)
    {
        GetComponent<Rigidbody>()?.AddForce(Vector3.down * m_nibbleForce, ForceMode.VelocityChange);
    }

    public void Message(string msg, bool prioritized = false)
    {
        MessagesShown.Add(msg);
        Console.WriteLine("Message: " + msg);
    }
}

public class ZNetView : MonoBehaviour
{
    private static bool ghostInit;

    public bool m_persistent;
    /// <summary>
    /// Whether this client owns the object; true unless the host side says otherwise.
    /// </summary>
    public bool m_owner = true;
    private bool m_valid;

    private void Awake()
    {
        m_valid = !ghostInit;
    }

    /// <summary>
    /// Views made between these two calls are ghosts: valid objects of no network.
    /// </summary>
    public static void StartGhostInit() => ghostInit = true;
    public static void FinishGhostInit() => ghostInit = false;

    public bool IsValid() => m_valid && this != null;
    public bool IsOwner() => m_owner;
    public void Destroy() => UnityEngine.Object.Destroy(gameObject);
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public List<string> GetPrefabNames() => m_namedPrefabs.Values.Select(p => p.name).ToList();

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject p) ? p : null;
}

public class SpawnSystem : MonoBehaviour
{
    public static readonly List<SpawnSystem> Instances = new List<SpawnSystem>();

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    private void Awake()
    {
        Instances.Add(this);
    }

    public class SpawnData
    {
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    /// <summary>
    /// The ground height everywhere in this plain world.
    /// </summary>
    public float m_groundHeight;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake()
    {
        instance = this;
    }

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = m_groundHeight;
        return true;
    }
}

public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();

    public MeshRenderer m_waterSurface;
    public bool m_useGlobalWind = true;
    public float m_forceDepth = -1f;
    public float m_surfaceOffset;

    private void Awake()
    {
        Instances.Add(this);
    }

    /// <summary>
    /// Wave height at a point and time: two crossing swells, larger in deeper water and wind.
    /// </summary>
    public static float CalcWave(Vector3 worldPos, float depth, float waterTime, float waveFactor, float windIntensity)
    {
        float swell = Mathf.Sin(worldPos.x * 0.3f + waterTime) + Mathf.Cos(worldPos.z * 0.2f + waterTime * 1.3f) + 2.5f;
        return swell * 0.25f * waveFactor * (0.5f + windIntensity) * Mathf.Clamp(depth / 10f, 0.2f, 1f);
    }

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        float depth = m_forceDepth >= 0f ? m_forceDepth : 10f;
        float wind = m_useGlobalWind ? 1f : 0.5f;
        return transform.position.y + m_surfaceOffset + CalcWave(point, depth, Time.time, waveFactor, wind);
    }
}

public class PlayerProfile
{
    private Vector3 m_customSpawnPoint = Vector3.zero;

    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;

    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;
}

public class Game : MonoBehaviour
{
    public static Game instance;

    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake()
    {
        instance = this;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}
