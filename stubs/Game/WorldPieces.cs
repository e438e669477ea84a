// Stand-in for the game's built and world objects (Piece, PieceTable, CraftingStation, Container, ItemStand,
// Fireplace, CookingStation, Fermenter, WearNTear, TreeBase, MineRock, MineRock5, Pickable, TeleportWorld,
// TeleportWorldTrigger, EffectArea): their data, plus the plain behaviour the mod leans on. Only what the mod uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category = PieceCategory.Misc;
    public CraftingStation m_craftingStation;
    public bool m_groundOnly;
    public Requirement[] m_resources = new Requirement[0];

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    internal static void ClearAll() => s_allPieces.Clear();

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    // Drops what the piece was built from (the recoverable part) where it stands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement req in m_resources)
        {
            if (req == null || req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            ItemDrop.ItemData item = req.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = req.m_resItem.gameObject;
            Vector3 at = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
            ItemDrop.DropItem(item, req.m_amount, at, Quaternion.identity);
        }
    }

    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        Furniture = 4,
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;

    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    internal bool m_inUse;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_piece = GetComponentInParent<Piece>();
        // The inventory is kept only in memory here; the game's Container also saves it into its
        // ZDO and loads it back, so in this stub the contents go when the object goes.
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    private bool CheckAccess(long playerID)
    {
        if (m_privacy == PrivacySetting.Public || m_privacy == PrivacySetting.Group) return true;
        return m_piece == null || m_piece.GetCreator() == 0L || m_piece.GetCreator() == playerID;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_inventory == null || m_nview == null || !m_nview.IsValid()) return false;
        Player player = character as Player;
        if (player == null) return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // Everything inside falls out around the container.
    private void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            Vector3 at = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
            ItemDrop.DropItem(item, 0, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }
        m_inventory.RemoveAll();
    }

    public string GetHoverText() =>
        Localization.instance.Localize(m_name + (m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "")
            + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public enum PrivacySetting
    {
        Private,
        Group,
        Public,
    }
}

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetAttachedItem() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_item, "") : "";

    public bool HaveAttachment() => GetAttachedItem() != "";

    private bool CanAttach(ItemDrop.ItemData item)
    {
        if (m_supportedItems.Count == 0) return true;
        return item.m_dropPrefab != null && m_supportedItems.Exists(s => s != null && s.gameObject.name == item.m_dropPrefab.name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || HaveAttachment()) return false;
        if (item == null || !CanAttach(item))
        {
            user.Message(MessageHud.MessageType.Center, "$piece_itemstand_cantattach");
            return true;
        }
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        // Only the prefab name is stored, so quality, variant and custom data are lost, and
        // Interact gives back a fresh item of that prefab; the game's ItemStand also keeps the
        // item's variant and quality in the ZDO.
        m_nview.GetZDO().Set(ZDOVars.s_item, item.m_dropPrefab.name);
        user.GetInventory().RemoveItem(item, 1);
        return true;
    }

    // E takes the attached item back off the stand.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment()) return false;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(GetAttachedItem()) : null;
        if (prefab != null && !user.GetInventory().AddItem(prefab, 1)) return true;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_item, "");
        return true;
    }

    public string GetHoverText() =>
        Localization.instance.Localize(m_name + (HaveAttachment() ? " (" + GetAttachedItem() + ")" : " ( $piece_itemstand_empty )"));

    public string GetHoverName() => Localization.instance.Localize(m_name);
}

// A fire: fuel in its ZDO burns down over time; while it burns, its child heat area is on.
public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && !m_infiniteFuel && m_secPerFuel > 0f)
        {
            // Fuel burns by frame time only while this object updates, so a fire nobody has loaded
            // never burns down; the game's Fireplace stores the last update time in its ZDO and
            // burns the whole elapsed time at once.
            float fuel = Mathf.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel);
            m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
        }
        if (m_enabledObject != null && m_enabledObject.activeSelf != IsBurning()) m_enabledObject.SetActive(IsBurning());
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    private bool AddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_infiniteFuel || m_fuelItem == null || item == null) return false;
        if (item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        if (GetFuel() > m_maxFuel - 1f)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore");
            return true;
        }
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
        user.GetInventory().RemoveItem(item, 1);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => AddFuel(user, item);

    // E feeds the fire one fuel item from the inventory.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_fuelItem == null) return false;
        ItemDrop.ItemData fuel = user.GetInventory().GetItem(m_fuelItem.m_itemData.m_shared.m_name);
        return fuel != null && AddFuel(user, fuel);
    }

    public string GetHoverText() =>
        Localization.instance.Localize(m_name + " ( $piece_fire_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel + " )");

    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public class CookingStation : MonoBehaviour
{
    public string m_name = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }
}

public class Fermenter : MonoBehaviour
{
    public string m_name = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }
}

// A piece's health, in its ZDO: damage takes it down, and at zero the piece drops its resources and is gone.
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // RPC_Damage is called directly here, where the game's WearNTear sends it as an RPC to the
        // owner, so a hit made on a peer that doesn't own the piece is dropped by the owner check.
        RPC_Damage(ZNet.GetUID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        // The raw total damage is taken; the game's WearNTear first applies the piece's damage
        // modifiers to the hit.
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy();
    }

    private void Destroy()
    {
        if (m_piece != null) m_piece.DropResources();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>
/// Empty here, with none of the game's TreeBase health, damage or log drops.
/// </summary>
public class TreeBase : MonoBehaviour
{
}

/// <summary>
/// Empty here, with none of the game's MineRock health, damage or drops.
/// </summary>
public class MineRock : MonoBehaviour
{
}

/// <summary>
/// Empty here, with none of the game's MineRock5 health, damage or drops.
/// </summary>
public class MineRock5 : MonoBehaviour
{
}

/// <summary>
/// Empty here, with none of the game's Pickable picking or respawn behaviour.
/// </summary>
public class Pickable : MonoBehaviour
{
}

// A portal: its tag is in its ZDO; Teleport sends the player to the other portal with the same tag.
public class TeleportWorld : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    private static readonly List<TeleportWorld> s_all = new List<TeleportWorld>();

    public float m_exitDistance = 1f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_all.Add(this);
    }

    private void OnDestroy() => s_all.Remove(this);

    internal static void ClearAll() => s_all.Clear();

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";

    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_tag, text ?? "");
    }

    private TeleportWorld Target()
    {
        string tag = GetText();
        return s_all.Find(t => t != null && t != this && t.GetText() == tag);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Teleport(Player player)
    {
        if (player == null || m_nview == null || !m_nview.IsValid()) return;
        // The player's inventory is not checked for items that can't be teleported, unlike the
        // game's TeleportWorld, which refuses such a player.
        TeleportWorld target = Target();
        if (target == null)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_portal_unconnected");
            return;
        }
        Transform exit = target.transform;
        player.TeleportTo(exit.position + exit.forward * target.m_exitDistance + Vector3.up, exit.rotation, true);
    }

    // E names the portal (the tag).
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || TextInput.instance == null) return false;
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() =>
        Localization.instance.Localize("$piece_portal $piece_portal_tag: \"" + GetText() + "\" "
            + (Target() != null ? "$piece_portal_connected" : "$piece_portal_unconnected")
            + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");

    public string GetHoverName() => Localization.instance.Localize("$piece_portal");

    // Called by TeleportWorldTrigger.
    internal void Enter(Player player) => Teleport(player);
}

// The portal's trigger volume. The stand-in engine has no trigger messages, so it checks each frame whether the
// local player has just come inside it (the same moment OnTriggerEnter marks).
public class TeleportWorldTrigger : MonoBehaviour
{
    private TeleportWorld m_teleportWorld;
    private Collider m_collider;
    private bool m_inside;

    private void Awake()
    {
        m_teleportWorld = GetComponentInParent<TeleportWorld>();
        m_collider = GetComponent<Collider>();
    }

    private void Update()
    {
        Player p = Player.m_localPlayer;
        bool inside = p != null && m_collider != null && m_collider.enabled
            && m_collider.bounds.Contains(p.transform.position + Vector3.up * 0.5f);
        if (inside && !m_inside) OnTriggerEnter(p.GetComponent<Collider>());
        m_inside = inside;
    }

    private void OnTriggerEnter(Collider colliderIn)
    {
        Player player = colliderIn != null ? colliderIn.GetComponentInParent<Player>() : null;
        if (player != null && player == Player.m_localPlayer && m_teleportWorld != null) m_teleportWorld.Enter(player);
    }
}

// A volume with effects (heat, fire...), found by point.
public class EffectArea : MonoBehaviour
{
    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;

    private Collider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        s_allAreas.Add(this);
    }

    private void OnDestroy() => s_allAreas.Remove(this);

    internal static void ClearAll() => s_allAreas.Clear();

    // The first active area of this type whose collider comes within radius of the point.
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area == null || !area.isActiveAndEnabled || (area.m_type & type) == 0) continue;
            if (area.m_collider == null || !area.m_collider.enabled) continue;
            if (Vector3.Distance(area.m_collider.ClosestPoint(p), p) <= radius) return area;
        }
        return null;
    }

    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
        NoMonsters = 32,
        WarmCozyArea = 64,
    }
}
