// Stand-in for the game's taming and breeding (Tameable, Procreation, Growup, Sadle). Taming: every 3 s a fed,
// calm wild creature's taming time runs down; at zero it is tamed. Breeding: every m_updateInterval s a fed,
// calm tamed creature with a partner near and room around gains a love point, is made pregnant after
// m_requiredLovePoints, and gives birth (a tamed offspring) after m_pregnancyDuration. Growing: every 10 s a
// young one older than m_growTime turns into its grown prefab. Times are network seconds kept in the ZDO.
// Only what the mod uses.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Tameable : MonoBehaviour, Interactable, TextReceiver
{
    private static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    private static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();

    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;

    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) InvokeRepeating(nameof(TamingUpdate), 3f, 3f);
    }

    private void TamingUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || IsTamed() || IsHungry()) return;
        if (m_monsterAI != null && m_monsterAI.IsAlerted()) return;
        DecreaseRemainingTime(3f);
        if (GetRemainingTime() <= 0f) Tame();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DecreaseRemainingTime(float time)
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set(s_tameTimeLeft, Mathf.Max(0f, GetRemainingTime() - time));
    }

    private float GetRemainingTime() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_tameTimeLeft, m_tamingTime) : m_tamingTime;

    private float GetTameness() => m_tamingTime > 0f ? 1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime) : 1f;

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        long fed = m_nview.GetZDO().GetLong(s_tameLastFeeding, 0L);
        return fed == 0L || BaseAI.Now() - (double)fed / TimeSpan.TicksPerSecond > m_fedDuration;
    }

    private void ResetFeedingTimer()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_tameLastFeeding, (long)(BaseAI.Now() * TimeSpan.TicksPerSecond));
    }

    // The creature ate food it likes.
    public void OnConsumedItem(ItemDrop item)
    {
        if (IsHungry()) m_sootheEffect?.Create(m_character.GetCenterPoint(), Quaternion.identity);
        ResetFeedingTimer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Tame()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || IsTamed()) return;
        if (m_monsterAI != null) m_monsterAI.MakeTame();
        else m_character.SetTamed(true);
        m_tamedEffect?.Create(transform.position, transform.rotation);
        Player closest = null;
        foreach (Player p in Player.GetAllPlayers())
            if (closest == null || Vector3.Distance(p.transform.position, transform.position) < Vector3.Distance(closest.transform.position, transform.position))
                closest = p;
        if (closest != null && Vector3.Distance(closest.transform.position, transform.position) < 30f)
            closest.Message(MessageHud.MessageType.Center, GetHoverName() + " has been tamed");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = GetHoverName();
        if (IsTamed())
        {
            text += " ( Tamed, " + (IsHungry() ? "Hungry" : "Happy") + " )";
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet";
            text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename";
        }
        else
        {
            text += " ( " + (IsHungry() ? "Hungry" : "Not hungry") + ", Taming " + Mathf.RoundToInt(GetTameness() * 100f) + "% )";
        }
        return Localization.instance.Localize(text);
    }

    // The name given to it, else its kind.
    public string GetHoverName()
    {
        string name = GetText();
        if (name.Length > 0) return name;
        return m_character != null ? Localization.instance.Localize(m_character.m_name) : "";
    }

    // E pets a tamed creature; Shift+E names it.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed()) return false;
        if (alt)
        {
            if (TextInput.instance != null) TextInput.instance.RequestText(this, "$hud_rename", 10);
            return true;
        }
        m_petEffect?.Create(transform.position, transform.rotation);
        user.Message(MessageHud.MessageType.Center, GetHoverName() + " loves you");
        return true;
    }

    // The game's saddle goes on a tamed creature that has no saddle yet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_saddleItem == null || item == null || item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        if (!IsTamed() || m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash)) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
        user.Message(MessageHud.MessageType.Center, GetHoverName() + " is saddled");
        return true;
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";

    public void SetText(string text)
    {
        // The name is written straight into the ZDO by whichever peer calls this, even one that is
        // not the owner. The game routes renaming through an RPC to the owner.
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamedName, text ?? "");
    }
}

public class Procreation : MonoBehaviour
{
    private static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    private static readonly int s_pregnant = "pregnant".GetStableHashCode();

    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();

    private GameObject m_myPrefab;
    private ZNetView m_nview;
    private BaseAI m_baseAI;
    private Character m_character;
    private Tameable m_tameable;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        m_myPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
        InvokeRepeating(nameof(Procreate), UnityEngine.Random.Range(m_updateInterval, m_updateInterval * 2f), m_updateInterval);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || !m_character.IsTamed()) return;
        if (m_offspring == null) return;
        ZDO zdo = m_nview.GetZDO();
        if (IsPregnant())
        {
            if (IsDue()) GiveBirth();
            return;
        }
        if (m_tameable != null && m_tameable.IsHungry()) return;
        if (m_baseAI != null && m_baseAI.IsAlerted()) return;
        Vector3 pos = transform.position;
        int total = SpawnSystem.GetNrOfInstances(m_myPrefab, pos, m_totalCheckRange, false, false)
            + SpawnSystem.GetNrOfInstances(m_offspring, pos, m_totalCheckRange, false, false);
        if (total >= m_maxCreatures) return;
        // Itself and at least one partner.
        if (SpawnSystem.GetNrOfInstances(m_myPrefab, pos, m_partnerCheckRange, false, true) < 2) return;
        m_loveEffects?.Create(pos, Quaternion.identity);
        int love = zdo.GetInt(s_lovePoints, 0) + 1;
        if (love >= m_requiredLovePoints && UnityEngine.Random.value <= m_pregnancyChance)
        {
            love = 0;
            MakePregnant();
        }
        zdo.Set(s_lovePoints, Mathf.Min(love, m_requiredLovePoints));
    }

    private bool IsPregnant() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(s_pregnant, 0L) != 0L;

    private void MakePregnant() => m_nview.GetZDO().Set(s_pregnant, (long)(BaseAI.Now() * TimeSpan.TicksPerSecond));

    private bool IsDue() =>
        BaseAI.Now() - (double)m_nview.GetZDO().GetLong(s_pregnant, 0L) / TimeSpan.TicksPerSecond > m_pregnancyDuration;

    private void GiveBirth()
    {
        m_nview.GetZDO().Set(s_pregnant, 0L);
        Vector3 at = transform.position - transform.forward * m_spawnOffset;
        GameObject baby = Instantiate(m_offspring, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        Character c = baby.GetComponent<Character>();
        if (c != null)
        {
            c.SetTamed(true);
            c.SetLevel(Mathf.Max(m_minOffspringLevel, m_character.GetLevel()));
        }
        m_birthEffects?.Create(at, Quaternion.identity);
    }
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;

    private BaseAI m_baseAI;
    private ZNetView m_nview;

    private void Start()
    {
        m_baseAI = GetComponent<BaseAI>();
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(GrowUpdate), UnityEngine.Random.Range(10f, 15f), 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_baseAI == null || m_grownPrefab == null) return;
        if (m_baseAI.GetTimeSinceSpawned().TotalSeconds <= m_growTime) return;
        Character young = GetComponent<Character>();
        GameObject grown = Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Character adult = grown.GetComponent<Character>();
        if (young != null && adult != null)
        {
            if (m_inheritTame) adult.SetTamed(young.IsTamed());
            adult.SetLevel(young.GetLevel());
        }
        m_nview.Destroy();
    }
}

// The game's own saddle on a creature: where the rider sits and how.
public class Sadle : MonoBehaviour
{
    /// <summary>
    /// Only the rider's attach fields are kept. The game's saddle also steers the ridden creature
    /// and keeps its own riding stamina.
    /// </summary>
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_lox";
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
}
