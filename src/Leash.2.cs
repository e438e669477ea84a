/*
 * Tracks which creatures the local player holds on a lasso and takes over their movement while
 * they are held. The holder's player id lives in each creature's shared ZDO under Key, where 0
 * means free. OnHit decides whether a hit creature can be caught: a tamed one is tied at once
 * through CatchTamed, and a wild one is passed to Tug. Update runs every quarter second and
 * rebuilds the _mine list from the ZDOs, breaking over-stretched ropes. Patches on UpdateAI then
 * drive each held creature toward the player, the speed patch slows the player against taut ropes,
 * and the hover patches report the rope state.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex;

/// <summary>
/// Leads animals around on a rope. The ZDO key holds the holding player's id. While held, the
/// creature's AI stops and walks to just short of the rope.
/// </summary>
[HarmonyPatch]
internal static class Leash
{
    /// <summary>
    /// Stores the holder's player id as a long; Holder reads 0 when it is unset or the view is
    /// invalid.
    /// </summary>
    internal static readonly int Key = "Evremex_leash".GetStableHashCode();
    /// <summary>
    /// Int flag set to 1 by Follow, so Release undoes the follow target only when the lasso set it.
    /// </summary>
    private static readonly int FollowKey = "Evremex_follow".GetStableHashCode();

    /// <summary>
    /// Next time Update may rescan; it moves 0.25 seconds ahead on each scan.
    /// </summary>
    private static float _nextCheck;
    /// <summary>
    /// Next time Taut may shake the camera again, so a long strain shakes at most every 0.6
    /// seconds.
    /// </summary>
    private static float _nextStrain;

    /// <summary>
    /// Gives a creature six seconds during which Update will not break its rope for distance;
    /// calling again restarts the six seconds.
    /// </summary>
    internal static void Grace(Character c)
    {
        if (c != null) _grace[c] = Time.time + 6f;
    }

    private static bool InGrace(Character c) => _grace.TryGetValue(c, out float t) && Time.time < t;

    internal static ZNetView View(Component c)
    {
        return c == null ? null : c.GetComponent<ZNetView>();
    }

    /// <summary>
    /// Returns 0 for a null or invalid view, so "no holder" and "no network object" look the same
    /// to callers.
    /// </summary>
    internal static long Holder(ZNetView nv)
    {
        return nv != null && nv.IsValid() ? nv.GetZDO().GetLong(Key, 0L) : 0L;
    }

    /// <summary>
    /// Linear search over the loaded players; returns null for id 0 or for a holder who is not
    /// loaded.
    /// </summary>
    internal static Player FindPlayer(long id)
    {
        if (id == 0) return null;
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p != null && p.GetPlayerID() == id) return p;
        }
        return null;
    }

    /// <summary>
    /// Order matters: players, bosses, the dead and NotAnimals entries are refused first, so
    /// NotAnimals beats every later rule. Then a Tameable or AnimalAI component, the AnimalsVeg
    /// faction or an ExtraAnimals entry admits the creature.
    /// </summary>
    internal static bool Eligible(Character c)
    {
        if (c == null || c.IsPlayer() || c.IsBoss() || c.IsDead()) return false;
        string prefab = Utils.GetPrefabName(c.gameObject);
        if (InList(Plugin.NotAnimals.Value, prefab)) return false;
        if (c.GetComponent<Tameable>() != null || c.GetComponent<AnimalAI>() != null) return true;
        if (c.m_faction == Character.Faction.AnimalsVeg) return true;
        return InList(Plugin.ExtraAnimals.Value, prefab);
    }

    /// <summary>
    /// Reads a comma-separated config list, trimmed and case-insensitive, so "Boar, deer" matches
    /// the prefab "Deer".
    /// </summary>
    private static bool InList(string list, string prefab)
    {
        if (string.IsNullOrEmpty(list)) return false;
        foreach (string entry in list.Split(','))
        {
            if (string.Equals(entry.Trim(), prefab, System.StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// An alerted creature counts as having noticed the player unless a trap or harpoon is what
    /// keeps it still.
    /// </summary>
    internal static bool Noticed(Character c)
    {
        BaseAI ai = c.GetComponent<BaseAI>();
        return ai != null && ai.IsAlerted() && !Trap.HeldOrJustFreed(c) && !Sea.Harpooned(c);
    }

    internal static bool IsMine(Character c)
    {
        Player me = Player.m_localPlayer;
        return me != null && c != null && Holder(View(c)) == me.GetPlayerID();
    }

    /// <summary>
    /// Counts every loaded non-player whose ZDO names this holder, not just the _mine list, so
    /// creatures being tugged also count toward MaxLeashed.
    /// </summary>
    internal static int CountMine(long me)
    {
        int n = 0;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c != null && !c.IsPlayer() && Holder(View(c)) == me) n++;
        }
        return n;
    }

    /// <summary>
    /// Reflection handles on private game members; each one is null if the member is not found, and
    /// every user checks for null first.
    /// </summary>
    private static readonly MethodInfo SetAlerted =
        AccessTools.Method(typeof(BaseAI), "SetAlerted");
    private static readonly MethodInfo MoveToM =
        AccessTools.Method(typeof(BaseAI), "MoveTo",
            new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
    private static readonly FieldInfo CharBody = AccessTools.Field(typeof(Character), "m_body");

    internal static Rigidbody Body(Character c)
    {
        return c == null || CharBody == null ? null : CharBody.GetValue(c) as Rigidbody;
    }

    private static readonly FieldInfo TargetCreature =
        AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

    /// <summary>Stop a creature from noticing things around it while on the rope.</summary>
    internal static void Calm(BaseAI ai)
    {
        if (ai == null) return;
        if (ai.IsAlerted() && SetAlerted != null) SetAlerted.Invoke(ai, new object[] { false });
        // Clearing the MonsterAI target as well as the alert keeps a held creature from turning on
        // something nearby.
        if (ai is MonsterAI m && TargetCreature != null) TargetCreature.SetValue(m, null);
    }

    internal static void MoveTo(BaseAI ai, float dt, Vector3 point, bool run)
    {
        // Passes 0 as the stop distance, so the creature heads for the exact point it is given.
        if (MoveToM != null) MoveToM.Invoke(ai, new object[] { dt, point, 0f, run });
    }

    private static readonly FieldInfo SemanChar = AccessTools.Field(typeof(SEMan), "m_character");

    private static void Say(Player p, string msg)
    {
        if (p != null) p.Message(MessageHud.MessageType.Center, msg);
    }

    /// <summary>
    /// Checks run in a fixed order: already yours, held by another player, not eligible, over the
    /// MaxLeashed limit. Then tamed creatures are tied at once; wild ones still face the CatchWild
    /// setting, the tier check and the noticed check. A creature held by someone more than 40 m
    /// away, or by a player who is not loaded, can be taken.
    /// </summary>
    internal static void OnHit(Character c, Player p)
    {
        ZNetView nv = View(c);
        if (nv == null || !nv.IsValid()) return;
        string name = c.GetHoverName();
        long me = p.GetPlayerID();
        long holder = Holder(nv);
        if (holder == me)
        {
            Say(p, name + " is already on your lasso. Right-click to let go.");
            return;
        }
        if (holder != 0)
        {
            Player other = FindPlayer(holder);
            // Beyond 40 m the other holder's claim is ignored and the catch goes ahead.
            if (other != null && Vector3.Distance(other.transform.position, c.transform.position) < 40f)
            {
                Say(p, name + " is on " + other.GetPlayerName() + "'s lasso.");
                return;
            }
        }
        if (!Eligible(c))
        {
            Plugin.Debug("[leash] not an animal: " + Utils.GetPrefabName(c.gameObject) + " (faction " + c.m_faction + ", " + c.GetType().Name + ")");
            Say(p, "The lasso won't hold " + name + ".");
            return;
        }
        if (CountMine(me) >= Plugin.MaxLeashed.Value)
        {
            Say(p, "You can't hold more than " + Plugin.MaxLeashed.Value + " animals at once.");
            return;
        }
        if (c.IsTamed())
        {
            // Tamed: it goes straight on the rope, without the catch.
            CatchTamed(c, p);
            Say(p, name + " is on your lasso.");
            return;
        }
        if (!Plugin.CatchWild.Value)
        {
            Say(p, "The lasso only holds tamed animals.");
            return;
        }
        // The strength rule: an animal needs a Lasso at least as strong as it is. A tamed animal is
        // already tied, so only a wild one is held to this.
        int need = Tiers.Animal(c);
        int rope = Lasso.Set.Equipped(p);
        if (rope < need)
        {
            // A rope tier of 0 is shown with the tier-1 name, because the index is clamped to at
            // least 1.
            Say(p, "Your " + Tiers.Line[Mathf.Max(1, rope)] + " Lasso is too weak for " + name + ": you need " + Tiers.Need("Lasso", need) + ".");
            Plugin.Debug("[leash] " + name + " is tier " + need + ", lasso tier " + rope);
            return;
        }
        // An animal that has already seen you is not fooled by the noose.
        if (Noticed(c))
        {
            Say(p, name + " saw you coming and shook the rope off.");
            Plugin.Debug("[leash] " + name + " had noticed the player, no catch");
            return;
        }
        // The wild catch is handed to Tug; no holder id is written here.
        Tug.Start(c, p);
    }

    // The ropes in hand, and the order they were caught in, oldest first, kept as ZDOIDs.
    private static readonly List<Character> _mine = new List<Character>();
    /// <summary>
    /// Unlike _mine, which Update rebuilds on every scan, this order lasts between scans, so it can
    /// hold ids of creatures that are not in _mine right now.
    /// </summary>
    private static readonly List<ZDOID> _order = new List<ZDOID>();

    /// <summary>
    /// Returns a copy so that callers can loop over it while Update clears and refills _mine.
    /// </summary>
    internal static List<Character> Mine() => new List<Character>(_mine);

    internal static void CatchTamed(Character c, Player p)
    {
        ZNetView nv = View(c);
        // Ownership is claimed before the write, so the holder id is set by this client as the
        // creature's owner.
        nv.ClaimOwnership();
        ZDO zdo = nv.GetZDO();
        zdo.Set(Key, p.GetPlayerID());
        Caught(c);
        Follow(c, p);
        Plugin.Debug("[leash] lassoed tamed " + c.GetHoverName() + " (" + c.name + ")");
    }

    internal static void Caught(Character c)
    {
        // Removing the id before adding it moves a re-caught creature to the newest end without
        // adding it twice.
        ZDOID id = c.GetZDOID();
        _order.Remove(id);
        _order.Add(id);
    }

    /// <summary>
    /// Prefers the creature being aimed at if it is held. Otherwise it walks _order from newest to
    /// oldest, skipping ids not in _mine; with order [A, B, C] and only A and B in _mine, B is let
    /// go.
    /// </summary>
    internal static Character LetGoOne(Player p, Character aimed)
    {
        Character pick = aimed != null && IsMine(aimed) ? aimed : null;
        // Otherwise the most recently caught one still held, then whichever came last.
        for (int i = _order.Count - 1; pick == null && i >= 0; i--)
        {
            ZDOID id = _order[i];
            Character c = _mine.Find(m => m != null && m.GetZDOID() == id);
            if (c != null) pick = c;
        }
        // This fallback covers held creatures whose catch never went through Caught, such as ones
        // tied on another session.
        if (pick == null && _mine.Count > 0) pick = _mine[_mine.Count - 1];
        if (pick == null) return null;
        Release(pick, true);
        Say(p, "You let go of " + pick.GetHoverName() + ".");
        return pick;
    }

    internal static void Follow(Character c, Player p)
    {
        ZNetView nv = View(c);
        MonsterAI monster = c.GetComponent<MonsterAI>();
        if (monster != null)
        {
            monster.ResetPatrolPoint();
            monster.SetFollowTarget(p.gameObject);
        }
        // Follow state goes into the ZDO as the player's name, and Update later compares it with
        // the holder's name.
        nv.GetZDO().Set(ZDOVars.s_follow, p.GetPlayerName());
        nv.GetZDO().Set(FollowKey, 1, false);
    }

    /// <summary>
    /// calm=false makes a wild creature alert as it is freed, so it runs off. A tamed creature
    /// instead gets a new patrol point and Home at the spot where it was let go.
    /// </summary>
    internal static void Release(Character c, bool calm)
    {
        ZNetView nv = View(c);
        if (nv == null || !nv.IsValid()) return;
        // Ownership is taken first so that the ZDO writes below come from the owner.
        if (!nv.IsOwner()) nv.ClaimOwnership();
        ZDO zdo = nv.GetZDO();
        zdo.Set(Key, 0L);
        if (zdo.GetInt(FollowKey, 0) == 1)
        {
            zdo.Set(FollowKey, 0, false);
            MonsterAI monster = c.GetComponent<MonsterAI>();
            if (monster != null)
            {
                monster.SetFollowTarget(null);
                monster.SetPatrolPoint();
            }
            zdo.Set(ZDOVars.s_follow, "");
        }
        // A tamed animal that was being walked stays where it was let go.
        if (c.IsTamed())
        {
            BaseAI ai = c.GetComponent<BaseAI>();
            if (ai != null) ai.SetPatrolPoint();
            Home.Set(c, c.transform.position);
        }
        if (!calm && !c.IsTamed())
        {
            BaseAI ai = c.GetComponent<BaseAI>();
            if (ai != null) ai.Alert();
        }
        Tug.Forget(c);
        _mine.Remove(c);
        _order.Remove(c.GetZDOID());
        Plugin.Debug("[leash] rope off " + c.GetHoverName() + (calm ? "" : " (it runs off)"));
    }

    /// <summary>
    /// Find the creatures the local player is holding. If the rope drags a creature too far the
    /// player loses their hold of it.
    /// </summary>
    internal static void Update()
    {
        Player me = Player.m_localPlayer;
        // With no local player nothing can be held, so the list is emptied and the throttle is
        // skipped.
        if (me == null) { _mine.Clear(); return; }
        if (Time.time < _nextCheck) return;
        _nextCheck = Time.time + 0.25f;
        long id = me.GetPlayerID();
        string who = me.GetPlayerName();
        _mine.Clear();
        if (_grace.Count > 0)
        {
            var gone = new List<Character>();
            foreach (var pair in _grace)
            {
                // A destroyed creature compares equal to null in Unity, so its entry is dropped
                // along with the expired ones.
                if (pair.Key == null || Time.time > pair.Value) gone.Add(pair.Key);
            }
            foreach (Character g in gone) _grace.Remove(g);
        }
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer()) continue;
            ZNetView nv = View(c);
            if (Holder(nv) != id || c.IsDead()) continue;
            ZDO zdo = nv.GetZDO();
            float d = Vector3.Distance(c.transform.position, me.transform.position);
            // Creatures being tugged or in grace are exempt; for the rest, going past
            // BreakDistance drops the rope. It is calm only for tamed ones, so a wild one alerts
            // and runs.
            if (!Tug.Is(c) && !InGrace(c) && d > Plugin.BreakDistance.Value)
            {
                Release(c, c.IsTamed());
                Effects.Shake(2f);
                Say(me, "The rope slipped off " + c.GetHoverName() + ".");
                continue;
            }
            // A tamed creature stays on the rope for as long as it follows this player.
            if (c.IsTamed())
            {
                // A flag of 0 on a creature with Tameable means it became tamed while held. Any
                // other tamed creature whose follow name is no longer this player's is released,
                // which ends the hold when its follow target changes.
                if (zdo.GetInt(FollowKey, 0) == 0 && c.GetComponent<Tameable>() != null)
                {
                    // Tamed while on the rope: make it follow the holder.
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    Follow(c, me);
                    Say(me, c.GetHoverName() + " is tamed and follows you.");
                }
                else if (zdo.GetString(ZDOVars.s_follow, "") != who)
                {
                    Release(c, true);
                    continue;
                }
            }
            // Leading needs ownership of the creature; take it over when it is close.
            if (!nv.IsOwner() && d < 60f)
            {
                nv.ClaimOwnership();
                Plugin.Debug("[leash] took over " + c.GetHoverName() + " to lead it");
            }
            _mine.Add(c);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
    [HarmonyPostfix]
    private static void Taut(SEMan __instance, ref float speed, Vector3 dir)
    {
        if (!Plugin.Enabled.Value || _mine.Count == 0 || SemanChar == null) return;
        Player me = Player.m_localPlayer;
        if (me == null || SemanChar.GetValue(__instance) as Character != me) return;
        float near = Plugin.SlowDistance.Value;
        // Keeps full at least 0.1 past near, so the division below never reaches zero.
        float full = Mathf.Max(near + 0.1f, Plugin.BreakDistance.Value);
        Vector3 d = new Vector3(dir.x, 0f, dir.z);
        if (d.sqrMagnitude < 0.0001f) return;
        d.Normalize();
        float mult = 1f;
        foreach (Character c in _mine)
        {
            if (c == null || Tug.Is(c)) continue;
            Vector3 away = me.transform.position - c.transform.position;
            away.y = 0f;
            float d2 = away.magnitude;
            if (d2 <= near) continue;
            float toward = Vector3.Dot(d, away / d2);
            if (toward <= 0f) continue;
            // Example with near=5, full=15, d2=10 and SlowestSpeed 0.2: t=sqrt(0.5)≈0.707, giving
            // 0.434 when walking straight away (toward=1), which also triggers the strain shake
            // below 0.45.
            float t = Mathf.Sqrt(Mathf.Clamp01((d2 - near) / (full - near)));
            mult = Mathf.Min(mult, Mathf.Lerp(1f, Mathf.Lerp(1f, Plugin.SlowestSpeed.Value, t), toward));
        }
        speed *= mult;
        if (mult < 0.45f && Time.time > _nextStrain)
        {
            _nextStrain = Time.time + 0.6f;
            Effects.Shake(0.35f);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    [HarmonyPrefix]
    private static bool MonsterUpdate(MonsterAI __instance, float dt, ref bool __result)
    {
        return Drive(__instance, dt, ref __result);
    }

    [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
    [HarmonyPrefix]
    private static bool AnimalUpdate(AnimalAI __instance, float dt, ref bool __result)
    {
        return Drive(__instance, dt, ref __result);
    }

    /// <summary>
    /// Returns true to let the game's AI run when the mod is off, there is no local player, the
    /// creature is not held by this player, it is dead, or it is defending itself and not being
    /// tugged. Otherwise the creature is calmed and either tugged or led on the rope.
    /// </summary>
    private static bool Drive(BaseAI ai, float dt, ref bool result)
    {
        if (!Plugin.Enabled.Value) return true;
        Player me = Player.m_localPlayer;
        if (me == null) return true;
        ZNetView nv = AIView != null ? AIView.GetValue(ai) as ZNetView : null;
        if (Holder(nv) != me.GetPlayerID()) return true;
        Character c = AIChar != null ? AIChar.GetValue(ai) as Character : null;
        if (c == null || c.IsDead()) return true;
        if (!Tug.Is(c) && Defend.Active(ai, c)) return true;
        result = true;
        Calm(ai);
        if (Tug.Is(c))
        {
            Tug.Drive(ai, c, me, dt);
            return false;
        }
        float d = Vector3.Distance(c.transform.position, me.transform.position);
        // Inside RopeLength the creature stands still. Beyond it, the creature walks toward the
        // player, and runs when past RunDistance.
        if (d < Plugin.RopeLength.Value)
        {
            ai.StopMoving();
            Squeeze.Forget(c);
        }
        else
        {
            bool run = d > Plugin.RunDistance.Value;
            MoveTo(ai, dt, me.transform.position, run);
            // Gets the rope length plus one metre as its distance.
            Squeeze.Check(ai, c, me.transform, Plugin.RopeLength.Value + 1f, run);
        }
        return false;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
    [HarmonyPrefix]
    private static bool Interact(Player __instance)
    {
        // Blocks only the local player's Interact, and only while a tug is active.
        return !Plugin.Enabled.Value || __instance != Player.m_localPlayer || !Tug.Active;
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    [HarmonyPostfix]
    private static void CharacterAwake(Character __instance)
    {
        // Adds the lasso components to eligible non-players and registers them with the other
        // features. NotAnimals always excludes; a creature without Tameable and AnimalAI must also
        // pass Eligible. The null checks stop a second copy of a component being added.
        if (__instance.IsPlayer()) return;
        if (InList(Plugin.NotAnimals.Value, Utils.GetPrefabName(__instance.gameObject)) ||
            (__instance.GetComponent<Tameable>() == null &&
            __instance.GetComponent<AnimalAI>() == null && !Eligible(__instance))) return;
        if (__instance.GetComponent<Rope>() == null)
            __instance.gameObject.AddComponent<Rope>();
        if (__instance.GetComponent<Mount>() == null)
            __instance.gameObject.AddComponent<Mount>();
        Trap.RegisterOn(__instance);
        Feed.RegisterOn(__instance);
        Bags.Attach(__instance);
        Breed.Attach(__instance);
    }

    private static readonly FieldInfo TameAI = AccessTools.Field(typeof(Tameable), "m_monsterAI");
    private static readonly FieldInfo TameChar = AccessTools.Field(typeof(Tameable), "m_character");
    private static readonly FieldInfo TameView = AccessTools.Field(typeof(Tameable), "m_nview");
    private static readonly FieldInfo AIView = AccessTools.Field(typeof(BaseAI), "m_nview");
    private static readonly FieldInfo AIChar = AccessTools.Field(typeof(BaseAI), "m_character");

    // Creatures whose rope does not break for a short while, with the time that ends.
    private static readonly Dictionary<Character, float> _grace = new Dictionary<Character, float>();

    // ----- hover text -----

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    [HarmonyPostfix]
    private static void TameHover(Tameable __instance, ref string __result)
    {
        Character c = TameChar != null ? TameChar.GetValue(__instance) as Character : null;
        // Each helper returns an empty string when it has nothing to add, so the lines simply join
        // together.
        __result = Mount.WithoutGameKeys(c, __result) + HoverLine(c) + Tie.HoverLine(c) + Mount.HoverLine(c) + Favorite.HoverLine(c) + TrapLine(c);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    [HarmonyPostfix]
    private static void CharHover(Character __instance, ref string __result)
    {
        // Creatures normally have a Tameable; the Tameable patch covers those. This is for the
        // few that do not.
        if (__instance.GetComponent<Tameable>() != null) return;
        if (Plugin.Enabled.Value && __instance.IsTamed() && Halter.Wears(__instance))
        {
            __result += "\n<color=#d8b080>Tamed</color> (wears a halter)" + Rename.HoverLine(__instance);
        }
        __result += HoverLine(__instance) + Tie.HoverLine(__instance) + Mount.HoverLine(__instance) + Favorite.HoverLine(__instance) + TrapLine(__instance);
    }

    private static string TrapLine(Character c)
    {
        return Plugin.Enabled.Value && c != null && Trap.IsHeld(c)
            ? "\n<color=#ff9060>Caught in a trap</color>"
            : "";
    }

    /// <summary>
    /// Returns one of three lines: the player's own creature that still needs a halter (and is not
    /// being tugged), the player's own creature, or another holder, named when that player is
    /// loaded and shown as "someone's" when not.
    /// </summary>
    private static string HoverLine(Character c)
    {
        Player me = Player.m_localPlayer;
        if (!Plugin.Enabled.Value || me == null || c == null) return "";
        long holder = Holder(View(c));
        if (holder == 0) return "";
        bool mine = holder == me.GetPlayerID();
        if (mine && Halter.NeedsHalter(c) && !Tug.Is(c))
            return "\n<color=#d8b080>On your lasso</color>\nPut a <color=yellow>Halter</color> on it to tame it";
        if (mine)
            return "\n<color=#d8b080>On your lasso</color> (right-click with the lasso to let go)";
        Player owner = FindPlayer(holder);
        string who = owner != null ? owner.GetPlayerName() + "'s" : "someone's";
        return "\n<color=#d8b080>On " + who + " lasso</color>";
    }
}
