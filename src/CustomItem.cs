using System;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// <summary>One custom item, with the prefab names it comes from, its setup,
    /// its recipe and the prefab that was created for it.</summary>
    internal class CustomItem
    {
        internal string PrefabName;
        internal string[] Sources;
        internal Action<GameObject, GameObject> Setup;
        internal Recipes.R Recipe;

        internal GameObject Prefab;

        /// <summary>Whether this inventory entry is ours. An item with a drop
        /// prefab is matched by that prefab's name. Any other item is matched
        /// by its shared data.</summary>
        internal bool Is(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            // A drop prefab is compared by name, because clones and prefabs from other databases
            // are different objects that share the name.
            if (item.m_dropPrefab != null)
                return item.m_dropPrefab.name == PrefabName;
            // With no drop prefab, only items sharing this prefab's shared data match. If the
            // prefab was never built, nothing matches.
            return Prefab != null && item.m_shared == Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        }
    }
}
