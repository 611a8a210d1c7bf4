/*
 * Checks the aquarium the plugin builds into the scene. Built wakes ZNetScene twice, first with
 * the aquarium setting off and then on, and the result is cached in AquariumBuilder's static
 * prefab, so every test and any later wake reuses one build and its captured log. The tests read
 * the prefab's panels, water renderers, water volume, collider and piece components, then its
 * Crystal recipe and hammer entry through ObjectDb, its localized text, and the fish a placed copy
 * shows for what its container holds. Config values and statics are shared across the "plugin"
 * collection, whose tests xUnit runs one at a time, so shared settings a test changes, such as the
 * language or Fish1's scale, are set back.
 */
using UnityEngine;
using Xunit;

namespace ChillFishing.Tests;

[Collection("plugin")]
public class AquariumTests
{
    /// <summary>
    /// Static so the log of the single real build is still there for tests that run after the one
    /// that built it; stays empty if the prefab was already set before Built first ran here.
    /// </summary>
    private static string buildLog = "";

    /// <summary>
    /// A scene wake with the aquarium off builds nothing; the next, with it on, builds it once.
    /// The scene lacks "stone_wall_1x1", so the two short walls are missing.
    /// </summary>
    private static GameObject Built()
    {
        // Only the first call builds; later calls go straight to the cached prefab, so the two
        // wakes and their asserts run once while aquariumPrefab stays set.
        if (AquariumBuilder.aquariumPrefab == null)
        {
            // The same filtered list feeds both wakes, so the building wake also lacks the
            // short-wall source and logs a skipped panel.
            var prefabs = World.ScenePrefabs.Where(p => p.name != "stone_wall_1x1").ToList();
            ChillFishingPlugin.EnableAquariumTest.Value = false;
            World.Wake<ZNetScene>(s => s.m_prefabs.AddRange(prefabs));
            Assert.Null(ZNetScene.instance.GetPrefab("CF_AquariumTest"));
            ChillFishingPlugin.EnableAquariumTest.Value = true;
            buildLog = PluginFixture.Capture(() => World.Wake<ZNetScene>(s => s.m_prefabs.AddRange(prefabs)));
            Assert.Same(AquariumBuilder.aquariumPrefab, ZNetScene.instance.GetPrefab("CF_AquariumTest"));
            // Guards against the wake appending the built prefab to m_prefabs more than once.
            Assert.Single(ZNetScene.instance.m_prefabs, p => p.name == "CF_AquariumTest");
        }
        return AquariumBuilder.aquariumPrefab!;
    }

    /// <summary>
    /// Makes an item prefab whose drop prefab is itself; with withIcon its first icon is named name
    /// + "_icon" and an unnamed one follows, so the recipe test can see that the piece takes the
    /// first icon.
    /// </summary>
    private static GameObject Item(string name, bool withIcon = false)
    {
        GameObject prefab = Engine.Prefab(name);
        ItemDrop item = prefab.AddComponent<ItemDrop>();
        item.m_itemData.m_dropPrefab = prefab;
        if (withIcon) item.m_itemData.m_shared.m_icons = [new Sprite { name = name + "_icon" }, new Sprite()];
        return prefab;
    }

    /// <summary>
    /// Each call makes new prefabs, a hammer whose build table is a fresh "_HammerPieceTable", and
    /// wakes an ObjectDB holding Wood, the hammer and, if asked, Crystal, so the returned table
    /// belongs only to that database.
    /// </summary>
    private static (GameObject Db, PieceTable Hammer) ObjectDb(bool withCrystal)
    {
        GameObject hammer = Item("Hammer");
        PieceTable table = Engine.Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        GameObject[] items = withCrystal ? [Item("Wood"), Item("Crystal", withIcon: true), hammer] : [Item("Wood"), hammer];
        return (World.Wake<ObjectDB>(db => db.m_items.AddRange(items)), table);
    }

    [Fact]
    public void TheAquariumIsBuiltOnceAndRegisteredAsAFindablePiece()
    {
        GameObject aquarium = Built();
        // A second wake, now with every scene prefab including stone_wall_1x1, must not rebuild:
        // the cached prefab and its panel set stay as first built.
        World.Wake<ZNetScene>(s => s.m_prefabs.AddRange(World.ScenePrefabs));
        Assert.Same(aquarium, AquariumBuilder.aquariumPrefab);
        Assert.Contains("source prefab 'stone_wall_1x1' not found, skipping panel", buildLog);
        Assert.Contains("Aquarium geometry built and registered as a findable prefab.", buildLog);

        var panels = aquarium.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name.StartsWith("Panel_")).ToList();
        // Order() makes the check independent of child order; the floor and the two long walls are
        // the only panels.
        Assert.Equal(["Panel_stone_floor_2x2", "Panel_stone_wall_2x1", "Panel_stone_wall_2x1"], panels.Select(p => p.name).Order());
        Assert.All(panels, p => Assert.Equal("crystal_wall", p.sharedMaterial.name));

        Transform water = aquarium.transform.Find("AquariumWater");
        var waterRenderers = water.GetComponentsInChildren<MeshRenderer>(true);
        Assert.Equal(7, waterRenderers.Length);
        foreach (MeshRenderer renderer in waterRenderers)
        {
            Assert.Equal("barber_Water", renderer.sharedMaterial.name);
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            Assert.Equal(new Color(0.2f, 0.45f, 0.55f, 0.6f), block.GetColor("_Color"));
            // The block flattens the water with zero wave height and normal strength and
            // tessellation 1, and writes no _Glossiness float at all.
            Assert.Equal((0f, 1f, 0f), (block.GetFloat("_WaveHeight"), block.GetFloat("_Tess"), block.GetFloat("_NormalStrength")));
            Assert.False(block.HasFloat("_Glossiness"));
        }
        WaterVolume volume = water.GetComponent<WaterVolume>();
        // The prefab's own water volume stays out of WaterVolume.Instances, just as its container
        // below has no inventory.
        Assert.DoesNotContain(volume, WaterVolume.Instances);
        Assert.Equal(0.825f, volume.m_forceDepth, 4);
        Assert.Equal(new Vector3(3f, 1.35f, 1.5f), aquarium.GetComponent<BoxCollider>().size);
        Assert.True(aquarium.GetComponent<ZNetView>().m_persistent);
        // The prefab itself stays out of the world: its container never wakes to be opened.
        Assert.Null(aquarium.GetComponent<Container>().GetInventory());

        Piece piece = aquarium.GetComponent<Piece>();
        Assert.Equal(("$chillfishing_aquarium", "$chillfishing_aquarium_desc", Piece.PieceCategory.Misc), (piece.m_name, piece.m_description, piece.m_category));
        WearNTear wear = aquarium.GetComponent<WearNTear>();
        Assert.Equal((1000f, WearNTear.MaterialType.Stone, 2), (wear.m_health, wear.m_materialType, wear.m_minToolTier));
        Container container = aquarium.GetComponent<Container>();
        Assert.Equal((1, 1, Container.PrivacySetting.Public, "chest_bkg"), (container.m_width, container.m_height, container.m_privacy, container.m_bkg.name));
    }

    [Fact]
    public void TheAquariumCostsOneCrystalAndJoinsTheHammerOnce()
    {
        Piece piece = Built().GetComponent<Piece>();
        var (_, hammer) = ObjectDb(withCrystal: true);
        // Waking a second database with its own hammer must not add the piece again to the first
        // hammer's table, which keeps exactly one entry.
        ObjectDb(withCrystal: true);
        Assert.Equal(["CF_AquariumTest"], hammer.m_pieces.Select(p => p.name));
        Piece.Requirement cost = Assert.Single(piece.m_resources);
        Assert.Equal(("Crystal", 1, true), (cost.m_resItem.name, cost.m_amount, cost.m_recover));
        Assert.Equal("Crystal_icon", piece.m_icon.name);

        // Without Crystal the recipe step logs and finds no cost item, yet after the wake and the
        // extra direct call this database's hammer still lists the piece exactly once.
        var (db, otherHammer) = ObjectDb(withCrystal: false);
        string log = PluginFixture.Capture(() => AquariumBuilder.ApplyRecipeAndRegisterInHammer(db.GetComponent<ObjectDB>()));
        Assert.Contains("'Crystal' item prefab still not found", log);
        Assert.Equal(["CF_AquariumTest"], otherHammer.m_pieces.Select(p => p.name));
    }

    [Theory]
    [InlineData("English", "Aquarium", "Holds a single fish.")]
    [InlineData("Swedish", "Aquarium", "Holds a single fish.")]
    [InlineData("Chinese", "水族箱", "可容纳一条鱼。")]
    [InlineData("Russian", "Аквариум", "Вмещает одну рыбу.")]
    public void TheAquariumShowsItsNameInTheSelectedLanguage(string language, string name, string description)
    {
        Piece piece = Built().GetComponent<Piece>();
        // Swedish expects the English strings, so a language without its own text shows English;
        // the language is set back afterwards because Localization.instance is shared.
        Localization.instance.SetupLanguage(language);
        Assert.Equal(name, Localization.instance.Localize(piece.m_name));
        Assert.Equal(description, Localization.instance.Localize(piece.m_description));
        Localization.instance.SetupLanguage("English");
    }

    [Fact]
    public void AFishPutInThePlacedAquariumSwimsInsideItsWater()
    {
        // A placed copy is a live instance, so unlike the prefab its container has an inventory to
        // fill.
        GameObject placed = Object.Instantiate(Built(), new Vector3(500f, 0f, 500f), Quaternion.identity);
        Inventory inventory = placed.GetComponent<Container>().GetInventory();
        Transform water = placed.transform.Find("AquariumWater");
        ItemDrop.ItemData perch = World.Fish1.GetComponent<ItemDrop>().m_itemData;
        inventory.AddItem(perch);
        // 26 frames of 0.02 s, 0.52 s in all, give the aquarium time to react to the new item
        // before the fish is looked up.
        PluginFixture.Frames(26, 0.02f);
        Transform fish = water.Find("AquariumFish");
        Assert.NotNull(fish);
        Assert.Same(World.Fish1.GetComponentInChildren<MeshFilter>().sharedMesh, fish.GetComponentInChildren<MeshFilter>().sharedMesh);
        Assert.Contains(fish.GetComponentsInChildren<MonoBehaviour>(true), c => c.GetType().Name == "FreeSwimAI");

        var path = new HashSet<Vector3>();
        for (int frame = 0; frame < 400; frame++)
        {
            PluginFixture.Frames(1, 0.05f);
            Vector3 p = fish.localPosition;
            path.Add(p);
            // Every position must lie strictly inside ±(1.3875, 0.4125, 0.6375) in the water's
            // local space across 20 s of 0.05 s frames.
            Assert.True(Math.Abs(p.x) < 1.3875f && Math.Abs(p.y) < 0.4125f && Math.Abs(p.z) < 0.6375f, p.ToString());
        }
        // More than 100 distinct positions out of 400 samples show the fish really moves rather
        // than sitting in place.
        Assert.True(path.Count > 100);

        inventory.RemoveItem(perch);
        inventory.AddItem(new ItemDrop.ItemData { m_dropPrefab = World.Fish1 });
        PluginFixture.Frames(26, 0.02f);
        // A different ItemData with the same drop prefab keeps the existing fish object instead of
        // replacing it; a Boar item then shows no fish.
        Assert.Same(fish, water.Find("AquariumFish"));
        inventory.GetAllItems().Clear();
        inventory.AddItem(new ItemDrop.ItemData { m_dropPrefab = World.Boar });
        PluginFixture.Frames(26, 0.02f);
        Assert.Null(water.Find("AquariumFish"));

        inventory.GetAllItems().Clear();
        inventory.AddItem(perch);
        PluginFixture.Frames(26, 0.02f);
        Assert.NotNull(water.Find("AquariumFish"));
        inventory.GetAllItems().Clear();
        PluginFixture.Frames(26, 0.02f);
        Assert.Null(water.Find("AquariumFish"));

        // A fish that nearly fills the tank starts and stays in its small swim box, (0.1175, 0.0525,
        // 0.02), so it never pokes through the walls.
        World.Fish1.transform.localScale = new Vector3(8f, 8f, 8f);
        inventory.AddItem(perch);
        PluginFixture.Frames(26, 0.02f);
        World.Fish1.transform.localScale = Vector3.one;
        fish = water.Find("AquariumFish");
        for (int frame = 0; frame < 400; frame++)
        {
            PluginFixture.Frames(1, 0.05f);
            Vector3 p = fish.localPosition;
            // The limits add 0.0001 to the swim box named above to absorb float rounding.
            Assert.True(Math.Abs(p.x) <= 0.1176f && Math.Abs(p.y) <= 0.0526f && Math.Abs(p.z) <= 0.0201f, p.ToString());
        }
        Object.Destroy(placed);
    }
}
