using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex {
  // The ridden drake's breath attacks, and its held frost beam.
  static partial class Drake {
    const int ElementFrost = 1, ElementFire = 2, ElementPoison = 3, ElementEarth = 4, ElementLightning = 5;

    const float BeamSend = 1f / 15f;
    const float ErodeSeconds = 1f;
    const float StaffDamage = 1.1f;

    static void Spawn(Character c, Player rider, Shot s, bool first) {
      if (s == null || c == null)
        return;
      int el = ElementOf(c);
      Attack a = s.Attack;
      Vector3 from = c.GetHeadPoint();
      // A zero aim point counts as unset, and the camera's aim is used instead.
      Vector3 at = _aimAt;
      if (at == Vector3.zero)
        at = AimPoint(c, rider);

      // Steered toward whatever the AI has found, but never past what the element can reach.
      float reach = Plugin.DrakeLightningRange.Value;
      Character foe = el == ElementLightning && _aimFoe != null && !_aimFoe.IsDead() ? _aimFoe : null;
      if (foe != null)
        at = foe.GetCenterPoint();
      if (el == ElementFire || el == ElementFrost) {
        if (!s.AtTarget && _aimFoe != null && !_aimFoe.IsDead())
          at = Lead(from, _aimFoe, ShotSpeed(a, el));
      }
      // Lightning is cut to its reach, then set on the ground or the water surface, whichever is
      // higher.
      if (el == ElementLightning && Vector3.Distance(from, at) > reach) {
        at = from + (at - from).normalized * reach;
        if (ZoneSystem.instance != null)
          at.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(at), ZoneSystem.instance.m_waterLevel);
      }

      Vector3 dir = (at - from).normalized;
      if (el == ElementEarth && !s.AtTarget)
        dir = Lob(from, at, ShotSpeed(a, el), EarthGravity(s)); // a stone really arcs

      Quaternion rot = Quaternion.LookRotation(dir);
      // The scale is floored at 1, so the mouth is never closer than 1.2 m to the head.
      float size = Mathf.Max(1f, c.transform.localScale.x);
      Vector3 mouth = from + dir * 1.2f * size;

      HitData.DamageTypes dmg = default;
      // For a stream with ten drops (a 2 s burst, one drop every 0.2 s), amt is divided by 10 / 2
      // = 5, so all the drops together deal twice amt. With one drop or fewer, the divisor is 0.5
      // and that drop deals double.
      float amt = Plugin.DrakeAttackDamage.Value * DamageOf(c);
      // A stream spreads its damage over half of its drops.
      if (IsStream(el))
        amt /= Mathf.Max(1f, BurstSeconds(el) / BurstEvery(el)) / 2f;
      else if (el == ElementEarth) amt *= 2f * _attackMult; // single heavy stone
      else if (el == ElementFrost) amt *= Shards(s) ? PoisonReach : 2f;
      switch (el) {
        case ElementFire:    dmg.m_fire = amt; break;
        case ElementLightning: dmg.m_lightning = amt; break;
        case ElementEarth:   dmg.m_blunt = amt; break;
        // Acid is half true damage and half poison.
        case ElementPoison:  dmg.m_damage = amt * 0.5f; dmg.m_poison = amt * 0.5f; break;
        default:             dmg.m_frost = amt; break; // shards and blizzard results are cold
      }
      HitData hit = new HitData {
        m_damage = dmg, m_pushForce = s.Item.m_shared.m_attackForce,
        m_toolTier = (short)s.Item.m_shared.m_toolTier, m_dodgeable = true,
        m_ranged = true, m_blockable = true
      };

      // The attack's own start and release effects.
      if (first) {
        if (a.m_startEffect != null) a.m_startEffect.Create(mouth, rot);
        if (a.m_triggerEffect != null) a.m_triggerEffect.Create(mouth, rot);
      }

      // This allows between 1 and 12 bolts, and always one when the shot is spawned at the target.
      int n = s.AtTarget ? 1 : Mathf.Clamp(a.m_projectiles, 1, 12);
      // A stream, a frost shot and a stone are one drop at a time.
      if (IsStream(el) || el == ElementFrost || el == ElementEarth) n = 1;
      float speed = ShotSpeed(a, el);
      float spread = el == ElementPoison ? 7f // a sprayed puddle
                   : IsStream(el) ? 4f
                   : n > 1 ? Mathf.Min(6f, a.m_projectileAccuracy) : 0f;
      // With four bolts, each carries a quarter of the hit, so a full volley deals what one shot
      // would.
      if (n > 1) DamageTypes_Scale(ref hit, 1f / n); // one shot's damage, not each bolt's

      for (int i = 0; i < n; i++) {
        Vector3 aim = rot * (Quaternion.Euler(UnityEngine.Random.Range(-spread, spread),
                                              UnityEngine.Random.Range(-spread, spread), 0f) * Vector3.forward);
        // A shot spawned at the target appears just above it and is given no velocity.
        Vector3 spawn = s.AtTarget ? at + Vector3.up * 0.1f : mouth;
        GameObject go = UnityEngine.Object.Instantiate(s.Prefab, spawn,
                                                      s.AtTarget ? Quaternion.identity : Quaternion.LookRotation(aim));
        IProjectile proj = go.GetComponent<IProjectile>();
        // A prefab that is not a projectile is removed and deals nothing.
        if (proj == null) { UnityEngine.Object.Destroy(go); continue; }
        NoSpawns(go); // a bolt must do its own damage
        proj.Setup(c, s.AtTarget ? Vector3.zero : aim * speed, a.m_attackHitNoise, hit, s.Item, null);

        Projectile p = go.GetComponent<Projectile>();
        if (el == ElementEarth && p != null) Rock(p, go);
        // Frost shards are tracked for what their flight does when it ends.
        if (el == ElementFrost && p != null && Shards(s))
          _ice[p] = new Ice { Owner = c, Shot = s, Hit = hit, Speed = speed };
        // Lightning carries no further than the range the element is allowed.
        if (el == ElementLightning && p != null && !s.AtTarget) p.m_ttl = Mathf.Min(p.m_ttl, reach / Mathf.Max(1f, speed));
        if (el == ElementPoison && p != null) Wider(p);
        if (el == ElementFrost && !s.AtTarget)
          go.transform.localScale *= Mathf.Max(0.5f, Plugin.DrakeFrostSize.Value);
      }

      // Lightning also strikes at the target: at the foe if it is within reach.
      if (el == ElementLightning) {
        // A burst strikes only once, on its first shot.
        if (first)
          Strike(c, foe != null && Vector3.Distance(from, foe.transform.position) <= reach
                      ? foe.transform.position : at, a, s);
      }

      if (first)
        Plugin.Debug("[drake] " + ElementName(el) + " shot from " + s.From + ": "
          + s.Prefab.name + (s.AtTarget ? " at the target" : " at " + speed.ToString("0") + " m/s"));
    }

    // Prints what a blow from the ridden drake did, before anything else gets to change it.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    [HarmonyPrefix]
    static void Landed(Character __instance, HitData hit, HitData.DamageModifier mod) {
      // Only hits whose attacker is the ridden drake are logged.
      if (hit == null || Mount.RiddenCharacter() == null || hit.GetAttacker() != Mount.RiddenCharacter()) return;
      HitData.DamageTypes d = hit.m_damage;
      Plugin.Debug("[drake] hit " + __instance.name + " for " + hit.GetTotalDamage().ToString("0.0")
        + " (" + mod + "; frost " + d.m_frost.ToString("0") + " fire " + d.m_fire.ToString("0")
        + " poison " + d.m_poison.ToString("0") + " true " + d.m_damage.ToString("0")
        + " blunt " + d.m_blunt.ToString("0") + " lightning " + d.m_lightning.ToString("0")
        + "), health " + __instance.GetHealth().ToString("0") + "/" + __instance.GetMaxHealth().ToString("0"));
    }

    // A bolt must only do its own damage: take off whatever it would spawn on hit.
    static void NoSpawns(GameObject go) {
      Projectile p = go.GetComponent<Projectile>();
      if (p == null) return;
      // Creatures, items and areas that would be spawned on hit are taken off.
      if (p.m_spawnOnHit != null && (p.m_spawnOnHit.GetComponent<Character>() != null ||
                                     p.m_spawnOnHit.GetComponent<ItemDrop>() != null))
        p.m_spawnOnHit = null;
      if (p.m_randomSpawnOnHit != null) p.m_randomSpawnOnHit.RemoveAll(g =>
        g == null || g.GetComponent<Character>() != null || g.GetComponent<ItemDrop>() != null);
      if (p.m_spawnOnHit != null && p.m_spawnOnHit.GetComponent<Aoe>() != null) p.m_spawnOnHit = null;
      // This runs after the null entries were removed above, so g can be dereferenced here.
      if (p.m_randomSpawnOnHit != null) p.m_randomSpawnOnHit.RemoveAll(g => g.GetComponent<Aoe>() != null);
      // This also stops the bolt from dropping or respawning an item.
      p.m_onlySpawnedProjectilesDealDamage = false;
      p.m_respawnItemOnHit = false;
      p.m_spawnItem = null;
    }

    static void DamageTypes_Scale(ref HitData hit, float k) { hit.m_damage.Modify(k); }

    // The best enemy in front of the camera: near the centre of the view or near the aim point.
    static Character AimFoe(Character c, Vector3 aim, float reach, float degrees, float nearBy) {
      Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
      if (cam == null) return null;
      Character best = null; float bestScore = float.MaxValue;
      foreach (Character o in Character.GetAllCharacters()) {
        if (o == null || o == c || o.IsDead() || o.IsPlayer() || o.IsTamed()) continue;
        Vector3 at = o.GetCenterPoint();
        if (Vector3.Distance(at, c.transform.position) > reach) continue;
        Vector3 to = at - cam.position;
        // Enemies behind the camera are excluded.
        if (Vector3.Dot(to, cam.forward) <= 0) continue;
        float off = Vector3.Angle(cam.forward, to);
        // An enemy qualifies if it is inside the view cone or within nearBy of the aim point.
        if (off > degrees && Vector3.Distance(at, aim) > nearBy) continue;
        if (!BaseAI.IsEnemy(c, o)) continue;
        // Metres from the aim point weigh double against degrees off centre, so 5 m counts like
        // 10°.
        float score = Mathf.Min(off, Vector3.Distance(at, aim) * 2f);
        if (score < bestScore) { bestScore = score; best = o; }
      }
      return best;
    }

    // Where the player is pointing: the nearest thing the camera's ray meets, or far ahead.
    static Vector3 AimPoint(Character c, Player rider) {
      Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
      if (cam == null) return c.GetHeadPoint() + c.transform.forward * 50f;
      RaycastHit[] hs = Physics.RaycastAll(cam.position, cam.forward, 250f,
        LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "character",
                          "character_net", "character_ghost", "Water"), QueryTriggerInteraction.Ignore);
      float best = float.MaxValue; Vector3 at = cam.position + cam.forward * 250f;
      foreach (RaycastHit h in hs) {
        if (h.collider == null) continue;
        Character hit = h.collider.GetComponentInParent<Character>();
        // Hits closer than 3 m to the camera are ignored, as well as the drake and the rider. The
        // loop keeps the nearest because RaycastAll returns hits unsorted.
        if (hit == c || hit == rider || h.distance < 3f) continue;
        if (h.distance < best) { best = h.distance; at = h.point; }
      }
      return at;
    }

    static GameObject Prefab(string name) =>
      ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;

    // True if this effect brings a light, wherever the prefab had to go to find one.
    // An effect prefab often has no light of its own, only a list of effects holding one.
    static bool Lights(GameObject g) {
      if (g == null) return false;
      if (g.GetComponentInChildren<Light>(true) != null) return true;
      foreach (var mb in g.GetComponentsInChildren<MonoBehaviour>(true)) {
        if (mb == null) continue;
        // Only public instance fields of type EffectList are searched, one level deep.
        foreach (FieldInfo f in mb.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) {
          var el = f.GetValue(mb) as EffectList;
          if (el == null || el.m_effectPrefabs == null) continue;
          foreach (var e in el.m_effectPrefabs)
            if (e != null && e.m_prefab != null && e.m_prefab.GetComponentInChildren<Light>(true) != null) return true;
        }
      }
      return false;
    }

    static void Strike(Character c, Vector3 target, Attack a, Shot s) {
      Vector3 at = target + Vector3.up * 0.1f;
      GameObject area = Prefab("lightningAOE") ?? Strike();
      GameObject flash = Prefab("fx_Lightning");
      bool lit = false;
      // The area is skipped when it is the shot's own prefab, which was just spawned.
      if (area != null && area != s.Prefab) {
        GameObject go = UnityEngine.Object.Instantiate(area, at, Quaternion.identity);
        IProjectile proj = go.GetComponent<IProjectile>();
        HitData hit = new HitData {
          m_damage = default, m_ranged = true
        };
        // The strike always deals the full, unscaled lightning damage.
        hit.m_damage.m_lightning = Plugin.DrakeAttackDamage.Value * DamageOf(c);
        // The area's own settings are dropped: no repeat hits, no chaining, no per-level damage.
        Aoe aoe = go.GetComponent<Aoe>();
        if (aoe != null) {
          aoe.m_useAttackSettings = true;
          aoe.m_hitInterval = 0f;
          aoe.m_chainStartChance = 0f;
          aoe.m_damagePerLevel = default;
        }
        hit.m_dodgeable = true; hit.m_blockable = true;
        if (proj != null) proj.Setup(c, Vector3.zero, a.m_attackHitNoise, hit, s.Item, null);
        lit = Lights(area);
      }
      // The flash, unless the area brings its own light.
      if (!lit && flash != null) UnityEngine.Object.Instantiate(flash, at, Quaternion.identity);
      Plugin.Debug("[drake] lightning at the target: " + (area != null ? area.name : "no area") + (lit ? " (it has its own light)" : flash != null ? " + " + flash.name : ""));
    }

    // Hits on the local player are cancelled for a while, such as while climbing on.
    internal static void KeepSafe(float seconds) { _safeUntil = Mathf.Max(_safeUntil, Time.time + seconds); }

    // Every hit on the local player passes here; inside the safe time it is cancelled.
    [HarmonyPatch(typeof(Character), "Damage")]
    [HarmonyPrefix]
    static bool NoFall(Character __instance, HitData hit) {
      // Returning true lets the game apply the hit. Returning false drops it.
      if (hit == null || __instance != Player.m_localPlayer) return true;
      if (Time.time - OffAt < 6f)
        Plugin.Debug("[drake] you were hit just after getting off: " + hit.m_hitType + ", " + hit.GetTotalDamage().ToString("0") + " damage, from " + (hit.GetAttacker() != null ? hit.GetAttacker().name : "nothing"));
      if (Time.time > _safeUntil) return true;
      Plugin.Debug("[drake] a hit on the rider was cancelled while climbing on (" + hit.m_hitType + ")");
      return false;
    }

    // The frost beam: held, it reaches out in a straight line and damages the enemy it touches.
    internal static bool BeamActive => _beamOwner != null && Time.time < _beamUntil;

    // The beam is held a short while at a time, and sent to the other players in pieces.

    static bool UsesBeam(int el) { return el == ElementFrost; }

    static void BeamStart(Character c, Player rider) {
      _beamOwner = c; _beamRider = rider;
      _beamUntil = Time.time + BeamSeconds;
      // The first damage tick is due at once, and the first hold is sent on the first frame.
      _beamNextTick = Time.time; _beamNextSend = 0f; _beamFoe = null; _beamOnFoe = 0f;
      // The local view is created once and reused for every beam.
      if (_mine == null) _mine = NewView("mine");
      Open(_mine, c, BeamSeconds);
      Send(c, BeamOpen, Vector3.zero, BeamSeconds);
      Plugin.Debug("[beam] on for " + BeamSeconds.ToString("0.0") + " s");
    }

    static void BeamStop() {
      if (_beamOwner != null) { Plugin.Debug("[beam] off"); Send(_beamOwner, BeamClose, Vector3.zero, 0f); }
      _beamOwner = null; _beamFoe = null;
      if (_mine != null) Close(_mine);
    }

    /// <summary>Once a frame, after the camera: hold the drake's mouth, trace to what it hits.</summary>
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    [HarmonyPriority(Priority.VeryLow)]
    [HarmonyPostfix]
    static void BeamFrame() {
      // Whether or not this client holds one, what the others have theirs doing.
      DrawTheirs();
      if (_beamOwner == null) return;
      Character c = _beamOwner;
      // The beam ends as soon as the drake dies, stops being ridden, or its time is up.
      if (c == null || c.IsDead() || Mount.RiddenCharacter() != c || Time.time >= _beamUntil) { BeamStop(); return; }

      Vector3 aim = AimPoint(c, _beamRider);
      MouthOf(c, aim, out Vector3 mouth, out Vector3 dir);
      Character struck;
      Vector3 end = BeamHit(c, mouth, dir, out struck);

      _mine.End = end; _mine.HasEnd = true;
      Draw(_mine, mouth, end, dir);

      // Positions go out at most 15 times a second, not every frame.
      if (Time.time >= _beamNextSend) {
        _beamNextSend = Time.time + BeamSend;
        Send(c, BeamHold, end, _beamUntil - Time.time);
      }
      // The camera shakes as long as the beam is held.
      if (GameCamera.instance != null && _beamRider != null && Plugin.ShakeStrength.Value > 0f)
        GameCamera.instance.AddShake(_beamRider.transform.position, 10f,
          0.35f * Plugin.ShakeStrength.Value, true);

      // One target at a time, while it is the one steered at.
      Character lockedOn = struck != null && struck != c && struck != _beamRider
                           && !struck.IsDead() && !struck.IsPlayer() && BaseAI.IsEnemy(c, struck) ? struck : null;
      // Switching targets, or losing one, restarts the damage ramp.
      if (lockedOn != _beamFoe) { _beamFoe = lockedOn; _beamOnFoe = 0f; }
      if (lockedOn != null) {
        _beamOnFoe += Time.deltaTime;
        Blizzard.Begin(c, lockedOn);
        Blizzard.Feed(Time.deltaTime);
      }

      // Damage comes every BeamTick. The tick still advances while nothing is locked on.
      if (Time.time < _beamNextTick) return;
      _beamNextTick = Time.time + BeamTick;
      if (lockedOn == null) return;
      BeamDamage(c, lockedOn, end, dir, _beamOnFoe);
    }

    static void MouthOf(Character c, Vector3 aim, out Vector3 mouth, out Vector3 dir) {
      float size = Mathf.Max(1f, c.transform.localScale.x);
      Vector3 h = c.GetHeadPoint();
      dir = (aim - h).normalized;
      // When the aim point sits on the head, the normalized vector is zero, so the drake's facing
      // is used instead.
      if (dir.sqrMagnitude < 0.5f) dir = c.transform.forward;
      mouth = h + dir * 1.2f * size;
    }

    // The first thing the beam meets, skipping the drake and its rider.
    static Vector3 BeamHit(Character c, Vector3 from, Vector3 dir, out Character struck) {
      struck = null;
      // A mask of 0 means it has not been built yet.
      if (_beamMask == 0)
        _beamMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "character",
          "character_net", "character_ghost", "character_noenv", "Water");
      RaycastHit[] hits = Physics.SphereCastAll(from, BeamRadius, dir, BeamReach, _beamMask, QueryTriggerInteraction.Ignore);
      float best = BeamReach; Vector3 at = from + dir * BeamReach;
      foreach (RaycastHit h in hits) {
        if (h.collider == null) continue;
        Character hit = h.collider.GetComponentInParent<Character>();
        if (hit == c) continue;
        if (hit != null && hit == _beamRider) continue;
        // SphereCastAll gives colliders already overlapping the start a distance of 0 and a zero
        // point, so they are skipped. Farther hits than the best so far are skipped because the
        // results come in no order.
        if (h.distance <= 0f || h.distance >= best) continue;
        best = h.distance;
        // This falls back to the point along the ray when the cast reports no contact point.
        at = h.point != Vector3.zero ? h.point : from + dir * h.distance;
        struck = hit;
      }
      return at;
    }

    static void BeamDamage(Character c, Character foe, Vector3 at, Vector3 dir, float onFoe) {
      // Each beam second holds ten ticks (1 / 0.1), so one tick deals a tenth of the full amount
      // times the factor. The second half of the factor ramps from 0 to 1.2 over the first
      // ErodeSeconds on the same foe. With attack damage 50 and a damage scale of 1, full is 50 ×
      // 2 × 1.1 = 110, and a tick is 11 × factor.
      float over = BeamSeconds / BeamTick;
      float prime = Mathf.Clamp01(onFoe / ErodeSeconds);
      float factor = BabyShare + 1.2f * prime;
      float full = Plugin.DrakeAttackDamage.Value * 2f * StaffDamage * DamageOf(c);
      float amt = full / over * factor;
      Shot frost = ShotOf(ElementFrost);
      HitData hit = new HitData {
        m_damage = default, m_pushForce = 0f,
        m_toolTier = (short)(frost != null && frost.Item != null ? frost.Item.m_shared.m_toolTier : 0),
        m_dodgeable = false, m_ranged = true, m_blockable = true,
        m_point = at, m_dir = dir
      };
      hit.m_damage.m_frost = amt;
      hit.SetAttacker(c);
      foe.Damage(hit);
    }

    // Other players are told when a beam opens, where it reaches while held, and when it closes.

    const int BeamOpen = 0, BeamHold = 1, BeamClose = 2;

    static void Send(Character c, int what, Vector3 end, float seconds) {
      if (ZRoutedRpc.instance == null || c == null) return;
      ZDOID id = c.GetZDOID();
      // A drake without a network id cannot be found by the other players, so nothing is sent.
      if (id.IsNone()) return;
      ZPackage p = new ZPackage();
      // The write order is the wire format: OnBeam reads the id, kind, end and seconds in this
      // same order.
      p.Write(id);
      p.Write(what);
      p.Write(end);
      p.Write(seconds);
      // Target 0 is every peer, the sender included, which is why OnBeam drops its own messages.
      ZRoutedRpc.instance.InvokeRoutedRPC(0L, BeamRpc, new object[] { p });
    }

    internal static void RegisterBeam() {
      ZRoutedRpc rpc = ZRoutedRpc.instance;
      // This registers once per routed RPC instance, so a new session registers again but the same
      // one never twice.
      if (rpc == null || rpc == _beamRpcOn) return;
      rpc.Register<ZPackage>(BeamRpc, OnBeam);
      _beamRpcOn = rpc;
    }

    static void OnBeam(long sender, ZPackage p) {
      try {
        // All four fields are read before the sender check, so a bad package always ends in the
        // catch.
        ZDOID self = p.ReadZDOID();
        int what = p.ReadInt();
        Vector3 end = p.ReadVector3();
        float seconds = p.ReadSingle();
        if (sender == ZDOMan.GetSessionID()) return; // ourselves, already drawn
        _theirs.TryGetValue(self, out BeamView v);
        if (what == BeamClose) { if (v != null) Close(v); return; }
        // A view is created the first time a drake is heard from, or again if its root has been
        // destroyed. A message for a drake not loaded here is ignored.
        if (v == null || v.Root == null) {
          GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(self) : null;
          Character c = go != null ? go.GetComponent<Character>() : null;
          if (c == null) return;
          v = NewView("theirs"); v.Drake = c; _theirs[self] = v;
        }
        if (what == BeamOpen) { Open(v, v.Drake, seconds); return; }
        // A hold for a beam that has already run out, or whose open was never received, reopens it
        // so its sounds start again.
        if (v.Until < Time.time) Open(v, v.Drake, seconds);
        // Each hold keeps the beam alive for at least 0.15 s, so a late hold does not let it blink
        // off between messages.
        v.Until = Time.time + Mathf.Max(0.15f, seconds);
        v.Target = end;
        // The first known end is snapped to, not eased from a stale point.
        if (!v.HasEnd) { v.End = end; v.HasEnd = true; }
      } catch (Exception e) { Plugin.Debug("[beam] bad message: " + e.Message); }
    }

    // Each one's beam is eased towards where it was last said to have got to, and switched off
    // when nobody has said anything about it for a moment.
    static void DrawTheirs() {
      if (_theirs.Count == 0) return;
      List<ZDOID> gone = null;
      foreach (KeyValuePair<ZDOID, BeamView> kv in _theirs) {
        BeamView v = kv.Value;
        // Dead entries are only collected here and removed after the loop, because the dictionary
        // cannot change while it is being enumerated.
        if (v.Drake == null || v.Root == null) { (gone ?? (gone = new List<ZDOID>())).Add(kv.Key);
          if (v.Root != null) UnityEngine.Object.Destroy(v.Root); continue; }
        if (!v.Root.activeSelf) continue;
        if (Time.time > v.Until || v.Drake.IsDead()) { Close(v); continue; }
        if (!v.HasEnd) continue;
        // This eases by a share that depends on frame time, so the speed does not change with
        // frame rate. At 60 fps about 28% of the gap closes each frame (1 − e^(−20/60)).
        v.End = Vector3.Lerp(v.End, v.Target, 1f - Mathf.Exp(-20f * Time.deltaTime));
        MouthOf(v.Drake, v.End, out Vector3 mouth, out Vector3 dir);
        Draw(v, mouth, v.End, dir);
      }
      if (gone != null) foreach (ZDOID d in gone) _theirs.Remove(d);
    }

    static void Open(BeamView v, Character c, float seconds) {
      v.Drake = c; v.Start = Time.time; v.Until = Time.time + seconds;
      v.HasEnd = false; v.NextSplash = 0f;
      v.Root.SetActive(true);
      // A held beam is opened again, so what was already playing is let go, and a fresh set
      // put in its place.
      StopSounds(v);
      if (c == null) return;
      Vector3 mouth = c.GetHeadPoint();
      for (int i = 0; i < BeamStartSounds.Length; i++) PlaySfx(v, BeamStartSounds[i], mouth, null, 1f);
      for (int i = 0; i < BeamLoopSounds.Length; i++)
        PlaySfx(v, BeamLoopSounds[i], mouth, v.Mouth != null ? v.Mouth.transform : null, BeamLoopVolume[i]);
    }

    // A sound prefab, placed without its network view, optionally following a transform.
    static void PlaySfx(BeamView v, string name, Vector3 at, Transform follow, float volume)
    {
      GameObject prefab = Sfx(name);
      if (prefab == null) return;
      GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
      // The network views are removed so the sound exists only on this client.
      foreach (ZNetView nv in go.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.Destroy(nv);
      if (follow != null) go.transform.SetParent(follow, true);
      if (volume < 1f)
        foreach (AudioSource s in go.GetComponentsInChildren<AudioSource>(true)) s.volume *= volume;
      v.Sounds.Add(go);
    }

    // Let go rather than cut off: the loops stop and the tails are left to finish, then removed.
    static void StopSounds(BeamView v)
    {
      foreach (GameObject go in v.Sounds) {
        if (go == null) continue;
        // The sound is detached so it stays where it is instead of going away with the mouth.
        if (go.transform.parent != null) go.transform.SetParent(null, true);
        foreach (AudioSource s in go.GetComponentsInChildren<AudioSource>(true)) s.loop = false;
        // Destruction waits 0.6 s so the tail can finish.
        UnityEngine.Object.Destroy(go, 0.6f);
      }
      v.Sounds.Clear();
    }

    static GameObject Sfx(string name) {
      if (_sfx.TryGetValue(name, out GameObject g)) return g;
      g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
      if (g == null) g = FromEffects(name, new string[] { "Dragon", "GoblinKing", "Hatchling" }); // inside an effect list
      if (g == null) {
        // Only root objects with exactly this name are matched.
        foreach (GameObject o in Resources.FindObjectsOfTypeAll<GameObject>())
          if (o != null && o.name == name && o.transform.parent == null) { g = o; break; }
      }
      // Never cache a miss while the world is not up: the sound may not be added yet.
      if (ZNetScene.instance != null) _sfx[name] = g;
      Plugin.Debug("[beam] sound " + name + ": " + (g != null ? "found" : "NOT found"));
      return g;
    }

  }
}
