/*
 * Stand-in for the game's build pieces, containers, item database and localization: plain data
 * and lookups written from the mod's callers, so the aquarium piece can be built, registered,
 * filled and named. No game is needed or used.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Plain data holders for build pieces, wear, containers, the item database and localization.
/// Container.Awake builds its Inventory from its name, width and height, so GetInventory gives null
/// until the component is woken. ObjectDB.instance is set only once an ObjectDB's Awake runs.
/// </summary>
public class EffectList
{
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public bool m_groundPiece;
    public Requirement[] m_resources = new Requirement[0];
    public Sprite m_icon;

    public enum PieceCategory
    {
        Misc,
        Crafting,
        Building,
        Furniture
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood
    }

    public float m_health = 100f;
    public MaterialType m_materialType = MaterialType.Wood;
    public bool m_noSupportWear = true;
    public bool m_noRoofWear = true;
    public bool m_supports = true;
    public bool m_burnable = true;
    public int m_minToolTier;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_switchEffect = new EffectList();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool AddItem(ItemDrop.ItemData item)
    {
        // Each added item takes one slot, counted against width times height, with no stacking;
        // the game's inventory also stacks items.
        if (m_inventory.Count >= m_width * m_height) return false;
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    public Sprite m_bkg;
    private Inventory m_inventory;

    private void Awake()
    {
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    public void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = "English";

    /// <summary>
    /// Set up in the selected language on first use.
    /// </summary>
    public static Localization instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new Localization();
                s_instance.SetupLanguage(s_instance.m_language);
            }
            return s_instance;
        }
    }

    public void SetupLanguage(string language)
    {
        m_language = language;
        m_words.Clear();
    }

    public string GetSelectedLanguage() => m_language;

    private void AddWord(string key, string text) => m_words[key] = text;

    /// <summary>
    /// Replaces each "$key" with its word; a key with no word stays as written.
    /// </summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}
