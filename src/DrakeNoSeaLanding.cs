using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// Keeps a tamed drake off the deep sea: it does not land over deep water, and one that is down
    /// over deep water takes off again. Both skip the drake being ridden.
    /// </summary>
    [HarmonyPatch]
    internal static class DrakeNoSeaLanding
    {
        /// <summary>A drake to keep off the water: tamed, and not the one being ridden.</summary>
        private static bool Watched(Character c)
        {
            // The ridden drake is left out, so its rider can still set it down over water.
            return c != null && !c.IsDead() && c.IsTamed() && Drake.Is(c) && c != Mount.RiddenCharacter();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Land")]
        private static bool NotOnTheSea(Character __instance)
        {
            // Returning false skips Land entirely: over deep sea the Land calls in DrakeGround do
            // nothing, though they still reset its landing timer.
            if (!Plugin.Enabled.Value || !Watched(__instance) || !Drake.OverSea(__instance)) return true;
            return false;
        }

        [HarmonyPatch(typeof(BaseAI), "UpdateTakeoffLanding")]
        [HarmonyPostfix]
        private static void UpFromTheBottom(BaseAI __instance, Character ___m_character)
        {
            // Runs after every AI takeoff and landing step, and acts only when the drake is on the
            // ground.
            if (!Plugin.Enabled.Value || !Watched(___m_character) || ___m_character.IsFlying()) return;
            if (!Drake.OverSea(___m_character)) return;
            // down over deep water: back onto the wing
            ___m_character.TakeOff();
            Plugin.Debug("[drake] " + ___m_character.name + " was down over deep water: it takes off");
        }
    }
}
