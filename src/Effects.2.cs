/*
 * Plays the game's sliding effects on a player who is digging, on every client. SetDigging keeps
 * the local state and copies it into the player's network data, and other clients read it from
 * there.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace Evremex;

[HarmonyPatch]
internal static class Effects
{
    internal static readonly int DigKey = "Evremex_dig".GetStableHashCode();
    private static bool _digging;

    internal static void SetDigging(Player p, bool on)
    {
        // Writes only on a change, so repeated calls with the same state do nothing.
        if (p == null || on == _digging)
            return;
        _digging = on;
        var nv = p.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid() && nv.IsOwner())
            nv.GetZDO().Set(DigKey, on ? 1 : 0);
    }

    internal static void Shake(float strength)
    {
        Player p = Player.m_localPlayer;
        if (p == null || GameCamera.instance == null || Plugin.ShakeStrength.Value <= 0f)
            return;
        // Scales by the configured strength; a value of 0 or less turns shaking off.
        GameCamera.instance.AddShake(p.transform.position, 10f, strength * Plugin.ShakeStrength.Value);
    }

    private static readonly FieldInfo Sliding = AccessTools.Field(typeof(Character), "m_sliding");

    [HarmonyPatch(typeof(Character), "UpdateContinousEffects")]
    [HarmonyPrefix]
    private static void Before(Character __instance, out bool __state)
    {
        __state = false;
        if (!Plugin.Enabled.Value || Sliding == null)
            return;
        if (!(__instance is Player p))
            return;
        bool digging = p == Player.m_localPlayer ? _digging : RemoteDigging(p);
        // A player who is already sliding is left alone, so the postfix does not clear a real
        // slide.
        if (!digging || (bool)Sliding.GetValue(__instance))
            return;
        // __state tells the postfix to set m_sliding back to false after the effects update.
        __state = true;
        Sliding.SetValue(__instance, true);
    }

    [HarmonyPatch(typeof(Character), "UpdateContinousEffects")]
    [HarmonyPostfix]
    private static void After(Character __instance, bool __state)
    {
        if (__state)
            Sliding.SetValue(__instance, false);
    }

    private static bool RemoteDigging(Player p)
    {
        var nv = p.GetComponent<ZNetView>();
        return nv != null && nv.IsValid() && nv.GetZDO().GetInt(DigKey, 0) == 1;
    }
}
