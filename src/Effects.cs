using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// While someone digs, the game's sliding effects play on them. The Dig command sets the local
    /// player's flag; a ZDO int carries it to the other players.
    /// </summary>
    [HarmonyPatch]
    internal static class Effects
    {
        /// <summary>The ZDO int other players read to see the digging.</summary>
        internal static readonly int DigKey = StringExtensionMethods.GetStableHashCode("Evremex_dig");

        private static bool _digging;
        /// <summary>
        /// Null when the field is not found; Before then does nothing, and After acts only on
        /// Before's flag.
        /// </summary>
        private static readonly FieldInfo Sliding = AccessTools.Field(typeof(Character), "m_sliding");

        /// <summary>The local player's flag, mirrored onto their ZDO once a change so others see it.</summary>
        internal static void SetDigging(Player p, bool on)
        {
            // Only a change is written, so the ZDO is not set every frame; the flag is static, for
            // the one local player.
            if (p == null || on == _digging) return;
            _digging = on;
            var nv = p.GetComponent<ZNetView>();
            // Only the owner writes the ZDO; on another copy the local flag changes but nothing is
            // sent.
            if (nv != null && nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set(DigKey, on ? 1 : 0);
        }

        /// <summary>
        /// Shakes the local camera at the local player, scaled by the shake setting.
        /// </summary>
        internal static void Shake(float strength)
        {
            Player p = Player.m_localPlayer;
            if (p == null || GameCamera.instance == null || Plugin.ShakeStrength.Value <= 0f) return;
            // The strength passed in is scaled by the setting; a setting of 0 or less turns
            // shaking off.
            GameCamera.instance.AddShake(p.transform.position, 10f, strength * Plugin.ShakeStrength.Value, false);
        }

        /// <summary>
        /// Character.UpdateContinousEffects plays the sliding effects when m_sliding is set. While a player
        /// digs, the flag is set here for the duration of that call and cleared right after.
        /// </summary>
        [HarmonyPatch(typeof(Character), "UpdateContinousEffects")]
        [HarmonyPrefix]
        private static void Before(Character __instance, out bool __state)
        {
            __state = false;
            if (!Plugin.Enabled.Value || Sliding == null) return;
            var p = __instance as Player;
            if (p == null) return;
            // The local player uses the static flag directly rather than waiting for their own
            // ZDO.
            bool digging = p == Player.m_localPlayer ? _digging : RemoteDigging(p);
            // A player who is already sliding is left alone, and __state stays false, so After
            // does not cut the game's own slide short.
            if (!digging || (bool)Sliding.GetValue(__instance)) return;
            __state = true;
            Sliding.SetValue(__instance, true);
        }

        [HarmonyPatch(typeof(Character), "UpdateContinousEffects")]
        [HarmonyPostfix]
        private static void After(Character __instance, bool __state)
        {
            // Cleared only when Before set it, so m_sliding is true only for the span of this one
            // call.
            if (__state) Sliding.SetValue(__instance, false);
        }

        /// <summary>Another player's digging flag, from their ZDO.</summary>
        private static bool RemoteDigging(Player p)
        {
            var nv = p.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.GetZDO().GetInt(DigKey, 0) == 1;
        }
    }
}
