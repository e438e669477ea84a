using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// Keeps a tamed animal's level at three at most while the limit is on,
    /// whether the level is set, loaded or in place when the animal is tamed.
    /// </summary>
    [HarmonyPatch]
    internal static class StarCap
    {
        internal const int MaxLevel = 3;

        /// <summary>
        /// On unless the setting exists and is turned off.
        /// </summary>
        private static bool On { get { return Plugin.TwoStarLimit == null || Plugin.TwoStarLimit.Value; } }

        /// <summary>
        /// With the limit on, 5 becomes 3 and 2 stays 2; with it off the level is returned
        /// unchanged.
        /// </summary>
        internal static int Cap(int level)
        {
            if (!On) return level;
            return Mathf.Min(level, MaxLevel);
        }

        private static bool Tamed(Character c)
        {
            if (c == null || c is Player) return false;
            ZNetView view = Leash.View(c);
            return view != null && view.IsValid() && c.IsTamed();
        }

        /// <summary>
        /// Any level above the limit set on a tamed animal is capped, and the
        /// call stack is logged so the writer can be found.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "SetLevel")]
        private static void CapSet(Character __instance, ref int level)
        {
            // The level is passed by ref, so the game's own SetLevel stores the capped value.
            if (!Plugin.Enabled.Value || !On || level <= MaxLevel || !Tamed(__instance)) return;
            Plugin.Log.LogWarning("[stars] " + __instance.name + ": something set level " + level + ", capped to " + MaxLevel
                + "\n" + System.Environment.StackTrace);
            level = MaxLevel;
        }

        /// <summary>
        /// A tamed animal that loads above the limit is brought down to it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void CapLoaded(Character __instance)
        {
            // Tamed has already required a valid view, so view is not null below.
            if (!Plugin.Enabled.Value || !On || __instance.GetLevel() <= MaxLevel || !Tamed(__instance)) return;
            ZNetView view = Leash.View(__instance);
            // Only the owner changes the level.
            if (!view.IsOwner()) return;
            Plugin.Log.LogWarning("[stars] " + __instance.name + " loaded at level " + __instance.GetLevel() + ": brought down to " + MaxLevel);
            // This goes through CapSet too, which lets a level of 3 pass unchanged.
            __instance.SetLevel(MaxLevel);
        }

        /// <summary>
        /// An animal that is tamed while above the limit is brought down to it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "Tame")]
        private static void CapTamed(Tameable __instance)
        {
            // A Tameable without a Character is ignored.
            CapSetTamed(__instance != null ? __instance.GetComponent<Character>() : null);
        }

        /// <summary>
        /// The halter tames an animal without a Tameable (deer, hare, sea mounts) by SetTamed alone.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "SetTamed")]
        private static void CapSetTamed(Character __instance)
        {
            Character c = __instance;
            if (!Plugin.Enabled.Value || !On || c == null || c.GetLevel() <= MaxLevel || !Tamed(c)) return;
            ZNetView view = Leash.View(c);
            if (!view.IsOwner()) return;
            Plugin.Log.LogWarning("[stars] " + c.name + " was tamed at level " + c.GetLevel() + ": brought down to " + MaxLevel);
            c.SetLevel(MaxLevel);
        }
    }
}
