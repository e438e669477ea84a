using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // A lasso put away on the back gets an OnHip component, which keeps it at
    // the hip.
    [HarmonyPatch]
    internal static class Hip
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VisEquipment), "AttachBackItem")]
        private static void Back(VisEquipment __instance, int hash, GameObject __result)
        {
            // Only lasso prefabs, by their hash; the item put on the back arrives as __result.
            if (__result == null || !Lasso.Set.HasPrefab(hash)) return;
            // Added once per attached object; Owner is the wearer's VisEquipment transform.
            if (__result.GetComponent<OnHip>() == null)
                __result.AddComponent<OnHip>().Owner = __instance.transform;
        }
    }
}
