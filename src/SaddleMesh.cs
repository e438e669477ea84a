using System;
using System.Collections.Generic;
using UnityEngine;

namespace Evremex;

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
