/*
 * Lets tamed hares breed and grow, and gives each one a random colour, keeping these values in the
 * hare's network object data so every client shows the same hare. Breed.SpawnBaby writes hue,
 * saturation, value, glow and birth time into a new hare's data. The HareLook component, added by
 * Breed.Attach, reads them once a second to tint, scale and light the hare. On the owner's client
 * HareLook also calls Breed.Tick every ten seconds, which either finishes a pending pregnancy or
 * tries to start one with a nearby ready partner.
 */
using HarmonyLib;
using UnityEngine;

namespace Evremex;

internal class HareLook : MonoBehaviour
{
    private Character _c;
    private ZNetView _nv;
    /// <summary>
    /// -2 matches no stored hue, including the -1 default, so the first Update always paints.
    /// </summary>
    private float _hue = -2f;
    private float _sat;
    private float _val;
    private Vector3 _baseScale;
    private float _next;
    private float _nextBreed;
    private MaterialPropertyBlock _block;
    private readonly System.Collections.Generic.List<Material> _own = new System.Collections.Generic.List<Material>();
    private bool _glowSet;
    private Light _light;
    private float _pulse;

    /// <summary>
    /// Saturation under 0.15 gives a white glow; otherwise it uses the hue with saturation of at
    /// least 0.5 at full brightness, so hue 0.6 with saturation 0.3 glows as HSV(0.6, 0.5, 1).
    /// Reading r.materials gives per-renderer material copies, which go into _own so OnDestroy
    /// frees them. The point light is added in every case, including for shaders without emission.
    /// </summary>
    private void Glow(float hue, float sat)
    {
        Color glow = sat < 0.15f ? Color.white : Color.HSVToRGB(hue, Mathf.Max(0.5f, sat), 1f);
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
            Material[] mats = r.materials;
            foreach (Material m in mats)
            {
                _own.Add(m);
                if (!m.HasProperty("_EmissionColor"))
                {
                    Plugin.Debug("[breed] hare shader " + m.shader.name + " has no glow: light only");
                    continue;
                }
                var lit = HareSkin.GlowFor(glow, m.mainTexture);
                m.EnableKeyword("_EMISSION");
                if (lit != null && m.HasProperty("_EmissionMap"))
                {
                    m.SetTexture("_EmissionMap", lit);
                    m.SetColor("_EmissionColor", Color.white * 2f);
                }
                else
                {
                    m.SetColor("_EmissionColor", glow * 0.6f);
                }
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            r.materials = mats;
        }

        var go = new GameObject("Evremex_HareGlow");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = Vector3.up * 0.4f;
        _light = go.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = glow;
        _light.range = 3f;
        _light.intensity = 0.8f;
        _light.shadows = LightShadows.None;
        // A random starting phase keeps hares from pulsing in step.
        _pulse = Random.Range(0f, 10f);
    }

    private void LateUpdate()
    {
        if (_light == null) return;
        _pulse += Time.deltaTime;
        // Intensity swings between 0.2 and 0.9, completing one cycle about every 3.9 seconds.
        _light.intensity = 0.55f + 0.35f * Mathf.Sin(_pulse * 1.6f);
    }

    private void OnDestroy()
    {
        foreach (Material m in _own)
            if (m != null) Destroy(m);
    }

    private void Awake()
    {
        _c = GetComponent<Character>();
        _nv = GetComponent<ZNetView>();
        _baseScale = transform.localScale;
        // The first breeding check comes 2 to 10 seconds after spawning, so hares do not all check
        // at once.
        _nextBreed = Time.time + Random.Range(2f, 10f);
    }

    private void Update()
    {
        // Runs at most once a second, and reads the data only while the view is valid.
        if (Time.time < _next || _nv == null || !_nv.IsValid() || !Plugin.Enabled.Value)
            return;
        _next = Time.time + 1f;

        ZDO z = _nv.GetZDO();
        float hue = z.GetFloat(Breed.ColorKey, -1f);
        float sat = z.GetFloat(Breed.SatKey, 0.55f);
        float val = z.GetFloat(Breed.ValKey, 1f);
        if (hue != _hue || sat != _sat || val != _val)
        {
            _hue = hue;
            _sat = sat;
            _val = val;
            Paint(hue, sat, val);
        }
        // The glow is applied once and never removed, and it needs a painted hue.
        if (!_glowSet && hue >= 0f && z.GetInt(Breed.GlowKey, 0) == 1)
        {
            _glowSet = true;
            Glow(hue, sat);
        }

        // Newborns are half size and reach full size when Grown hits 1; after 15 minutes, for
        // example, they are three quarters size.
        transform.localScale = _baseScale * Mathf.Lerp(0.5f, 1f, Breed.Grown(z));

        // Only the owner breeds, so pregnancy and birth are decided on one client.
        if (_nv.IsOwner() && Time.time >= _nextBreed)
        {
            _nextBreed = Time.time + 10f;
            Breed.Tick(_c, _nv);
        }
    }

    /// <summary>
    /// Tints through a property block on the shared material, so no material copies are made. A
    /// texture from HareSkin replaces _MainTex, or a plain colour is set when none comes back.
    /// </summary>
    private void Paint(float hue, float sat, float val)
    {
        if (hue < 0f)
            return;
        if (_block == null)
            _block = new MaterialPropertyBlock();
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer))
                continue;
            Material m = r.sharedMaterial;
            var tex = HareSkin.For(hue, sat, val, m != null ? m.mainTexture : null);
            r.GetPropertyBlock(_block);
            if (tex != null)
                _block.SetTexture("_MainTex", tex);
            else
                _block.SetColor("_Color", Color.HSVToRGB(hue, 0.5f, 1f));
            r.SetPropertyBlock(_block);
        }
    }
}

internal static class Breed
{
    /// <summary>
    /// Data keys are hashed from fixed strings, so all clients agree on them.
    /// </summary>
    internal static readonly int ColorKey = "Evremex_hue".GetStableHashCode();
    internal static readonly int SatKey = "Evremex_sat".GetStableHashCode();
    internal static readonly int ValKey = "Evremex_val".GetStableHashCode();
    internal static readonly int GlowKey = "Evremex_glow".GetStableHashCode();
    internal static readonly int BornKey = "Evremex_born".GetStableHashCode();
    private static readonly int DueKey = "Evremex_due".GetStableHashCode();

    internal static bool IsHare(Character c)
    {
        return c != null && string.Equals(Mount.Kind(c.gameObject), "Hare", System.StringComparison.OrdinalIgnoreCase);
    }

    internal static void Attach(Character c)
    {
        if (IsHare(c) && c.GetComponent<HareLook>() == null)
            c.gameObject.AddComponent<HareLook>();
    }

    private const float FedMinutes = 10f;
    private const float PregnantSeconds = 90f;
    private const float GrowMinutes = 30f;
    private const float CheckEvery = 10f;
    private const float Chance = 0.30f;
    private const int MaxHares = 12;
    private const float GlowChance = 0.08f;

    internal static float Now()
    {
        return ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
    }

    /// <summary>
    /// Fraction of the growing time passed, from 0 to 1 over 30 minutes; hares with no birth time
    /// count as fully grown.
    /// </summary>
    internal static float Grown(ZDO z)
    {
        float born = z.GetFloat(BornKey, 0f);
        if (born <= 0f)
            return 1f;
        return Mathf.Clamp01((Now() - born) / (GrowMinutes * 60f));
    }

    // A grown, tamed hare: Ready without the fed test.
    internal static bool GrownHare(Character c)
    {
        ZNetView nv = Leash.View(c);
        if (c == null || !IsHare(c) || c.IsDead() || !c.IsTamed() || nv == null || !nv.IsValid())
            return false;
        return Grown(nv.GetZDO()) >= 1f;
    }

    // Too many hares around to breed: the crowd count of Tick, this hare included.
    internal static bool Full(Character c)
    {
        int around = 0;
        foreach (Character o in Character.GetAllCharacters())
            if (o != null && o != c && IsHare(o) && !o.IsDead() && Vector3.Distance(o.transform.position, c.transform.position) < GrowMinutes)
                around++;
        // With 11 other hares in range, 11 + 1 reaches 12 and the result is true.
        return around + 1 >= MaxHares;
    }

    private static bool Ready(Character c)
    {
        ZNetView nv = Leash.View(c);
        if (c == null || c.IsDead() || !c.IsTamed() || nv == null || !nv.IsValid())
            return false;
        // Beyond what GrownHare checks, a hare must also have been fed within the last 600
        // seconds.
        return Grown(nv.GetZDO()) >= 1f && Feed.FedWithin(c, FedMinutes * 60f);
    }

    internal static void Tick(Character c, ZNetView nv)
    {
        ZDO z = nv.GetZDO();
        float due = z.GetFloat(DueKey, 0f);
        // A pending pregnancy blocks new matings. The due time is cleared before Birth so it
        // cannot fire twice.
        if (due > 0f)
        {
            if (Now() >= due)
            {
                z.Set(DueKey, 0f);
                Birth(c);
            }
            return;
        }
        // Passes with a 30% chance per check, which means about every 33 seconds on average for a
        // ready hare.
        if (!Ready(c) || Random.value > Chance)
            return;
        Character mate = null;
        int around = 0;
        foreach (Character o in Character.GetAllCharacters())
        {
            if (o == null || o == c || !IsHare(o) || o.IsDead())
                continue;
            float d = Vector3.Distance(o.transform.position, c.transform.position);
            if (d < GrowMinutes)
                around++;
            // The first ready hare within 4 units becomes the mate; only this hare's data records
            // the pregnancy.
            if (d < 4f && mate == null && Ready(o))
                mate = o;
        }
        if (mate == null || around + 1 >= MaxHares)
            return;
        z.Set(DueKey, Now() + PregnantSeconds);
        Effect("m_loveEffects", c.transform.position);
        Plugin.Debug("[breed] " + c.name + " and a partner: a baby on the way (" + (around + 1) + " hares around)");
    }

    private static void Birth(Character mother)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Hare") : null;
        if (prefab == null)
            return;
        // Spawns 0.8 units out in a random horizontal direction, slightly above the mother's
        // position.
        Vector2 off = Random.insideUnitCircle.normalized * 0.8f;
        Vector3 at = mother.transform.position + new Vector3(off.x, 0.2f, off.y);
        ZNetView nv = Leash.View(mother);
        // The baby takes the mother's home, or its own spawn point when the mother has none.
        Vector3 home = nv != null && nv.IsValid() ? nv.GetZDO().GetVec3(Home.HomeKey, Vector3.zero) : Vector3.zero;
        SpawnBaby(at, home != Vector3.zero ? home : at);
    }

    internal static void SpawnBaby(Vector3 at, Vector3 home, bool forceGlow = false, bool grown = false)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Hare") : null;
        if (prefab == null)
            return;
        GameObject go = Object.Instantiate(prefab, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        Character c = go.GetComponent<Character>();
        ZNetView nv = go.GetComponent<ZNetView>();
        if (c == null || nv == null || !nv.IsValid())
            return;
        ZDO z = nv.GetZDO();
        z.Set(ColorKey, Random.value);
        // 30% come out near grey, with saturation below 0.12, which also makes any glow white; the
        // rest fall between 0.25 and 1.
        z.Set(SatKey, Random.value < Chance ? Random.Range(0f, 0.12f) : Random.Range(0.25f, 1f));
        // Value may go above 1, up to 1.45.
        z.Set(ValKey, Random.Range(0.25f, 1.45f));
        if (forceGlow || Random.value < GlowChance)
            z.Set(GlowKey, 1);
        // A grown one is born a whole growing time ago.
        z.Set(BornKey, grown ? Now() - GrowMinutes * 60f : Now());
        // Marked as haltered and tamed from birth, with a home to return to.
        z.Set(Halter.Key, 1);
        c.SetTamed(true);
        Home.Set(c, home);
        Effect("m_birthEffects", at);
        Plugin.Debug("[breed] a baby hare is born, colour " + z.GetFloat(ColorKey, -1f).ToString("0.00") + (z.GetInt(GlowKey, 0) == 1 ? ", and it glows" : ""));
    }

    internal static void Effect(string field, Vector3 at)
    {
        GameObject boar = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Boar") : null;
        Procreation p = boar != null ? boar.GetComponent<Procreation>() : null;
        if (p == null)
            return;
        // Borrows the boar's breeding effects; any field name other than m_loveEffects selects the
        // birth effects.
        EffectList list = field == "m_loveEffects" ? p.m_loveEffects : p.m_birthEffects;
        if (list != null)
            list.Create(at, Quaternion.identity);
    }

}
