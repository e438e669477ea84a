using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
  [HarmonyPatch]
  internal static class Home
  {
    /// <summary>
    /// GetStableHashCode gives the same key in every process, unlike string.GetHashCode, so all
    /// clients read the same ZDO field.
    /// </summary>
    internal static readonly int HomeKey = "Evremex_home".GetStableHashCode();

    // Sets the spot a free animal wanders around.
    internal static void Set(Character c, Vector3 at)
    {
      ZNetView v = Leash.View(c);
      if (v == null || !v.IsValid())
        return;

      // Only the owner should write the ZDO, so ownership is claimed before the home is stored.
      if (!v.IsOwner())
        v.ClaimOwnership();
      v.GetZDO().Set(HomeKey, at);
      // Dropping the wander state makes the animal pick its next spot around the new home.
      States.Remove(c);
    }

    private class Wander
    {
      public Vector3 Target;
      public bool Moving, Homing;
      public float Until;
    }

    private class Seen
    {
      public string Mode;
      public float At;
      public Vector3 Pos;
    }

    private static readonly System.Reflection.FieldInfo AIView = AccessTools.Field(typeof(BaseAI), "m_nview");
    private static readonly System.Reflection.FieldInfo AIChar = AccessTools.Field(typeof(BaseAI), "m_character");

    private static readonly Dictionary<Character, Wander> States = new Dictionary<Character, Wander>();
    private static readonly Dictionary<Character, Seen> Watched = new Dictionary<Character, Seen>();

    private const float FoodSearch = 15f;
    private const int EatNone = 0, EatWalk = 1, EatGame = 2;
    private const float FollowGap = 3f;

    private static readonly System.Reflection.MethodInfo FindFood =
      AccessTools.Method(typeof(MonsterAI), "FindClosestConsumableItem");

    private class Meal
    {
      public ItemDrop Item;
      public float Until;
    }
    private static readonly Dictionary<Character, Meal> Meals = new Dictionary<Character, Meal>();

    // A tamed creature no longer despawns by day or as an event creature.
    private static void KeepForever(MonsterAI mai, Character c)
    {
      if (mai == null || Sea.IsSeaMount(c))
        return;

      if (!mai.DespawnInDay() && !mai.IsEventCreature())
        return;

      mai.SetDespawnInDay(false);
      mai.SetEventCreature(false);
      Plugin.Debug("[home] " + c.name + " is tamed: it no longer leaves when players are away");
    }

    // Draws a tied animal back to the end of its rope: walked in when close, set straight
    // there when far out.
    private static void Pull(Character c, Vector3 post, Vector3 d, float dist, float dt)
    {
      float reach = Tie.Reach(c);
      Vector3 dir = d / dist;
      Vector3 edge = post + dir * reach; // stop on the rope's end, not at the post

      Vector3 now = c.transform.position;
      // Beyond 6 m past the rope's end the animal is set straight on the edge. Closer in, it is
      // walked at 6 m/s over the ground, e.g. 0.12 m in a 0.02 s frame.
      Vector3 next = dist > reach + 6f
        ? edge
        : Vector3.MoveTowards(new Vector3(now.x, 0f, now.z), new Vector3(edge.x, 0f, edge.z), 6f * dt);
      float ground;
      // In one step the animal never drops more than 1 m below where it stands; without ground
      // data it keeps its height.
      next.y = ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(next, out ground)
        ? Mathf.Max(ground, now.y - 1f)
        : now.y;
      if (dist > reach + 6f && ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(next, out ground))
        next.y = ground;

      Rigidbody body = Leash.Body(c);
      if (body != null)
      {
        Vector3 vel = body.velocity;
        // Only the outward part of the velocity is removed, so motion back toward the post or
        // along the circle is kept.
        float outward = Vector3.Dot(new Vector3(vel.x, 0f, vel.z), dir);
        if (outward > 0f)
          body.velocity = vel - dir * outward;
        body.position = next;
      }
      c.transform.position = next;
    }

    private static float Flat(Vector3 a, Vector3 b)
    {
      a.y = 0f;
      b.y = 0f;
      return Vector3.Distance(a, b);
    }

    // Does this animal follow the local player? A favorite, or one with a follow or herd order.
    internal static bool FollowsYou(Character c, out Player me)
    {
      me = Player.m_localPlayer;
      float range = Plugin.FavoriteFollow.Value;
      if (me == null || me.IsDead() || c == null)
        return false;

      int order = Orders.Of(c);
      if (!Favorite.IsFavorite(c) && order != 2 && order != 3)
        return false;

      // Never while ridden or tied, nor when told to stay.
      if (Mount.IsRidden(c) || Tie.IsTied(c))
        return false;
      if (order == 1)
        return false;

      // A favorite without an order follows only away from any totem in range.
      if (order == 0)
      {
        if (range <= 0f || Totem.Nearest(me.transform.position, range) != null)
          return false;
      }

      // The distance is measured over the ground; past 150 m the player is taken as not loaded
      // around this animal.
      return Flat(c.transform.position, me.transform.position) < 150f; // player loaded, for real
    }

    // A hungry tame animal walks to the nearest item it eats.
    private static int GoEat(MonsterAI mai, Character c, bool tied, Vector3 post, float dt)
    {
      Tameable tame = c.GetComponent<Tameable>();
      if (mai == null || tame == null || FindFood == null || mai.m_consumeItems == null
        || mai.m_consumeItems.Count == 0 || !tame.IsHungry())
      {
        Meals.Remove(c);
        return EatNone;
      }

      Meal meal;
      // The food search result is kept for 2 s, and is redone sooner if the item is gone.
      if (!Meals.TryGetValue(c, out meal) || Time.time > meal.Until || meal.Item == null)
      {
        meal = new Meal { Item = FindFood.Invoke(mai, new object[] { FoodSearch }) as ItemDrop, Until = Time.time + 2f };
        Meals[c] = meal;
        // The cache is emptied whole past 200 entries, so dead or unloaded animals cannot pile up;
        // the cost is only one fresh search each.
        if (Meals.Count > 200)
          Meals.Clear();
      }
      if (meal.Item == null)
        return EatNone;

      Vector3 at = meal.Item.transform.position;
      // Food more than 1 m past the rope's reach is ignored, even if the animal is hungry.
      if (tied && Flat(at, post) > Tie.Reach(c) + 1f)
        return EatNone; // never off the rope for food

      // The animal walks until it is 1 m inside the game's consume range, so the game's own check
      // is sure to pick the item up.
      if (Flat(at, c.transform.position) > mai.m_consumeSearchRange - 1f)
      {
        Leash.MoveTo(mai, dt, at, false);
        return EatWalk;
      }
      return EatGame; // close enough: leave the eating to the game
    }

    // Detailed log, throttled: the same mode at most every 5 s, a change of mode at most every 1 s.
    private static void MoveLog(Character c, string mode, Vector3 home, float edge)
    {
      if (!Plugin.DetailedLog.Value)
        return;

      Seen seen;
      if (!Watched.TryGetValue(c, out seen))
      {
        seen = new Seen { At = -99f, Pos = c.transform.position };
        if (Watched.Count > 200)
          Watched.Clear();
        Watched[c] = seen;
      }
      float gap = Time.time - seen.At;
      if (gap < (mode == seen.Mode ? 5f : 1f))
        return;

      Vector3 there = c.transform.position;
      ZNetView view = Leash.View(c);
      float grown = Herd.KindOf(c) != null || Breed.IsHare(c)
        ? Herd.GrownFraction(c, view.GetZDO()) : 1f;
      Plugin.Debug("[move] t " + Time.time.ToString("0.0") + " " + Mount.Kind(c.gameObject)
        + "#" + view.GetZDO().m_uid.ID + ": " + mode
        + (mode != seen.Mode && seen.Mode != null ? " (was " + seen.Mode + ")" : "")
        + ", " + Flat(there, home).ToString("0.0") + "/" + edge.ToString("0.0") + " m from home"
        + ", moved " + (gap < 30f ? Flat(there, seen.Pos).ToString("0.0") + " m in " + gap.ToString("0.0") + " s" : "-")
        + ", scale " + c.transform.localScale.x.ToString("0.00")
        + (grown < 1f ? ", grown " + Mathf.RoundToInt(grown * 100f) + "%" : ""));
      seen.Mode = mode;
      seen.At = Time.time;
      seen.Pos = there;
    }

    /// <summary>
    /// Returning true lets the game's UpdateAI run. Returning false skips it, with result set to
    /// true.
    /// </summary>
    private static bool Run(BaseAI ai, float dt, ref bool result)
    {
      if (!Plugin.Enabled.Value)
        return true;

      Character c = Fast.AIChar.Invoke(ai);
      ZNetView view = Fast.AIView.Invoke(ai);
      // Only the owning client steers the animal; the others leave it to the game.
      if (c == null || view == null || !view.IsValid() || !view.IsOwner() || c.IsDead() || !c.IsTamed() || c.IsPlayer())
        return true;

      MonsterAI mai = ai as MonsterAI;
      KeepForever(mai, c);
      if (Mount.IsRidden(c) || Leash.Holder(view) != 0 || Trap.IsHeld(c))
        return true;

      bool tied = Tie.IsTied(c);
      if (tied)
      {
        Tie.CheckPiece(c);
        // CheckPiece can untie the animal, so the tie is read again.
        tied = Tie.IsTied(c);
        if (tied && Tie.Loose(c))
          return true;
      }

      if (!tied && Orders.Fight(ai, c))
        return true;

      // While defending, a tied animal is kept on its rope.
      Vector3? at = tied ? Tie.Anchor(c) : (Vector3?)null;
      if (Defend.Active(ai, c, at))
      {
        if (tied)
        {
          Vector3 post = Tie.Anchor(c);
          Vector3 d = c.transform.position - post;
          d.y = 0f;
          // 0.5 m of slack past the reach before pulling keeps the animal from being pulled every
          // frame at the rope's end.
          if (d.magnitude > Tie.Reach(c) + 0.5f)
            Pull(c, post, d, d.magnitude, dt);
        }
        return true;
      }

      Vector3 to;
      if (!tied && Defend.Returning(c, out to))
      {
        Leash.Calm(ai);
        result = true;
        if (Flat(c.transform.position, to) > FollowGap)
          Leash.MoveTo(ai, dt, to, true);
        else
          ai.StopMoving();
        return false;
      }

      // Told to stay: hold that spot.
      if (!tied && Orders.StayAt(c, out to))
      {
        Leash.Calm(ai);
        result = true;
        if (mai != null && mai.GetFollowTarget() != null)
          mai.SetFollowTarget(null);
        Orders.Hold(ai, c, to, dt);
        return false;
      }

      // Following: keep close to the player.
      if (!tied && FollowsYou(c, out Player f))
      {
        Leash.Calm(ai);
        result = true;
        float gap = Flat(c.transform.position, f.transform.position) - c.GetRadius();
        if (gap > FollowGap)
          Leash.MoveTo(ai, dt, f.transform.position, gap > 6f);
        else
          ai.StopMoving();
        return false;
      }

      // Following the game's way: leave it to the game, but keep it off the player's feet.
      if (!tied && mai != null && mai.GetFollowTarget() != null)
      {
        GameObject target = mai.GetFollowTarget();
        if (target.GetComponent<Player>() != null)
          Squeeze.Check(ai, c, target.transform, 4.5f, false);
        return true;
      }

      // A tied animal drops any follow target.
      if (tied && mai != null && mai.GetFollowTarget() != null)
        mai.SetFollowTarget(null);

      // Sea mounts wait where they are.
      if (!tied && Sea.IsSeaMount(c))
      {
        Leash.Calm(ai);
        ai.StopMoving();
        result = true;
        MoveLog(c, "sea mount: waiting", c.transform.position, 0f);
        return false;
      }

      bool stubborn = c.GetComponent<Tameable>() != null && !tied;

      // Anchor: the post when tied, else the nearest totem, else the stored home.
      Totem near = tied ? null : Totem.Nearest(c.transform.position, Plugin.TotemRange.Value);
      Vector3 anchor;
      float reach;
      Totem guarded = null;
      if (tied)
      {
        anchor = Tie.Anchor(c);
        // Grazing stays 1.5 m inside the rope, and a pull only starts 0.5 m past it, leaving a 2 m
        // band where neither acts.
        reach = Tie.Reach(c) - 1.5f; // leash less a stride
      }
      else if (near != null)
      {
        anchor = near.transform.position;
        reach = near.Radius;
        guarded = near;
      }
      else
      {
        // A free Tameable with no totem nearby is left to the game and never gets a stored home.
        if (stubborn)
          return true;

        ZDO zdo = view.GetZDO();
        anchor = zdo.GetVec3(HomeKey, Vector3.zero);
        // A zero vector means no home yet, so the first run stores the animal's current position.
        if (anchor == Vector3.zero)
        {
          anchor = c.transform.position; // no home yet: it is here
          zdo.Set(HomeKey, anchor);
        }
        reach = Plugin.WanderRadius.Value;
      }

      // Hungry: go and eat.
      int food = GoEat(mai, c, tied, anchor, dt);
      if (food == EatGame)
      {
        MoveLog(c, "eating", anchor, reach); // the game's own AI does the eating
        return true;
      }
      if (food == EatWalk)
      {
        MoveLog(c, "walking to food", anchor, reach);
        Leash.Calm(ai);
        result = true;
        return false;
      }

      Vector3 d2 = c.transform.position - anchor;
      d2.y = 0f;
      float dist = d2.magnitude;
      if (tied && dist > Tie.Reach(c) + 0.5f)
      {
        Pull(c, anchor, d2, dist, dt);
        d2 = c.transform.position - anchor; // use the real offset from here on, so a
        d2.y = 0f;                          // pull cut short by the mover can't leave the
        dist = d2.magnitude;                // creature outside the circle it is drawn in
      }

      Wander s;
      if (!States.TryGetValue(c, out s))
      {
        // The first grazing decision comes after a random 1 to 4 s, so animals loaded together do
        // not move in step.
        s = new Wander { Until = Time.time + Random.Range(1f, 4f) };
        States[c] = s;
      }
      // Emptied whole past 200 entries; any animal still present simply starts a fresh state on
      // its next update.
      if (States.Count > 200)
        States.Clear();

      float edge = guarded != null ? guarded.EdgeAt(c.transform.position) : reach; // inside the warded ground, not the whole leash
      // Hysteresis: with an edge of 10 m, homing starts past 11.5 m and ends only inside 7 m. This
      // stops the animal flickering at the boundary.
      if (dist > edge + 1.5f)
        s.Homing = true;
      else if (dist < edge * 0.7f)
        s.Homing = false;

      // Inside its ground, a free Tameable animal is left to the game's AI.
      if (stubborn && !s.Homing && dist <= edge)
      {
        MoveLog(c, "game's own AI", anchor, edge);
        return true;
      }

      MoveLog(c, s.Homing ? "coming back" : s.Moving ? "grazing: walking" : "grazing: standing", anchor, edge);
      Leash.Calm(ai);
      result = true;

      if (s.Homing)
      {
        // The animal heads for the point 45% of the edge from the anchor on its own side, e.g. 4.5
        // m for a 10 m edge. It runs when over 25 m out.
        Vector3 at1 = dist > 0.1f ? anchor + (d2 / dist) * edge * 0.45f : anchor;
        Leash.MoveTo(ai, dt, at1, dist > 25f);
        s.Moving = false;
        return false;
      }

      if (s.Moving)
      {
        Vector3 flat = s.Target - c.transform.position;
        flat.y = 0f;
        // A walk ends within 1 m of the spot or after 8 s, then the animal stands for 4 to 11 s.
        if (flat.magnitude < 1f || Time.time > s.Until)
        {
          s.Moving = false;
          s.Until = Time.time + Random.Range(4f, 11f);
          ai.StopMoving();
        }
        else
          Leash.MoveTo(ai, dt, s.Target, false);
      }
      else
      {
        ai.StopMoving();
        if (Time.time > s.Until)
        {
          // A random spot within 80% of the edge, spread evenly over the ground.
          float a = Random.value * Mathf.PI * 2f;
          // The square root of a uniform value spreads the spots evenly by area; without it they
          // would crowd the centre.
          float arc = Mathf.Sqrt(Random.value) * 0.8f * (guarded != null ? guarded.EdgeDir(a) : reach);
          s.Target = anchor + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * arc;
          s.Moving = true;
          s.Until = Time.time + 8f;
        }
      }
      return false;
    }

    /// <summary>
    /// Low priority lets other mods' prefixes run before this one.
    /// </summary>
    [HarmonyPriority(Priority.Low), HarmonyPrefix, HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    private static bool MonsterUpdate(MonsterAI __instance, float dt, ref bool __result)
    {
      return Run(__instance, dt, ref __result);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(AnimalAI), "UpdateAI"), HarmonyPriority(Priority.Low)]
    private static bool AnimalUpdate(AnimalAI __instance, float dt, ref bool __result)
    {
      return Run(__instance, dt, ref __result);
    }
  }
}
