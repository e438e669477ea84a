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
