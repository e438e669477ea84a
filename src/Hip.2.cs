/*
 * Shows lassoes on the hip instead of the back. A postfix on VisEquipment.AttachBackItem adds
 * OnHip to the attached object when its hash belongs to a lasso prefab. OnHip then moves that
 * object in every LateUpdate to a fixed offset from the wearer's hips bone.
 */
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// Lassoes carried on the back are shown on the hip instead.
    /// </summary>
    [HarmonyPatch]
    internal static class Hip
    {
        [HarmonyPatch(typeof(VisEquipment), "AttachBackItem")]
        [HarmonyPostfix]
        private static void Back(VisEquipment __instance, int hash, GameObject __result)
        {
            if (__result == null || !Lasso.Set.HasPrefab(hash))
            {
                return;
            }
            // Prevents a second OnHip when the same object comes back again.
            if (__result.GetComponent<OnHip>() == null)
            {
                __result.AddComponent<OnHip>().Owner = __instance.transform;
            }
        }
    }

    internal class OnHip : MonoBehaviour
    {
        internal Transform Owner;
        private Transform _hips;

        private void LateUpdate()
        {
            if (Owner == null)
            {
                return;
            }
            // The hips bone is found once and cached: the humanoid Animator's bone first, then a
            // depth-first search by name; if neither exists, the item stays where it was attached.
            if (_hips == null)
            {
                Animator a = Owner.GetComponentInChildren<Animator>();
                if (a != null && a.isHuman)
                {
                    _hips = a.GetBoneTransform(HumanBodyBones.Hips);
                }
                if (_hips == null)
                {
                    _hips = Find(Owner, "Hips");
                }
                if (_hips == null)
                {
                    return;
                }
            }
            Transform pivot = Owner;
            // LateUpdate runs after animation, so this follows the posed hips: 0.2 to the wearer's
            // right, 0.05 down, 0.03 back, turned -90 degrees about z.
            transform.position = _hips.position + pivot.right * 0.2f + pivot.up * -0.05f - pivot.forward * 0.03f;
            transform.rotation = pivot.rotation * Quaternion.Euler(0f, 0f, -90f);
        }

        private static Transform Find(Transform t, string name)
        {
            if (t.name == name)
            {
                return t;
            }
            foreach (Transform c in t)
            {
                Transform r = Find(c, name);
                if (r != null)
                {
                    return r;
                }
            }
            return null;
        }
    }
}
