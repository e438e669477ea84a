// Stand-in for the game's creature AI (BaseAI, MonsterAI, AnimalAI). 20 times a second (from FixedUpdate) the
// owner runs UpdateTakeoffLanding, UpdateRegeneration and UpdateAI(dt) (so prefixes on UpdateAI can take over);
// an alert passes after five seconds with no target to keep it (a monster's target; an animal is kept alerted
// only by seeing a player again).
// Plain behaviour: moving is a straight line (MoveTo/MoveTowards set the character's move and look direction);
// a monster follows its follow target, eats what it likes when hungry, and fights a target it sees (or that
// hit it) with its current weapon; an animal runs from a player it sees (or whatever hit it) until safe; idle
// creatures wander a few metres around their patrol point (or spawn point). Only what the mod uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    private static readonly int s_patrol = "patrol".GetStableHashCode();
    private static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    private const float UpdateInterval = 0.05f;
    private const float CalmTime = 5f;

    public float m_viewRange = 10f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 2f;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_randomFly;
    public float m_flyAltitudeMin = 3f;
    public float m_flyAltitudeMax = 10f;
    public float m_idleSoundInterval = 5f;
    public float m_idleSoundChance = 0.5f;
    public EffectList m_idleSound = new EffectList();
    public EffectList m_alertedEffects = new EffectList();

    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_alerted;
    protected Vector3 m_spawnPoint;
    private Vector3 m_randomMoveTarget;
    private float m_randomMoveTimer;
    private float m_regenTimer;
    private float m_idleSoundTimer;
    private float m_flyTimer;
    private float m_updateTimer;
    private float m_calmTimer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        m_randomMoveTarget = m_spawnPoint;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong(s_spawnTime, 0L) == 0L)
            m_nview.GetZDO().Set(s_spawnTime, (long)(Now() * TimeSpan.TicksPerSecond));
    }

    internal static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    public TimeSpan GetTimeSinceSpawned()
    {
        long at = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_spawnTime, 0L) : 0L;
        return TimeSpan.FromTicks((long)(Now() * TimeSpan.TicksPerSecond) - at);
    }

    // The AI thinks 20 times a second, with the time since it last thought.
    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        m_updateTimer += Time.fixedDeltaTime;
        if (m_updateTimer < UpdateInterval) return;
        float dt = m_updateTimer;
        m_updateTimer = 0f;
        UpdateTakeoffLanding(dt);
        UpdateRegeneration(dt);
        UpdateAI(dt);
        UpdateCalm(dt);
    }

    // Idle sounds now and then; a subclass moves the creature.
    public virtual bool UpdateAI(float dt)
    {
        m_idleSoundTimer += dt;
        if (m_idleSoundTimer > m_idleSoundInterval)
        {
            m_idleSoundTimer = 0f;
            if (UnityEngine.Random.value < m_idleSoundChance) DoIdleSound();
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void DoIdleSound() => m_idleSound?.Create(transform.position, Quaternion.identity);

    // Every ten seconds a calm creature gets back a tenth of its health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateRegeneration(float dt)
    {
        m_regenTimer += dt;
        if (m_regenTimer < 10f) return;
        m_regenTimer = 0f;
        if (!IsAlerted() && m_character.GetHealth() < m_character.GetMaxHealth())
            m_character.Heal(m_character.GetMaxHealth() * 0.1f, false);
    }

    // A random flyer takes off or lands by chance every ten seconds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateTakeoffLanding(float dt)
    {
        if (!m_randomFly) return;
        m_flyTimer += dt;
        if (m_flyTimer > 10f)
        {
            m_flyTimer = 0f;
            if (UnityEngine.Random.value < 0.5f)
            {
                if (m_character.IsFlying()) m_character.Land();
                else m_character.TakeOff();
            }
        }
    }

    // Straight toward the point; true once within dist (at least half a metre) of it.
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        if (!m_character.IsFlying()) to.y = 0f;
        if (to.magnitude <= Mathf.Max(dist, 0.5f))
        {
            StopMoving();
            return true;
        }
        MoveTowards(to.normalized, run);
        return false;
    }

    // On the ground the way is flat; a random flyer climbs or sinks back into its altitude band.
    protected void MoveTowards(Vector3 dir, bool run)
    {
        if (!m_character.IsFlying()) dir.y = 0f;
        else if (m_randomFly)
        {
            Vector3 pos = transform.position;
            float floor = ZoneSystem.instance != null ? Mathf.Max(ZoneSystem.instance.GetGroundHeight(pos), ZoneSystem.instance.m_waterLevel) : 0f;
            float above = pos.y - floor;
            dir.y = Mathf.Clamp((Mathf.Clamp(above, m_flyAltitudeMin, m_flyAltitudeMax) - above) * 0.5f, -1f, 1f);
        }
        m_character.SetMoveDir(dir.normalized);
        m_character.SetRun(run);
        m_character.SetWalk(false);
        if (dir.sqrMagnitude > 1e-4f) m_character.SetLookDir(dir);
    }

    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);

    protected void LookAt(Vector3 point)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.sqrMagnitude > 1e-4f) m_character.SetLookDir(to.normalized);
    }

    // Wanders to a new spot within m_randomMoveRange of the center every m_randomMoveInterval seconds, walking.
    protected void RandomMovement(float dt, Vector3 center)
    {
        m_randomMoveTimer += dt;
        if (m_randomMoveTimer > m_randomMoveInterval)
        {
            m_randomMoveTimer = 0f;
            Vector2 off = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = center + new Vector3(off.x, 0f, off.y);
        }
        if (MoveTo(dt, m_randomMoveTarget, 0f, false)) return;
        m_character.SetWalk(true);
    }

    protected void SetAlerted(bool alert)
    {
        m_calmTimer = 0f;
        if (m_alerted == alert) return;
        m_alerted = alert;
        if (alert) m_alertedEffects?.Create(m_character.GetHeadPoint(), transform.rotation, transform);
    }

    public bool IsAlerted() => m_alerted;

    // An alert passes once the creature has had no target for CalmTime seconds.
    private void UpdateCalm(float dt)
    {
        m_calmTimer = m_alerted && !HaveTarget() ? m_calmTimer + dt : 0f;
        if (m_calmTimer > CalmTime) SetAlerted(false);
    }

    protected virtual bool HaveTarget() => false;

    public void Alert() => SetAlerted(true);

    public void SetPatrolPoint() => SetPatrolPoint(transform.position);

    public void SetPatrolPoint(Vector3 point)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(s_patrol, 1);
        m_nview.GetZDO().Set(s_patrolPoint, point);
    }

    public void ResetPatrolPoint()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_patrol, 0);
    }

    public bool GetPatrolPoint(out Vector3 point)
    {
        point = m_spawnPoint;
        if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().GetInt(s_patrol, 0) == 0) return false;
        point = m_nview.GetZDO().GetVec3(s_patrolPoint, m_spawnPoint);
        return true;
    }

    // Where an idle creature wanders around.
    protected Vector3 IdleCenter() => GetPatrolPoint(out Vector3 point) ? point : m_spawnPoint;

    // Within view range and angle (or close enough to hear).
    protected bool CanSense(Character target)
    {
        Vector3 to = target.transform.position - transform.position;
        float d = to.magnitude;
        if (d <= m_hearRange) return true;
        if (d > m_viewRange) return false;
        to.y = 0f;
        return to.sqrMagnitude < 1e-4f || Vector3.Angle(transform.forward, to) <= m_viewAngle / 2f;
    }

    public virtual void OnDamaged(float damage, Character attacker) => SetAlerted(true);

    // Players and tamed creatures are one side, untamed creatures the other; wild animals (AnimalsVeg) are
    // nobody's enemy.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool friendA = a.IsPlayer() || a.IsTamed(), friendB = b.IsPlayer() || b.IsTamed();
        if (friendA == friendB) return false;
        Character wild = friendA ? b : a;
        return wild.GetFaction() != Character.Faction.AnimalsVeg;
    }
}

public class MonsterAI : BaseAI
{
    private static readonly int s_despawnInDay = "DespawnInDay".GetStableHashCode();
    private static readonly int s_eventCreature = "EventCreature".GetStableHashCode();

    public bool m_fleeIfNotAlerted;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 1.5f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public float m_attackInterval = 2f;

    protected Character m_targetCreature;
    protected float m_updateTargetTimer;
    private GameObject m_follow;
    private ItemDrop m_consumeTarget;
    private float m_consumeSearchTimer;
    private float m_attackTimer;

    protected override void Awake()
    {
        base.Awake();
        if (m_nview == null || !m_nview.IsValid()) return;
        // A follow target kept in the ZDO is a player's name.
        string follow = m_nview.GetZDO().GetString(ZDOVars.s_follow, "");
        if (follow.Length > 0)
            foreach (Player p in Player.GetAllPlayers())
                if (p.GetPlayerName() == follow) m_follow = p.gameObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        UpdateTarget(dt);
        m_attackTimer -= dt;

        if (m_targetCreature != null)
        {
            if (m_fleeIfNotAlerted && !IsAlerted())
            {
                Vector3 away = transform.position - m_targetCreature.transform.position;
                MoveTowards(away.sqrMagnitude > 1e-4f ? away.normalized : transform.forward, true);
                return true;
            }
            Fight(dt);
            return true;
        }
        if (UpdateConsumeItem(dt)) return true;
        if (m_follow != null)
        {
            Follow(m_follow, dt);
            return true;
        }
        RandomMovement(dt, IdleCenter());
        return true;
    }

    // Every two seconds: a lost or dead target is dropped, and an enemy it senses becomes the target.
    private void UpdateTarget(float dt)
    {
        if (m_targetCreature != null && (m_targetCreature.IsDead() ||
            Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 2f))
        {
            m_targetCreature = null;
            SetAlerted(false);
        }
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer > 0f) return;
        m_updateTargetTimer = 2f;
        if (m_targetCreature != null) return;
        Character best = null;
        float bestDist = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(m_character, c) || !CanSense(c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDist) { best = c; bestDist = d; }
        }
        if (best == null) return;
        m_targetCreature = best;
        SetAlerted(true);
    }

    // Closes in on the target, and swings the current weapon when it is in reach.
    private void Fight(float dt)
    {
        Humanoid h = m_character as Humanoid;
        ItemDrop.ItemData weapon = h != null ? h.GetCurrentWeapon() : null;
        if (h != null && weapon == null) weapon = h.EquipFirstWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null)
        {
            StopMoving();
            return;
        }
        Attack attack = weapon.m_shared.m_attack;
        float reach = attack.m_attackProjectile != null ? m_viewRange : attack.m_attackRange;
        Vector3 to = m_targetCreature.transform.position - transform.position;
        to.y = 0f;
        if (to.magnitude > reach + m_character.GetRadius() + m_targetCreature.GetRadius())
        {
            MoveTo(dt, m_targetCreature.transform.position, 0f, true);
            return;
        }
        StopMoving();
        LookAt(m_targetCreature.transform.position);
        if (m_attackTimer <= 0f && !h.InAttack() && h.StartAttack(m_targetCreature, false)) m_attackTimer = m_attackInterval;
    }

    // A hungry tame creature looks for food it eats every m_consumeSearchInterval seconds, walks to it and eats it.
    private bool UpdateConsumeItem(float dt)
    {
        Tameable tame = GetComponent<Tameable>();
        if (m_consumeItems == null || m_consumeItems.Count == 0 || tame == null || !tame.IsHungry()) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget == null) return false;
        if (!MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false)) return true;
        ItemDrop food = m_consumeTarget;
        m_consumeTarget = null;
        ZNetView view = food.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.Destroy();
        else Destroy(food.gameObject);
        tame.OnConsumedItem(food);
        return true;
    }

    private ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop best = null;
        float bestDist = float.MaxValue;
        foreach (ItemDrop item in FindObjectsOfType<ItemDrop>())
        {
            if (item == null || !CanConsume(item.m_itemData)) continue;
            float d = Vector3.Distance(item.transform.position, transform.position);
            if (d <= maxRange && d < bestDist) { best = item; bestDist = d; }
        }
        return best;
    }

    public bool CanConsume(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        foreach (ItemDrop food in m_consumeItems)
            if (food != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        return false;
    }

    // Keeps within three metres, running when more than ten away.
    private void Follow(GameObject go, float dt)
    {
        float d = Vector3.Distance(go.transform.position, transform.position);
        if (d < 3f)
        {
            StopMoving();
            return;
        }
        MoveTo(dt, go.transform.position, 3f, d > 10f);
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
        if (m_nview == null || !m_nview.IsValid()) return;
        Player p = go != null ? go.GetComponent<Player>() : null;
        m_nview.GetZDO().Set(ZDOVars.s_follow, p != null ? p.GetPlayerName() : "");
    }

    public GameObject GetFollowTarget() => m_follow;

    public Character GetTargetCreature() => m_targetCreature;

    protected override bool HaveTarget() => m_targetCreature != null;

    private void SetTarget(Character attacker)
    {
        if (attacker == null || attacker == m_character) return;
        m_targetCreature = attacker;
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (m_targetCreature == null && attacker != null && !(attacker.IsPlayer() && m_character.IsTamed())) SetTarget(attacker);
    }

    // Taming calms the creature and drops its target.
    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
    }

    public bool DespawnInDay() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(s_despawnInDay, 0) != 0;

    public void SetDespawnInDay(bool despawn)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_despawnInDay, despawn ? 1 : 0);
    }

    public bool IsEventCreature() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(s_eventCreature, 0) != 0;

    public void SetEventCreature(bool eventCreature)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_eventCreature, eventCreature ? 1 : 0);
    }
}

public class AnimalAI : BaseAI
{
    public float m_timeToSafe = 4f;

    private Character m_threat;
    private float m_safeTimer;
    private float m_lookTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        m_lookTimer -= dt;
        if (m_lookTimer <= 0f)
        {
            m_lookTimer = 1f;
            if (!m_character.IsTamed())
                foreach (Player p in Player.GetAllPlayers())
                    if (p != null && !p.IsDead() && CanSense(p)) { m_threat = p; SetAlerted(true); m_safeTimer = 0f; }
        }
        if (m_threat != null && IsAlerted())
        {
            Vector3 away = transform.position - m_threat.transform.position;
            away.y = 0f;
            MoveTowards(away.sqrMagnitude > 1e-4f ? away.normalized : transform.forward, true);
            m_safeTimer += dt;
            if (m_threat.IsDead() || (m_safeTimer > m_timeToSafe && away.magnitude > m_viewRange))
            {
                m_threat = null;
                SetAlerted(false);
                StopMoving();
            }
            return true;
        }
        RandomMovement(dt, IdleCenter());
        return true;
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null)
        {
            m_threat = attacker;
            m_safeTimer = 0f;
        }
    }
}
