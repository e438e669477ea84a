// Stand-in for the game's status effects (SEMan, StatusEffect, SE_Burning, SE_Harpooned): a character's list of
// running effects, each a copy of a template, timed by m_ttl; burning deals its fire damage in ticks. Only
// what the mod uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();

    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    // A running effect of the same name is kept (its time reset if asked); otherwise a copy starts.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect running = GetStatusEffect(statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template != null ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    public void RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se != null) m_statusEffects.Remove(se);
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se != null && se.NameHash() == nameHash);

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.Remove(se);
        }
    }

    // Each running effect may change the speed the character moves at in a direction.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();

    protected Character m_character;
    protected float m_time;

    // A copy keeps the template's name, so it is found by the same name hash.
    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }

    public int NameHash() => name.GetStableHashCode();

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (character != null) m_startEffects?.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public void ResetTime() => m_time = 0f;

    public float GetRemaningTime() => m_ttl - m_time;

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
}

// Fire damage spread over the effect's life, one tick every m_damageInterval seconds.
public class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;

    private float m_fireDamageLeft;
    private float m_fireDamagePerHit;
    private float m_timer;

    public void AddFireDamage(float damage)
    {
        m_fireDamageLeft += damage;
        int ticks = Mathf.Max(1, (int)(m_ttl / Mathf.Max(0.01f, m_damageInterval)));
        m_fireDamagePerHit = m_fireDamageLeft / ticks;
        ResetTime();
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval) return;
        m_timer = 0f;
        if (m_fireDamageLeft <= 0f || m_character == null) return;
        float tick = Mathf.Min(m_fireDamagePerHit, m_fireDamageLeft);
        m_fireDamageLeft -= tick;
        HitData hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Burning };
        hit.m_damage.m_fire = tick;
        m_character.ApplyBurn(hit);
    }

    public override bool IsDone() => base.IsDone() || (m_fireDamageLeft <= 0f && m_time > 0f);
}

// Caught by a harpoon; the effect itself only marks the creature.
public class SE_Harpooned : StatusEffect
{
}
