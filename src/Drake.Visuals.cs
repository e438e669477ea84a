/*
 * Finds effect prefabs on game creatures, and draws the frost beam as two lines and two point
 * lights, with a splash of the frost projectile's hit effects on a timer. It slows the local
 * player's mouse look while the beam is on, and reshapes each drake's colliders from a collision
 * description read once from JSON. It draws the ridden drake's cooldown icons with IMGUI, and
 * picks an unridden drake's attack against its AI's target. The shared static state is the beam
 * materials (made by the first NewView), the effect-logging flag, the collision values (filled by
 * ReadCollision before Shape uses them), the icon caches and the cooldown tracking fields that
 * DrawCooldown updates once per repaint.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

// Beam visuals, the drake's hit shapes, the cooldown icons and the unridden drake's defence.

namespace Evremex
{
    internal static partial class Drake
    {
        // ==================================================== effect lookup

        // The first effect prefab of that name on the creatures' attacks, projectiles or components.
        private static GameObject FromEffects(string name, params string[] creatures)
        {
            // Until ZNetScene exists nothing can be looked up, so callers must handle a null
            // result.
            if (ZNetScene.instance == null) return null;
            // Creatures are searched in the order given and the first match wins, so the order of
            // names sets the priority.
            foreach (string creature in creatures)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(creature);
                if (prefab == null) continue;
                // Holds the creature prefab, its default items and their attack projectiles, for
                // the reflection pass below.
                var sources = new List<GameObject> { prefab };
                Humanoid hum = prefab.GetComponent<Humanoid>();
                if (hum != null && hum.m_defaultItems != null)
                {
                    foreach (GameObject item in hum.m_defaultItems)
                    {
                        if (item == null) continue;
                        sources.Add(item);
                        ItemDrop drop = item.GetComponent<ItemDrop>();
                        if (drop == null) continue;
                        // Both the primary and the secondary attack are checked.
                        Attack[] attacks = { drop.m_itemData.m_shared.m_attack, drop.m_itemData.m_shared.m_secondaryAttack };
                        foreach (Attack atk in attacks)
                        {
                            if (atk == null) continue;
                            // These four lists are checked as each item is met, so an item's
                            // attack effects win over anything found later in the reflection pass,
                            // even on the creature prefab itself.
                            EffectList[] lists = { atk.m_startEffect, atk.m_triggerEffect, atk.m_hitEffect, atk.m_trailStartEffect };
                            foreach (EffectList list in lists)
                            {
                                GameObject found = InList(list, name);
                                if (found != null) return found;
                            }
                            // Projectiles are not searched here; they join the sources for the
                            // field scan.
                            if (atk.m_attackProjectile != null) sources.Add(atk.m_attackProjectile);
                        }
                    }
                }
                foreach (GameObject g in sources)
                {
                    // The true argument includes inactive children.
                    foreach (MonoBehaviour mb in g.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        if (mb == null) continue;
                        // Only public instance fields whose type is exactly EffectList are read;
                        // arrays or lists of effect lists are not searched.
                        foreach (FieldInfo f in mb.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                        {
                            if (f.FieldType != typeof(EffectList)) continue;
                            GameObject found = InList(f.GetValue(mb) as EffectList, name);
                            if (found != null) return found;
                        }
                    }
                }
            }
            return null;
        }

        private static GameObject InList(EffectList el, string name)
        {
            // Returns the first entry whose prefab name equals name exactly; a null list or a null
            // prefab array gives null.
            if (el == null || el.m_effectPrefabs == null) return null;
            foreach (EffectList.EffectData d in el.m_effectPrefabs)
            {
                if (d != null && d.m_prefab != null && d.m_prefab.name == name) return d.m_prefab;
            }
            return null;
        }

        // ==================================================== the beam view

        private static void Close(BeamView v)
        {
            // Sounds are stopped before the root is hidden; the root is only deactivated, not
            // destroyed, so the same view can be drawn again.
            StopSounds(v);
            if (v.Root != null) v.Root.SetActive(false);
        }

        private static void Draw(BeamView v, Vector3 mouth, Vector3 end, Vector3 dir)
        {
            // The drake's x scale, with a floor of 1, so a drake smaller than normal still gets a
            // full-width beam.
            float size = v.Drake != null ? Mathf.Max(1f, v.Drake.transform.localScale.x) : 1f;
            // Falls from 1 to 0 over the last 0.15 s before Until; with 0.075 s left it is 0.5.
            float fadeOut = Mathf.Clamp01((v.Until - Time.time) / 0.15f);
            // Rises from 0 to 1 over the first 0.08 s after Start.
            float fadeIn = Mathf.Clamp01((Time.time - v.Start) / 0.08f);
            // The sine flicker keeps the width between 0.7 and 1.0 of its base; with size 1, both
            // fades at 1 and the sine at 0, w is 0.6 × 0.85 = 0.51 times BeamWidth.
            float w = BeamWidth * size * 0.6f * fadeIn * fadeOut * (0.85f + 0.15f * Mathf.Sin(Time.time * 60f));
            // The glow runs from 2.2w to 1.4w and the core from 0.55w to 0.35w, so the thinner
            // core tapers inside the glow.
            SetLine(v.Glow, mouth, end, w * 2.2f, w * 1.4f);
            SetLine(v.Core, mouth, end, w * 0.55f, w * 0.35f);
            if (v.Mouth != null)
            {
                v.Mouth.transform.position = mouth;
                // The mouth light only fades out; it has no fade-in.
                v.Mouth.intensity = 2.5f * fadeOut;
            }
            if (v.Hit != null)
            {
                // The hit light is set 0.5 units back from the end against dir.
                v.Hit.transform.position = end - dir * 0.5f;
                // Brightness flickers at random between 0.8 and 1.0 of 4 × fadeOut.
                v.Hit.intensity = 4f * fadeOut * (0.8f + 0.2f * UnityEngine.Random.value);
            }
            // At most one splash every 0.2 s, so up to five a second.
            if (Time.time >= v.NextSplash)
            {
                v.NextSplash = Time.time + 0.2f;
                // The splash uses the frost shot's projectile hit effects; if any link is missing,
                // nothing plays, but NextSplash has already moved on.
                Shot shot = ShotOf(Frost);
                Projectile p = shot != null && shot.Prefab != null ? shot.Prefab.GetComponent<Projectile>() : null;
                if (p != null) LocalEffects(p.m_hitEffects, end, Quaternion.LookRotation(-dir), "hit");
            }
        }

        // Plays an effect list on this client only; networked prefabs are skipped. The first
        // "hit" call logs what the list holds.
        private static void LocalEffects(EffectList list, Vector3 at, Quaternion rot, string what)
        {
            if (list == null || list.m_effectPrefabs == null) return;
            // The list is built only while _effectsLogged is false, and only a "hit" call sets
            // that flag, so calls with other labels keep logging until the first hit.
            List<string> seen = !_effectsLogged ? new List<string>() : null;
            foreach (EffectList.EffectData d in list.m_effectPrefabs)
            {
                // Disabled entries are neither spawned nor logged.
                if (d == null || d.m_prefab == null || !d.m_enabled) continue;
                bool networked = d.m_prefab.GetComponent<ZNetView>() != null;
                if (seen != null)
                    seen.Add(d.m_prefab.name + (networked ? " (networked, skipped)" : "")
                        + (d.m_prefab.GetComponentInChildren<ParticleSystem>(true) != null ? " particles" : "")
                        + (d.m_prefab.GetComponentInChildren<AudioSource>(true) != null ? " sound" : "")
                        + (d.m_prefab.GetComponentInChildren<Light>(true) != null ? " light" : ""));
                // The spawned copy has no parent and is not tracked here.
                if (!networked) UnityEngine.Object.Instantiate(d.m_prefab, at, rot);
            }
            if (seen != null)
            {
                Plugin.Debug("[beam] " + what + " effects: " + (seen.Count > 0 ? string.Join(", ", seen.ToArray()) : "none"));
                if (what == "hit") _effectsLogged = true;
            }
        }

        private static BeamView NewView(string name)
        {
            BeamView v = new BeamView();
            // The name is appended to the root's name, so each view gets its own root object.
            v.Root = new GameObject("Evremex_FrostBeam_" + name);
            // The root survives scene loads.
            UnityEngine.Object.DontDestroyOnLoad(v.Root);
            // Both materials are shared by every view and made on first use; if GlowMaterial
            // returns null, the next NewView tries again.
            if (_glowMat == null) _glowMat = GlowMaterial(true);
            if (_coreMat == null) _coreMat = GlowMaterial(false);
            // The glow is a translucent pale blue and the core is almost white and nearly opaque.
            v.Glow = NewLine(v.Root, "glow", _glowMat, new Color(0.45f, 0.75f, 1f, 0.55f));
            v.Core = NewLine(v.Root, "core", _coreMat, new Color(0.95f, 0.98f, 1f, 0.95f));
            v.Mouth = NewLight(v.Root, "mouth", 6f);
            v.Hit = NewLight(v.Root, "hit", 9f);
            // The view starts hidden; Close hides it again after use.
            v.Root.SetActive(false);
            return v;
        }

        /// <summary>
        /// Builds a two-point line in world space under root; SetLine fills in the positions and
        /// widths later.
        /// </summary>
        private static LineRenderer NewLine(GameObject root, string name, Material m, Color col)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(root.transform, false);
            LineRenderer lr = g.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            // Four cap vertices round off the line's ends.
            lr.numCapVertices = 4;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.textureMode = LineTextureMode.Stretch;
            // With no material, the renderer keeps its default.
            if (m != null) lr.material = m;
            lr.startColor = col;
            // The end alpha is 80% of the start; for the glow, 0.55 becomes 0.44.
            lr.endColor = new Color(col.r, col.g, col.b, col.a * 0.8f);
            return lr;
        }

        /// <summary>
        /// Builds a pale blue point light with no shadows; Draw sets its position and intensity
        /// each frame.
        /// </summary>
        private static Light NewLight(GameObject root, string name, float range)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(root.transform, false);
            Light l = g.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(0.6f, 0.85f, 1f);
            l.range = range;
            l.shadows = LightShadows.None;
            return l;
        }

        private static void SetLine(LineRenderer lr, Vector3 a, Vector3 b, float wa, float wb)
        {
            // A null renderer is ignored.
            if (lr == null) return;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            lr.startWidth = wa;
            lr.endWidth = wb;
        }

        // A copy of the frost projectile's particle material; the core drops the texture.
        private static Material GlowMaterial(bool soft)
        {
            Shot shot = ShotOf(Frost);
            Material src = null;
            if (shot != null && shot.Prefab != null)
            {
                // Takes the first particle renderer with a material, inactive children included.
                foreach (ParticleSystemRenderer pr in shot.Prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (pr != null && pr.sharedMaterial != null)
                    {
                        src = pr.sharedMaterial;
                        break;
                    }
                }
            }
            Plugin.Debug("[beam] material " + (src != null ? src.name + " (" + src.shader.name + ")" : "none, plain line"));
            if (src == null) return null;
            // The copy leaves the prefab's shared material unchanged.
            Material m = new Material(src);
            // The core (soft false) loses the texture, so it draws as a flat bright line.
            if (!soft) m.mainTexture = null;
            // Colours are set only if the shader has these properties.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.6f, 0.8f, 1f, 0.6f));
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            return m;
        }

        // While the beam is on, the mouse turns the view slower.
        [HarmonyPatch(typeof(Player), "SetMouseLook")]
        [HarmonyPrefix]
        private static void HeavyAim(Player __instance, ref Vector2 mouseLook)
        {
            // Only the local player's look delta is scaled, and only while BeamActive; with
            // AimWeight 0.5, a delta of (10, 4) becomes (5, 2).
            if (__instance == Player.m_localPlayer && BeamActive) mouseLook = mouseLook * AimWeight;
        }

        // ==================================================== collision

        private static string CollisionPath =>
            System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Evremex_models"), "drake_collision.json");

        // The body capsule and the hit shapes, from the config folder or else from the mod itself.
        private static void ReadCollision()
        {
            // Runs once per session, whether the read worked or not.
            if (_colRead) return;
            // The flag is set before the read, so a missing file or a parse error is not retried
            // on every drake.
            _colRead = true; // read once
            try
            {
                string json = null;
                string source = "the mod";
                // A file in the config folder takes precedence over the embedded resource.
                if (File.Exists(CollisionPath))
                {
                    json = File.ReadAllText(CollisionPath);
                    source = "the config folder";
                }
                else
                {
                    // A missing resource leaves json null, which takes the early return below.
                    using (Stream s = typeof(Drake).Assembly.GetManifestResourceStream("Evremex.drake_collision.json"))
                        if (s != null) using (var sr = new StreamReader(s)) json = sr.ReadToEnd();
                }
                if (string.IsNullOrEmpty(json))
                {
                    Plugin.Debug("[drake] no saved collision: the big attack capsule is shrunk to the body");
                    return;
                }
                // If doc is null, both the body and the shapes are skipped and the game's own
                // collision stays.
                Dictionary<string, object> doc = MiniJson.Obj(MiniJson.Parse(json));
                Dictionary<string, object> body = doc != null ? MiniJson.Obj(MiniJson.Get(doc, "body")) : null;
                if (body != null)
                {
                    _bodyR = MiniJson.Num(MiniJson.Get(body, "radius"), 0.5f);
                    _bodyH = MiniJson.Num(MiniJson.Get(body, "height"), 2.3f);
                    _bodyUp = MiniJson.Num(MiniJson.Get(body, "up"), 1.18f);
                    _bodyFwd = MiniJson.Num(MiniJson.Get(body, "forward"), 0.26f);
                    // The body override is used only with a radius above 0.05 and a height above
                    // 0.1; a radius of 0.03, for example, keeps the game's capsule.
                    _colBody = _bodyR > 0.05f && _bodyH > 0.1f;
                }
                List<object> shapes = doc != null ? MiniJson.Arr(MiniJson.Get(doc, "shapes")) : null;
                if (shapes != null)
                    foreach (object o in shapes)
                    {
                        Dictionary<string, object> d = MiniJson.Obj(o); if (d == null) continue;
                        float[] a = MiniJson.Floats(MiniJson.Get(d, "a"));
                        float[] b = MiniJson.Floats(MiniJson.Get(d, "b"));
                        string bone = MiniJson.Str(MiniJson.Get(d, "bone"));
                        float r = MiniJson.Num(MiniJson.Get(d, "r"), 0f);
                        // A shape is skipped without a bone name, with fewer than three numbers in
                        // either end point, or with a radius that isn't positive; numbers past the
                        // third are ignored.
                        if (string.IsNullOrEmpty(bone) || a == null || b == null || a.Length < 3 || b.Length < 3 || r <= 0f) continue;
                        _hitShapes.Add(new HitShape { Bone = bone, A = new Vector3(a[0], a[1], a[2]), B = new Vector3(b[0], b[1], b[2]), R = r });
                    }
                Plugin.Debug("[drake] collision from " + source + ": body "
                    + (_colBody ? _bodyR.ToString("0.00") + " x " + _bodyH.ToString("0.00") : "the game's own")
                    + ", " + _hitShapes.Count + " hit shapes");
            }
            catch (Exception e)
            {
                // On any error the body override is turned off and the shapes read so far are
                // dropped, so no partial data is used; _colRead stays set.
                Plugin.Log.LogWarning("[drake] couldn't read drake_collision.json: " + e.Message);
                _colBody = false;
                _hitShapes.Clear();
            }
        }

        // Depth first by name: the first match down the hierarchy.
        private static Transform Deep(Transform t, string name)
        {
            // t itself is checked first, then the children in order, so with duplicate names the
            // earliest in depth-first order wins.
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform f = Deep(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }
        /// <summary>
        /// Shapes each drake's collider once: the saved body capsule, bone-attached hit capsules on
        /// the attack collider's layer, or failing those, an attack capsule shrunk to the body.
        /// </summary>
        internal static void Shape(Character c)
        {
            CapsuleCollider col = c != null ? c.GetCollider() : null;
            // A false result from Add means this collider was already shaped, so it returns before
            // anything changes.
            if (col == null || !_shaped.Add(col.GetInstanceID())) return;
            // Past 400 entries the whole set is emptied to bound its size, and colliders seen
            // before can then pass the check again.
            if (_shaped.Count > 400) _shaped.Clear();
            // The collision values must be read before they are used below.
            ReadCollision();

            // The saved body capsule replaces the game's own.
            if (_colBody)
            {
                col.radius = _bodyR;
                // Height is at least the diameter; a radius of 0.5 with a height of 0.8 gives 1.0.
                col.height = Mathf.Max(_bodyH, _bodyR * 2f);
                col.center = new Vector3(0f, _bodyUp, _bodyFwd);
            }
            // Hit shapes on the skeleton's bones, on the attack collider's layer. When any are
            // placed, the attack capsule stops taking the hits.
            Transform ac = c.transform.Find("Attack collider");
            CapsuleCollider ca = ac != null ? ac.GetComponent<CapsuleCollider>() : null;
            // The shapes take the attack collider's layer, or the character's own layer if there
            // is no attack collider.
            int hitLayer = ac != null ? ac.gameObject.layer : c.gameObject.layer;
            int placed = 0;
            // The floor avoids dividing by zero in the bone scale below.
            float scale = Mathf.Max(0.0001f, c.transform.lossyScale.x);
            foreach (HitShape h in _hitShapes)
            {
                Transform bone = Deep(c.transform, h.Bone);
                // A bone missing from this skeleton skips its shape, and it is not counted as
                // placed.
                if (bone == null) continue;
                GameObject m = new GameObject(HitName);
                m.layer = hitLayer;
                m.transform.SetParent(bone, false);
                Vector3 d = h.B - h.A;
                // The capsule is centred between A and B in the bone's local space.
                m.transform.localPosition = (h.A + h.B) * 0.5f;
                // Local up is turned onto the segment; a segment of zero length keeps identity and
                // gives a sphere of radius R.
                m.transform.localRotation = d.sqrMagnitude > 1e-12f
                    ? Quaternion.FromToRotation(Vector3.up, d.normalized) : Quaternion.identity;
                CapsuleCollider cap = m.AddComponent<CapsuleCollider>();
                // bs is the bone's scale relative to the character's, so R is in the character's
                // units; for R 0.4, a bone scale of 2 and a character scale of 1, the local radius
                // is 0.2.
                float bs = Mathf.Max(0.0001f, bone.lossyScale.x / scale);
                // Direction 1 is the Y axis, which the rotation above aligned with the segment.
                cap.direction = 1;
                cap.radius = h.R / bs;
                // The height includes both end caps; a local length of 1 with radius 0.2 gives
                // 1.4.
                cap.height = d.magnitude + 2f * cap.radius;
                placed++;
            }
            if (ca != null)
            {
                // Once any hit shape is placed, the attack capsule is turned off.
                if (placed > 0) ca.enabled = false;
                else
                {
                    // No skeleton shapes: the attack capsule is shrunk to the body, a little wider.
                    ca.direction = 1;
                    // The attack capsule is 15% wider than the body: a radius of 0.5 becomes
                    // 0.575.
                    ca.radius = col.radius * 1.15f;
                    ca.height = col.height;
                    ca.center = Vector3.zero;
                    // The capsule's centre is zeroed and the body's centre offset goes on the
                    // transform instead.
                    ac.localPosition = col.center;
                }
            }
            Plugin.Debug("[drake] " + c.name + " collision: body " + col.radius.ToString("0.00") + " x " + col.height.ToString("0.00")
                + (ca == null ? ", no attack capsule found" : placed > 0 ? ", " + placed + " hit shapes instead of the attack capsule" : ", attack capsule shrunk to the body"));
        }

        #region drake cooldowns UI

        // A status effect's icon out of ObjectDB, by name.
        private static Sprite EffectIcon(string name)
        {
            if (ObjectDB.instance == null) return null;
            // Status effects are looked up by the stable hash of the name.
            StatusEffect s = ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode(name));
            return s != null ? s.m_icon : null;
        }

        private static Sprite ItemIcon(string name)
        {
            if (ObjectDB.instance == null) return null;
            GameObject g = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
            // Gives the item's first icon, or null if it has none.
            return d != null && d.m_itemData.m_shared.m_icons != null && d.m_itemData.m_shared.m_icons.Length > 0
                ? d.m_itemData.m_shared.m_icons[0] : null;
        }

        // Cached per element; a failed lookup isn't cached, so icons loaded later are found then.
        private static Sprite IconOf(int el)
        {
            // Only a non-null cached sprite counts as a hit.
            if (_elIcons.TryGetValue(el, out Sprite s) && s != null) return s;
            switch (el)
            {
                // The status effect icon is tried first, then an item icon; element 4 has only the
                // Stone item.
                case  2: s = EffectIcon("Burning") ?? ItemIcon("SurtlingCore"); break;
                case  1: s = EffectIcon("Frost") ?? ItemIcon("FreezeGland"); break;
                case  3: s = EffectIcon("Poison") ?? ItemIcon("Ooze"); break;
                case  5: s = EffectIcon("Lightning") ?? ItemIcon("Thunderstone"); break;
                case  4: s = ItemIcon("Stone"); break;
            }
            // Any other element gives null and nothing is cached.
            if (s != null) _elIcons[el] = s;
            return s;
        }

        private static Color ColorOf(int el)
        {
            // Any element outside 1 to 5 gets white.
            switch (el)
            {
                case  2: return new Color(1f, .55f, .2f);        // fire
                case  1: return new Color(.55f, .85f, 1f);       // frost
                case  3: return new Color(.55f, .9f, .3f);       // poison
                case  5: return new Color(.75f, .7f, 1f);        // lightning
                case  4: return new Color(.75f, .6f, .42f);      // earth
                default: return Color.white;
            }
        }

        // The ridden drake's attack icon, bottom right, with its cooldown; a frost drake gets the
        // blizzard's icon beside it.
        internal static void DrawCooldown()
        {
            Character c = Mount.RiddenCharacter();
            // Only Repaint events pass, so the state updates below happen once per frame and not
            // once per IMGUI event.
            if (c == null || !Is(c) || Hud.instance == null || Event.current == null || Event.current.type != EventType.Repaint) return;
            int el = ElementOf(c);
            // Without a shot for the element, no icons are drawn.
            if (ShotOf(el) == null) return;
            if (_px == null)
            {
                // A 1×1 white texture made once; every filled rectangle is drawn with it, tinted
                // through GUI.color.
                _px = new Texture2D(1, 1);
                _px.SetPixel(0, 0, Color.white);
                _px.Apply();
                UnityEngine.Object.DontDestroyOnLoad(_px);
            }
            // While a shot is pending, a burst has shots left or a shot is queued, the slot shows
            // a full dim fill with no number.
            bool busy = _pending != null || _burstLeft > 0 || _queuedC != null;
            float left = busy ? 0f : _nextShot - Time.time;
            // A new cooldown is noticed when _nextShot differs from the remembered end; the time
            // left at that moment becomes the total, so a 3 s cooldown reads k 0.5 after 1.5 s.
            if (!busy && left > 0f && Mathf.Abs(_nextShot - _cdEnd) > 0.001f)
            {
                _cdEnd = _nextShot;
                // The 0.1 floor keeps the division in the Slot call from blowing up.
                _cdTotal = Mathf.Max(0.1f, left);
            }
            bool waiting = busy || left > 0f;
            // The change from waiting to ready records the time that the flash starts from.
            if (_wasWaiting && !waiting) _readyAt = Time.time;
            _wasWaiting = waiting;
            // Ready but unable to afford AttackCost: the icon is tinted red.
            bool tired = !waiting && !CanSpend(AttackCost());

            // Sizes scale with the screen height against 1080; at 1440, s is 1.33, giving an 85 px
            // slot with a 32 px margin.
            float s = Screen.height / 1080f;
            float h = 64f * s;
            float px = 24f * s;
            Rect r = new Rect(Screen.width - px - h, Screen.height - px - h, h, h);
            // The flash is 1 at the moment of ready and fades linearly over 0.4 s; after 0.2 s it
            // is 0.5.
            float flash = Mathf.Clamp01(1f - (Time.time - _readyAt) / 0.4f);
            Slot(r, s, IconOf(el), ColorOf(el), busy ? 1f : Mathf.Clamp01(left / _cdTotal), busy ? 0f : left, busy, tired, flash);

            if (el == Frost)
            {
                // The blizzard fill assumes a 6 s total, so 3 s left fills half, and anything over
                // 6 s clamps to full.
                float bl = Blizzard.WaitLeft();
                if (_blizzardWaiting && bl <= 0f) _blizzardReadyAt = Time.time;
                _blizzardWaiting = bl > 0f;
                // The blizzard slot sits to the left of the main one, 14·s apart.
                Rect br = new Rect(r.x - h - 14f * s, r.y, h, h);
                float bf = Mathf.Clamp01(1f - (Time.time - _blizzardReadyAt) / 0.4f);
                Slot(br, s, BlizzardIcon(), new Color(0.85f, 0.93f, 1f), Mathf.Clamp01(bl / 6f), bl, false, false, bf);
            }
        }

        // An icon that differs from the frost attack's own, if there is one.
        private static Sprite BlizzardIcon()
        {
            // The choice is made once and cached, even when it is null.
            if (_blizzardIconTried) return _blizzardIcon;
            // The flag is not set here, so the lookup is retried once ObjectDB exists.
            if (ObjectDB.instance == null) return null;
            _blizzardIconTried = true;
            Sprite frost = IconOf(Frost);
            // Candidates in order of preference.
            Sprite[] options = { EffectIcon("Freezing"), EffectIcon("Cold"), ItemIcon("FreezeGland") };
            foreach (Sprite o in options)
            {
                if (o != null && o != frost)
                {
                    _blizzardIcon = o;
                    break;
                }
            }
            // Falls back to the frost icon, which may itself be null.
            if (_blizzardIcon == null) _blizzardIcon = frost;
            Plugin.Debug("[blizzard] icon " + (_blizzardIcon != null ? _blizzardIcon.name : "none")
                + " (frost attack icon " + (frost != null ? frost.name : "none") + ")");
            return _blizzardIcon;
        }

        // One icon slot: frame, icon, a dark fill for the part of the cooldown still to go, and
        // the seconds left.
        private static void Slot(Rect r, float s, Sprite icon, Color tint, float k, float left, bool busy, bool tired, float flash)
        {
            // The caller's GUI colour is restored at the end.
            Color old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            // Three layers: a black border 3·s out, a tinted frame 2·s out that flashes white,
            // then a dark background.
            GUI.DrawTexture(new Rect(r.x - 3f * s, r.y - 3f * s, r.width + 6f * s, r.height + 6f * s), _px);
            GUI.color = Color.Lerp(tint * 0.8f, Color.white, flash);
            GUI.DrawTexture(new Rect(r.x - 2f * s, r.y - 2f * s, r.width + 4f * s, r.height + 4f * s), _px);
            GUI.color = new Color(0.12f, 0.12f, 0.14f, 1f);
            GUI.DrawTexture(r, _px);

            Rect inner = new Rect(r.x + 6f * s, r.y + 6f * s, r.width - 12f * s, r.height - 12f * s);
            // Busy dims the icon, tired tints it red, and otherwise it is drawn untinted.
            GUI.color = busy ? new Color(1f, 1f, 1f, 0.45f) : tired ? new Color(1f, 0.45f, 0.4f, 1f) : Color.white;
            if (icon != null && icon.texture != null)
            {
                Rect tr = icon.textureRect;
                Texture tex = icon.texture;
                // The sprite's rect is normalised to texture UVs so atlas sprites draw only their
                // own region; a 64 px rect at (64, 128) in a 256 px texture gives (0.25, 0.5,
                // 0.25, 0.25).
                GUI.DrawTextureWithTexCoords(inner, tex, new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height));
            }
            else
            {
                // With no icon, a plain square in the element's colour stands in.
                GUI.color = tint;
                GUI.DrawTexture(inner, _px);
            }
            if (k > 0f)
            {
                // The fill is lighter while busy.
                GUI.color = new Color(0f, 0f, 0f, busy ? 0.35f : 0.62f);
                // GUI y runs downward, so the fill covers the bottom fraction k; at k 0.25 on a 64
                // px slot it starts 48 px down and is 16 px high, shrinking toward the bottom as
                // the cooldown runs.
                GUI.DrawTexture(new Rect(r.x, r.y + r.height * (1f - k), r.width, r.height * k), _px);
            }
            if (!busy && left > 0.05f)
            {
                // The font size is RollMax × s, never below 10; the style is built anew on each
                // draw.
                GUIStyle st = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = Mathf.Max(10, Mathf.RoundToInt(RollMax * s)) };
                // Under 10 s one decimal is shown (3.4); above that, whole seconds rounded up
                // (12.1 shows 13).
                string txt = left < 10f ? left.ToString("0.0") : Mathf.CeilToInt(left).ToString();
                GUI.color = new Color(0f, 0f, 0f, 0.9f);
                // A dark copy offset by 1.5·s is drawn first as a shadow.
                GUI.Label(new Rect(r.x + 1.5f * s, r.y + 1.5f * s, r.width, r.height), txt, st);
                GUI.color = Color.white;
                GUI.Label(r, txt, st);
            }
            GUI.color = old;
        }
        #endregion

        // ==================================================== the unridden drake

        private static Character TargetOf(Character c)
        {
            MonsterAI ai = c.GetComponent<MonsterAI>();
            // Gives null without a MonsterAI, without AiTarget, or when the stored value is not a
            // Character.
            if (ai == null || AiTarget == null) return null;
            return AiTarget.GetValue(ai) as Character;
        }

        // The drake's own attack against its AI's target: a beam, a spike under the foe, or a
        // shot, followed by a burst for the stream elements.
        private static bool Defend(Character c, Attack a)
        {
            // Returns true when an attack was started, and false when there is no living target or
            // no shot to fire.
            int el = ElementOf(c);
            Shot shot = ShotOf(el);
            Character foe = TargetOf(c);
            if (foe == null || foe.IsDead()) return false;
            // Beam and spike are checked before the shot, so those elements attack even when shot
            // is null.
            if (UsesBeam(el))
            {
                DefendBeam beam = c.GetComponent<DefendBeam>();
                // The component is added once per drake and reused afterwards.
                if (beam == null) beam = c.gameObject.AddComponent<DefendBeam>();
                beam.Begin(foe);
                Plugin.Debug("[drake] " + c.name + " (not ridden) beams " + foe.name);
                return true;
            }
            if (UsesSpike(el))
            {
                EruptAt(c, foe);
                Plugin.Debug("[drake] " + c.name + " (not ridden) raises a spike under " + foe.name);
                return true;
            }
            if (shot == null) return false;
            // One shot fires at once; stream elements then get the follow-up burst.
            FireAt(c, shot, foe, true);
            if (IsStream(el))
            {
                DefendStream stream = c.GetComponent<DefendStream>();
                if (stream == null) stream = c.gameObject.AddComponent<DefendStream>();
                stream.Foe = foe;
                stream.S = shot;
                stream.Every = BurstEvery(el);
                // The shots left are BurstSeconds over Every, rounded; for 2 s at 0.25 s that is 8
                // more, the first one Every from now.
                stream.Left = Mathf.RoundToInt(BurstSeconds(el) / stream.Every);
                stream.Next = Time.time + stream.Every;
            }
            Plugin.Debug("[drake] " + c.name + " (not ridden) attacks " + foe.name + " with " + ElementName(el));
            return true;
        }
    }
}
