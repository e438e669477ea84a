/*
 * Writes one log table of every non-player creature prefab after the scene has loaded its prefabs,
 * showing how the settings classify each one. It runs a single time, and only when detailed
 * logging is on. For each creature it decides whether it counts as an animal, whether it is tamed
 * the game's own way or by halter, and whether its collider height allows riding.
 */
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Evremex;

[HarmonyPatch]
internal static class Census
{
    private static bool _done;

    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static void List(ZNetScene __instance)
    {
        if (_done || !Plugin.DetailedLog.Value)
            return;
        _done = true;
        var sb = new StringBuilder();
        sb.AppendLine("[census] prefab | name | faction | boss | ai | tame | height | ride");
        foreach (GameObject prefab in __instance.m_prefabs)
        {
            if (prefab == null) continue;
            Character c = prefab.GetComponent<Character>();
            if (c == null || c is Player) continue;
            string id = prefab.name;
            bool tame = prefab.GetComponent<Tameable>() != null;
            string ai = prefab.GetComponent<AnimalAI>() != null ? "AnimalAI"
                : prefab.GetComponent<MonsterAI>() != null ? "MonsterAI" : "none";
            // An animal is any non-boss that is not excluded by name and is tameable, uses
            // AnimalAI, belongs to the AnimalsVeg faction or is listed as extra.
            bool considered = !c.m_boss && !Has(Plugin.NotAnimals.Value, id)
                && (tame || ai == "AnimalAI" || c.m_faction == Character.Faction.AnimalsVeg || Has(Plugin.ExtraAnimals.Value, id));
            // "game" means the prefab has its own Tameable component; other animals can only be
            // tamed with the halter.
            string mount = !considered ? "no" : tame ? "game" : "halter";
            float height = Height(prefab);
            string ride = !considered ? "no" : Has(Plugin.NotRideable.Value, id) ? "blocked"
                : height >= Plugin.RideMinHeight.Value ? "yes" : "too small";
            string name = Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
            sb.AppendLine("[census] " + id + " | " + name + " | " + c.m_faction + " | " + (c.m_boss ? "boss" : "-")
                + " | " + ai + " | " + mount + " | " + height.ToString("0.00") + " | " + ride);
        }
        Plugin.Log.LogInfo(sb.ToString());
    }

    /// <summary>
    /// World height of the collider's top above the prefab root. For a capsule with center 1 and
    /// height 2, the local top is 2, which is scaled by the collider's lossy scale, rotated and
    /// offset by its position. Collider types other than capsule, box and sphere give a local top
    /// of 0.
    /// </summary>
    private static float Height(GameObject g)
    {
        Collider col = g.GetComponent<Collider>();
        if (col == null)
            col = g.GetComponentInChildren<Collider>(true);
        if (col == null)
            return 0f;
        float scale = col.transform.lossyScale.y;
        float top = 0f;
        if (col is CapsuleCollider cap) top = cap.center.y + cap.height / 2f;
        else if (col is BoxCollider box) top = box.center.y + box.size.y / 2f;
        else if (col is SphereCollider sph) top = sph.center.y + sph.radius;
        Vector3 local = new Vector3(0f, top, 0f);
        Vector3 world = col.transform.position + col.transform.rotation * Vector3.Scale(local, col.transform.lossyScale);
        return (world.y - g.transform.position.y) + 0f * scale;
    }

    /// <summary>
    /// Matches an entry in a comma-separated setting list, trimming spaces and ignoring case; an
    /// empty list matches nothing.
    /// </summary>
    private static bool Has(string list, string prefab)
    {
        if (string.IsNullOrEmpty(list))
            return false;
        foreach (string part in list.Split(','))
            if (string.Equals(part.Trim(), prefab, System.StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}
