using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Evremex;

/// <summary>
///  Visual rope.
///
///  A led beast: a rope between the holder's hand and its neck. A beast tied to a post:
///  a rope between the post's anchor and its neck, shown while it is not loose. Nothing
///  is drawn for a dead beast or when the ends are too far apart.
/// </summary>
internal class Rope : MonoBehaviour
{
    internal const int Points = 18;

    // The rope material is taken from a ship prefab's line renderer when one is found,
    // otherwise a plain sprite material is used.
    internal static Material Material()
    {
        // A cached fallback is returned only after the prefab search has run. A plain material
        // made before ZNetScene existed is replaced once a ship rope material can be found.
        if (_mat != null && (_gameMat || _looked)) return _mat;
        if (!_looked && ZNetScene.instance != null)
        {
            // The search runs at most once, even when no prefab yields a material.
            _looked = true;
            foreach (var id in new[] { "Karve", "VikingShip", "Raft" })
            {
                var p = ZNetScene.instance.GetPrefab(id);
                if (p == null) continue;
                foreach (var lr in p.GetComponentsInChildren<LineRenderer>(true))
                    if (lr.sharedMaterial != null)
                    {
                        _mat = lr.sharedMaterial;
                        _gameMat = true;
                        Plugin.Debug("[rope] using the rope material '" + _mat.name + "' (shader " + _mat.shader.name + ") from " + id + "/" + lr.name);
                        return _mat;
                    }
            }
            Plugin.Debug("[rope] no game rope material found, using a plain one");
        }
        if (_mat == null) _mat = new Material(Shader.Find("Sprites/Default"));
        return _mat;
    }

    /// <summary>The line's material, width and colour, shared by the live rope here and
    /// the coil.</summary>
    internal static void Style(LineRenderer line)
    {
        line.sharedMaterial = Material();
        line.textureMode = LineTextureMode.Tile;
        line.numCapVertices = 2;
        line.startWidth = line.endWidth = Plugin.RopeWidth.Value;
        // White on the game rope material, a rope brown on the plain fallback.
        var col = _gameMat ? Color.white : new Color(0.42f, 0.31f, 0.19f);
        line.startColor = line.endColor = col;
    }

    /// <summary>A new world-space line as a child of the given parent.</summary>
    internal static LineRenderer NewLine(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = Points;
        line.shadowCastingMode = ShadowCastingMode.On;
        line.receiveShadows = true;
        Style(line);
        return line;
    }

    /// <summary>A sagging curve between the anchors. The dip grows with the slack, within
    /// limits, and always points downwards.</summary>
    internal static void Lay(LineRenderer line, Vector3 a, Vector3 b, float slack)
    {
        // The dip is s at the middle, since 4u(1-u) peaks at 1 when u is 0.5. Slack scales by 0.35
        // and is clamped to 0.02..0.9, so a taut or overstretched rope still sags a little and a
        // long slack one never hangs more than 0.9 below the chord. With a slack of 2.5 the dip is
        // 0.875.
        var s = Mathf.Clamp(slack * 0.35f, 0.02f, 0.9f);
        for (int i = 0; i < Points; i++)
        {
            float u = i / (float)(Points - 1);
            line.SetPosition(i, Vector3.Lerp(a, b, u) + Vector3.down * (s * 4f * u * (1f - u)));
        }
    }

    /// <summary>The player's hands, from VisEquipment, with a point near the body as the
    /// fallback.</summary>
    internal static Vector3 RightHand(Player p)
    {
        var v = p.GetComponent<VisEquipment>();
        return v != null && v.m_rightHand != null ? v.m_rightHand.position
            : p.transform.position + Vector3.up * 1.2f + p.transform.right * 0.3f;
    }

    internal static Vector3 Hand(Player p)
    {
        var v = p.GetComponent<VisEquipment>();
        return v != null && v.m_leftHand != null ? v.m_leftHand.position
            : p.transform.position + Vector3.up * 1.1f;
    }

    // The character's head bone.
    private static readonly FieldInfo HeadField = AccessTools.Field(typeof(Character), "m_head");

    // The spot on a character to hang a rope from: part way from the head bone towards
    // its parent, or a point above the character's origin when there is no head bone.
    // The bone is cached by the caller.
    internal static Vector3 Neck(Character c, ref Transform cache)
    {
        if (cache == null && HeadField != null)
        {
            // The bone is read once per character through reflection and kept in the caller's
            // field. A character without a head bone retries the read every frame.
            cache = HeadField.GetValue(c) as Transform;
            if (cache != null) Plugin.Debug("[rope] " + c.name + " neck at bone " + cache.name + (cache.parent != null ? " / " + cache.parent.name : ""));
        }
        if (cache == null) return c.transform.position + Vector3.up * 0.8f;
        // The neck point lies 45% of the way from the head bone to its parent bone.
        return cache.parent != null ? Vector3.Lerp(cache.position, cache.parent.position, 0.45f) : cache.position;
    }

    // One material shared by every rope.
    private static Material _mat;
    private static bool _gameMat, _looked;
    private ZNetView _nview;
    private Character _char;
    private LineRenderer _line;
    private Transform _neck;
    private long _holderId;
    private Player _holder;
    private float _nextFind;

    private void Awake() { _nview = GetComponent<ZNetView>(); _char = GetComponent<Character>(); }

    // The holder is looked up by id at most once a second; a change of holder drops the
    // cached player.
    private void LateUpdate()
    {
        // Holder id 0 means not held, and disabling the mod forces it to 0.
        var id = Plugin.Enabled.Value ? Leash.Holder(_nview) : 0L;
        if (id != _holderId)
        {
            // Clearing _nextFind lets the new holder be looked up on this same frame.
            _holderId = id; _holder = null; _nextFind = 0;
        }
        if (id != 0 && _holder == null && Time.time >= _nextFind)
        {
            // The retry time is set even when the lookup fails, so a missing player is searched
            // for at most once a second.
            _holder = Leash.FindPlayer(id); _nextFind = Time.time + 1f;
        }

        // Tied to a post and not held (living characters only): the rope hangs from the
        // post's anchor, and vanishes when the rope goes loose.
        if (id == 0 && _char != null && !_char.IsDead() && Plugin.Enabled.Value && Tie.IsTied(_char) && !Tie.Loose(_char))
        {
            var a = Tie.Anchor(_char);
            var n = Neck(_char, ref _neck);
            var gap = Vector3.Distance(a, n);
            // Beyond 30 m the rope is hidden but kept for reuse.
            if (gap > 30f) { if (_line != null) _line.enabled = false; return; }
            if (_line == null) _line = NewLine(transform, "Evremex_Rope");
            _line.enabled = true;
            // The width is reapplied every frame so a changed config value shows at once.
            _line.startWidth = _line.endWidth = Plugin.RopeWidth.Value;
            // Slack is 4.5 minus the gap, so the rope hangs loose up close and turns nearly
            // straight at 4.5 or more. A 2 m gap gives slack 2.5 and a dip of 0.875.
            Lay(_line, a, n, 4.5f - gap);
            return;
        }

        // A held beast needs a found holder and a living character. Otherwise the rope is hidden,
        // and this also covers the tied case when the rope is loose.
        if (id == 0 || _holder == null || _char == null || _char.IsDead())
        {
            if (_line != null && _line.enabled) _line.enabled = false;
            return;
        }
        var from = Hand(_holder);
        var to = Neck(_char, ref _neck);
        var dist = Vector3.Distance(from, to);
        if (dist > 60) { if (_line != null) _line.enabled = false; return; }
        if (_line == null) _line = NewLine(transform, "Evremex_Rope");
        _line.enabled = true;
        _line.startWidth = _line.endWidth = Plugin.RopeWidth.Value;
        // The holder's rope is taut once the distance exceeds the configured length plus 0.8.
        Lay(_line, from, to, Plugin.RopeLength.Value + 0.8f - dist);
    }

    private void OnDestroy() { if (_line != null) Destroy(_line.gameObject); }
}

/// <summary>
///  A small coil of rope: one wound line in local space, no collider.
/// </summary>
internal class Coil : MonoBehaviour
{
    // Multiplied into the rope colour.
    public Color Tint = Color.white;
    private LineRenderer _line;
    private void Start()
    {
        _line = gameObject.AddComponent<LineRenderer>();
        _line.useWorldSpace = false;
        _line.shadowCastingMode = ShadowCastingMode.On;
        // One long wound line rather than a closed ring, rising slightly as it winds.
        const int n = 80;
        const float twoPi = Mathf.PI * 2f;
        _line.positionCount = n + 1;
        for (int i = 0; i <= n; i++)
        {
            // One turn takes 20 points, so the 81 points make four turns.
            var u = i / 20f;
            // A small sine wobble on the radius keeps the turns from lying exactly on top of each
            // other.
            var r = 0.13f + 0.008f * Mathf.Sin(i * 0.7f);
            var height = i / (float)n * 0.05f;
            var ang = u * twoPi;
            _line.SetPosition(i, new Vector3(Mathf.Cos(ang) * r + height,
                -0.02f + height * 0.4f, Mathf.Sin(ang) * r * 1.15f));
        }
        // Style sets the colour, so the tint must be applied after it. Style also sets the width,
        // which is then overridden for the thinner coil.
        Rope.Style(_line);
        _line.startWidth = _line.endWidth = 0.028f;
        // White on the game material, a rope brown on the fallback one - see Rope.Style -
        // multiplied with the tint.
        _line.startColor = new Color(_line.startColor.r * Tint.r,
            _line.startColor.g * Tint.g, _line.startColor.b * Tint.b, 1f);
        _line.endColor = _line.startColor;
    }
}

/// <summary>Gives a saddle item a "model" child with the built saddle mesh and the
/// material of its tier, unless it already has one.</summary>
internal class SaddleItemLook : MonoBehaviour
{
    private const float Half = 0.26f;
    private const float Depth = 0.9f;
    private const float Pinch = 0.2f;
    private static Mesh _mesh;
    public int Tier = 1;

    private void Start()
    {
        if (transform.Find("model") != null) return;
        var model = new GameObject("model");
        model.layer = gameObject.layer;
        model.transform.SetParent(transform, false);
        // Lifting by Half*Depth, the same height Build computes, puts the arch's centre cy at the
        // item origin.
        model.transform.localPosition = new Vector3(0f, Half * Depth, 0f);
        if (_mesh == null) _mesh = SaddleMesh.Build(Half, Depth, Pinch);
        model.AddComponent<MeshFilter>().sharedMesh = _mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = SaddleMesh.Material(Tier);
    }
}

/// <summary>Builds the saddle mesh: a cloth base over an arch, a leather seat on top of it,
/// and a strap down each side. Every part is a two-sided shell with closed edges.</summary>
internal static class SaddleMesh
{
    // Texture rects in the saddle texture's atlas.
    private static readonly Rect Leather = new Rect(0f, 0.5f, 0.5f, 0.5f);
    private static readonly Rect Cloth = new Rect(0.5f, 0.5f, 0.5f, 0.5f);
    private static readonly Rect Strap = new Rect(0f, 0f, 1f, 0.5f);
    private class Builder
    {
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<Vector2> UV = new List<Vector2>();
        public readonly List<int> T = new List<int>();
        public void Grid(int nu, int nv, Func<float, float, Vector3> pos, Rect area)
        {
            // Each face gets its own copy of the vertices, and the two faces use opposite winding.
            // This makes every grid visible from both sides, and RecalculateNormals does not
            // average across them.
            for (int face = 0; face < 2; face++)
            {
                var baseI = V.Count;
                for (int j = 0; j <= nv; j++)
                    for (int i = 0; i <= nu; i++)
                    {
                        var u = i / (float)nu;
                        var v = j / (float)nv;
                        V.Add(pos(u, v));
                        UV.Add(new Vector2(area.x + area.width * u, area.y + area.height * v));
                    }
                for (int j = 0; j < nv; j++)
                    for (int i = 0; i < nu; i++)
                    {
                        // Vertices are row-major with nu+1 per row. With nu 2, cell (i 1, j 1)
                        // uses a = base+4, b = base+5, c = base+7 and d = base+8.
                        var a = baseI + j * (nu + 1) + i;
                        var b = a + 1;
                        var c = a + nu + 1;
                        var d = c + 1;
                        if (face == 0) { T.Add(a); T.Add(c); T.Add(b); T.Add(b); T.Add(c); T.Add(d); }
                        else { T.Add(a); T.Add(b); T.Add(c); T.Add(b); T.Add(d); T.Add(c); }
                    }
            }
        }
        public Mesh ToMesh()
        {
            Mesh mesh = new Mesh();
            mesh.name = "Evremex_Saddle";
            mesh.SetVertices(V);
            mesh.SetUVs(0, UV);
            mesh.SetTriangles(T, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    internal static Mesh Build(float halfWidth, float depth, float pinch)
    {
        // The radius is at least 0.08 and the depth factor is clamped to 0.3..2.5. With the item's
        // 0.26 and 0.9, the height is 0.234.
        var R = Mathf.Max(0.08f, halfWidth);
        // the arch height is tied to the width through depth
        var height = R * Mathf.Clamp(depth, 0.3f, 2.5f);
        var cy = -height;
        var mb = new Builder();
        const float bPhi = Mathf.PI * 0.4f;
        pinch = Mathf.Clamp(pinch, -0.5f, 0.8f);
        // Phi 0 is the top of the arch and plus or minus bPhi (72°) are its sides. Pinch narrows x
        // towards the sides by up to the factor 1-pinch at h 1, so a pinch of 0.2 leaves 80% of
        // the width there.
        Func<float, float, float, Vector3> arch = (phi, z, off) =>
        {
            var h = phi / bPhi;
            return new Vector3((R + off) * Mathf.Sin(phi) * (1f - pinch * h * h), cy + (height + off) * Mathf.Cos(phi), z);
        };
        float bl = R * 1.05f, bt = 0.018f;
        Func<float, float, float, Vector3> basePatch = (u, v, t) =>
        {
            var phi = Mathf.Lerp(-bPhi, bPhi, u);
            var z = Mathf.Lerp(-bl, bl, v);
            var n = arch(phi, z, 0.012f + t * bt);
            // The base dips slightly towards its front and back ends, by up to 0.05R.
            n.y -= 0.05f * R * (z / bl) * (z / bl);
            return n;
        };
        Shell(mb, basePatch, 16, 10, Cloth);
        float sl = R * 0.72f, sPhi = Mathf.PI * 4f / 15f, st = 0.035f;
        // The seat starts just outside the base's outer face (0.012 + bt), with a 0.004 gap
        // against z-fighting.
        var baseOff = 0.012f + bt + 0.004f;
        Func<float, float, float, Vector3> seatPatch = (u, v, t) =>
        {
            var phi = Mathf.Lerp(-sPhi, sPhi, u);
            var z = Mathf.Lerp(-sl, sl, v);
            var s = Mathf.Abs(u - 0.5f) * 2f;
            var zn = z / sl;
            // The seat thickens at its ends, with the rear (negative z) curling up to 0.11R and
            // the front to 0.06R. Cubing keeps the middle flat.
            var tuck = zn < 0 ? 0.11f * R * Mathf.Pow(-zn, 3) : 0.06f * R * Mathf.Pow(zn, 3);
            var h = st * (1f - 0.5f * s * s);
            return arch(phi, z, baseOff + t * h + t * tuck * (1f - s * 0.6f));
        };
        Shell(mb, seatPatch, 12, 12, Leather);
        // one strap down each side, from under the seat to below the base
        float strapW = Mathf.Max(0.03f, R * 0.14f);
        for (int side = -1; side <= 1; side += 2)
        {
            // The loop variable is copied so that each closure keeps its own side.
            int sideSign = side;
            Func<float, float, float, Vector3> sideStrap = (u, v, t) =>
            {
                // Each strap runs from 80% of the seat's angle to 12° past the base's edge,
                // mirrored by sideSign.
                var phi = sideSign * Mathf.Lerp(sPhi * 0.8f, bPhi + Mathf.PI / 15f, v);
                var z = Mathf.Lerp(-strapW, strapW, u) - R * 0.05f;
                return arch(phi, z, 0.012f + bt + 0.006f + t * 0.008f);
            };
            Shell(mb, sideStrap, 2, 8, Strap);
        }        return mb.ToMesh();
    }

    private static void Shell(Builder mb, Func<float, float, float, Vector3> f, int nu, int nv, Rect area)
    {
        // The shell puts the outer surface at t 1 and the inner at t 0. The four one-row grids
        // sweep t across each border edge to close the gap between them.
        mb.Grid(nu, nv, (u, v) => f(u, v, 1f), area);
        mb.Grid(nu, nv, (u, v) => f(u, v, 0f), area);
        var rim = Strap;
        var web = new Rect(rim.x, Strap.y, Strap.width, Strap.height * 0.15f);
        mb.Grid(nu, 1, (u, t) => f(u, 0f, t), web);
        mb.Grid(nu, 1, (u, t) => f(u, 1f, t), web);
        mb.Grid(nv, 1, (v, t) => f(0f, v, t), web);
        mb.Grid(nv, 1, (v, t) => f(1f, v, t), web);
    }
    #region Colors and materials

    private static Material _mat;
    /// <summary>
    /// Index 0 is never used, because tiers are clamped to 1..5 and index the array directly.
    /// </summary>
    private static readonly Material[] _byTier = new Material[6];
    internal static Material Material(int tier)
    {
        tier = Mathf.Clamp(tier, 1, 5);
        if (_byTier[tier] != null) return _byTier[tier];
        var mat = new Material(Material());
        mat.name = "Evremex_Saddle" + tier;
        // The tint multiplies the shared texture, and each tier gets its own material copy so
        // tints do not affect each other.
        mat.color = Recipes.Tint[tier];
        return _byTier[tier] = mat;
    }
    /// <summary>
    /// A copy of the SaddleLox item's renderer material (or Standard when it is not found),
    /// with the generated leather texture and without normal, gloss, emission and detail maps.
    /// </summary>
    internal static Material Material()
    {
        if (_mat != null) return _mat;
        Material src = null;
        var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SaddleLox") : null;
        var mr = item != null ? item.GetComponentInChildren<MeshRenderer>(true) : null;
        if (mr != null) src = mr.sharedMaterial;
        // This is a copy, so changing maps and keywords leaves the game's saddle material
        // untouched.
        _mat = src != null ? new Material(src) : new Material(Shader.Find("Standard"));
        _mat.name = "Evremex_Saddle";
        _mat.mainTexture = MakeTexture();
        _mat.color = Color.white;
        string[] noMap = { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_DetailAlbedoMap", "_DetailNormalMap" };
        foreach (var p in noMap)
            if (_mat.HasProperty(p)) _mat.SetTexture(p, null);
        _mat.DisableKeyword("_NORMALMAP");
        _mat.DisableKeyword("_EMISSION");
        if (_mat.HasProperty("_Metallic")) _mat.SetFloat("_Metallic", 0);
        if (_mat.HasProperty("_Glossiness")) _mat.SetFloat("_Glossiness", 0.2f);
        Plugin.Debug("[ride] saddle material from " + (src != null ? src.name + " (" + src.shader.name + ")" : "Standard"));
        return _mat;
    }
    // The atlas: the lower half is the strap cloth with rows of running stitches, the
    // upper-left quadrant is leather with a dark edge and a stitched trim line, and the
    // upper-right quadrant is woven leather framed by a gold band.
    private static Texture2D MakeTexture()
    {
        const int S = 256;
        var WornTree = new Color(0.86f, 0.78f, 0.62f);
        var px = new Color[S * S];
        var tile = new Color(0.42f, 0.26f, 0.14f);
        var eye = new Color(0.46f, 0.09f, 0.07f);
        var gold = new Color(0.72f, 0.55f, 0.24f);
        var bone = new Color(0.24f, 0.15f, 0.09f);
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                // two octaves - soft broad cloudiness, tighter grain over it
                var noise = Mathf.PerlinNoise(x * 0.06f, y * 0.06f) * 0.6f + Mathf.PerlinNoise(x * 0.25f, y * 0.25f) * 0.4f;
                Color col;
                if (y < 128)
                {
                    // strap cloth: two rows of dashed pale stitches in every 16 texels
                    col = bone * (0.85f + 0.3f * noise);
                    var yo = y % 16;
                    if ((yo == 3 || yo == 12) && (x / 5) % 2 == 0) col = Color.Lerp(col, WornTree, 0.6f);
                }
                else if (x < 128)
                {
                    col = tile * (0.8f + 0.4f * noise);
                    // Leather texels use quadrant-local coordinates, with m as the distance to the
                    // nearest quadrant border.
                    int lx = x - 0, ly = y - 128; // the upper half becomes the upper-left quadrant
                    int m = Mathf.Min(Mathf.Min(lx, 127 - lx), Mathf.Min(ly, 127 - ly));
                    if (m < 3) col *= 0.6f;                                      // leather edge band: plain, no trim line
                    else if (m == 7 && ((lx + ly) / 4) % 2 == 0) col = WornTree; // theme trim stitched along the inner edge
                }
                else
                {
                    int lx = x - 128, ly = y - 128;
                    // diagonal weave texture
                    float shade = ((lx + ly) % 4) < 2 ? 0.95f : 1.05f;
                    col = eye * (0.85f + 0.3f * noise) * shade;
                    int m = Mathf.Min(Mathf.Min(lx, 127 - lx), Mathf.Min(ly, 127 - ly));
                    // The woven quadrant runs from its border inwards as a dark rim (below 4), a
                    // gold band (4..11), then a dark line (12..13).
                    if (m < 4) col = eye * 0.6f;
                    else if (m < 12) col = gold * (0.85f + 0.3f * noise);
                    else if (m < 14) col = eye * 0.5f;
                }
                col.a = 1f;
                px[y * S + x] = col;
            }
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, true);
        tex.SetPixels(px);
        // Mipmaps are built and the pixel copy is then freed, so the texture cannot be written
        // again afterwards.
        tex.Apply(true, true);
        tex.name = "Evremex_SaddleLeather";
        tex.wrapMode = TextureWrapMode.Clamp;
        return tex;
    }
    #endregion
}
