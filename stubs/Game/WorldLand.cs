// Stand-in for the game's land, sea, time of day and spawn counts (ZoneSystem, Heightmap, EnvMan, SpawnSystem).
// The land is plain (see World): flat ground at 31 m where x < 200, sea floor at 20 m beyond, water level 30 m;
// biomes lie in bands along z. Only what the mod uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }

    public float m_waterLevel = 30f;

    internal const float LandHeight = 31f;
    internal const float SeaFloorHeight = 20f;
    internal const float Coast = 200f;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The terrain's height at a point (without pieces or objects on it).
    public float GetGroundHeight(Vector3 p) => p.x < Coast ? LandHeight : SeaFloorHeight;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    // The highest solid surface under a point: a ray down from maxAdjust above it onto terrain and solid objects.
    public bool GetSolidHeight(Vector3 p, out float height, int maxAdjust = 1000)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
        Vector3 from = new Vector3(p.x, p.y + maxAdjust, p.z);
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, maxAdjust + 1000f, mask, QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        height = 0f;
        return false;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
}

public class Heightmap : MonoBehaviour
{
    // Under water: Ocean. On land, by z: below 100 Meadows, then every 100 m BlackForest, Swamp, Mountain,
    // Plains, Mistlands, DeepNorth; below z = -100 AshLands.
    public static Biome FindBiome(Vector3 point)
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs != null && zs.GetGroundHeight(point) < zs.m_waterLevel) return Biome.Ocean;
        if (point.z < -100f) return Biome.AshLands;
        if (point.z < 100f) return Biome.Meadows;
        if (point.z < 200f) return Biome.BlackForest;
        if (point.z < 300f) return Biome.Swamp;
        if (point.z < 400f) return Biome.Mountain;
        if (point.z < 500f) return Biome.Plains;
        if (point.z < 600f) return Biome.Mistlands;
        return Biome.DeepNorth;
    }

    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }
}

// Day and night from the network time.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }

    public long m_dayLengthSec = 1200;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

    public int GetDay() => (int)(Now() / m_dayLengthSec);

    // 0 at midnight, 0.5 at noon.
    public float GetDayFraction() => (float)(Now() % m_dayLengthSec / m_dayLengthSec);

    public bool IsDay()
    {
        float f = GetDayFraction();
        return f >= 0.25f && f <= 0.75f;
    }

    public bool IsNight() => !IsDay();
}

public class SpawnSystem : MonoBehaviour
{
    // How many live objects of this prefab are within maxRange of center.
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false,
        bool procreationOnly = false)
    {
        if (prefab == null || ZNetScene.instance == null) return 0;
        int hash = Utils.GetPrefabName(prefab).GetStableHashCode();
        int n = 0;
        foreach (ZNetView view in ZNetScene.instance.Instances())
        {
            if (view == null || !view.IsValid() || view.GetZDO().GetPrefab() != hash) continue;
            if (Vector3.Distance(view.transform.position, center) > maxRange) continue;
            if (eventCreaturesOnly)
            {
                MonsterAI ai = view.GetComponent<MonsterAI>();
                if (ai == null || !ai.IsEventCreature()) continue;
            }
            if (procreationOnly && view.GetComponent<Procreation>() == null) continue;
            n++;
        }
        return n;
    }
}
