// Stand-in for the game's Character (with Faction): a creature or player. Health, level, tamed state and max
// health live in the ZDO (health is the maximum until something changes it); hits go Damage -> RPC_Damage ->
// ApplyDamage (then the hit's status effect) -> OnDeath (drops, then the object goes).
// Movement is plain: each physics step CustomFixedUpdate moves along the move direction at walk/jog/run speed
// (swim speed in deep water, fly speeds after TakeOff), eased in by m_acceleration, kept on the ZoneSystem's
// ground height (steps up to StepHeight, a swimmer onto a shore), floated at the water level minus m_swimDepth, and turned toward the
// look direction at m_turnSpeed degrees a second. Only what the mod uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    private const float StepHeight = 1.2f;
    private static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");

    protected static readonly List<Character> s_characters = new List<Character>();
    // The animator's hash of the on-ground bool.
    private static int s_onGround = ZSyncAnimation.GetHash("onGround");
    private static readonly int s_inWater = ZSyncAnimation.GetHash("inWater");
    private static readonly int s_flyingHash = ZSyncAnimation.GetHash("flying");
    private static readonly int s_forwardSpeed = ZSyncAnimation.GetHash("forward_speed");
    private static readonly int s_maxHealthKey = "max_health".GetStableHashCode();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_swimSpeed = 2f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_acceleration = 1f;
    public float m_turnSpeed = 300f;
    public float m_jumpForce = 6f;
    public bool m_canSwim = true;
    public float m_swimDepth = 1.2f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_slideEffects = new EffectList();

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected internal ZSyncAnimation m_zanim;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected Transform m_head;
    protected HitData m_lastHit;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected bool m_walk;
    protected bool m_dead;
    protected bool m_sliding;
    protected bool m_groundContact;
    protected bool m_swimming;
    protected bool m_flyingState;
    protected int m_level = 1;
    protected bool m_tamed;
    private Vector3 m_velocity;
    private float m_staggerUntil;
    private GameObject[] m_slideEffectInstances;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_head = FindBone(transform, "Head");
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_level = Mathf.Max(1, zdo.GetInt(ZDOVars.s_level, 1));
        m_tamed = zdo.GetInt(ZDOVars.s_tamed, 0) != 0;
        m_nview.Register<HitData>("Damage", RPC_Damage);
        m_nview.Register<bool>("SetTamed", RPC_SetTamed);
        m_nview.Register<float, bool>("Heal", RPC_Heal);
        if (m_nview.IsOwner() && zdo.GetFloat(s_maxHealthKey, 0f) <= 0f) SetupMaxHealth();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Start()
    {
        // A loaded object may have been given a level since it woke.
        if (m_nview != null && m_nview.IsValid()) m_level = Mathf.Max(1, m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level));
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
        if (m_slideEffectInstances != null) foreach (GameObject g in m_slideEffectInstances) if (g != null) Destroy(g);
    }

    private static Transform FindBone(Transform t, string name)
    {
        if (string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase)) return t;
        foreach (Transform child in t)
        {
            Transform found = FindBone(child, name);
            if (found != null) return found;
        }
        return null;
    }

    public static List<Character> GetAllCharacters() => s_characters;

    // ---- health, level, taming ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetMaxHealthBase() => m_health * m_level;

    /// <summary>
    /// The maximum here is only m_health times the level; the game also scales a creature's health
    /// by difficulty and by the number of players nearby, which this stub leaves out.
    /// </summary>
    private void SetupMaxHealth() => SetMaxHealth(GetMaxHealthBase());

    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(s_maxHealthKey, health);
        if (GetHealth() > health) SetHealth(health);
    }

    // The stored maximum; SetupMaxHealth alone asks GetMaxHealthBase (which the mod patches and which may itself ask this).
    public float GetMaxHealth() =>
        m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_maxHealthKey, m_health * m_level) : m_health * m_level;

    public float GetHealth() =>
        m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();

    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("Heal", hp, showText);
    }

    /// <summary>
    /// showText is ignored in this stub; in the game a heal with showText set shows the healed
    /// amount as floating text.
    /// </summary>
    private void RPC_Heal(long sender, float hp, bool showText)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public int GetLevel() => m_level;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetupMaxHealth();
    }

    public bool IsTamed() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_tamed, 0) != 0 : m_tamed;

    public void SetTamed(bool tamed)
    {
        if (m_nview == null || !m_nview.IsValid() || IsTamed() == tamed) return;
        m_nview.InvokeRPC("SetTamed", tamed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetTamed(long sender, bool tamed)
    {
        if (!m_nview.IsOwner() || IsTamed() == tamed) return;
        m_tamed = tamed;
        m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed ? 1 : 0);
    }

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public virtual bool IsDead() => m_dead;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    // ---- hits and death ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("Damage", hit);
    }

    /// <summary>
    /// Blocking, dodging and the backstab bonus are not handled in this stub, so m_blockable,
    /// m_dodgeable and m_backstabBonus never change a hit here, while the game checks them before
    /// the damage lands.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead() || GetHealth() <= 0f) return;
        m_lastHit = hit;
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier mod);
        // Fire burns over time instead of at once.
        if (hit.m_damage.m_fire > 0f)
        {
            AddFireDamage(hit.m_damage.m_fire);
            hit.m_damage.m_fire = 0f;
        }
        if (m_body != null && hit.m_pushForce > 0f)
        {
            Vector3 push = hit.m_dir;
            push.y = 0f;
            m_body.AddForce(push.normalized * hit.m_pushForce, ForceMode.Impulse);
        }
        // Here a single blow worth at least a quarter of the max health staggers for half a
        // second; the game instead adds up stagger damage over time and staggers once that total
        // is high enough.
        if (hit.GetTotalDamage() * hit.m_staggerMultiplier >= GetMaxHealth() * 0.25f) m_staggerUntil = Time.time + 0.5f;
        m_hitEffects?.Create(hit.m_point, Quaternion.identity, transform);
        ApplyDamage(hit, true, true, mod);
        if (IsDead()) return;
        // The weapon's status effect (a harpoon's catch) takes hold of what it hit.
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
        if (m_baseAI != null) m_baseAI.OnDamaged(hit.GetTotalDamage(), hit.GetAttacker());
    }

    /// <summary>
    /// showDamageText, triggerEffects and mod are ignored in this stub; in the game they decide
    /// whether floating damage text (styled by mod) and the hit effects appear.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        float health = GetHealth() - damage;
        SetHealth(health);
        if (health <= 0f) OnDeath();
    }

    // A burning tick: straight to the health, past resistances and hit effects.
    internal void ApplyBurn(HitData hit) => ApplyDamage(hit, true, false);

    // Sets the burning status effect going (or adds to it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void AddFireDamage(float damage)
    {
        SE_Burning burning = m_seman.GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
        if (burning == null)
        {
            StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectBurning) : null;
            if (template == null)
            {
                template = ScriptableObject.CreateInstance<SE_Burning>();
                template.name = "Burning";
                template.m_ttl = 5f;
            }
            burning = m_seman.AddStatusEffect(template) as SE_Burning;
        }
        if (burning != null) burning.AddFireDamage(damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_deathEffects?.Create(transform.position, transform.rotation, transform);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        m_nview.Destroy();
    }

    public bool IsStaggering() => Time.time < m_staggerUntil;

    // ---- hover ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText()
    {
        Tameable tame = GetComponent<Tameable>();
        return tame != null ? tame.GetHoverText() : GetHoverName();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName()
    {
        Tameable tame = GetComponent<Tameable>();
        if (tame != null) return tame.GetHoverName();
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    // A message to this character's player (nothing for a creature).
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    // ---- shape ----

    public CapsuleCollider GetCollider() => m_collider;

    public float GetRadius()
    {
        if (m_collider == null) return 0.5f;
        Vector3 s = transform.lossyScale;
        return m_collider.radius * Mathf.Max(s.x, s.z);
    }

    public float GetHeight() => m_collider != null ? m_collider.height * transform.lossyScale.y : 1.8f;

    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up * 0.9f;

    public Vector3 GetTopPoint() => m_collider != null ? m_collider.bounds.center + Vector3.up * (GetHeight() / 2f) : transform.position + Vector3.up * 1.8f;

    public Vector3 GetHeadPoint() => m_head != null ? m_head.position : GetTopPoint() - Vector3.up * 0.2f;

    // ---- movement ----

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetRun(bool run) => m_run = run;
    public void SetWalk(bool walk) => m_walk = walk;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0.01f;

    /// <summary>
    /// transitionTime is ignored, so the look direction changes at once here; the game blends
    /// toward the new direction over that time.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 1e-6f) m_lookDir = dir.normalized;
    }

    public Vector3 GetLookDir() => m_lookDir;

    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : m_velocity;

    private void SetVelocity(Vector3 v)
    {
        if (m_body != null) m_body.linearVelocity = v;
        else m_velocity = v;
    }

    public bool IsOnGround() => m_groundContact;
    public bool IsSwimming() => m_swimming;
    public bool IsFlying() => m_flyingState;
    public bool InWater() => WaterLevel() > transform.position.y;
    public virtual bool InAttack() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanMove() => !IsStaggering() && !InAttack();

    public void Jump(bool force = false)
    {
        if (IsDead() || IsFlying() || (!force && (!IsOnGround() || !CanMove()))) return;
        Vector3 v = GetVelocity();
        v.y = m_jumpForce;
        SetVelocity(v);
        m_groundContact = false;
        if (m_zanim != null) m_zanim.SetTrigger("jump");
    }

    public void TakeOff()
    {
        if (m_flyingState || IsDead()) return;
        m_flyingState = true;
        m_swimming = false;
        if (m_body != null) m_body.useGravity = false;
        Vector3 v = GetVelocity();
        v.y = Mathf.Max(v.y, 2f);
        SetVelocity(v);
        if (m_zanim != null) m_zanim.SetBool(s_flyingHash, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Land()
    {
        if (!m_flyingState) return;
        m_flyingState = false;
        if (m_body != null) m_body.useGravity = true;
        if (m_zanim != null) m_zanim.SetBool(s_flyingHash, false);
    }

    protected static float GroundHeight(Vector3 p) => ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : 0f;
    protected static float WaterLevel() => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.NegativeInfinity;

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CustomFixedUpdate(float dt)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_seman.Update(dt);
        UpdateContinousEffects();
        if (IsDead()) return;
        UpdateMotion(dt);
    }

    // The slide effect shows while the character slides.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContinousEffects()
    {
        if (m_sliding && m_slideEffectInstances == null)
            m_slideEffectInstances = m_slideEffects != null ? m_slideEffects.Create(transform.position, transform.rotation, transform) : null;
        else if (!m_sliding && m_slideEffectInstances != null)
        {
            foreach (GameObject g in m_slideEffectInstances) if (g != null) Destroy(g);
            m_slideEffectInstances = null;
        }
    }

    private float MoveSpeed()
    {
        if (m_flyingState) return m_run ? m_flyFastSpeed : m_flySlowSpeed;
        if (m_swimming) return m_swimSpeed;
        if (m_run) return m_runSpeed;
        return m_walk ? m_walkSpeed : m_speed;
    }

    private void UpdateMotion(float dt)
    {
        UpdateRotation(dt);
        UpdateSwimming(dt);
        Vector3 dir = CanMove() ? m_moveDir : Vector3.zero;
        if (!m_flyingState) dir.y = 0f;
        if (dir.sqrMagnitude > 1f) dir.Normalize();
        float speed = MoveSpeed();
        m_seman.ApplyStatusEffectSpeedMods(ref speed, dir);
        Vector3 want = dir * speed;
        Vector3 v = GetVelocity();
        float k = Mathf.Clamp01(Mathf.Max(m_acceleration, 0.01f) * 10f * dt);
        if (m_flyingState) v = Vector3.Lerp(v, want, k);
        else
        {
            Vector3 flat = Vector3.Lerp(new Vector3(v.x, 0f, v.z), new Vector3(want.x, 0f, want.z), k);
            v = new Vector3(flat.x, m_swimming ? 0f : v.y, flat.z);
        }
        Vector3 pos = transform.position;
        float ground = GroundHeight(pos);
        // Standing (on the ground or something solid): held there, no falling into it.
        float stand = ground;
        bool standing = !m_flyingState && !m_swimming && v.y <= 0.01f && StandHeight(pos, ground, out stand);
        if (standing)
        {
            // A hair above, so the physics' sweep along the surface doesn't catch on its edges.
            pos.y = stand + 0.01f;
            v.y = 0f;
        }
        if (m_body != null) m_body.useGravity = !m_flyingState && !m_swimming && !standing;
        if (!m_flyingState)
        {
            // A step up onto higher ground just ahead; a swimmer climbs out onto a shore as high as its depth more.
            Vector3 flatV = new Vector3(v.x, 0f, v.z);
            if (flatV.sqrMagnitude > 0.01f)
            {
                float ahead = GroundHeight(pos + flatV.normalized * (GetRadius() + flatV.magnitude * dt));
                if (ahead > pos.y && ahead - pos.y <= StepHeight + (m_swimming ? m_swimDepth : 0f)) pos.y = ahead;
            }
        }
        else if (WaterLevel() > ground) ground = WaterLevel();
        if (pos.y < ground)
        {
            pos.y = ground;
            if (v.y < 0f) v.y = 0f;
        }
        transform.position = pos;
        SetVelocity(v);
        if (m_body == null) transform.position += v * dt;
        m_groundContact = standing || (!m_flyingState && !m_swimming && v.y <= 0.01f && transform.position.y <= GroundHeight(transform.position) + 0.05f);

        if (m_zanim != null)
        {
            m_zanim.SetFloat(s_forwardSpeed, new Vector3(v.x, 0f, v.z).magnitude);
            m_zanim.SetBool(s_onGround, m_groundContact);
            m_zanim.SetBool(s_inWater, m_swimming);
        }
    }

    // The height of the ground or the solid thing (not itself) just under the feet, if within 0.1 m.
    private bool StandHeight(Vector3 pos, float ground, out float height)
    {
        height = ground;
        if (pos.y <= ground + 0.11f) return true;
        foreach (RaycastHit hit in Physics.RaycastAll(pos + Vector3.up * 0.3f, Vector3.down, 0.4f, SolidMask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<Character>() == this) continue;
            height = Mathf.Max(height, hit.point.y);
            return true;
        }
        return false;
    }

    // Deep water (deeper than m_swimDepth) holds a swimmer at the water level minus m_swimDepth.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateSwimming(float dt)
    {
        Vector3 pos = transform.position;
        float water = WaterLevel();
        bool deep = water - GroundHeight(pos) > m_swimDepth;
        m_swimming = m_canSwim && !m_flyingState && deep && pos.y <= water - m_swimDepth + 0.3f;
        if (!m_swimming) return;
        pos.y = water - m_swimDepth;
        transform.position = pos;
        Vector3 v = GetVelocity();
        v.y = 0f;
        SetVelocity(v);
    }

    // Turns toward the look direction (or the way it moves) on the flat.
    private void UpdateRotation(float dt)
    {
        Vector3 look = m_lookDir;
        look.y = 0f;
        if (look.sqrMagnitude < 1e-4f)
        {
            look = m_moveDir;
            look.y = 0f;
        }
        if (look.sqrMagnitude < 1e-4f) return;
        Quaternion want = Quaternion.LookRotation(look.normalized);
        float angle = Quaternion.Angle(transform.rotation, want);
        if (angle < 0.01f) return;
        transform.rotation = Quaternion.Slerp(transform.rotation, want, Mathf.Clamp01(m_turnSpeed * dt / angle));
    }
}
