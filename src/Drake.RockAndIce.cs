using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace Evremex;

/// <summary>Drake attacks: the aim preview, the earth charge, the earth rock's flight, bounce and roll, and
/// the frost ball's shatter into shards.</summary>
internal static partial class Drake
{
  // ---- attack preview: the marks are pooled line renderers -------------------------

  private static LineRenderer NextMark()
  {
    if (_markRoot == null)
    {
      GameObject host = new("Evremex_AttackPreview");
      Object.DontDestroyOnLoad(host);                                   // the scene change won't take the marks
      _markRoot = host.transform;
      _marks.Clear();                                                   // any listing is stale beside a new host
    }
    // A pooled renderer that was destroyed leaves its slot to be refilled in place below, keeping
    // slots in step with _markUsed.
    if (_markUsed < _marks.Count && _marks[_markUsed] != null) return _marks[_markUsed++];
    GameObject go = new("mark");
    go.transform.SetParent(_markRoot, false);
    LineRenderer lr = go.AddComponent<LineRenderer>();
    lr.useWorldSpace = true;
    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    lr.receiveShadows = false;
    lr.numCapVertices = 0;
    lr.numCornerVertices = 2;
    lr.textureMode = LineTextureMode.Tile;
    if (_markUsed < _marks.Count) _marks[_markUsed] = lr; else _marks.Add(lr);
    _markUsed++;
    return lr;
  }

  private static void Paint(List<Vector3> pts, bool loop, bool dashed, bool flat, float width)
  {
    if (pts.Count < 2) return;
    if (_solid == null) { _solid = NewMat(false, false); _dashed = NewMat(true, false); _haloSolid = NewMat(false, true); _haloDashed = NewMat(true, true); }
    // The wide halo first, the line on top of it.
    Line(pts, loop, dashed ? _haloDashed : _haloSolid, dashed, flat, width * HaloWidth, Halo);
    Line(pts, loop, dashed ? _dashed : _solid, dashed, flat, width, Red);
  }

  private static void Line(List<Vector3> pts, bool loop, Material mat, bool dashed, bool flat, float width, Color color)
  {
    LineRenderer lr = NextMark();
    ((Renderer)lr).sharedMaterial = mat;
    lr.alignment = flat ? LineAlignment.TransformZ : LineAlignment.View;
    lr.transform.rotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);   // TransformZ when flat: the line lies on the horizontal plane
    lr.textureScale = new Vector2(dashed ? 0.12f : 1f, 1f);
    lr.startWidth = lr.endWidth = width;
    lr.startColor = lr.endColor = color;
    lr.loop = loop;
    lr.positionCount = pts.Count;
    for (int i = 0; i < pts.Count; i++) lr.SetPosition(i, pts[i]);
    ((Renderer)lr).enabled = true;
  }

  private static Material NewMat(bool dashed, bool halo)
  {
    Material mat = new(Shader.Find("Sprites/Default"));
    if (dashed || halo)
    {
      // Dashes down the first axis (half of each period inked), a soft falloff across the second.
      int width = dashed ? 4 : 1, height = halo ? 16 : 1;
      Texture2D tex = new(width, height, TextureFormat.RGBA32, false);
      for (int y = 0; y < height; y++)
      {
        // Blur runs from 1 at the edge rows to 0 at the centre, and the guard avoids dividing by
        // zero on a one-row texture. With 16 rows, row 0 gets alpha 0 and row 8 about 0.87.
        float blur = height > 1 ? Mathf.Abs(2f * y / (height - 1) - 1f) : 0f;
        float soft = halo ? Mathf.Pow(1f - blur, 2f) : 1f;
        for (int x = 0; x < width; x++)
          tex.SetPixel(x, y, dashed && x >= 2 ? Color.clear : new Color(1, 1, 1, soft));
      }
      // Point filtering keeps the dash edges hard.
      tex.filterMode = dashed ? FilterMode.Point : FilterMode.Bilinear;
      tex.wrapMode = TextureWrapMode.Repeat;
      tex.Apply();
      mat.mainTexture = tex;
    }
    mat.color = halo ? new Color(1.6f, 1.6f, 1.6f, 1f) : new Color(2.2f, 2.2f, 2.2f, 1f);  // HDR tint, brighter than white
    // The halo sits one slot below the line, so the line draws over it.
    mat.renderQueue = halo ? 3099 : 3100;                           // drawn after the transparent geometry
    return mat;
  }

  /// <summary>The stamina cost of a drake attack.</summary>
  private static float AttackCost() => Plugin.DrakeAttackAirCost.Value;

  /// <summary>The attack key: Earth charges while the key is held and fires on release; every other
  /// element fires on the press.</summary>
  internal static void Trigger(Character c, Player rider, bool held, bool was)
  {
    bool charged = ElementOf(c) == Earth && Plugin.DrakeEarthChargeSeconds.Value > 0.05f;
    if (!charged) { _chargeStart = -1f; _shotCharge = 0f; if (held && !was) Shoot(c, rider); return; }  // a plain element still cancels a charge already going
    // A charge starts only on a fresh press while none is running.
    if (held && !was && _chargeStart < 0f)
    {
      if (Time.time < _nextShot || _pending != null || _burstLeft > 0 || !Aiming) { _shotCharge = 0f; Shoot(c, rider); return; }  // a charge can't start mid-cooldown, mid-burst, mid-cast or before aiming — the shot goes out plain
      _chargeStart = Time.time;
      return;
    }
    if (_chargeStart >= 0f && !held)
    {
      _shotCharge = Mathf.Clamp01((Time.time - _chargeStart) / Plugin.DrakeEarthChargeSeconds.Value);
      _chargeStart = -1f;
      Shoot(c, rider);
    }
  }

  /// <summary>The charge bar, centred below the middle of the screen and scaled with its height; it fills
  /// from orange to red and pulses toward white with a "MAX" label once full.</summary>
  internal static void DrawCharge()
  {
    if (_chargeStart < 0f) return;
    if (Mount.RiddenCharacter() == null || !Aiming) { _chargeStart = -1f; return; }  // no ridden body or not aiming — the charge is dropped
    // The Max guards against the setting being lowered to zero while a charge runs.
    float t = Mathf.Clamp01((Time.time - _chargeStart) / Mathf.Max(0.05f, Plugin.DrakeEarthChargeSeconds.Value));
    // At 2160 px high the bar is 440 by 28.
    float s = Screen.height / 1080f;                                    // everything the bar draws scales with the screen
    float w = 220f * s, h = 14f * s;
    Rect r = new((Screen.width - w) / 2f, Screen.height * 0.62f, w, h);
    Color prior = GUI.color;                                            // restored after the bar
    GUI.color = new Color(0f, 0f, 0f, 0.65f);
    GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), Texture2D.whiteTexture);
    // The threshold lets a clamped value just short of 1 count as full.
    bool capped = t >= 0.999f;                                          // at 100% the charge prints MAX and the fill pulses white
    // At 18 radians per second one pulse lasts about 0.35 s.
    float pulse = capped ? (0.5f + 0.5f * Mathf.Sin(Time.time * 18f)) : 0f;
    GUI.color = capped ? Color.Lerp(new Color(1f, 0.3f, 0.12f), Color.white, pulse) : Color.Lerp(new Color(0.95f, 0.72f, 0.3f), new Color(1f, 0.3f, 0.12f), t);
    GUI.DrawTexture(new Rect(r.x, r.y, r.width * t, r.height), Texture2D.whiteTexture);
    GUI.color = prior;
    if (_maxStyle == null) { _maxStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold }; _maxStyle.normal.textColor = Color.white; }
    _maxStyle.fontSize = Mathf.RoundToInt(17f * s);
    if (capped) GUI.Label(new Rect(r.x, r.y - 26f * s, r.width, 24f * s), "MAX", _maxStyle);
  }

  /// <summary>A shot's speed from its attack, scaled by the attack speed setting; a charged earth rock
  /// flies slower.</summary>
  private static float ShotSpeed(Attack a, int el) => ShotSpeedAt(a, el, _chargeUsed);
  private static float ShotSpeedAt(Attack a, int el, float charge)
  {
    // The speed floor is 20 and the setting floor is 0.5. A full charge cuts an earth shot by a
    // fifth, so 30 becomes 24.
    float speed = Mathf.Max(20f, a.m_projectileVel) * Mathf.Max(0.5f, Plugin.DrakeAttackSpeed.Value);
    return el == Earth ? speed * (1f - 0.2f * charge) : speed;                   // a charged rock is heavier and slower
  }
  private static float EarthGravity(Shot s) => EarthGravityAt(s, _chargeUsed);
  /// <summary>
  /// The gravity is the prefab's, raised to at least 6, times 1.2 to 2 with charge. A prefab
  /// gravity of 5 gives 7.2 uncharged and 12 at full charge.
  /// </summary>
  private static float EarthGravityAt(Shot s, float charge) =>
      Mathf.Max(s?.Prefab != null ? s.Prefab.GetComponent<Projectile>()?.m_gravity ?? 0f : 0f, 6f)
      * (1.2f + 0.8f * charge);                                   // the prefab's gravity, at least 6, heavier with charge
  /// <summary>The charge built so far while the key is held — 0 when no charge is running.</summary>
  private static float ChargeNow() =>
      _chargeStart < 0f ? 0f : Mathf.Clamp01((Time.time - _chargeStart) / Mathf.Max(0.05f, Plugin.DrakeEarthChargeSeconds.Value));
  /// <summary>The launch direction that lands a shot of speed v under gravity g on the target, taking the
  /// low arc.</summary>
  private static Vector3 Lob(Vector3 from, Vector3 to, float v, float g)
  {
    Vector3 diff = to - from;
    float y = diff.y;
    diff.y = 0f;
    float x = diff.magnitude;
    // The guard on x also keeps the pitch division away from zero.
    if (x < 1f || v < 1f) return (to - from).normalized;                        // too close to arc — fling straight at it
    // This is the discriminant of the fixed-speed launch equation. When it is negative the target
    // is out of reach. Otherwise the minus root gives the low arc: v 20, g 10, level target 20 m
    // away gives w 120000 and a pitch of about 15°.
    float w = v * v * v * v - g * (g * x * x + 2f * y * v * v);
    float pitch = w < 0f ? 45f * Mathf.Deg2Rad : Mathf.Atan((v * v - Mathf.Sqrt(w)) / (g * x));
    pitch = Mathf.Clamp(pitch, -30f * Mathf.Deg2Rad, 50f * Mathf.Deg2Rad);      // out of reach: the 45° throw, and never steeper than 50° or lower than -30°
    return (diff.normalized * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch)).normalized;
  }

  /// <summary>An earth rock leaves: it is tracked in _rocks with its charge, grows with the charge, falls
  /// with the earth gravity and, when ricochet is on, bounces once.</summary>
  private static void Rock(Projectile fly, GameObject go)
  {
    // The charge is kept with the rock so its later hits, landing and roll use the launch charge,
    // not _chargeUsed at that moment.
    _rocks[fly] = new RockInfo { Charge = _chargeUsed };
    Rubble.Learn(go);
    float grow = 1f + _chargeUsed * 0.8f;                                       // a charged rock is bigger
    // An uncharged rock keeps its scale. A full charge scales the model and the hit ray radius by
    // 1.8.
    if (grow > 1.01f) { go.transform.localScale *= grow; fly.m_rayRadius *= grow; }
    fly.m_gravity = EarthGravity(ShotOf(Earth));
    // With ricochet off, the prefab's own bounce settings stand.
    if (!Plugin.DrakeEarthRicochet.Value) return;
    fly.m_bounce = true;
    fly.m_bounceOnWater = false;
    fly.m_maxBounces = 1;
    fly.m_bouncePower = BeamWidth;
    fly.m_bounceRoughness = 0.1f;
    fly.m_minBounceVel = 0.5f;
  }

  /// <summary>Before a projectile hits: shards pass through the enemy their ice ball struck; a rock passes
  /// loose bodies and small props, breaks on solid scenery, starts rolling on the ground, and hits each
  /// enemy once without stopping (a boss takes the game's own hit).</summary>
  [HarmonyPatch(typeof(Projectile), "OnHit"), HarmonyPrefix]
  private static bool BeforeHit(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
  {
    // Harmony still runs the postfix when this prefix returns false, so _passed is how AfterHit
    // learns that this call skipped the game's hit.
    _passed = false;
    if (_shardSkip.Count > 0 && collider != null && !water
        && _shardSkip.TryGetValue(__instance, out Character owner) && owner != null
        && collider.GetComponentInParent<Character>() == owner)
    { _passed = true; return false; }                                               // a shard passes the enemy its ice ball struck
    if (_rocks.Count == 0 || collider == null || water || !_rocks.TryGetValue(__instance, out RockInfo info)) return true;
    Character c = collider.GetComponentInParent<Character>();
    if (c == null)
    {
      // A hit without a Character off the terrain goes one of three ways. A loose non-kinematic
      // body or a non-solid prop lets the rock through. Solid scenery runs the game's hit, and
      // AfterHit lands it as a break.
      if (!collider.GetComponent<Heightmap>()) { Rigidbody b = collider.attachedRigidbody; if (b != null && !b.isKinematic) { _passed = true; return false; } if (!Solid(collider)) { _passed = true; return false; } Plugin.Debug("[drake] the rock breaks on " + collider.name); return true; }   // loose bodies and small props let the rock through
      // A rolling rock ignores terrain hits, because Roll sets its height every physics step.
      if (info.Rolling) { _passed = true; return false; }
      // With rolling off or the velocity field unreadable, the game's hit ends the rock on the
      // ground.
      if (!Plugin.DrakeEarthRoll.Value || MVel == null) return true;
      Vector3 mvel = (Vector3)MVel.GetValue(__instance);
      Vector3 flat = new(mvel.x, 0f, mvel.z);
      if (flat.magnitude < 0.5f) { flat = __instance.transform.forward; flat.y = 0f; }  // a rock dropping straight down rolls along its forward, laid flat
      if (flat.sqrMagnitude < 0.0001f) flat = Vector3.forward;
      info.Rolling = true;
      info.RollStart = Time.time;
      info.Rolled = 0f;
      info.Size = 1f + info.Charge * 0.8f;                                      // the rolling rock's size, for its height above the ground
      // The roll starts at three quarters of the level speed, held between 7 and RollMax: 12 m/s
      // becomes 9, and 4 m/s is raised to 7.
      MVel.SetValue(__instance, flat.normalized * Mathf.Clamp(flat.magnitude * 0.75f, 7f, RollMax));
      __instance.m_bounce = false;
      __instance.m_maxBounces = 0;
      // The lifetime is at least 8 s, longer than the 6 s roll limit in Roll.
      __instance.m_ttl = Mathf.Max(__instance.m_ttl, 8f);
      Landing(hitPoint, normal, info.Charge, false, true);
      Plugin.Debug("[drake] the rock lands and rolls on");
      _passed = true;
      return false;
    }
    _passed = true;                                                             // AfterHit skips every Character meeting below
    Character lent = Mount.RiddenCharacter();
    // These are skipped without damage but with _passed set, so the rock flies on. The Hit set
    // limits each character to one hit per rock.
    if (c == lent || c.IsDead() || info.Hit.Contains(c)) return false;
    if (lent == null || c == Player.m_localPlayer || IsAlly(c) || !BaseAI.IsEnemy(lent, c)) return false;
    // Clearing _passed and returning true lets the game's own OnHit run, and AfterHit then treats
    // it as a real hit on the rock.
    if (c.IsBoss()) { _passed = false; return true; }                           // the game owns a boss's hit
    info.Hit.Add(c);
    Vector3 flight = __instance.GetVelocity();
    if (flight.sqrMagnitude < 0.01f) flight = __instance.transform.forward;
    Vector3 side = Vector3.Cross(flight.normalized, Vector3.up);                // sideways to the flight
    if (Vector3.Dot(side, c.transform.position - hitPoint) < 0f) side = -side;   // toward the struck one's side, away from the rock's line
    HitData hit = new()
    {
      m_damage = __instance.m_damage, m_pushForce = __instance.m_attackForce * 0.5f, m_point = hitPoint,
      m_dir = (side + Vector3.up * 0.15f).normalized, m_dodgeable = __instance.m_dodgeable,
      m_blockable = __instance.m_blockable, m_ranged = true, m_hitCollider = collider
    };
    hit.SetAttacker(lent);
    hit.m_hitType = HitData.HitType.EnemyHit;
    c.Damage(hit);
    if (__instance.m_hitEffects != null) __instance.m_hitEffects.Create(hitPoint, Quaternion.identity, null, 1f, -1, c.GetZDOID());
    Plugin.Debug("[drake] the rock hit " + c.name + " and flew on");
    return false;
  }

  /// <summary>Whether a frost shot breaks into shards when it lands.</summary>
  private static bool Shards(Shot s)
  { return s != null && !s.AtTarget && Plugin.DrakeFrostShards.Value > 0; }

  /// <summary>After a real hit or bounce: a rock lands with shake, dust and a crater; an ice ball starts the
  /// blizzard on the enemy it struck and shatters.</summary>
  [HarmonyPatch(typeof(Projectile), "OnHit"), HarmonyPostfix]
  private static void AfterHit(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
  {
    if (_passed) { _passed = false; return; }                                     // BeforeHit walked away — nothing happened here
    if (_rocks.Count == 0 && _ice.Count == 0) return;
    // When reflection can't find a field, act as before — the hit is real.
    bool toldYes = DidHit == null || (bool)DidHit.GetValue(__instance);
    bool bounced = DidBounce != null && (bool)DidBounce.GetValue(__instance);
    if (!toldYes && !bounced) return;                                             // neither a hit nor a bounce
    if (_rocks.TryGetValue(__instance, out RockInfo info))
    {
      // A bounce leaves the rock tracked so it can still roll and hit afterwards. Only a real hit,
      // or no readable hit field, drops it.
      if (DidHit == null || (bool)DidHit.GetValue(__instance)) _rocks.Remove(__instance);
      // Destroyed Unity objects compare equal to null, so their keys can be found and pruned. This
      // happens only once the map holds more than 24 entries.
      if (_rocks.Count > 24)                                                      // prune rocks destroyed without a hit
      {
        var dead = new List<Projectile>();
        foreach (var k in _rocks.Keys) if (k == null) dead.Add(k);
        foreach (var k in dead) _rocks.Remove(k);
      }
      if (!water) Landing(hitPoint, normal, info.Charge, toldYes,
          collider != null && collider.GetComponent<Heightmap>() != null);           // a crater only on the terrain
    }
    if (_ice.TryGetValue(__instance, out Ice ice))
    {
      // An ice ball is dropped on a bounce as well as a hit.
      _ice.Remove(__instance);
      if (_ice.Count > 24)
      {
        var dead = new List<Projectile>();
        foreach (var k in _ice.Keys) if (k == null) dead.Add(k);
        foreach (var k in dead) _ice.Remove(k);
      }
      Character struck = collider != null ? collider.GetComponentInParent<Character>() : null;
      if (!water && struck != null && ice.Owner != null && !IsAlly(struck) && BaseAI.IsEnemy(ice.Owner, struck)) Blizzard.Begin(ice.Owner, struck);
      if (!water) Shatter(ice, hitPoint, normal, struck);
    }
  }

  /// <summary>The walls and the scenery a rock breaks on; resource props let it fly through.</summary>
  private static bool Solid(Collider col)
  {
    // Pickables are checked first, so they let the rock through whatever their size.
    if (col.GetComponentInParent<Pickable>() != null) return false;
    if (col.GetComponentInParent<WearNTear>() != null || col.GetComponentInParent<TreeBase>() != null
        || col.GetComponentInParent<MineRock>() != null || col.GetComponentInParent<MineRock5>() != null)
      return true;
    // Colliders at least 1 m tall count as solid.
    return col.bounds.size.y >= 1f;            // tall enough to block — grass and flowers stay below this
  }

  /// <summary>A rock's landing: the camera shakes, fading with distance and stronger on a break or a charged
  /// rock; the terrain gets a crater when enabled; dust bursts from the spot.</summary>
  private static void Landing(Vector3 at, Vector3 normal, float charge, bool breaks, bool ground)
  {
    Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
    float dist = cam != null ? Vector3.Distance(cam.position, at) : 0f;
    // The shake fades from 0.5 within 5 m to 0.15 beyond 60 m. It is halved unless the rock breaks
    // and doubled at full charge, so a breaking full-charge rock 5 m away gives 1.0.
    Effects.Shake(Mathf.Lerp(0.5f, 0.15f, Mathf.InverseLerp(5f, 60f, dist)) * (breaks ? 1f : 0.5f) * (1f + charge));
    float grow = 1f + charge * 0.8f;                                            // a charged rock makes a bigger mark
    if (ground && Plugin.DrakeEarthCrater.Value) Crater.Make(at, normal, grow, breaks, true);
    Rubble.Burst(at, normal, grow, breaks ? 9 : 3, ground);
  }

  /// <summary>Each physics step of a rolling rock: it follows the ground, slows uphill and speeds downhill,
  /// spins with its speed, and breaks after 15 m, 6 seconds or on reaching water.</summary>
  [HarmonyPostfix, HarmonyPatch(typeof(Projectile), "FixedUpdate")]
  private static void Roll(Projectile __instance)
  {
    if (_rocks.Count == 0 || MVel == null) return;
    if (!_rocks.TryGetValue(__instance, out RockInfo info) || !info.Rolling) return;
    ZNetView view = __instance.GetComponent<ZNetView>();
    // Only the owner of the network object moves and breaks the rock.
    if (view == null || !view.IsValid() || !view.IsOwner()) return;
    ZoneSystem zone = ZoneSystem.instance;
    if (zone == null) return;
    Transform t = __instance.transform;
    Vector3 pos = t.position;
    Vector3 mv = (Vector3)MVel.GetValue(__instance);
    Vector3 bearing = new(mv.x, 0f, mv.z);
    float dt = Time.fixedDeltaTime;
    float ground = zone.GetGroundHeight(pos);
    float speed = bearing.magnitude;
    if (speed > 0.01f)
    {
      Vector3 dir = bearing / speed;
      // The ground is sampled 1.5 m ahead: a 0.3 m rise gives a slope of 0.2.
      float slope = (zone.GetGroundHeight(pos + dir * 1.5f) - ground) / 1.5f;     // the next step's height against this one's, per metre run
      // On the level the rock loses 2 m/s each second, plus 12 per unit of slope. A 0.2 climb
      // costs 4.4 m/s², while a −0.5 descent gains 4. Speed never drops below 7, so distance, time
      // or water end the roll.
      speed = Mathf.Clamp(speed - (2f + slope * 12f) * dt, 7f, 26f);     // a rolling rock slows on the climb, quickens on the way down
      bearing = dir * speed;
      info.Rolled += speed * dt;
    }
    // Any one of these ends the roll. Water counts once the ground lies 0.1 m below the water
    // level.
    if (info.Rolled >= 15f || Time.time - info.RollStart > 6f || ground < zone.m_waterLevel - 0.1f)
    {
      Plugin.Debug("[drake] the rock stops after " + info.Rolled.ToString("0.0") + " m" + (ground < zone.m_waterLevel - 0.1f ? " (water)" : ""));
      BreakRock(__instance, info, pos);
      return;
    }
    MVel.SetValue(__instance, bearing);
    float dive = DiveRate * info.Size;                                          // the rock's centre rides above the ground by its own size
    pos.y = ground + dive;
    t.position = pos;
    // Spin follows the arc length over the radius, in degrees, so the rock turns in step with the
    // ground it covers.
    info.Spin += speed / dive * Mathf.Rad2Deg * dt;
    t.rotation = Quaternion.LookRotation(bearing) * Quaternion.Euler(info.Spin, 0f, 0f);
  }

  /// <summary>The rolling rock's end — its hit effect, the dust, a crater when enabled, and the rock removed.</summary>
  private static void BreakRock(Projectile p, RockInfo info, Vector3 at)
  {
    // The rock is removed first, so no later hit or step finds it.
    _rocks.Remove(p);
    if (p.m_hitEffects != null) p.m_hitEffects.Create(at, Quaternion.identity, null, 1f, -1, default);
    Rubble.Burst(at, Vector3.up, info.Size, 9, false);       // the dust at the rolled rock's size
    if (Plugin.DrakeEarthCrater.Value) Crater.Make(at, Vector3.up, info.Size, false, false);
    if (ZNetScene.instance != null) ZNetScene.instance.Destroy(p.gameObject);
    Plugin.Debug("[drake] the rolling rock broke");
  }

  /// <summary>One shard's share of the ice ball's hit — half the damage and push, split among the shards.</summary>
  private static HitData PartOf(HitData h, int parts)
  {
    HitData part = new();
    part.m_damage = h.m_damage;
    // The shards share half the ball's damage and push: with 4 shards each carries 0.125 of it.
    // The Max guards against zero parts.
    part.m_damage.Modify(0.5f / Mathf.Max(1, parts));
    part.m_pushForce = h.m_pushForce * 0.5f / Mathf.Max(1, parts);
    part.m_toolTier = h.m_toolTier;
    part.m_dodgeable = h.m_dodgeable;
    part.m_ranged = h.m_ranged;
    part.m_blockable = h.m_blockable;
    return part;
  }

  /// <summary>
  /// The ice ball's end: it breaks into the configured number of shards. When it struck an enemy, the
  /// shards start beside that enemy's body and pass through it. The first shards head for the nearest
  /// enemies in reach, living just long enough to arrive; the rest fly out at random over the side the
  /// surface faces, at least the configured angle apart (the angle shrinks when no room is found).
  /// </summary>
  private static void Shatter(Ice ice, Vector3 at, Vector3 normal, Character struck)
  {
    int count = Plugin.DrakeFrostShards.Value;
    if (count <= 0 || ice == null || ice.Owner == null || ice.Shot == null || ice.Shot.Prefab == null) return;
    // A hit on the owner counts as no strike.
    if (struck != null && struck != ice.Owner)
    {
      Vector3 body = struck.GetCenterPoint();
      // This is the level direction from the body's centre to the hit point, falling back to
      // behind the body when the two coincide.
      Vector3 toOwner = at - body;
      toOwner.y = 0f;                                       // the offset runs level, never into the ground
      if (toOwner.sqrMagnitude < 0.01f) toOwner = -struck.transform.forward;
      // Adding 0.6 up to a unit level vector tilts it about 31° above the horizontal.
      toOwner = toOwner.normalized + Vector3.up * 0.6f;     // tilted upward
      normal = toOwner.normalized;
      float offset = 0.6f;                                  // clear of the body
      Collider body1 = struck.GetComponent<Collider>();
      // The start sits 0.6 m beyond the collider's wider horizontal half-extent.
      if (body1 != null) offset += Mathf.Max(body1.bounds.extents.x, body1.bounds.extents.z);
      at = body + normal * offset;
    }
    else struck = null;
    float angle = Plugin.DrakeFrostShardAngle.Value;                  // the shards' minimum separation
    if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
    normal.Normalize();
    if (Vector3.Dot(normal, Vector3.up) < -0.3f) normal = -normal;    // a downward-facing surface still throws the shards upward
    List<Vector3> shardDirs = new();                 // every shard's direction (unit)
    List<float> shardLife = new();                    // the distance to a targeted enemy, 0 for a free shard
    Vector3 seedAt = at + normal * AimWeight;                         // the shards start a little off the surface
    List<Character> struckHere = new();
    foreach (Character nc in Character.GetAllCharacters())
    {
      if (nc == null || nc.IsDead() || nc == ice.Owner || nc == (Character)Player.m_localPlayer || nc == struck) continue;
      if (Vector3.Distance(nc.transform.position, at) > ShardSeek) continue;
      if (IsAlly(nc) || !BaseAI.IsEnemy(ice.Owner, nc)) continue;     // only enemies are targets
      struckHere.Add(nc);
    }
    struckHere.Sort((x, y) => Vector3.Distance(x.transform.position, at).CompareTo(
        Vector3.Distance(y.transform.position, at)));     // nearest first
    for (int i = 0; i < struckHere.Count; i++)
    {
      if (shardDirs.Count >= count) break;
      Vector3 to = struckHere[i].GetCenterPoint() - seedAt;
      // Enemies within 0.5 m of the start point get no aimed shard.
      if (to.sqrMagnitude < 0.25f) continue;                          // already at the start point, no direction to head for
      shardDirs.Add(to.normalized);
      shardLife.Add(to.magnitude);
    }
    for (; shardDirs.Count < count; ) // the remaining shards, spread apart from all the others
    {
      Vector3 pick = normal;
      // Every 50 failed tries the separation drops by 5°, so 30° reaches zero after 300 tries. The
      // lowered angle carries over to later shards and is the one logged.
      for (int tries = 0; tries < 400; tries++)
      {
        Vector3 cand = Random.onUnitSphere;
        cand.y *= AimWeight;                          // flattened toward the horizontal
        cand.Normalize();
        // Reflecting across the surface plane keeps the horizontal spread and puts the direction
        // on the facing side. The check below drops a candidate that still falls behind the
        // surface.
        if (Vector3.Dot(cand, normal) < 0f) cand = Vector3.Reflect(cand, normal);  // mirrored onto the side the surface faces
        if (Vector3.Dot(cand, normal) < 0f) continue;
        bool clear = true;
        foreach (Vector3 other in shardDirs)
          if (Vector3.Angle(other, cand) < angle) { clear = false; break; }
        pick = cand;                                  // the last pick stands when nothing clears all the others
        if (clear) break;
        if (tries % 50 == 49) angle = Mathf.Max(0f, angle - 5f);      // no room: lower the separation a notch, down to zero
      }
      shardDirs.Add(pick);
      shardLife.Add(0f);
    }
    if (_shardSkip.Count > 48)                                        // prune shards destroyed without a hit
    {
      List<Projectile> keys = new();
      foreach (var k in _shardSkip.Keys) if (k == null) keys.Add(k);
      foreach (var k in keys) _shardSkip.Remove(k);
    }
    int splintered = 0;
    for (int i = 0; i < shardDirs.Count; i++)
    {
      Vector3 d = shardDirs[i];
      bool headed = shardLife[i] > 0f;             // a shard aimed at an enemy lives long enough to reach it
      // Shards start AimWeight off the surface and another AimWeight along their own direction.
      GameObject go = Object.Instantiate(ice.Shot.Prefab, at + normal * AimWeight + d * AimWeight, Quaternion.LookRotation(d));
      IProjectile proj = go.GetComponent<IProjectile>();
      // A prefab without an IProjectile spawns no shard and is not counted.
      if (proj == null) { Object.Destroy(go); continue; }
      NoSpawns(go);
      // Aimed shards fly at 0.9 of the ball's speed, free ones at 0.6.
      float flies = ice.Speed * (headed ? 0.9f : 0.6f);
      proj.Setup(ice.Owner, d * flies, ice.Shot.Attack != null ? ice.Shot.Attack.m_attackHitNoise : 0f,
          PartOf(ice.Hit, count), ice.Shot.Item, null);
      Projectile pproj = go.GetComponent<Projectile>();
      if (pproj != null) pproj.m_ttl = headed ? Mathf.Clamp(shardLife[i] / flies * PoisonReach, BabyShare, PoisonReach) : Mathf.Min(pproj.m_ttl, 1.2f);   // a targeted shard lives between BabyShare and PoisonReach seconds; a free one at most 1.2
      // Only shards from a ball that struck a body are registered to pass through it.
      if (pproj != null && struck != null) _shardSkip[pproj] = struck;
      go.transform.localScale *= 0.8f;
      splintered++;
    }
    Plugin.Debug("[drake] the ice ball broke into " + splintered + " shards (at least "
        + angle.ToString("0") + " degrees apart)" + (struck != null ? " on " + struck.name : ""));
  }

  private static bool UsesSpike(int el) => el == Earth;

  /// <summary>The earth shot's prefab, or null when there is none.</summary>
  internal static GameObject EarthRock()
  {
    Shot s = ShotOf(Earth);
    if (s == null) return null;
    return s.Prefab;
  }
}
