// Stand-in for the game's hits and damage (HitData with DamageTypes, DamageModifier(s), HitType), weapon attacks
// (Attack), projectiles (IProjectile, Projectile), damage areas (Aoe), effect lists (EffectList) and loot
// (CharacterDrop, DropTable): plain behaviour, only what the mod uses.
// Who may hit whom (Attack.CanHit): a player's blow hits every non-player, a creature's blow hits only its
// enemies (BaseAI.IsEnemy), and a blow from nobody hits everyone.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Burning }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        // Chop and pickaxe only work on trees and rocks, so they are not in the total.
        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    // How a creature takes each kind of damage.
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public short m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Collider m_hitCollider;
    public HitType m_hitType;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    // Each kind of damage is scaled by its modifier; the modifier of the largest kind is reported.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float largest = 0f;
        void Apply(ref float value, DamageModifier mod, ref DamageModifier significant)
        {
            if (value > largest) { largest = value; significant = mod; }
            value *= Factor(mod);
        }
        Apply(ref m_damage.m_blunt, modifiers.m_blunt, ref significantModifier);
        Apply(ref m_damage.m_slash, modifiers.m_slash, ref significantModifier);
        Apply(ref m_damage.m_pierce, modifiers.m_pierce, ref significantModifier);
        Apply(ref m_damage.m_chop, modifiers.m_chop, ref significantModifier);
        Apply(ref m_damage.m_pickaxe, modifiers.m_pickaxe, ref significantModifier);
        Apply(ref m_damage.m_fire, modifiers.m_fire, ref significantModifier);
        Apply(ref m_damage.m_frost, modifiers.m_frost, ref significantModifier);
        Apply(ref m_damage.m_lightning, modifiers.m_lightning, ref significantModifier);
        Apply(ref m_damage.m_poison, modifiers.m_poison, ref significantModifier);
        Apply(ref m_damage.m_spirit, modifiers.m_spirit, ref significantModifier);
    }

    private static float Factor(DamageModifier mod)
    {
        switch (mod)
        {
            case DamageModifier.Resistant: return 0.5f;
            case DamageModifier.VeryResistant: return 0.25f;
            case DamageModifier.Weak: return 1.5f;
            case DamageModifier.VeryWeak: return 2f;
            case DamageModifier.Immune:
            case DamageModifier.Ignore: return 0f;
            default: return 1f;
        }
    }

    // Armour takes its value off a blow; a blow under twice the armour is squared down instead.
    // Example: armour 10 turns 30 into 20 and 10 into 2.5.
    public void ApplyArmor(float ac)
    {
        float total = GetTotalDamage();
        if (total <= 0f || ac <= 0f) return;
        float left = ac < total / 2f ? total - ac : total * total / (ac * 4f);
        m_damage.Modify(left / total);
    }
}

// A weapon's attack. Start begins the swing; the blow lands (or the projectiles leave) TriggerTime seconds
// later and the swing ends after Duration seconds (while it lasts, Character.CanMove is false).
[Serializable]
public class Attack
{
    /// <summary>
    /// Fixed times stand in for the animation: in the game the blow lands and the swing ends on
    /// animation events, not after set delays.
    /// </summary>
    private const float TriggerTime = 0.4f;
    private const float Duration = 1f;

    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public int m_projectiles = 1;
    public float m_projectileAccuracy = 10f;
    public float m_attackHitNoise = 30f;
    public GameObject m_spawnOnTrigger;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();

    private Humanoid m_character;
    private Character m_target;
    private ItemDrop.ItemData m_weapon;
    private float m_time;
    private bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// This stub never refuses a swing for lack of stamina, as the game's Attack.Start can; it
    /// fails only on a null character or weapon.
    /// </summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target = null)
    {
        if (character == null || weapon == null) return false;
        m_character = character;
        m_target = target;
        m_weapon = weapon;
        m_time = 0f;
        m_triggered = false;
        if (!string.IsNullOrEmpty(m_attackAnimation) && character.m_zanim != null) character.m_zanim.SetTrigger(m_attackAnimation);
        m_startEffect?.Create(character.transform.position, character.transform.rotation, character.transform);
        m_trailStartEffect?.Create(character.transform.position, character.transform.rotation, character.transform);
        return true;
    }

    // One physics step of the swing; true once it is over.
    public bool Update(float dt)
    {
        m_time += dt;
        if (!m_triggered && m_time >= TriggerTime)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
        return m_time >= Duration;
    }

    private void OnAttackTrigger()
    {
        if (m_character == null) return;
        m_triggerEffect?.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
        if (m_attackProjectile != null) ProjectileAttackTriggered();
        else if (m_spawnOnTrigger != null) Spawn(m_spawnOnTrigger, m_character.GetCenterPoint(), Vector3.zero);
        else DoMeleeAttack();
    }

    private HitData NewHit(bool ranged)
    {
        HitData hit = new HitData
        {
            m_damage = m_weapon.m_shared.m_damages,
            m_pushForce = m_weapon.m_shared.m_attackForce,
            m_toolTier = (short)m_weapon.m_shared.m_toolTier,
            m_ranged = ranged,
            m_dodgeable = true,
            m_blockable = true,
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
            m_statusEffectHash = m_weapon.m_shared.m_attackStatusEffect != null ? m_weapon.m_shared.m_attackStatusEffect.NameHash() : 0,
        };
        hit.SetAttacker(m_character);
        return hit;
    }

    // The projectiles leave from the head toward the target (else along the look direction), spread by the
    // accuracy in degrees.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProjectileAttackTriggered()
    {
        Vector3 from = m_character.GetHeadPoint();
        Vector3 aim = m_target != null && !m_target.IsDead() ? (m_target.GetCenterPoint() - from).normalized : m_character.GetLookDir();
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            Vector3 dir = Quaternion.Euler(UnityEngine.Random.Range(-m_projectileAccuracy, m_projectileAccuracy),
                UnityEngine.Random.Range(-m_projectileAccuracy, m_projectileAccuracy), 0f) * aim;
            Spawn(m_attackProjectile, from + aim * 0.5f, dir.normalized * m_projectileVel);
        }
    }

    private void Spawn(GameObject prefab, Vector3 at, Vector3 velocity)
    {
        GameObject go = UnityEngine.Object.Instantiate(prefab, at,
            velocity.sqrMagnitude > 0f ? Quaternion.LookRotation(velocity) : m_character.transform.rotation);
        IProjectile p = go.GetComponent<IProjectile>();
        if (p != null) p.Setup(m_character, velocity, m_attackHitNoise, NewHit(velocity.sqrMagnitude > 0f), m_weapon, null);
    }

    // Every character (and building part) within reach in front of the attacker, inside the attack angle.
    private void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        Vector3 fwd = t.forward;
        fwd.y = 0f;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c == m_character || c.IsDead() || !CanHit(m_character, c)) continue;
            Vector3 to = c.transform.position - t.position;
            to.y = 0f;
            if (to.magnitude > m_attackRange + m_character.GetRadius() + c.GetRadius()) continue;
            if (to.sqrMagnitude > 0.01f && Vector3.Angle(fwd, to) > m_attackAngle / 2f) continue;
            HitData hit = NewHit(false);
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = to.sqrMagnitude > 0.01f ? to.normalized : fwd;
            hit.m_hitCollider = c.GetCollider();
            m_hitEffect?.Create(hit.m_point, Quaternion.identity);
            c.Damage(hit);
        }
        Vector3 center = t.position + Vector3.up + fwd * (m_attackRange / 2f);
        var struck = new HashSet<WearNTear>();
        foreach (Collider col in Physics.OverlapSphere(center, m_attackRange, LayerMask.GetMask("piece", "piece_nonsolid")))
        {
            WearNTear wnt = col.GetComponentInParent<WearNTear>();
            if (wnt == null || !struck.Add(wnt)) continue;
            HitData hit = NewHit(false);
            hit.m_point = col.ClosestPoint(center);
            hit.m_dir = fwd;
            hit.m_hitCollider = col;
            wnt.Damage(hit);
        }
    }

    internal static bool CanHit(Character attacker, Character target)
    {
        if (attacker == null) return true;
        if (attacker.IsPlayer()) return !target.IsPlayer();
        return BaseAI.IsEnemy(attacker, target);
    }
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

// A flying shot: it falls by m_gravity, hits the first collider (not its owner's) or the water on its way, deals
// its damage there (and around, within m_aoe), may bounce, and is gone after m_ttl seconds.
public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_attackForce;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_aoe;
    public bool m_aoeSkipWearNTear;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_rayRadius;
    public bool m_bounce;
    public bool m_bounceOnWater;
    public float m_bouncePower = 0.85f;
    public float m_bounceRoughness = 0.3f;
    public int m_maxBounces = 99;
    public float m_minBounceVel = 0.25f;
    public EffectList m_hitEffects = new EffectList();
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public bool m_onlySpawnedProjectilesDealDamage;
    public bool m_respawnItemOnHit;
    public ItemDrop.ItemData m_spawnItem;

    private Vector3 m_vel;
    private bool m_didHit;
    private bool m_didBounce;
    private int m_bounces;
    private Character m_owner;
    private short m_toolTier;
    private int m_statusEffectHash;

    /// <summary>
    /// hitNoise and ammo are ignored in this stub; in the game a projectile's hit makes a noise of
    /// that range that creatures can hear.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_attackForce = hitData.m_pushForce;
            m_dodgeable = hitData.m_dodgeable;
            m_blockable = hitData.m_blockable;
            m_toolTier = hitData.m_toolTier;
            m_statusEffectHash = hitData.m_statusEffectHash;
        }
        if (item != null && m_respawnItemOnHit) m_spawnItem = item;
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    public Vector3 GetVelocity() => m_vel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            Gone();
            return;
        }
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 from = transform.position, step = m_vel * dt;
        float len = step.magnitude;
        if (len < 1e-6f) return;
        RaycastHit[] hits = m_rayRadius > 0f
            ? Physics.SphereCastAll(from, m_rayRadius, step / len, len, Physics.AllLayers, QueryTriggerInteraction.Ignore)
            : Physics.RaycastAll(from, step / len, len, Physics.AllLayers, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (Own(hit.collider.transform)) continue;
            Character c = hit.collider.GetComponentInParent<Character>();
            if (c != null && c == m_owner) continue;
            OnHit(hit.collider, hit.distance > 0f ? hit.point : from, false, hit.normal);
            return;
        }
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.NegativeInfinity;
        Vector3 to = from + step;
        if (from.y >= water && to.y < water)
        {
            float f = (from.y - water) / (from.y - to.y);
            OnHit(null, Vector3.Lerp(from, to, f), true, Vector3.up);
            return;
        }
        transform.position = to;
        transform.rotation = Quaternion.LookRotation(m_vel);
    }

    private bool Own(Transform t)
    {
        for (; t != null; t = t.parent) if (t == transform) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_bounce && (!water || m_bounceOnWater) && m_bounces < m_maxBounces && m_vel.magnitude > m_minBounceVel)
        {
            Vector3 bounced = Vector3.Reflect(m_vel, normal) * m_bouncePower;
            bounced += UnityEngine.Random.insideUnitSphere * (m_bounceRoughness * bounced.magnitude);
            m_vel = bounced;
            m_bounces++;
            m_didBounce = true;
            transform.position = hitPoint + normal * 0.05f;
            return;
        }
        m_didHit = true;
        Character struck = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (!m_onlySpawnedProjectilesDealDamage)
        {
            if (struck != null && Attack.CanHit(m_owner, struck)) struck.Damage(NewHit(hitPoint, collider));
            else if (struck == null && collider != null)
            {
                WearNTear wnt = collider.GetComponentInParent<WearNTear>();
                if (wnt != null) wnt.Damage(NewHit(hitPoint, collider));
            }
            if (m_aoe > 0f) AreaHit(hitPoint, struck);
        }
        m_hitEffects?.Create(hitPoint, Quaternion.LookRotation(normal.sqrMagnitude > 0f ? normal : Vector3.up));
        if (m_spawnOnHit != null) Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        if (m_randomSpawnOnHit != null && m_randomSpawnOnHit.Count > 0)
        {
            GameObject pick = m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)];
            if (pick != null) Instantiate(pick, hitPoint, Quaternion.identity);
        }
        if (m_respawnItemOnHit && m_spawnItem != null)
            ItemDrop.DropItem(m_spawnItem, m_spawnItem.m_stack, hitPoint + normal * 0.2f, Quaternion.identity);
        Gone();
    }

    private HitData NewHit(Vector3 point, Collider collider)
    {
        HitData hit = new HitData
        {
            m_damage = m_damage,
            m_pushForce = m_attackForce,
            m_dodgeable = m_dodgeable,
            m_blockable = m_blockable,
            m_ranged = true,
            m_toolTier = m_toolTier,
            m_point = point,
            m_dir = m_vel.sqrMagnitude > 0f ? m_vel.normalized : transform.forward,
            m_hitCollider = collider,
            m_hitType = m_owner != null && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
            m_statusEffectHash = m_statusEffectHash,
        };
        hit.SetAttacker(m_owner);
        return hit;
    }

    private void AreaHit(Vector3 at, Character already)
    {
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c == already || c.IsDead() || !Attack.CanHit(m_owner, c)) continue;
            if (Vector3.Distance(c.GetCenterPoint(), at) > m_aoe + c.GetRadius()) continue;
            c.Damage(NewHit(c.GetCenterPoint(), c.GetCollider()));
        }
        if (m_aoeSkipWearNTear) return;
        var struck = new HashSet<WearNTear>();
        foreach (Collider col in Physics.OverlapSphere(at, m_aoe))
        {
            WearNTear wnt = col.GetComponentInParent<WearNTear>();
            if (wnt != null && struck.Add(wnt)) wnt.Damage(NewHit(col.ClosestPoint(at), col));
        }
    }

    private void Gone()
    {
        m_didHit = true;
        ZNetView nv = GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) nv.Destroy();
        else Destroy(gameObject);
    }
}

// A damage area: every m_hitInterval seconds (once, if 0) it hits the characters within m_radius, for m_ttl
// seconds. With m_useAttackSettings the damage and push come from the attack that set it up.
public class Aoe : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public HitData.DamageTypes m_damagePerLevel;
    public bool m_useAttackSettings = true;
    public float m_attackForce;
    public float m_knockBackForce;
    public Vector2 m_launchForceMinMax;
    public float m_radius = 4f;
    public float m_hitInterval = 1f;
    public float m_ttl = 4f;
    public float m_chainStartChance;
    public bool m_hitOwner;
    public EffectList m_hitEffects = new EffectList();

    private Character m_owner;
    private float m_time;
    private float m_hitTimer;
    private bool m_hitOnce;
    private int m_level = 1;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_level = owner != null ? owner.GetLevel() : 1;
        if (m_useAttackSettings && hitData != null)
        {
            m_damage = hitData.m_damage;
            m_attackForce = hitData.m_pushForce;
        }
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_time += dt;
        if (m_hitInterval > 0f)
        {
            m_hitTimer -= dt;
            if (m_hitTimer <= 0f)
            {
                m_hitTimer = m_hitInterval;
                CheckHits();
            }
        }
        else if (!m_hitOnce)
        {
            m_hitOnce = true;
            CheckHits();
        }
        if (m_ttl > 0f && m_time > m_ttl)
        {
            ZNetView nv = GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.Destroy();
            else Destroy(gameObject);
        }
    }

    private void CheckHits()
    {
        HitData.DamageTypes damage = m_damage;
        HitData.DamageTypes extra = m_damagePerLevel;
        extra.Modify(Mathf.Max(0, m_level - 1));
        damage.m_blunt += extra.m_blunt; damage.m_slash += extra.m_slash; damage.m_pierce += extra.m_pierce;
        damage.m_fire += extra.m_fire; damage.m_frost += extra.m_frost; damage.m_lightning += extra.m_lightning;
        damage.m_poison += extra.m_poison; damage.m_spirit += extra.m_spirit; damage.m_damage += extra.m_damage;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c.IsDead() || (c == m_owner && !m_hitOwner)) continue;
            if (c != m_owner && !Attack.CanHit(m_owner, c)) continue;
            Vector3 to = c.GetCenterPoint() - transform.position;
            if (to.magnitude > m_radius + c.GetRadius()) continue;
            HitData hit = new HitData
            {
                m_damage = damage,
                m_pushForce = m_attackForce + m_knockBackForce,
                m_point = c.GetCenterPoint(),
                m_dir = to.sqrMagnitude > 0.01f ? to.normalized : Vector3.up,
                m_hitCollider = c.GetCollider(),
                m_ranged = true,
                m_hitType = HitData.HitType.EnemyHit,
            };
            hit.SetAttacker(m_owner);
            m_hitEffects?.Create(hit.m_point, Quaternion.identity);
            c.Damage(hit);
        }
    }
}

// Effects made at a point: one copy of each enabled prefab (variant -1 = all).
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_randomRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1,
        ZDOID targetZDO = default)
    {
        var made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            if (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant) continue;
            Quaternion rot = e.m_randomRotation ? UnityEngine.Random.rotation : baseRot;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, rot);
            if (e.m_scale) go.transform.localScale = e.m_prefab.transform.localScale * scale;
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

// What a creature leaves when it dies: each drop by its chance, amount and (with m_levelMultiplier) the level.
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset = Vector3.zero;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        Character c = GetComponent<Character>();
        int level = c != null ? c.GetLevel() : 1;
        foreach (Drop d in m_drops)
        {
            if (d == null || d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }

    public void OnDeath()
    {
        Vector3 center = transform.position + m_spawnOffset + Vector3.up * 0.5f;
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
        {
            int left = drop.Value;
            ItemDrop item = drop.Key.GetComponent<ItemDrop>();
            int max = item != null ? Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize) : 1;
            while (left > 0)
            {
                int n = Mathf.Min(left, max);
                left -= n;
                Vector2 off = UnityEngine.Random.insideUnitCircle * 0.5f;
                GameObject go = Instantiate(drop.Key, center + new Vector3(off.x, 0f, off.y), Quaternion.identity);
                ItemDrop made = go.GetComponent<ItemDrop>();
                if (made == null) continue;
                made.m_itemData.m_stack = n;
                made.Save();
            }
        }
    }
}

// A list of things to hand out (a container's default items): m_dropMin..m_dropMax picks by weight.
[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        var pool = new List<DropData>(m_drops);
        int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < n && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in pool) total += Mathf.Max(0f, d.m_weight);
            float r = UnityEngine.Random.value * total;
            int pick = pool.Count - 1;
            for (int k = 0; k < pool.Count; k++)
            {
                r -= Mathf.Max(0f, pool[k].m_weight);
                if (r <= 0f) { pick = k; break; }
            }
            DropData chosen = pool[pick];
            if (m_oneOfEach) pool.RemoveAt(pick);
            int stack = UnityEngine.Random.Range(Mathf.Max(1, chosen.m_stackMin), Mathf.Max(1, chosen.m_stackMax) + 1);
            for (int s = 0; s < stack; s++) list.Add(chosen.m_item);
        }
        return list;
    }
}
