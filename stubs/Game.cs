// Stand-in for the game's own classes that the plug-in reads and patches.
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a, the same in every process.
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        // The game's own GetStableHashCode uses a different formula, so the hashes here don't
        // match the game's.
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public class ItemDrop:MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }

        public class SharedData
        {
            public enum ItemType { OneHandedWeapon, TwoHandedWeapon }
            public enum AnimationState { OneHanded, TwoHandedAxe }

            public string m_name, m_description;
            public ItemType m_itemType, m_attachOverride;
            public AnimationState m_animationState;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
        }
    }
}

public class Piece:MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
    }
}

public class CraftingStation:MonoBehaviour { }

public class Recipe:ScriptableObject
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
}

public class ObjectDB:MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(int hash) { return m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null; }
}

public class ZNetScene:MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null; }
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical }

    public string m_attackAnimation;
    public int m_attackChainLevels;
    public bool m_attackRandomAnimations;
    public AttackType m_attackType;
    ItemDrop.ItemData m_weapon;
    ZSyncAnimation m_zanim;

    // Starts a swing with the current weapon, unless one is already on.
    public bool Start(Humanoid character, ZSyncAnimation zanim)
    {
        if (character.InAttack()) return false;
        m_weapon = character.GetCurrentWeapon();
        m_zanim = zanim;
        character.m_currentAttack = this;
        return true;
    }
}

public class Character:MonoBehaviour { }

public class Humanoid:Character
{
    public ItemDrop.ItemData m_rightItem;
    // The host clears it when the swing ends.
    public Attack m_currentAttack;

    public bool InAttack() { return m_currentAttack != null; }
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }
}

public class ZSyncAnimation:MonoBehaviour
{
    public float m_speed = 1f;

    public void SetSpeed(float speed) { m_speed = speed; }
}

public class CharacterAnimEvent:MonoBehaviour
{
    Character m_character;

    void Awake() { m_character = GetComponent<Character>(); }

    public void Speed(float speedScale) { m_character.GetComponent<ZSyncAnimation>().SetSpeed(speedScale); }
}

public class ZDO
{
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public void Set(int hash, int value) { m_ints[hash] = value; }
    public int GetInt(int hash, int defaultValue) { return m_ints.TryGetValue(hash, out int value) ? value : defaultValue; }
}

public static class ZDOVars
{
    public static readonly int s_rightItem = "RightItem".GetStableHashCode(), s_rightBackItem = "RightBackItem".GetStableHashCode();
}

public class ZNetView:MonoBehaviour
{
    public ZDO m_zdo;
    public bool m_owner;

    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return m_owner; }
}

public class VisEquipment:MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_isPlayer;
    // The item hashes shown.
    public int m_rightItem, m_leftBackItem, m_rightBackItem;

    public void SetRightItemVisual(int hash) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_rightItem, hash); }

    public void SetRightBackItem(int hash) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_rightBackItem, hash); }

    /// <summary>
    /// Only stores the hash; the game's method also builds the item's model on the character.
    /// </summary>
    public void SetRightHandEquipped(int hash) { m_rightItem = hash; }

    public void SetBackEquipped(int leftItem, int rightItem)
    {
        m_leftBackItem = leftItem;
        m_rightBackItem = rightItem;
    }
}
