/*
 * Runs after the game's own auto-pickup and does a second sphere query around the mount for the
 * local rider. The private pickup fields are read by reflection. Each hit then passes the same
 * kinds of checks as a normal pickup before Player.Pickup is called.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex;

// While riding, loose items around the mount are picked up by the rider,
// within the game's own pickup range plus the mount's radius and within the
// rider's carry weight.
[HarmonyPatch]
internal static class RidePickup
{
    /// <summary>
    /// Reused buffer; hits beyond 64 are ignored for that call.
    /// </summary>
    static readonly Collider[] Near = new Collider[64];
    /// <summary>
    /// Caps the debug lines at 20.
    /// </summary>
    static int _said;

    static readonly FieldInfo PickupMask = AccessTools.Field(typeof(Player), "m_autoPickupMask");
    static readonly FieldInfo PickupOn = AccessTools.Field(typeof(Player), "m_enableAutoPickup");
    static readonly FieldInfo PickupRange = AccessTools.Field(typeof(Player), "m_autoPickupRange");

    static Character Ridden(Player p)
    {
        if (!Plugin.Enabled.Value || p == null || p != Player.m_localPlayer || Mount.Riding == null)
        {
            return null;
        }
        return Mount.Riding.GetControlledComponent() as Character;
    }

    [HarmonyPatch(typeof(Player), "AutoPickup"), HarmonyPostfix]
    static void PickNearFeet(Player __instance)
    {
        // The animal sits on the ground, not at the player's height, so the
        // sphere is centred over the mount rather than over the player.
        Character c = Ridden(__instance);
        if (c == null || PickupOn == null || !(bool)PickupOn.GetValue(null) || __instance.IsTeleporting() || PickupMask == null || PickupRange == null)
        {
            return;
        }
        // Reach is the game's range plus the capsule radius scaled by the larger horizontal scale,
        // or plus 0.5 without a capsule. For example, range 2, radius 0.8 and scale 1.5 give 3.2.
        float reach = (float)PickupRange.GetValue(__instance) + (c.GetComponent<CapsuleCollider>() != null ? c.GetComponent<CapsuleCollider>().radius * Mathf.Max(c.transform.lossyScale.x, c.transform.lossyScale.z) : 0.5f);
        Vector3 p = c.transform.position + Vector3.up * 0.5f;
        int count = Physics.OverlapSphereNonAlloc(p, reach, Near, (int)PickupMask.GetValue(__instance));
        Inventory inv = __instance.GetInventory();
        for (int i = 0; i < count; i++)
        {
            Rigidbody body = Near[i].attachedRigidbody;
            ItemDrop item = body != null ? body.GetComponent<ItemDrop>() : null;
            if (item == null || !item.m_autoPickup || item.IsPiece() || __instance.HaveUniqueKey(item.m_itemData.m_shared.m_name))
            {
                continue;
            }
            ZNetView nv = item.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
            {
                continue;
            }
            // The item can't be picked up yet, so ownership is requested and a later call can take
            // it.
            if (!item.CanPickup(true))
            {
                item.RequestOwn();
                continue;
            }
            if (item.InTar())
            {
                continue;
            }
            item.Load();
            // Skipped when the item would not fit or would put the rider over their carry weight.
            if (!inv.CanAddItem(item.m_itemData) || item.m_itemData.GetWeight() + inv.GetTotalWeight() > __instance.GetMaxCarryWeight())
            {
                continue;
            }
            if (_said < 20)
            {
                _said++;
                Plugin.Debug("[ride] picked up " + item.m_itemData.m_shared.m_name + " from the saddle");
            }
            __instance.Pickup(item.gameObject, true, true);
        }
    }
}
