// The game world the host side builds for the tests: fish and piece prefabs, the scene registry,
// a spawn system, zones, water and the game with its player profile.
using UnityEngine;
using UnityEngine.Rendering;

namespace ChillFishing.Tests;

public static class World
{
    /// <summary>
    /// The water surface sits 8 units above the ground height.
    /// </summary>
    public const float WaterLevel = 30f;
    public const float GroundHeight = 22f;

    /// <summary>
    /// Filled by Load; the tests read them as the known fish prefabs and the one non-fish prefab.
    /// </summary>
    public static GameObject Fish1 = null!, Fish2 = null!, Fish4Cave = null!, Fish9 = null!, Boar = null!;
    public static readonly List<GameObject> ScenePrefabs = [];
    public static WaterVolume Water = null!;

    /// <summary>
    /// The mesh holds only two opposite corners of an x by y by z box centred on the origin, which
    /// is enough to span its bounds.
    /// </summary>
    public static Mesh Box(float x, float y, float z)
    {
        var mesh = new Mesh();
        mesh.vertices = [new Vector3(-x / 2, -y / 2, -z / 2), new Vector3(x / 2, y / 2, z / 2)];
        return mesh;
    }

    /// <summary>
    /// The shader carries the given property names and types, and the material takes the given
    /// name.
    /// </summary>
    public static Material Material(string name, params (string, ShaderPropertyType)[] properties) =>
        new(new Shader(name + "_shader", properties)) { name = name };

    /// <summary>
    /// Adds a child holding the mesh and materials, and returns the prefab itself so calls can be
    /// chained.
    /// </summary>
    public static GameObject WithModel(GameObject prefab, Mesh mesh, params Material[] materials)
    {
        var model = new GameObject("model");
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterials = materials;
        model.transform.SetParent(prefab.transform, false);
        return prefab;
    }

    public static GameObject FishPrefab(string name)
    {
        GameObject prefab = WithModel(Engine.Prefab(name), Box(0.4f, 0.1f, 0.1f), Material(name + "_mat"));
        // The "$animal_" name is the one the mapping log line reports for the fish.
        prefab.AddComponent<Fish>().m_name = "$animal_" + name;
        prefab.AddComponent<ZNetView>();
        ItemDrop item = prefab.AddComponent<ItemDrop>();
        // The item's drop prefab points back at the fish prefab.
        item.m_itemData.m_dropPrefab = prefab;
        return prefab;
    }

    /// <summary>
    /// setUp runs before Engine.Wake, so the fields it sets are in place when the component wakes.
    /// </summary>
    public static GameObject Wake<T>(Action<T>? setUp = null) where T : Component
    {
        GameObject go = Engine.Prefab(typeof(T).Name);
        T component = go.AddComponent<T>();
        setUp?.Invoke(component);
        Engine.Wake(go);
        return go;
    }

    /// <summary>
    /// Each entry becomes one spawner on one list; the list is attached to a new spawn system
    /// before that system is woken.
    /// </summary>
    public static GameObject SpawnList(params (GameObject Prefab, Heightmap.Biome Biome)[] entries)
    {
        GameObject go = Engine.Prefab("SpawnSystem");
        var list = go.AddComponent<SpawnSystemList>();
        foreach (var (prefab, biome) in entries)
            list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = prefab, m_biome = biome });
        go.AddComponent<SpawnSystem>().m_spawnLists.Add(list);
        Engine.Wake(go);
        return go;
    }

    /// <summary>
    /// Builds the prefabs, then wakes the scene registry first and a spawn system after it, as a
    /// world load does.
    /// </summary>
    public static void Load()
    {
        (Fish1, Fish2, Fish4Cave, Fish9) = (FishPrefab("Fish1"), FishPrefab("Fish2"), FishPrefab("Fish4_cave"), FishPrefab("Fish9"));
        // Boar has a view but no Fish component, so it stays out of the catalogue.
        Boar = Engine.Prefab("Boar");
        Boar.AddComponent<ZNetView>();
        Material stone = Material("stone");
        Material crystal = Material("crystal_wall", ("_Color", ShaderPropertyType.Color));
        Material water = Material("barber_Water", ("_Color", ShaderPropertyType.Color), ("_WaveHeight", ShaderPropertyType.Float),
            ("_Tess", ShaderPropertyType.Float), ("_NormalStrength", ShaderPropertyType.Range), ("_Glossiness", ShaderPropertyType.Float),
            ("_DistortTex", ShaderPropertyType.Texture));
        GameObject workbench = Engine.Prefab("piece_workbench");
        WearNTear wear = workbench.AddComponent<WearNTear>();
        (wear.m_health, wear.m_materialType, wear.m_minToolTier) = (1000f, WearNTear.MaterialType.Stone, 2);
        GameObject chest = Engine.Prefab("piece_chest_wood");
        chest.AddComponent<Container>().m_bkg = new Sprite { name = "chest_bkg" };
        ScenePrefabs.AddRange([Fish1, Fish2, Fish4Cave, Fish9, Boar, workbench, chest,
            WithModel(Engine.Prefab("stone_wall_2x1"), Box(2f, 1f, 0.3f), stone),
            WithModel(Engine.Prefab("stone_wall_1x1"), Box(1f, 1f, 0.3f), stone),
            WithModel(Engine.Prefab("stone_floor_2x2"), Box(2f, 2f, 0.3f), stone),
            WithModel(Engine.Prefab("crystal_wall_1x1"), Box(1f, 1f, 0.1f), crystal),
            WithModel(Engine.Prefab("piece_barber"), Box(1f, 1f, 1f), stone, water)]);

        Wake<ZNetScene>(s => s.m_prefabs.AddRange(ScenePrefabs));
        // Fish4_cave and Fish9 stay off this list and reach the catalogue only through the scene
        // registry.
        SpawnList((Fish1, Heightmap.Biome.None), (Fish2, Heightmap.Biome.Swamp | Heightmap.Biome.Plains), (Boar, Heightmap.Biome.Meadows));
        Wake<ZoneSystem>(z => z.m_groundHeight = GroundHeight);
        Wake<Game>();
        Water = Wake<WaterVolume>().GetComponent<WaterVolume>();
        // The water is placed at WaterLevel after it wakes.
        Water.transform.position = new Vector3(0f, WaterLevel, 0f);
    }

    /// <summary>
    /// Each call builds its own prefab and returns a copy placed at the given position; inWater
    /// sets the copy's starting water state.
    /// </summary>
    public static FishingFloat Float(Vector3 position, bool inWater = true)
    {
        GameObject prefab = Engine.Prefab("FishingFloat");
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<FishingFloat>().m_inWater = inWater;
        return Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<FishingFloat>();
    }

    /// <summary>
    /// Returns the Fish component of a new copy of the prefab, placed at the given position.
    /// </summary>
    public static Fish Copy(GameObject prefab, Vector3 position) =>
        Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<Fish>();
}
