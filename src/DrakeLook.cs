using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Evremex
{
    /// <summary>
    /// Paints a drake in its element's colours and, once it has been given the glow, lights its
    /// eyes and horns and hangs a pulsing light at its head.
    /// </summary>
    internal class DrakeLook : MonoBehaviour
    {
        private Character _c;
        private ZNetView _nv;
        /// <summary>
        /// -1 marks a drake not yet painted, so an element read as 0 still counts as a change on
        /// the first pass.
        /// </summary>
        private int _el = -1;
        private int _version = -1;
        private float _next;
        private MaterialPropertyBlock _block;     // one block for every body part

        /// <summary>Materials this component made, destroyed when it goes.</summary>
        private readonly List<Material> _own = new List<Material>();
        /// <summary>Materials of the eyes and horns, and the colour they glow: set again when the element changes.</summary>
        private readonly List<Material> _eyeGlow = new List<Material>();
        private readonly List<Material> _hornGlow = new List<Material>();
        private bool _glowSet;                    // the glow is built once
        private Light _light;
        private float _pulse;

        private void Awake()
        {
            _c = GetComponent<Character>();
            _nv = GetComponent<ZNetView>();
        }

        private void Update()
        {
            // Runs at most once a second; the ZDO reads and repainting are not needed every frame.
            if (Time.time < _next || _nv == null || !_nv.IsValid()) return;
            _next = Time.time + 1f;

            // With the add-on off the element reads as 0, and Paint then leaves every block empty,
            // which brings back the game's own textures.
            int el = Plugin.Enabled.Value ? _nv.GetZDO().GetInt(Drake.ElementKey, 0) : 0;
            bool changed = _version != Drake.PaletteVersion;       // the palette changed
            if (el != _el || changed)
            {
                _el = el;
                _version = Drake.PaletteVersion;
                Paint(el);
                if (_glowSet) SetGlow(el);              // an element change while it glows
            }

            // The glow is built only once and never taken down: setting the glow key back to 0
            // leaves it lit, and element 0 never gets it.
            if (!_glowSet && el >= 1 && _nv.GetZDO().GetInt(Drake.GlowKey, 0) == 1)
            {
                _glowSet = true;
                Glow(el);
            }

            if (_c != null && _c.IsTamed()) Drake.Shape(_c);      // sizes already made drakes too
        }

        // Pulse the light once a frame.
        private void LateUpdate()
        {
            if (_light == null) return;
            _pulse += Time.deltaTime;
            // Swings between 0.3 and 1.1, one full pulse in about 4.5 s.
            _light.intensity = 0.7f + 0.4f * Mathf.Sin(_pulse * 1.4f);
        }

        private void OnDestroy()
        {
            // Materials from Renderer.materials are per-renderer copies that Unity does not free
            // with the object, so they are destroyed here.
            foreach (Material m in _own)
                if (m != null) Destroy(m);
        }

        /// <summary>Which part a renderer is: the eyes and the horns take their own points of light.</summary>
        private static DrakePart PartOf(Renderer r)
        {
            // "eye" is tested first, so a name holding both words counts as eyes.
            string n = r.name.ToLowerInvariant();
            if (n.Contains("eye")) return DrakePart.Eyes;
            if (n.Contains("horn")) return DrakePart.Horns;
            return DrakePart.Body;
        }

        /// <summary>
        /// Emission on the eye and horn materials, and a pulsing point light, in the element's colour.
        /// </summary>
        private void Glow(int el)
        {
            // The eyes and the horns on their own materials, and on nothing else. The body is left out on purpose.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                if (Ours(r.transform)) continue;                    // parts this mod added keep their own look
                DrakePart part = PartOf(r);
                if (part == DrakePart.Body) continue;               // only the eyes and the horns glow

                // Reading materials makes copies for this renderer; every copy goes into _own,
                // including ones without an emission property.
                Material[] ms = r.materials;
                foreach (Material m in ms)
                {
                    _own.Add(m);            // destroyed on destroy
                    // A material without _EmissionColor gets no glow of its own, but the point
                    // light is still added below.
                    if (!m.HasProperty("_EmissionColor"))
                    {
                        Plugin.Debug("[drake] shader " + m.shader.name + " has no glow: light only");
                        continue;
                    }
                    m.EnableKeyword("_EMISSION");
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    (part == DrakePart.Eyes ? _eyeGlow : _hornGlow).Add(m);
                }
                // Written back so the renderer uses the copies with emission turned on.
                r.materials = ms;
            }

            // The head for the light to sit at, or the body if there is none.
            Transform head = null;
            // The first transform in hierarchy order whose name holds "head".
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (!Ours(t) && t.name.ToLowerInvariant().Contains("head")) { head = t; break; }

            var lg = new GameObject("Evremex_DrakeGlow");
            lg.transform.SetParent(head != null ? head : transform, false);
            // Parented without keeping world position, so the offset is local: 1 m above the
            // drake's origin when no head is found.
            if (head == null) lg.transform.localPosition = Vector3.up * 1.0f;
            _light = lg.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = 4f;
            _light.intensity = 0.8f;
            _light.shadows = LightShadows.None;            // no shadows
            // A random start phase, so drakes seen together do not pulse in unison.
            _pulse = UnityEngine.Random.Range(0f, 10f);    // and not all in step
            SetGlow(el);

            Plugin.Debug("[drake] " + _c.name + " glows (" + _eyeGlow.Count + " eye and " + _hornGlow.Count + " horn materials, light on "
                + (head != null ? head.name : "its body") + ")");
        }

        /// <summary>Load the eye and horn materials with the element's colour, and re-colour the light.</summary>
        private void SetGlow(int el)
        {
            Color glow = Drake.PaletteOf(el).Glow;
            foreach (Material m in _eyeGlow) Shine(m, glow, 2.4f);       // the eyes shine brightest
            foreach (Material m in _hornGlow) Shine(m, glow, 2.0f);
            if (_light != null) _light.color = glow;
        }

        /// <summary>One material's glow: through the glow mask where there is one, else evenly in the colour.</summary>
        private static void Shine(Material m, Color glow, float strength)
        {
            if (m == null) return;
            // With a mask, _EmissionColor multiplies the map, so white times strength lets the
            // mask's own texels set the colour.
            Texture2D mask = DrakeSkin.GlowFor(glow, m.mainTexture);     // which part of the texture shines
            if (mask != null && m.HasProperty("_EmissionMap"))
            {
                m.SetTexture("_EmissionMap", mask);
                m.SetColor("_EmissionColor", Color.white * strength);
            }
            else
            {
                // Without a mask, a white map replaces any earlier mask and the colour shines at
                // half strength: 1.2 for the eyes and 1.0 for the horns.
                if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", Texture2D.whiteTexture);
                m.SetColor("_EmissionColor", glow * (strength * 0.5f));
            }
        }

        /// <summary>Anything evremex made on the drake is left out of the body loops.</summary>
        private bool Ours(Transform t)
        {
            // Stops at this drake's own transform, so a "Evremex_" name above the drake does
            // not count; the glow light's own object is skipped here.
            for (Transform p = t; p != null && p != transform; p = p.parent)
                if (p.name.StartsWith("Evremex_")) return true;
            return false;
        }

        /// <summary>
        /// Re-paint every renderer on the drake. Skin textures only, keeping the game's own on
        /// unpainted parts, and one MaterialPropertyBlock for the whole creature.
        /// </summary>
        private void Paint(int el)
        {
            if (_block == null) _block = new MaterialPropertyBlock();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                if (Ours(r.transform)) continue;          // evremex's own parts keep their own look

                // One block serves every renderer and is cleared before each, so no texture from
                // the previous renderer carries over; an element below 1 leaves it empty.
                r.GetPropertyBlock(_block);
                _block.Clear();
                if (el >= 1)
                {
                    // Reads the shared material, so the game's texture is passed on, not one of
                    // the glow copies.
                    Material shared = r.sharedMaterial;   // the drake's original texture
                    Texture2D tex = DrakeSkin.For(el, shared != null ? shared.mainTexture : null, PartOf(r));
                    if (tex != null) _block.SetTexture("_MainTex", tex);
                }
                r.SetPropertyBlock(_block);
            }
            Plugin.Debug("[drake] " + _c.name + " painted as a " + Drake.ElementName(el) + " drake");
        }
    }
}
