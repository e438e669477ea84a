// Stand-in for the game's Humanoid (with ItemSet): a character with an inventory, items in its hands and weapon
// attacks. A creature gets its default items (and one random weapon and one random set) on Start and holds
// its first weapon. Using an item first offers it to the hovered Interactable, then equips or unequips it.
// Only what the mod uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];

    protected Inventory m_inventory;
    internal ItemDrop.ItemData m_rightItem;
    internal ItemDrop.ItemData m_leftItem;
    internal ItemDrop.ItemData m_hiddenRightItem;
    internal ItemDrop.ItemData m_hiddenLeftItem;
    private Attack m_currentAttack;

    protected override void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
        base.Awake();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Start()
    {
        base.Start();
        if (!IsPlayer()) GiveDefaultItems();
    }

    private void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomSets.Length > 0)
        {
            ItemSet set = m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)];
            if (set != null) foreach (GameObject prefab in set.m_items) GiveDefaultItem(prefab);
        }
        EquipFirstWeapon();
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        if (prefab != null) m_inventory.AddItem(prefab, 1);
    }

    internal ItemDrop.ItemData EquipFirstWeapon()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.IsWeapon() && EquipItem(item, false)) return item;
        return null;
    }

    public Inventory GetInventory() => m_inventory;

    public virtual GameObject GetHoverObject() => null;

    // ---- hands ----

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return null;
    }

    // A shield goes in the left hand, anything else equipable in the right (a two-handed weapon empties the left).
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) return true;
        // This stub keeps only the two hand slots, so equipable items other than shields (armour
        // included) land in the right hand. The game instead gives helmets, chest, legs, capes and
        // utility items their own slots, which leaves the hands untouched.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            if (m_leftItem != null) UnequipItem(m_leftItem, false);
            m_leftItem = item;
        }
        else
        {
            if (m_rightItem != null) UnequipItem(m_rightItem, false);
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon && m_leftItem != null) UnequipItem(m_leftItem, false);
            m_rightItem = item;
        }
        m_hiddenRightItem = null;
        m_hiddenLeftItem = null;
        // triggerEquipEffects is ignored here, so equipping plays no effects. In the game, equip
        // effects are played when it is true.
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // triggerEquipEffects is ignored here as well, unlike the game, where unequipping with it
        // set plays the unequip effects.
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (m_rightItem == item || m_leftItem == item);

    // Puts the hand items away (on the back); a second call takes them out again.
    public void HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null)
        {
            ItemDrop.ItemData right = m_hiddenRightItem, left = m_hiddenLeftItem;
            if (right != null && m_inventory.ContainsItem(right)) EquipItem(right);
            if (left != null && m_inventory.ContainsItem(left)) EquipItem(left);
            m_hiddenRightItem = m_hiddenLeftItem = null;
            return;
        }
        ItemDrop.ItemData r = m_rightItem, l = m_leftItem;
        UnequipItem(r, false);
        UnequipItem(l, false);
        m_hiddenRightItem = r;
        m_hiddenLeftItem = l;
    }

    // ---- attacks ----

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack attack = secondaryAttack ? (weapon.HaveSecondaryAttack() ? weapon.m_shared.m_secondaryAttack : null) : weapon.m_shared.m_attack;
        if (attack == null) return false;
        if (target != null)
        {
            Vector3 to = target.transform.position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 1e-4f)
            {
                SetLookDir(to);
                transform.rotation = Quaternion.LookRotation(to);
            }
        }
        Attack current = attack.Clone();
        if (!current.Start(this, weapon, target)) return false;
        m_currentAttack = current;
        return true;
    }

    public override bool InAttack() => m_currentAttack != null;

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (m_currentAttack != null && m_currentAttack.Update(dt)) m_currentAttack = null;
    }

    // Turns to the object and plays the interact animation.
    private void DoInteractAnimation(GameObject target)
    {
        if (target != null)
        {
            Vector3 to = target.transform.position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 1e-4f) SetLookDir(to);
        }
        if (m_zanim != null) m_zanim.SetTrigger("interact");
    }

    // ---- using and picking up ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        GameObject hover = GetHoverObject();
        Interactable target = hover != null ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item))
        {
            DoInteractAnimation(hover);
            return;
        }
        // Only equipable items are handled past the hover target here. The game also eats food and
        // drinks potions when a consumable is used, while this stub answers those with the fixed
        // message below.
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else EquipItem(item);
            return;
        }
        Message(MessageHud.MessageType.Center, "You can't use that here.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || IsDead() || !drop.CanPickup(autoPickupDelay)) return false;
        drop.Load();
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item)) return false;
        int stack = item.m_stack;
        string name = item.m_shared.m_name;
        if (!m_inventory.AddItem(item)) return false;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.Destroy();
        else Destroy(go);
        if (autoequip && item.IsWeapon() && GetCurrentWeapon() == null && IsPlayer() && m_inventory.ContainsItem(item)) EquipItem(item);
        Message(MessageHud.MessageType.TopLeft, "Picked up " + name, stack);
        return true;
    }
}
