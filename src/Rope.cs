using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace Evremex
{
    // The visible rope on a beast: an engine LineRenderer running from the neck to the hand that holds the
    // rope, or to the point the beast is tied to. The rope sags in a shallow belly where it has slack.
    internal class Rope : MonoBehaviour
    {
        /// <summary>
        /// Lay indexes positions 0 to Points-1 and NewLine sizes every line to this, so both follow
        /// any change here.
        /// </summary>
        internal const int Points = 18;
        // The material is copied off a line renderer on one of the game's boats. The lookup runs lazily on
        // first use and falls back to a plain material when nothing turns up.
        private static Material _mat;
        private static bool _gameMat;
        private static bool _looked;

        internal static Material Material()
        {
            // A plain material made before the scene existed leaves _looked false, so the lookup
            // still runs once ZNetScene is up.
            if (_mat != null && (_gameMat || _looked)) return _mat;
            // Prefab lookup needs ZNetScene; without it nothing is marked as looked and the next
            // call tries again.
            if (!_looked && ZNetScene.instance != null)
            {
                _looked = true;
                string[] candidates = { "Karve", "VikingShip", "Raft" };
                foreach (string cand in candidates)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(cand);
                    if (prefab == null) continue;
                    foreach (LineRenderer lr in prefab.GetComponentsInChildren<LineRenderer>(true))
                        if (lr.sharedMaterial != null) { _mat = lr.sharedMaterial; _gameMat = true;
                            Plugin.Debug("[rope] using the rope material '" + _mat.name + "' (shader " + _mat.shader.name + ") from " + cand + "/" + lr.name);
                            return _mat; }
                }
                Plugin.Debug("[rope] no game rope material found, using a plain one");
            }
            if (_mat == null) _mat = new Material(Shader.Find("Sprites/Default"));
            return _mat;
        }
        // Settings every rope must carry. Tile makes the texture repeat along the rope instead of stretching
        // one copy across the whole run, and the cap vertices round the ends off.
        internal static void Style(LineRenderer line)
        {
            line.sharedMaterial = Material();
            line.textureMode = LineTextureMode.Tile;
            line.numCapVertices = 2;
            line.startWidth = line.endWidth = Plugin.RopeWidth.Value;
            // The game's rope carries its own design, so leave the colour alone. The fallback is plain,
            // and a plain texture wants a tan tint or it reads as white string.
            Color rope = _gameMat ? Color.white : new Color(0.42f, 0.31f, 0.19f);
            line.startColor = line.endColor = rope;
        }

        // A rope gets a fixed number of points along its length so it can sag between its ends; with two
        // points it would be one straight line.
        internal static LineRenderer NewLine(Transform parent, string name)
        {
            GameObject rg = new GameObject(name);
            rg.transform.SetParent(parent, false);
            LineRenderer line = rg.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = Points;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            line.receiveShadows = true;
            Style(line);
            return line;
        }

        internal static void Lay(LineRenderer line, Vector3 a, Vector3 b, float slack)
        {
            // The sag is clamped to 0.02 to 0.9. The curve 4t(1-t) peaks at 1 mid-rope, so the
            // middle drops by the full sag: slack 1 gives 0.35, and a taut or overstretched rope
            // (negative slack) still dips 0.02.
            float sag = Mathf.Clamp(slack * 0.35f, 0.02f, 0.9f);
            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                line.SetPosition(i, Vector3.Lerp(a, b, t) + Vector3.down * (sag * 4f * t * (1f - t)));
            }
        }

        internal static Vector3 RightHand(Player p)
        {
            VisEquipment ve = p.GetComponent<VisEquipment>();
            if (ve != null && ve.m_rightHand != null) return ve.m_rightHand.position;
            // The fallback is a point near the right shoulder when the hand bone is missing.
            return p.transform.position + Vector3.up * 1.2f + p.transform.right * 0.3f;
        }

        internal static Vector3 Hand(Player p)
        {
            VisEquipment ve = p.GetComponent<VisEquipment>();
            if (ve != null && ve.m_leftHand != null) return ve.m_leftHand.position;
            return p.transform.position + Vector3.up * 1.1f;
        }

        // The collar is fastened around the neck, so the end of the rope runs to a point between the head
        // bone and its parent rather than to the skull bone.
        internal static Vector3 Neck(Character c, ref Transform cache)
        {
            // The bone is looked up once per rope and kept in the caller's field; if m_head is
            // absent, HeadField is null and the fallback point is used.
            if (cache == null && HeadField != null)
            {
                cache = HeadField.GetValue(c) as Transform;
                if (cache != null) Plugin.Debug("[rope] " + c.name + " neck at bone " + cache.name + (cache.parent != null ? " / " + cache.parent.name : ""));
            }
            if (cache == null) return c.transform.position + Vector3.up * 0.8f;
            // The collar point is 45% of the way from the head bone toward its parent.
            if (cache.parent != null) return Vector3.Lerp(cache.position, cache.parent.position, 0.45f);
            return cache.position;
        }

        private ZNetView _nview;
        private Character _char;
        private LineRenderer _line;
        private Transform _neck;
        private long _holderId;
        private Player _holder;
        private float _nextFind;
        // While nobody holds the rope, the update is skipped until this time.
        private float _idleUntil;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _char = GetComponent<Character>();
        }

        private void LateUpdate()
        {
            if (Time.time < _idleUntil) return;
            long holder = Plugin.Enabled.Value ? Leash.Holder(_nview) : 0L;
            // A new holder id drops the old player and clears the timer, so the new holder is
            // looked up at once.
            if (holder != _holderId)
            {
                _holderId = holder;
                _holder = null;
                _nextFind = 0f;
            }
            // A holder who is not found is searched for at most once a second.
            if (holder != 0L && _holder == null && Time.time >= _nextFind)
            {
                _holder = Leash.FindPlayer(holder);
                _nextFind = Time.time + 1f;
            }
            // Tied and not held: the rope runs from the tie point to the animal's neck.
            if (holder == 0L && _char != null && !_char.IsDead() && Plugin.Enabled.Value && Tie.IsTied(_char) && !Tie.Loose(_char))
            {
                Vector3 anchor = Tie.Anchor(_char);
                Vector3 nk = Neck(_char, ref _neck);
                float gap = Vector3.Distance(anchor, nk);
                // Beyond 30 m the rope is hidden rather than drawn across the map.
                if (gap > 30f) { if (_line != null) _line.enabled = false; return; }
                if (_line == null) _line = NewLine(transform, "Evremex_Rope");
                _line.enabled = true;
                // The width is set every frame so a change to RopeWidth shows without rebuilding
                // the line.
                _line.startWidth = _line.endWidth = Plugin.RopeWidth.Value;
                // The slack is the reach plus 0.5 minus the actual gap: reach 3 with the neck 2 m
                // away gives slack 1.5 and a sag of 0.525.
                Lay(_line, anchor, nk, Tie.Reach(_char) + 0.5f - gap);
                return;
            }
            // Nobody holds the rope, the holder is not found, or the animal is gone or dead: hide the rope.
            // With no holder at all the next checks are spaced out a little.
            if (holder == 0L || _holder == null || _char == null || _char.IsDead())
            {
                if (_line != null && _line.enabled) _line.enabled = false;
                // The pause is only taken when nobody holds the rope, so a newly tied or newly
                // held beast can show its rope up to 0.25 s late. A holder who is known but not
                // found is still checked every frame.
                if (holder == 0L) _idleUntil = Time.time + 0.25f;
                return;
            }
            Vector3 from = Hand(_holder);
            Vector3 to = Neck(_char, ref _neck);
            float gap2 = Vector3.Distance(from, to);
            if (gap2 > 60f) { if (_line != null) _line.enabled = false; return; }
            if (_line == null) _line = NewLine(transform, "Evremex_Rope");
            _line.enabled = true;
            _line.startWidth = _line.endWidth = Plugin.RopeWidth.Value;
            // A held rope gets 0.8 of extra slack over the keep distance before it runs straight.
            Lay(_line, from, to, Leash.Keep(_char) + 0.8f - gap2);
        }
        /// <summary>
        /// The line lives on a child object of its own, which would otherwise be left behind if
        /// this component alone were removed.
        /// </summary>
        private void OnDestroy() { if (_line != null) Destroy(_line.gameObject); }

        private static readonly FieldInfo HeadField = AccessTools.Field(typeof(Character), "m_head");
    }

    // A saddled tame beast gets a fixed armour value by saddle tier against incoming hits, applied through
    // the game's own ApplyArmor, and backstab bonus does not apply to it. A thread-static flag carries the
    // struck beast from the RPC_Damage prefix to the ApplyResistance postfix.
    [HarmonyPatch]
    internal static class SaddleArmor
    {
        /// <summary>
        /// Thread-static, so a hit being handled on one thread cannot hand its beast to
        /// ApplyResistance on another.
        /// </summary>
        [System.ThreadStatic] private static Character _hit;
        private static float[] _armor;
        private static string _seen;

        internal static float Armor(Character c) { return ArmorOf(Mount.SaddleTier(c)); }
        internal static float ArmorOf(int t)
        {
            if (t <= 0) return 0f;
            string cfg = Plugin.SaddleArmor.Value;
            // The config string is parsed again only when it changes.
            if (_armor == null || cfg != _seen)
            {
                _seen = cfg;
                // Entries are read in the invariant culture for tiers 1 to 6. Missing, unparsable
                // or negative entries give 0, so "5,10" gives tier 1 armour 5, tier 2 armour 10,
                // and tiers 3 to 6 armour 0.
                string[] parts = (cfg ?? "").Split(',');
                float[] a = new float[7];
                for (int i = 1; i <= 6; i++)
                    a[i] = i - 1 < parts.Length && float.TryParse(parts[i - 1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? Mathf.Max(0f, v) : 0f;
                _armor = a;
            }
            // Tiers above 6 take the tier 6 value.
            return _armor[Mathf.Clamp(t, 1, 6)];
        }

        private static bool Applies(Character c)
        {
            return c != null && Plugin.Enabled.Value && !c.IsPlayer() && c.IsTamed() && !Sea.IsSeaMount(c) && Mount.Saddled(c);
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static void Before(Character __instance, HitData hit)
        {
            // Cleared first so a beast left over from an earlier hit never gets this hit's armour.
            _hit = null;
            if (hit == null || !Applies(__instance)) return;
            // A bonus of 1 leaves backstab damage unmultiplied.
            hit.m_backstabBonus = 1f;
            _hit = __instance;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(HitData), "ApplyResistance")]
        private static void Resisted(HitData __instance)
        {
            Character c = _hit;
            if (c == null) return;
            // Taken once, so only the first ApplyResistance inside the call adds armour.
            _hit = null;
            float a = Armor(c);
            if (a > 0f) __instance.ApplyArmor(a);
        }

        // RPC_Damage can return before resistances are applied, so remember only for the span of the call
        // and then let go whatever the outcome.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void After() { _hit = null; }
    }
}
