/*
 * Gives pack animals whose kind appears in the size table a hidden child container used as saddle
 * bags. It opens that container for a player and drops its contents when the animal dies. Attach
 * builds the container once per animal under a fixed child name, and Of finds it again by that
 * name, so every other method needs Attach to have run first. The chest background sprite is
 * copied from the wooden chest prefab and cached once the scene can supply it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex;

[HarmonyPatch]
internal static class Bags
{
    /// <summary>
    /// Slot grid width and height per mount kind, matched without regard to case; Deer gets 5x2, or
    /// 10 slots.
    /// </summary>
    private static readonly Dictionary<string, Vector2Int> Size = new(StringComparer.OrdinalIgnoreCase)
    {
        { "Deer", new Vector2Int(5, 2) },
        { "Lox", new Vector2Int(6, 3) }
    };

    /// <summary>
    /// Looked up by reflection and left null if no parameterless DropAllItems exists, so each
    /// caller checks it before invoking.
    /// </summary>
    private static readonly MethodInfo DropAll = AccessTools.Method(typeof(Container), "DropAllItems", Type.EmptyTypes);

    internal static bool IsPacker(Character c)
    {
        // A kind missing from the size table is never treated as a pack animal.
        return c != null && Size.ContainsKey(Mount.Kind(c.gameObject));
    }

    private static Container Of(Character c)
    {
        Transform t = c != null ? c.transform.Find("Evremex_Bags") : null;
        return t != null ? t.GetComponent<Container>() : null;
    }

    internal static void Attach(Character c)
    {
        if (c == null || !Size.TryGetValue(Mount.Kind(c.gameObject), out var size))
            return;
        ZNetView nv = Leash.View(c);
        if (nv == null || nv.GetZDO() == null || Of(c) != null)
            return;
        // The object starts inactive so the Container's Awake runs only at the SetActive(true)
        // below, after its size, owner view and options are filled in.
        var go = new GameObject("Evremex_Bags");
        go.SetActive(false);
        go.transform.SetParent(c.transform, false);
        var container = go.AddComponent<Container>();
        container.m_name = "Saddle bags";
        container.m_width = size.x;
        container.m_height = size.y;
        container.m_rootObjectOverride = nv;
        container.m_privacy = Container.PrivacySetting.Public;
        container.m_checkGuardStone = false;
        container.m_autoDestroyEmpty = false;
        container.m_defaultItems = new DropTable();
        container.m_bkg = Background();
        go.SetActive(true);
    }

    private static Sprite _bkg;

    /// <summary>
    /// Returns null without caching while the scene is not up, so a later call can still succeed;
    /// Open retries this for bags built too early.
    /// </summary>
    private static Sprite Background()
    {
        if (_bkg != null || ZNetScene.instance == null)
            return _bkg;
        GameObject chest = ZNetScene.instance.GetPrefab("piece_chest_wood");
        Container c = chest != null ? chest.GetComponent<Container>() : null;
        _bkg = c != null ? c.m_bkg : null;
        return _bkg;
    }

    internal static bool Empty(Character c)
    {
        Container bag = Of(c);
        return bag == null || bag.GetInventory() == null || bag.GetInventory().NrOfItems() == 0;
    }

    internal static void Open(Player p, Character c)
    {
        if (!IsPacker(c))
            return;
        Container bag = Of(c);
        if (bag == null)
        {
            p.Message(MessageHud.MessageType.Center, "These bags aren't ready yet.");
            return;
        }
        if (bag.m_bkg == null)
            bag.m_bkg = Background();
        bag.Interact(p, false, false);
        Plugin.Debug("[bags] opening " + c.name + "'s bags (" + bag.m_width + "x" + bag.m_height + ")");
    }

    internal static void SpillNow(Character c)
    {
        Container bag = Of(c);
        if (bag == null || Empty(c) || DropAll == null)
            return;
        DropAll.Invoke(bag, null);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static void Spill(Character __instance)
    {
        if (!Plugin.Enabled.Value || !IsPacker(__instance))
            return;
        ZNetView nv = Leash.View(__instance);
        Container bag = Of(__instance);
        // Only the network owner drops the items, so the spill happens once instead of on every
        // client.
        if (nv == null || !nv.IsValid() || !nv.IsOwner() || bag == null || Empty(__instance) || DropAll == null)
            return;
        DropAll.Invoke(bag, null);
        Plugin.Debug("[bags] " + __instance.name + " died: bags spilled");
    }
}
