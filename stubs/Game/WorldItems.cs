// Stand-in for the game's item database and items (ObjectDB, ItemDrop with ItemData and SharedData, Inventory,
// Recipe): item prefabs by name hash, items on the ground saved in their ZDO, and plain stacking inventories.
// Only what the mod uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Takes over another database's content (as when a world is entered from the menu).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null;

    public StatusEffect GetStatusEffect(int nameHash) =>
        m_StatusEffects.Find(se => se != null && se.name.GetStableHashCode() == nameHash);

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;
    private float m_spawnTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        // The item drops as the database's prefab of this name (a copy's own reference would point at itself).
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        if (m_nview == null || !m_nview.IsValid()) return;
        // A fresh ZDO gets this item's data; a ZDO that already holds an item gives it back.
        if (m_nview.GetZDO().GetInt(ZDOVars.s_stack, 0) == 0) Save();
        else Load();
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        // Only stack, quality, variant and the custom data go into the ZDO, so durability and the
        // crafter's ID and name fall back to the prefab's values when Load runs again; the game's
        // ItemDrop saves those as well.
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, m_itemData.m_variant);
        zdo.Set(ZDOVars.s_dataCount, m_itemData.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> kv in m_itemData.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i, kv.Value);
            i++;
        }
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = Mathf.Min(zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack), Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, 1);
        m_itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, 0);
        m_itemData.m_customData.Clear();
        int n = zdo.GetInt(ZDOVars.s_dataCount, 0);
        for (int i = 0; i < n; i++) m_itemData.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        return !autoPickupDelay || Time.time - m_spawnTime > 0.5f;
    }

    // There is no tar in this world, so nothing is ever stuck in it.
    public bool InTar() => false;

    public bool IsPiece() => GetComponent<Piece>() != null;

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "")
            + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
        return Localization.instance.Localize(text);
    }

    public string GetHoverName() => Localization.instance.Localize(m_itemData.m_shared.m_name);

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanPickup(false)) return false;
        return character.Pickup(gameObject, true, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemData item) => false;

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public long m_crafterID;
        public string m_crafterName = "";
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        // The shared data stays shared; the custom data is copied.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;

        public bool IsWeapon() =>
            m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Bow ||
            m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft ||
            m_shared.m_itemType == ItemType.Torch;

        public bool IsEquipable() =>
            IsWeapon() || m_shared.m_itemType == ItemType.Shield || m_shared.m_itemType == ItemType.Helmet ||
            m_shared.m_itemType == ItemType.Chest || m_shared.m_itemType == ItemType.Legs ||
            m_shared.m_itemType == ItemType.Shoulder || m_shared.m_itemType == ItemType.Utility ||
            m_shared.m_itemType == ItemType.Tool;

        public bool HaveSecondaryAttack() =>
            m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
        }

        public enum AnimationState
        {
            Unarmed,
            OneHanded,
            TwoHandedClub,
            Bow,
            Shield,
            Torch,
            LeftTorch,
            Atgeir,
            TwoHandedAxe,
            FishingRod,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public int m_toolTier;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_attackStatusEffect;
            public EffectList m_hitEffect = new EffectList();
            public PieceTable m_buildPieces;
        }
    }
}

// A bag of item stacks with room for width x height stacks.
public class Inventory
{
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width;
    private readonly int m_height;
    /// <summary>
    /// Stacks here hold no grid position, unlike the game's Inventory, which gives each stack its
    /// own slot on the width by height grid.
    /// </summary>
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public Sprite GetBkg() => m_bkg;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    private static int MaxStack(ItemDrop.ItemData item) => Mathf.Max(1, item.m_shared.m_maxStackSize);

    // How many of this item still fit: the room left on its stacks plus the empty slots.
    private int Room(ItemDrop.ItemData item)
    {
        int max = MaxStack(item), room = GetEmptySlots() * max;
        foreach (ItemDrop.ItemData have in m_inventory)
            if (Same(have, item)) room += Mathf.Max(0, max - have.m_stack);
        return room;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack < 0 ? item.m_stack : stack);

    public bool CanAddItem(GameObject prefab, int stack = 1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    // All or nothing: fills the stacks there are, then new slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack, max = MaxStack(item);
        foreach (ItemDrop.ItemData have in m_inventory)
        {
            if (left <= 0) break;
            if (!Same(have, item) || have.m_stack >= max) continue;
            int put = Mathf.Min(left, max - have.m_stack);
            have.m_stack += put;
            left -= put;
        }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData slot = first ? item : item.Clone();
            first = false;
            slot.m_stack = Mathf.Min(left, max);
            left -= slot.m_stack;
            m_inventory.Add(slot);
        }
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) Changed();
        return removed;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) n += item.m_stack;
        return n;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name) > 0;

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        return m_inventory.Find(item =>
            (isPrefabName ? item.m_dropPrefab != null && item.m_dropPrefab.name == name : item.m_shared.m_name == name)
            && (quality < 0 || item.m_quality == quality));
    }

    public float GetTotalWeight()
    {
        float w = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) w += item.GetWeight();
        return w;
    }

    // Moves every item that fits out of the other inventory into this one.
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
            if (AddItem(item.Clone())) fromInventory.RemoveItem(item);
    }

    private void Changed() => m_onChanged?.Invoke();
}
