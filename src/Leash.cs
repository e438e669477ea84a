using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // Animals on the lasso. A tamed animal the lasso hits follows you and keeps to the rope's
    // length; a wild one is caught after a tug of war (see Tug). Who holds an animal is stored on
    // its ZDO, and the holding client drives it.
    [HarmonyPatch]
    internal static class Leash
    {
        private const float MinGap = 1.5f;   // never closer than this, whatever the character size says
        /// <summary>
        /// A stable hash so every client reads and writes the same ZDO key.
        /// </summary>
        internal static readonly int Key = StringExtensionMethods.GetStableHashCode("Evremex_leash");
        private static readonly int FollowKey = StringExtensionMethods.GetStableHashCode("Evremex_follow");
        /// <summary>
        /// These reflected members are null if the game lacks them; the calls below test most of
        /// them before use.
        /// </summary>
        private static readonly FieldInfo TameAI    = AccessTools.Field(typeof(Tameable), "m_monsterAI");
        private static readonly FieldInfo TameChar  = AccessTools.Field(typeof(Tameable), "m_character");
        private static readonly FieldInfo TameView  = AccessTools.Field(typeof(Tameable), "m_nview");
        private static readonly FieldInfo AIView    = AccessTools.Field(typeof(BaseAI), "m_nview");
        private static readonly FieldInfo AIChar    = AccessTools.Field(typeof(BaseAI), "m_character");
        private static readonly FieldInfo CharBody  = AccessTools.Field(typeof(Character), "m_body");
        private static readonly FieldInfo TargetCreature = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly FieldInfo SemanChar = AccessTools.Field(typeof(SEMan), "m_character");
        private static readonly MethodInfo SetAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        /// <summary>
        /// The overload is picked by its parameter types (float, Vector3, float, bool).
        /// </summary>
        private static readonly MethodInfo MoveToM  = AccessTools.Method(typeof(BaseAI), "MoveTo", new System.Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

        private static float _nextCheck;
        private static float _nextStrain;
        private static readonly List<Character> _mine = new List<Character>();
        // Who was lassoed, oldest first.
        private static readonly List<ZDOID> _order = new List<ZDOID>();
        /// <summary>
        /// Each animal's grace end time; Update prunes expired and destroyed entries.
        /// </summary>
        private static readonly Dictionary<Character, float> _grace = new Dictionary<Character, float>();

        // For a few seconds the rope doesn't slip off this animal, however far away it is.
        internal static void Grace(Character c) { if (c != null) _grace[c] = Time.time + 6f; }
        private static bool InGrace(Character c) => _grace.TryGetValue(c, out var t) && Time.time < t;

        internal static ZNetView View(Component c) => c != null ? c.GetComponent<ZNetView>() : null;

        internal static long Holder(ZNetView nv)
        {
            // 0 means nobody holds it; a missing or invalid view also reads as 0.
            if (nv == null || !nv.IsValid()) return 0;
            return nv.GetZDO().GetLong(Key, 0L);
        }

        internal static Player FindPlayer(long id)
        {
            // 0 is the "not held" value, so it never matches a player.
            if (id == 0L) return null;
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p;
            return null;
        }

        // What the lasso holds: a drake once tamed, anything tameable or with animal AI, the
        // animal faction and the configured extras. NotAnimals is checked before all but the drake.
        internal static bool Eligible(Character c)
        {
            if (c == null || c.IsPlayer() || c.IsBoss() || c.IsDead()) return false;
            if (Drake.Is(c)) return c.IsTamed();
            var prefab = Utils.GetPrefabName(c.gameObject);
            // An animal named in NotAnimals is refused even if it is tameable or has animal AI.
            if (InList(Plugin.NotAnimals.Value, prefab)) return false;
            if (c.GetComponent<Tameable>() != null || c.GetComponent<AnimalAI>() != null) return true;
            if (c.m_faction == Character.Faction.AnimalsVeg) return true;
            return InList(Plugin.ExtraAnimals.Value, prefab);
        }

        private static bool InList(string list, string prefab)
        {
            if (string.IsNullOrEmpty(list)) return false;
            foreach (var item in list.Split(','))
                if (string.Equals(item.Trim(), prefab, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal static bool Noticed(Character c)
        {
            var ai = c.GetComponent<BaseAI>();
            // An alerted animal counts as not having noticed you while a trap holds it, just after
            // it is freed, or while it is harpooned.
            return ai != null && ai.IsAlerted() && !Trap.HeldOrJustFreed(c) && !Sea.Harpooned(c);
        }

        internal static bool IsMine(Character c)
        {
            var p = Player.m_localPlayer;
            return p != null && c != null && Holder(View(c)) == p.GetPlayerID();
        }

        internal static int CountMine(long me)
        {
            var n = 0;
            foreach (var c in Character.GetAllCharacters())
                if (c != null && !c.IsPlayer() && Holder(View(c)) == me) n++;
            return n;
        }

        internal static void Calm(BaseAI ai)
        {
            if (ai == null) return;
            if (ai.IsAlerted() && SetAlerted != null) SetAlerted.Invoke(ai, new object[] { false });
            if (ai is MonsterAI monster && TargetCreature != null) TargetCreature.SetValue(monster, null);
        }

        // How close it walks: the rope length, or the body itself if that's bigger, so nothing clips you.
        internal static float Keep(Character c)
        {
            // With a rope length of 3 and a radius of 2, it keeps max(3, 1.5 + 2) = 3.5, so Slack
            // is 0.5.
            return c != null ? Mathf.Max(Plugin.RopeLength.Value, MinGap + c.GetRadius()) : Plugin.RopeLength.Value;
        }

        // How much further than the rope a big body keeps off; the slow and break distances grow by it.
        internal static float Slack(Character c) { return Keep(c) - Plugin.RopeLength.Value; }

        internal static void MoveTo(BaseAI ai, float dt, Vector3 point, bool run)
        {
            if (MoveToM != null) MoveToM.Invoke(ai, new object[] { dt, point, 0f, run });
        }

        internal static Rigidbody Body(Character c)
        {
            return c != null && CharBody != null ? CharBody.GetValue(c) as Rigidbody : null;
        }

        private static void Say(Player p, string msg)
        {
            if (p != null) p.Message(MessageHud.MessageType.Center, msg);
        }

        // The lasso's loop hit a creature: a tamed animal joins the rope, a wild one that hasn't
        // noticed you starts a tug of war (see Tug), anything else is no catch.
        internal static void OnHit(Character c, Player p)
        {
            var nv = View(c);
            if (nv == null || !nv.IsValid()) return;
            var name = c.GetHoverName();
            var me = p.GetPlayerID();
            var holder = Holder(nv);
            // The checks run in this order, so an animal already on your rope gets that message
            // even if it has become ineligible.
            if (holder == me)
            {
                Say(p, name + " is already on your lasso. Right-click to let go.");
                return;
            }
            // A holder who can't be found, or is 40 m or more away, doesn't stop another player's
            // catch.
            if (holder != 0)
            {
                var other = FindPlayer(holder);
                if (other != null && Vector3.Distance(other.transform.position, c.transform.position) < 40f)
                {
                    Say(p, name + " is on " + other.GetPlayerName() + "'s lasso.");
                    return;
                }
            }
            if (!Eligible(c))
            {
                Plugin.Debug("[leash] not an animal: " + Utils.GetPrefabName(c.gameObject)
                    + " (faction " + c.m_faction + ", " + c.GetType().Name + ")");
                Say(p, "The lasso won't hold " + name + ".");
                return;
            }
            // Counts every character whose ZDO names you, including ones still in a tug of war.
            if (CountMine(me) >= Plugin.MaxLeashed.Value)
            {
                Say(p, "You can't hold more than " + Plugin.MaxLeashed.Value + " animals at once.");
                return;
            }
            if (c.IsTamed())
            {
                CatchTamed(c, p);
                Say(p, name + " is on your lasso.");
                return;
            }
            if (!Plugin.CatchWild.Value)
            {
                Say(p, "The lasso only holds tamed animals.");
                return;
            }
            var tier = Tiers.Animal(c);
            var have = Lasso.Set.Equipped(p);
            if (have < tier)
            {
                // A held tier below 1 is shown with the first tier's name.
                Say(p, "Your " + Tiers.Line[Mathf.Max(1, have)] + " Lasso is too weak for " + name
                    + ": you need " + Tiers.Need("Lasso", tier) + ".");
                Plugin.Debug("[leash] " + name + " is tier " + tier + ", lasso tier " + have);
                return;
            }
            if (Noticed(c))
            {
                Say(p, name + " saw you coming and shook the rope off.");
                Plugin.Debug("[leash] " + name + " had noticed the player, no catch");
                return;
            }
            Sea.Unharpoon(c);   // a caught animal's rope is the lasso's now
            Tug.Start(c, p);
        }

        // What's on your lasso right now.
        internal static List<Character> Mine() { return new List<Character>(_mine); }

        // A tamed animal goes straight onto the rope and follows you.
        internal static void CatchTamed(Character c, Player p)
        {
            var nv = View(c);
            // The ZDO is written right after, so this client takes ownership first.
            nv.ClaimOwnership();
            var z = nv.GetZDO();
            z.Set(Key, p.GetPlayerID());
            Orders.DropStay(c, "caught with the lasso");
            Caught(c);
            Follow(c, p);
            Plugin.Debug("[leash] lassoed tamed " + c.GetHoverName() + " (" + c.name + ")");
        }

        // Keep the lasso in the order of what's on it, oldest first.
        internal static void Caught(Character c)
        {
            var id = c.GetZDOID();
            // Removing first moves a recaught animal to the end instead of listing it twice.
            _order.Remove(id);
            _order.Add(id);
        }

        // Lets one animal off the rope: the one aimed at if it's yours, otherwise the one caught last.
        internal static Character LetGoOne(Player p, Character aimed)
        {
            Character pick = null;
            if (aimed != null && IsMine(aimed)) pick = aimed;
            // Otherwise the newest caught that is still on this player's rope.
            for (var i = _order.Count - 1; pick == null && i >= 0; i--)
            {
                var id = _order[i];
                var mine = _mine.Find(m => m != null && m.GetZDOID() == id);
                if (mine != null) pick = mine;
            }
            // Used when none of the order list is still on the rope.
            if (pick == null && _mine.Count > 0) pick = _mine[_mine.Count - 1];
            if (pick == null) return null;
            Release(pick, true);
            Say(p, "You let go of " + pick.GetHoverName() + ".");
            return pick;
        }

        internal static void Follow(Character c, Player p)
        {
            var nv = View(c);
            var ai = c.GetComponent<MonsterAI>();
            if (ai != null) { ai.ResetPatrolPoint(); ai.SetFollowTarget(p.gameObject); }
            // Update compares this name with the player's, so the stored name decides who it
            // follows.
            nv.GetZDO().Set(ZDOVars.s_follow, p.GetPlayerName());
            // Marks that the lasso started the follow, so Release undoes only a follow it set.
            nv.GetZDO().Set(FollowKey, 1);
        }

        internal static void Release(Character c, bool calm = false)
        {
            var nv = View(c);
            if (nv == null || !nv.IsValid()) return;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            var z = nv.GetZDO();
            z.Set(Key, 0L);
            if (z.GetInt(FollowKey, 0) == 1)
            {
                z.Set(FollowKey, 0);
                var ai = c.GetComponent<MonsterAI>();
                if (ai != null) { ai.SetFollowTarget(null); ai.SetPatrolPoint(); }
                z.Set(ZDOVars.s_follow, "");
            }
            // A tamed one stays where it was let go: that becomes its patrol point and its home.
            if (c.IsTamed())
            {
                var tameAi = c.GetComponent<BaseAI>();
                if (tameAi != null) tameAi.SetPatrolPoint();
                Home.Set(c, c.transform.position);   // the lasso's walk ends where he was left
            }
            // A wild animal let go without calming is alerted and runs off; a tamed one never is.
            if (!calm && !c.IsTamed())
            {
                var ai = c.GetComponent<BaseAI>();
                if (ai != null) ai.Alert();
            }
            // Clears the local lists now, so nothing waits for the next Update pass.
            Tug.Forget(c);
            _mine.Remove(c);
            _order.Remove(c.GetZDOID());
            Plugin.Debug("[leash] rope off " + c.GetHoverName() + (calm ? "" : " (it runs off)"));
        }

        // Four times a second: finds the animals on your rope, lets go of those pulled too far,
        // makes tamed ones follow you and takes ownership of the ones nearby.
        internal static void Update()
        {
            var p = Player.m_localPlayer;
            if (p == null) { _mine.Clear(); return; }
            if (Time.time < _nextCheck) return;
            // Runs at most every 0.25 s.
            _nextCheck = Time.time + 0.25f;
            var id = p.GetPlayerID();
            var name = p.GetPlayerName();
            // Rebuilt from scratch each pass, so it holds only living animals whose ZDO names this
            // player.
            _mine.Clear();
            if (_grace.Count > 0)
            {
                var done = new List<Character>();
                foreach (var kv in _grace)
                    if (kv.Key == null || Time.time > kv.Value) done.Add(kv.Key);
                foreach (var k in done) _grace.Remove(k);
            }
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer()) continue;
                var nv = View(c);
                if (Holder(nv) != id || c.IsDead()) continue;
                var z = nv.GetZDO();
                var dist = Vector3.Distance(c.transform.position, p.transform.position);
                // No slip during a tug, a grace period or Portal.Quiet(). The break distance grows
                // by Slack: 12 plus 0.5 gives 12.5.
                if (!Tug.Is(c) && !InGrace(c) && !Portal.Quiet() && dist > Plugin.BreakDistance.Value + Slack(c))
                {
                    // Pulled too far: the rope slips off; a wild one runs off.
                    Release(c, c.IsTamed());
                    Effects.Shake(2f);
                    Say(p, "The rope slipped off " + c.GetHoverName() + ".");
                    continue;
                }
                if (c.IsTamed())
                {
                    // lassoed tamed: make it follow you.
                    if (z.GetInt(FollowKey, 0) == 0 && c.GetComponent<Tameable>() != null)
                    {
                        if (!nv.IsOwner()) nv.ClaimOwnership();   // directing an animal someone else carries
                        Follow(c, p);
                        Say(p, c.GetHoverName() + " is tamed and follows you.");
                    }
                    else if (z.GetString(ZDOVars.s_follow, "") != name)
                    {
                        // Otherwise a follow name other than this player's ends the hold.
                        Release(c, true);
                        continue;
                    }
                }
                // the holder carries the walk once it's near
                if (!nv.IsOwner() && dist < 60f)
                {
                    nv.ClaimOwnership();
                    Plugin.Debug("[leash] took over " + c.GetHoverName() + " to lead it");
                }
                _mine.Add(c);
            }
        }

        // The rope went tight: running away from an animal behind you slows you, the more the
        // further past the slow distance it is and the more directly you run away from it.
        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
        [HarmonyPostfix]
        private static void Taut(SEMan __instance, ref float speed, Vector3 dir)
        {
            if (!Plugin.Enabled.Value || _mine.Count == 0 || SemanChar == null) return;
            var p = Player.m_localPlayer;
            // Only the local player's own speed is changed.
            if (p == null || SemanChar.GetValue(__instance) as Character != p) return;
            var start = Plugin.SlowDistance.Value;
            // full stays at least 0.1 past start, so (to - from) is never zero.
            var full = Mathf.Max(start + 0.1f, Plugin.BreakDistance.Value);
            var move = new Vector3(dir.x, 0f, dir.z);
            if (move.sqrMagnitude < 0.0001f) return;   // turning in place moves nobody, so nothing drags
            move.Normalize();
            var mult = 1f;
            foreach (var animal in _mine)
            {
                if (animal == null || Tug.Is(animal)) continue;
                var slack = Slack(animal);   // a big deer pulls from further off than a hen
                var from = start + slack;
                var to = full + slack;
                var toAnimal = p.transform.position - animal.transform.position;
                toAnimal.y = 0f;
                var dist = toAnimal.magnitude;
                // Within its slow distance an animal doesn't drag.
                if (dist <= from) continue;
                // Cosine between your movement and the direction from the animal to you; positive
                // only when you move away from it.
                var behind = Vector3.Dot(move, toAnimal / dist);
                if (behind <= 0f) continue;
                // How taut the rope is (square root, so it bites early), eased by how directly
                // you pull away.
                var f = Mathf.Sqrt(Mathf.Clamp01((dist - from) / (to - from)));
                // The tightest rope wins; multipliers from several animals are not multiplied
                // together.
                mult = Mathf.Min(mult, Mathf.Lerp(1f, Mathf.Lerp(1f, Plugin.SlowestSpeed.Value, f), behind));
            }
            speed *= mult;
            // A strain shake at most every 0.6 s when the speed drops below 45%.
            if (mult < 0.45f && Time.time > _nextStrain)
            {
                _nextStrain = Time.time + 0.6f;
                Effects.Shake(0.35f);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static bool MonsterUpdate(MonsterAI __instance, float dt, ref bool __result) { return Drive(__instance, dt, ref __result); }

        [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
        [HarmonyPrefix]
        private static bool AnimalUpdate(AnimalAI __instance, float dt, ref bool __result) { return Drive(__instance, dt, ref __result); }

        /// <summary>
        /// Returning false skips the game's UpdateAI, with result as its return value; true leaves
        /// the animal to its own AI.
        /// </summary>
        private static bool Drive(BaseAI ai, float dt, ref bool result)
        {
            if (!Plugin.Enabled.Value) return true;
            var p = Player.m_localPlayer;
            if (p == null) return true;
            var nv = (ZNetView)AIView.GetValue(ai);
            if (Holder(nv) != p.GetPlayerID()) return true;
            var c = AIChar.GetValue(ai) as Character;
            if (c == null || c.IsDead()) return true;
            // A lassoed animal set to defend is left to its own AI.
            if (!Tug.Is(c) && Defend.Active(ai, c)) return true;
            result = true;
            // Calmed on every tick, so a held animal never stays alerted or keeps a target.
            Calm(ai);
            if (Tug.Is(c))
            {
                Tug.Drive(ai, c, p, dt);
                return false;
            }
            var to = c.transform.position - p.transform.position;
            to.y = 0f;
            var dist = to.magnitude;
            var keep = Keep(c);
            var pos = p.transform.position;
            // With keep 3.5: under 2.7 it steps out to 3.8, from 2.7 to 3.5 it stands, and beyond
            // that it walks. The 0.01 floor avoids dividing by zero.
            if (dist < keep - 0.8f && dist > 0.01f)
            {
                // Crowded: step out to the rim of its circle. Sideways, never through the
                // player, or the two of you just swap places on every frame.
                MoveTo(ai, dt, pos + to / dist * (keep + 0.3f), false);
                Squeeze.Forget(c);
            }
            else if (dist < keep)
            {
                ai.StopMoving();
                Squeeze.Forget(c);
            }
            else
            {
                // Further off than the rope: it walks after you, and runs once it's past the run distance.
                var run = dist > Plugin.RunDistance.Value + Slack(c);
                MoveTo(ai, dt, pos, run);
                Squeeze.Check(ai, c, p.transform, keep + 1f, run);
            }
            return false;
        }

        // No interacting while a tug of war is on.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "Interact")]
        private static bool Interact(Player __instance)
        {
            // Only the local player is blocked, and only while a tug is on.
            return !Plugin.Enabled.Value || __instance != Player.m_localPlayer || !Tug.Active;
        }

        // A tamed animal's hover text gets the pairing, lasso, tie, mount, favorite and trap lines.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static void TameHover(Tameable __instance, ref string __result)
        {
            var who = TameChar != null ? TameChar.GetValue(__instance) as Character : null;
            __result = Mount.WithoutGameKeys(who, __result);
            // Where Tie can take the animal, the pet prompt goes.
            if (Plugin.Enabled.Value && Tie.CanTake(Player.m_localPlayer, who))
            {
                string pet = Localization.instance.Localize("$hud_pet");
                // Drops lines with the key bracket followed by the localized pet text, so this
                // only matches that prompt layout.
                __result = string.Join("\n", System.Array.FindAll(__result.Split('\n'), l => !l.Contains("] " + pet)));
            }
            __result += Pairing.HoverLine(who) + HoverLine(who) + Tie.HoverLine(who) + Mount.HoverLine(who) + Favorite.HoverLine(who) + TrapLine(who);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetHoverText")]
        private static void CharHover(Character __instance, ref string __result)
        {
            // Creatures with a Tameable get these lines from TameHover instead.
            if (__instance.GetComponent<Tameable>() != null) return;
            if (Plugin.Enabled.Value && __instance.IsTamed() && Halter.Wears(__instance))
                __result += "\n<color=#d8b080>Tamed</color> (wears a halter)" + Rename.HoverLine(__instance);
            __result += Pairing.HoverLine(__instance)
                + HoverLine(__instance) + Tie.HoverLine(__instance) + Mount.HoverLine(__instance) + Favorite.HoverLine(__instance) + TrapLine(__instance);
        }

        // Caught in a trap: said in the hover text.
        private static string TrapLine(Character c)
        {
            if (!Plugin.Enabled.Value || c == null || !Trap.IsHeld(c)) return "";
            return "\n<color=#ff9060>Caught in a trap</color>";
        }

        private static string HoverLine(Character c)
        {
            var p = Player.m_localPlayer;
            if (!Plugin.Enabled.Value || p == null || c == null) return "";
            var h = Holder(View(c));
            if (h == 0) return "";
            // A wild one on your rope, once the tug is over, needs a halter to be tamed.
            if (h == p.GetPlayerID() && Halter.NeedsHalter(c) && !Tug.Is(c))
                return "\n<color=#d8b080>On your lasso</color>\nPut a <color=yellow>Halter</color> on it to tame it";
            if (h == p.GetPlayerID()) return "\n<color=#d8b080>On your lasso</color> (right-click with the lasso to let go)";
            var other = FindPlayer(h);
            // A holder who isn't found among the players is shown as "someone's".
            return "\n<color=#d8b080>On " + (other != null ? other.GetPlayerName() + "'s" : "someone's") + " lasso</color>";
        }

        // Every creature but players joins the herd; animals also get the rope, mount, trap, feed,
        // bags, breeding and drake parts.
        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void CharacterAwake(Character __instance)
        {
            if (__instance.IsPlayer()) return;
            Herd.Attach(__instance);
            // An untamed drake fails Eligible, so Drake.Is lets it through here; NotAnimals keeps out the rest.
            if (!Drake.Is(__instance) && (InList(Plugin.NotAnimals.Value, Utils.GetPrefabName(__instance.gameObject))
                || __instance.GetComponent<Tameable>() == null && __instance.GetComponent<AnimalAI>() == null
                && !Eligible(__instance))) return;
            // Guarded so a component already on the object isn't added twice.
            if (__instance.GetComponent<Rope>() == null) __instance.gameObject.AddComponent<Rope>();
            if (__instance.GetComponent<Mount>() == null) __instance.gameObject.AddComponent<Mount>();
            Trap.RegisterOn(__instance);
            Feed.RegisterOn(__instance);
            Bags.Attach(__instance);
            Breed.Attach(__instance);
            Drake.Attach(__instance);
        }
    }
}
