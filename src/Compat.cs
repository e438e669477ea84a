/*
 * After one frame, looks for another plugin by its GUID. If it is found and this mod is enabled,
 * sets three of its options so its taming speed factor is 1 and its hand feeding and progress
 * display are off.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Evremex;

internal static class Compat
{
    private const string Impactful = "MidnightsFX.ImpactfulSkills";

    internal static void Init()
    {
        Plugin.Instance.StartCoroutine(Later());
    }

    private static IEnumerator Later()
    {
        yield return null;
        if (!Plugin.Enabled.Value)
            yield break;
        if (!Chainloader.PluginInfos.TryGetValue(Impactful, out var info) || info.Instance == null)
            yield break;
        var cfg = info.Instance.Config;
        Set(cfg, "AnimalTamingSpeedFactor", 1f);
        Set(cfg, "EnableTamingHandFeeding", false);
        Set(cfg, "EnableTamingProgressDisplay", false);
    }

    /// <summary>
    /// Changes only the first entry with that key name in any section, and only when the value
    /// differs.
    /// </summary>
    private static void Set(ConfigFile cfg, string key, object value)
    {
        foreach (var def in cfg.Keys)
        {
            if (def.Key != key) continue;
            if (object.Equals(cfg[def].BoxedValue, value)) return;
            cfg[def].BoxedValue = value;
            Plugin.Debug("[compat] Impactful Skills: " + key + " set to " + value + " (only the halter tames)");
            return;
        }
    }
}
