/*
 * Runs a ridden creature's ranged attack: it picks a projectile for each element from the game's
 * prefab and item databases, fires it when the rider presses attack, and caps the damage each
 * attack may deal per target. Shoot checks the gates, takes the aim, and may first lift off, with
 * Tick calling Shoot again a second later; it then starts a weapon swing or launches at once. The
 * AtTheMoment prefix launches at the swing's projectile moment, and Tick adds a late launch, burst
 * shots and the closing of the attack window. Launch opens the damage budget that the Budget and
 * BurnCap patches then enforce. The fields _pending, _launched, _burstLeft, _nextShot and _queuedC
 * carry this state between calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Evremex
{
    internal static partial class Drake
    {
        /// <summary>Remove any leftover flight bar (it's no longer drawn).</summary>
        internal static void UpdateBar()
        {
            // Destroys the cloned bar and clears the reference, so later checks see no bar; a
            // second call does nothing.
            if (_bar != null)
            {
                UnityEngine.Object.Destroy(_bar);
                _bar = null;
            }
        }

        /// <summary>
        /// Shows the clone only while there is a ridden mount, Is accepts it and the HUD exists;
        /// otherwise it hides any existing clone and returns. The clone is built lazily, and when
        /// MakeBar fails this call gives up, so the next call tries again.
        /// </summary>
        private static void OldUpdateBar()
        {
            Character mount = Mount.RiddenCharacter();
            bool show = mount != null && Is(mount) && Hud.instance != null;
            if (!show)
            {
                if (_bar != null && _bar.activeSelf) _bar.SetActive(false);
                return;
            }
            if (_bar == null && !MakeBar()) return;
            if (!_bar.activeSelf) _bar.SetActive(true);
            // Each fill gets a maximum of 1, so the value is the fraction itself: for example _air
            // 30 with Max 60 gives 0.5, a half-full bar.
            float frac = _air / Max;
            Color tone = _tired
                ? new Color(0.85f, 0.35f, 0.3f)
                : new Color(0.55f, 0.85f, 1f);
            foreach (GuiBar f in _fills)
            {
                if (f == null) continue;
                f.SetMaxValue(1f);
                f.SetValue(frac);
                f.SetColor(tone);
            }
            // Straight down from the food bar.
            RectTransform food2 = Hud.instance.m_staminaBar2Root;
            RectTransform mine = _bar.GetComponent<RectTransform>();
            if (food2 != null && mine != null)
            {
                // Set on every call, so the clone follows the source root's anchored position plus
                // a fixed 46-unit y offset in the shared parent's space.
                mine.anchoredPosition = food2.anchoredPosition + new Vector2(0f, 46f);
            }
        }

        private static bool MakeBar()
        {
            // MakeBar returns false without a source root, leaving _bar null so OldUpdateBar
            // retries on a later call.
            RectTransform food = Hud.instance.m_staminaBar2Root;
            if (food == null) return false;
            // The clone goes under the same parent, and worldPositionStays false keeps its local
            // layout equal to the source's.
            _bar = UnityEngine.Object.Instantiate(food.gameObject, food.parent, false);
            _bar.name = "Evremex_DrakeFlight";
            // Instantiate brings the food bar's live animation with it;
            // the clone stays static.
            foreach (Animator anim in _bar.GetComponentsInChildren<Animator>(true))
                UnityEngine.Object.Destroy(anim);
            // Copied food-bar labels are hidden.
            foreach (TMP_Text t in _bar.GetComponentsInChildren<TMP_Text>(true))
                t.gameObject.SetActive(false);
            // Inactive children are included (true) throughout, so hidden parts of the source are
            // reset as well.
            foreach (CanvasGroup cg in _bar.GetComponentsInChildren<CanvasGroup>(true))
                cg.alpha = 1f; // the food bar may have been mid-fade
            // Every child but the labels is shown.
            foreach (Transform c in _bar.GetComponentsInChildren<Transform>(true))
            {
                if (c.GetComponent<TMP_Text>() == null) c.gameObject.SetActive(true);
            }
            // Every picture turns opaque and enabled; the text stays hidden.
            foreach (Graphic g in _bar.GetComponentsInChildren<Graphic>(true))
            {
                if (g is TMP_Text) continue;
                Color gc = g.color; gc.a = 1f; g.color = gc;
                g.enabled = true;
            }
            // Every GuiBar in the clone, active or not, is kept; OldUpdateBar writes the fraction
            // and colour into each.
            _fills = _bar.GetComponentsInChildren<GuiBar>(true);
            // The fills take the width of the food bar's own fill.
            GuiBar firstFill = food.GetComponentInChildren<GuiBar>(true);
            // Private GuiBar fields are read through reflection; if either is missing, the fills
            // keep the widths they were cloned with.
            FieldInfo atBar = AccessTools.Field(typeof(GuiBar), "m_bar");
            FieldInfo atWidth = AccessTools.Field(typeof(GuiBar), "m_width");
            float want = firstFill != null && atWidth != null
                ? (float)atWidth.GetValue(firstFill) : 0f;
            // The check for more than 1 also covers the 0 fallback used when no source fill or
            // width field was found.
            if (want > 1f && atBar != null)
            {
                foreach (GuiBar f in _fills)
                {
                    RectTransform r = f != null
                        ? atBar.GetValue(f) as RectTransform : null;
                    if (r == null) continue;
                    Vector2 d = r.sizeDelta; d.x = want; r.sizeDelta = d;
                    // Both the rect's width and the stored m_width are set, so GuiBar's own sizing
                    // keeps the new width.
                    atWidth.SetValue(f, want);
                }
            }
            Plugin.Debug("[drake] flight bar made ("
                + _fills.Length + " fills)");
            return true;
        }


        /// <summary>Quieter tamed roars.</summary>
        [HarmonyPatch(typeof(BaseAI), "DoIdleSound")]
        [HarmonyPrefix]
        private static bool QuietRoar(BaseAI __instance)
        {
            // A Harmony prefix that returns false skips the original DoIdleSound. For tamed
            // creatures that Is accepts, only about a quarter of idle sounds play; every other
            // creature is left alone.
            Character c = Fast.AIChar(__instance);
            if (c == null || !c.IsTamed() || !Is(c)) return true;
            return UnityEngine.Random.value < 0.25f;
        }

        // Bursts: length in seconds + seconds between shots.
        private static float BurstSeconds(int el)
        { return el == Fire ? 1.5f : el == Frost ? 1f : PoisonReach; }
        /// <summary>
        /// Burst timing example: Fire lasts 1.5 s with a shot every 0.25 s, so Launch queues
        /// RoundToInt(6) = 6 extra shots after the first.
        /// </summary>
        private static float BurstEvery(int el)
        { return el == Fire ? 0.25f : 0.16f; }
        /// <summary>
        /// Only Fire and Poison repeat shots in Launch, and they also get the longer damage window
        /// in NewAttack.
        /// </summary>
        private static bool IsStream(int el) { return el == Fire || el == Poison; }

        /// <summary>Sources per element, best first.</summary>
        private static string[] SourcesOf(int el)
        {
            // The prefix picks the lookup: "creature:" reads a creature's carried items, "item:"
            // matches ObjectDB items, and "projectile:" takes a scene prefab directly; a name
            // wrapped in * matches by substring. ShotOf tries the sources in this order and keeps
            // the first that yields a shot. Frost and any unlisted element use the BabyPrefab
            // creature.
            switch (el)
            {
                case Earth: return new[] { "creature:Troll" }; // rock throw
                case Fire: return new[] { // flame + lingering end-cast fireball
                    "item:StaffFireball",
                    "projectile:GoblinShaman_projectile_fireball",
                    "projectile:Imp_fireball_projectile",
                    "creature:Fenring_Cultist" };
                case Poison: return new[] {
                    "creature:Greydwarf_Shaman", "projectile:*poison*",
                    "projectile:*acid*", "projectile:*spit*" };
                case Lightning: return new[] { // bolt
                    "creature:Eikthyr", "item:StaffLightning",
                    "item:*lightning*" };
                default: return new[] { "creature:" + BabyPrefab };
            }
        }

        /// <summary>The element's shot, falling back to the baby's. Only
        /// CACHED once the game's databases exist: at title, before ObjectDB,
        /// everything is null, and that dud must not stick for the
        /// session.</summary>
        private static Shot ShotOf(int el)
        {
            Shot s;
            // The cache may hold null once the databases exist, so an element with no attack is
            // not searched again.
            if (Shots.TryGetValue(el, out s)) return s;
            s = null;
            foreach (string source in SourcesOf(el))
            {
                s = Find(source, el);
                if (s != null) break;
            }
            // Any element other than Frost falls back to Frost's shot. The recursion ends because
            // Frost never calls itself.
            if (s == null && el != Frost) s = ShotOf(Frost); // last resort: baby
            // Before both databases exist the result, often null, is returned but not stored, so a
            // later call searches again.
            if (ZNetScene.instance != null && ObjectDB.instance != null)
                Shots[el] = s;
            Plugin.Debug("[drake] " + ElementName(el) + " attack: "
                + (s != null ? s.From + " ("
                   + (s.AtTarget ? "at target " : "")
                   + s.Prefab.name + ")" : "none found"));
            return s;
        }

        /// <summary>The item list behind an attack source: a creature's
        /// whole roster (weapon sets included), or matching items from
        /// ObjectDB. Items by EXACT prefab name, or when the source is
        /// wrapped in * by a CONTAINED name.</summary>
        private static List<GameObject> ItemsOf(string src)
        {
            var items = new List<GameObject>();
            // Substring(9) strips "creature:"; a prefab without a Humanoid gives an empty list,
            // and Find then returns null.
            if (src.StartsWith("creature:"))
            {
                GameObject prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(src.Substring(9)) : null;
                Humanoid h = prefab != null ? prefab.GetComponent<Humanoid>() : null;
                if (h == null) return items;
                if (h.m_defaultItems != null)
                    items.AddRange(h.m_defaultItems);
                if (h.m_randomWeapon != null)
                    items.AddRange(h.m_randomWeapon);
                if (h.m_randomSets != null)
                {
                    foreach (Humanoid.ItemSet set in h.m_randomSets)
                    {
                        if (set != null && set.m_items != null)
                            items.AddRange(set.m_items);
                    }
                }
            }
            else if (src.StartsWith("item:") && ObjectDB.instance != null)
            {
                // Substring(5) strips "item:". For example "item:*lightning*" gives sub
                // "lightning" and matches every item whose lower-cased name contains it, while
                // "item:StaffLightning" must equal "stafflightning" exactly.
                string want = src.Substring(5).ToLowerInvariant();
                bool contains = want.StartsWith("*") && want.EndsWith("*");
                string sub = want.Trim('*');
                foreach (GameObject o in ObjectDB.instance.m_items)
                {
                    if (o != null && (contains
                        ? o.name.ToLowerInvariant().Contains(sub)
                        : o.name.ToLowerInvariant() == want))
                        items.Add(o);
                }
            }
            return items;
        }

        private static Shot Find(string src, int el)
        {
            // Substring(11) strips "projectile:"; a name with * goes through Wild, any other name
            // through an exact prefab lookup.
            if (src.StartsWith("projectile:"))
            {
                // A bare projectile by prefab: no item backs it, so it
                // borrows the baby's item and attack.
                string name = src.Substring(11);
                GameObject p = name.Contains("*")
                    ? Wild(name) : Prefab(name);
                // The prefab has no item of its own, so it borrows the Frost shot's item and
                // attack; Frost itself never takes this branch, which keeps the recursion finite.
                Shot baby = el != Frost ? ShotOf(Frost) : null;
                // Returns null when there is no prefab, the prefab has no IProjectile, or there is
                // no Frost shot to borrow from.
                if (p == null || p.GetComponent<IProjectile>() == null
                    || baby == null) return null;
                return new Shot { Item = baby.Item, Attack = baby.Attack,
                                  Prefab = p, From = p.name };
            }
            var items = ItemsOf(src);
            Shot best = null;
            float bestScore = -1f;
            // Each item's primary and secondary attacks are scored. The projectile comes from
            // m_attackProjectile, or else from m_spawnOnTrigger, which marks the shot AtTarget.
            foreach (GameObject o in items)
            {
                ItemDrop it = o != null ? o.GetComponent<ItemDrop>() : null;
                if (it == null) continue;
                ItemDrop.ItemData.SharedData s = it.m_itemData.m_shared;
                foreach (Attack at in new[] { s.m_attack, s.m_secondaryAttack })
                {
                    if (at == null) continue;
                    // A weapon's shot may be on the projectile line or on the
                    // end-cast (m_spawnOnTrigger).
                    GameObject proj = at.m_attackProjectile;
                    bool atTarget = false;
                    if (proj == null || proj.GetComponent<IProjectile>() == null)
                    {
                        proj = at.m_spawnOnTrigger;
                        atTarget = true;
                        if (proj == null || proj.GetComponent<IProjectile>() == null)
                            continue;
                    }
                    // The score is the item's total damage, plus 10000 when the element's keyword
                    // is in the item or projectile name. For example, a lightning-named staff with
                    // 40 damage scores 10040 and beats a 90-damage club. Because the comparison is
                    // strictly greater, the first of equal scores wins, so the primary attack
                    // beats an equal secondary.
                    float score = s.m_damages.GetTotalDamage();
                    string blob = (it.name + " " + proj.name).ToLowerInvariant();
                    // Lightning prefers bolts/thunder over a heavy stick.
                    if (el == Lightning && (blob.Contains("lightning")
                        || blob.Contains("antler") || blob.Contains("thunder")))
                        score += 10000f;
                    // Fire prefers flame over a heavy stick.
                    if (el == Fire && blob.Contains("fire")) score += 10000f;
                    // Poison prefers poison over a heavy stick.
                    if (el == Poison && blob.Contains("poison")) score += 10000f;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = new Shot { Item = it.m_itemData, Attack = at,
                                          Prefab = proj, AtTarget = atTarget,
                                          From = o.name };
                    }
                    }
                }
            return best;
        }

        /// <summary>The projectile named by a *...* pattern, or null if
        /// nothing matches. Items, bombs, bottles and potions are skipped;
        /// a name holding "projectile" wins.</summary>
        private static GameObject Wild(string pattern)
        {
            // Only prefabs with an IProjectile and no ItemDrop whose lower-cased name contains the
            // pattern count. Each one is logged, even those then skipped as containers.
            if (ZNetScene.instance == null) return null;
            string sub = pattern.Trim('*').ToLowerInvariant();
            var all = new List<string>();
            GameObject best = null;
            foreach (GameObject o in ZNetScene.instance.m_prefabs)
            {
                if (o == null || o.GetComponent<IProjectile>() == null
                    || o.GetComponent<ItemDrop>() != null) continue;
                string lower = o.name.ToLowerInvariant();
                if (!lower.Contains(sub)) continue;
                all.Add(o.name);
                if (lower.Contains("bomb") || lower.Contains("bile")
                    || lower.Contains("bottle") || lower.Contains("flask")
                    || lower.Contains("potion") || lower.Contains("mead"))
                    continue;
                // The first usable match is kept unless a later one contains "projectile" and the
                // current one does not; once the best holds "projectile", it stays.
                if (best == null || (lower.Contains("projectile")
                    && !best.name.ToLowerInvariant().Contains("projectile")))
                    best = o;
            }
            Plugin.Debug("[drake] projectiles with '" + sub + "': "
                + string.Join(", ", all.ToArray())
                + " -> " + (best != null ? best.name : "none"));
            return best;
        }

        /// <summary>The lightning strike effect, cached.</summary>
        private static GameObject Strike()
        {
            // The lookup is marked done only once the scene exists, so an early call returns null
            // without caching that result.
            if (_strikeLooked) return _strike;
            if (ZNetScene.instance == null) return null;
            _strikeLooked = true;
            var all = new List<string>();
            GameObject best = null;
            int bestScore = -1;
            foreach (GameObject o in ZNetScene.instance.m_prefabs)
            {
                if (o == null) continue;
                string lower = o.name.ToLowerInvariant();
                if (!lower.Contains("lightning") && !lower.Contains("thunder"))
                    continue;
                if (o.GetComponent<ItemDrop>() != null
                    || o.GetComponent<Character>() != null) continue;
                all.Add(o.name);
                if (o.GetComponent<IProjectile>() == null) continue;
                // Score example: "lightning_aoe" scores 4, and "fx_lightning_strike" scores 2 - 3
                // = -1. Since bestScore starts at -1 and must be beaten, a name scoring -1 or
                // less, such as "fx_lightning" at -3, is never chosen.
                int score = (lower.Contains("aoe") ? 4 : 0)
                    + (lower.Contains("strike") ? 2 : 0)
                    + (lower.StartsWith("fx_") || lower.StartsWith("vfx_") ? -3 : 0);
                if (score > bestScore) { bestScore = score; best = o; }
            }
            _strike = best;
            Plugin.Debug("[drake] lightning prefabs: " + string.Join(", ", all.ToArray())
                + " -> strike effect " + (best != null ? best.name : "none"));
            return _strike;
        }

        /// <summary>Drake pressed attack while mounted: shoot. Only while
        /// aiming; the aim point and the foe under it are taken at the
        /// press.</summary>
        internal static void Shoot(Character c, Player rider)
        {
            // A new shot is refused during cooldown, while an attack window is open, and while
            // burst shots remain.
            if (Time.time < _nextShot || _pending != null
                || _burstLeft > 0) return;
            if (!Aiming)
            {
                Say("Hold the right mouse button to aim, then shoot with the left.");
                return;
            }
            if (OverSea(c) && !SeaCourage.Brave(c))
            { Say("Your drake can't attack over deep water."); return; }
            if (!MayAttack(c))
            { Say("Too high to attack: fly lower."); return; }
            int el0 = ElementOf(c);
            if (ShotOf(el0) == null)
            { Say("Your drake has no attack."); return; }
            // Each gate above reports its reason and stops. The first one a press fails decides
            // the message shown.
            if (!CanSpend(AttackCost()))
            { Say("Your drake is too tired to attack: let it rest near the ground."); return; }
            // Only the first press of the two-stage takeoff takes the aim:
            // the queued second one is already committed.
            if (_queuedC == null)
            {
                // The aim point and the foe are fixed here, and the delayed second press after
                // takeoff reuses them.
                _aimAt = AimPoint(c, rider);
                _aimFoe = FoeFor(c, _aimAt, el0, ShotOf(el0));
                if (_aimFoe != null)
                    Plugin.Debug("[drake] " + ElementName(el0) + " aimed at "
                        + _aimFoe.name);
            }
            // Grounded: lift off on this press, then fire a second later.
            if (_queuedC == null && !c.IsFlying())
            {
                // A grounded drake first lifts off; if the lift is refused, nothing is queued.
                if (!TakeOffToAttack(c))
                { Say("Your drake is too tired to fly up and attack."); return; }
                // Tick calls Shoot again once _queuedAt has passed, with _queuedC set, so that
                // call skips both the re-aim and this takeoff branch.
                _queuedC = c;
                _queuedRider = rider;
                _queuedAt = Time.time + 1f;
                return;
            }
            // Only the firing press pays the attack cost; the grounded first press has returned
            // before this point. The stored charge is moved into _chargeUsed for NewAttack to
            // read.
            Spend(AttackCost());
            _chargeUsed = _shotCharge;
            _shotCharge = 0f;
            // A real weapon swing on the creature; without a usable weapon,
            // or when the swing is refused, the shot launches at once.
            Humanoid h = c as Humanoid;
            ItemDrop.ItemData own = h != null ? OwnMove(h) : null;
            _launched = false;
            _burstLeft = 0;
            _startedAt = Time.time;
            // This long hold keeps new presses out until Tick closes the window and sets the real
            // cooldown.
            _nextShot = Time.time + 30f; // held until the attack resolves
            if (own != null)
            {
                // The swing needs the drake's ownership.
                ZNetView view = Leash.View(c);
                if (view != null && view.IsValid() && !view.IsOwner())
                    view.ClaimOwnership();
                if (h.GetCurrentWeapon() != own) h.EquipItem(own, false);
                _pending = c;
                _pendingRider = rider;
                // A slower swing.
                own.m_shared.m_attack.m_speedFactor = 0.5f;
                // These values are written before each StartAttack, so the speed holds for this
                // swing.
                own.m_shared.m_attack.m_speedFactorRotation = 1f;
                // If the swing is refused, the shot launches straight away below.
                if (h.StartAttack(null, false))
                {
                    // The animation is sped up and _pending stays set. The shot then comes from
                    // AtTheMoment at the projectile moment, or from Tick's late launch.
                    Hurry(c, true);
                    Plugin.Debug("[drake] attack animation " + own.m_shared.m_name
                        + " (" + own.m_shared.m_attack.m_attackAnimation + ")");
                    return;
                }
            }
            // Without a usable weapon, or when the swing is refused, the shot launches now and the
            // real cooldown starts. _pending still stays set so Tick can run bursts and close the
            // window.
            _pending = c;
            _pendingRider = rider;
            Launch(c, rider);
            _nextShot = Time.time + CooldownOf(el0);
        }

        /// <summary>The creature's own weapon with an attack animation; one
        /// with a projectile first.</summary>
        private static ItemDrop.ItemData OwnMove(Humanoid h)
        {
            // The first weapon with an attack animation and a projectile is returned at once;
            // otherwise the first one with an animation is used, or null when there is none.
            ItemDrop.ItemData bare = null;
            foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems())
            {
                if (it != null && it.IsWeapon()
                    && it.m_shared.m_attack != null
                    && !string.IsNullOrEmpty(
                        it.m_shared.m_attack.m_attackAnimation))
                {
                    if (it.m_shared.m_attack.m_attackProjectile != null)
                        return it;
                    if (bare == null) bare = it;
                }
            }
            return bare;
        }

        internal static float CooldownOf(int el)
        {
            // Any element other than Earth, Poison, Fire and Frost uses the lightning setting.
            ConfigEntry<float> entry = el == Earth ? Plugin.EarthCooldown
                : el == Poison ? Plugin.PoisonCooldown
                : el == Fire ? Plugin.FireCooldown
                : el == Frost ? Plugin.FrostCooldown : Plugin.LightningCooldown;
            // The cooldown never drops below 0.2 s; a configured 0 gives 0.2.
            return Mathf.Max(0.2f, entry.Value);
        }


        /// <summary>The moment a projectile attack comes out: the ridden
        /// drake's shot is launched here, a tamed drake off mount may
        /// defend, everything else passes to the game.</summary>
        [HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered")]
        [HarmonyPrefix]
        private static bool AtTheMoment(Attack __instance)
        {
            // When the reflected AttackOwner field is unavailable, h is null and every trigger
            // passes to the game.
            Humanoid h = AttackOwner != null
                ? AttackOwner.GetValue(__instance) as Humanoid : null;
            // A tamed drake that is neither ridden nor pending may defend; when Defend returns
            // true, the game's own projectile is skipped.
            if (h != null && h != _pending
                && h.IsTamed() && h != Mount.RiddenCharacter() && Is(h))
            {
                return !Defend(h, __instance);
            }
            // Only the pending drake's first trigger is replaced. Once _launched is set, later
            // triggers of the same swing reach the game.
            if (_pending == null || _launched) return true;
            if (h != _pending) return true;
            Launch(h, _pendingRider);
            return false;
        }

        internal static void Tick()
        {
            // The registration calls run on every call, before anything that depends on a mount.
            RegisterBeam();
            RegisterSpike();
            Blizzard.Register();
            Character mount = Mount.RiddenCharacter();
            if (mount != null && !Is(mount)) mount = null;
            // SwitchDrake runs whenever the ridden drake changes, including to or from none.
            if (mount != _timerOf) SwitchDrake(mount);
            // Two-stage takeoff: the attack goes off once the lift lands.
            if (_queuedC != null && Time.time >= _queuedAt)
            {
                // _queuedC is cleared before the checks, so a dead, dismounted or grounded drake
                // drops the queued shot. Setting it again around Shoot lets that call skip the
                // re-aim and the takeoff.
                Character q = _queuedC;
                _queuedC = null;
                if (q != null && !q.IsDead() && Mount.RiddenCharacter() == q
                    && q.IsFlying())
                {
                    _queuedC = q;
                    Shoot(q, _queuedRider);
                    _queuedC = null;
                }
            }

            // With no attack window, no burst and no slowed animator, there is nothing to advance.
            if (_pending == null && _burstLeft <= 0 && _slowed == null) return;
            Character c = _pending;
            Player rider = _pendingRider;
            // Attack cancelled (death/dismount): close the window quietly.
            if (c == null || c.IsDead() || Mount.RiddenCharacter() != c)
            {
                Slow(null, false);
                Hurry(null, false);
                _pending = null;
                _burstLeft = 0;
                // After a cancelled attack the element's cooldown applies, or 1.5 s when the
                // character is gone.
                _nextShot = Time.time + (c != null ? CooldownOf(ElementOf(c)) : 1.5f);
                return;
            }
            int el = ElementOf(c);
            // Safety: launch if the swing never fired.
            if (!_launched && Time.time - _startedAt > 1.4f)
                Launch(c, rider);
            // At most one burst shot fires per call, each BurstEvery apart, and Spawn receives
            // false for these follow-up shots.
            if (_burstLeft > 0 && Time.time >= _burstNext)
            {
                _burstNext = Time.time + BurstEvery(el);
                _burstLeft--;
                Spawn(c, rider, ShotOf(el), false);
            }
            Humanoid humanoid = c as Humanoid;
            bool animating = humanoid != null && humanoid.InAttack();
            // The window closes once the shot is out, the burst is spent and no beam runs, and
            // either the attack animation has ended or 8 s have passed. The cooldown then adds
            // back the _saved swing time.
            if (_launched && _burstLeft <= 0 && !BeamActive
                && (!animating || Time.time - _startedAt > 8f))
            {
                // The attack is over: close the window.
                Slow(null, false);
                _pending = null;
                _nextShot = Time.time + CooldownOf(el) + _saved;
                _saved = 0f;
            }
        }

        /// <summary>Slow the attack animation (presentation only).</summary>
        private static void Slow(Character c, bool on)
        {
            if (!on)
            {
                // Turning it off restores the stored speed and clears the slowed animator; with
                // none stored, this does nothing.
                if (_slowed != null) _slowed.speed = _slowedSpeed;
                _slowed = null;
                return;
            }
            Animator a = c != null ? c.GetComponentInChildren<Animator>() : null;
            if (a == null) return;
            _slowed = a;
            _slowedSpeed = a.speed;
            a.speed = _slowedSpeed * 0.5f;
        }

        /// <summary>Open an attack's damage budget.</summary>
        private static void NewAttack(int el)
        {
            // Per-target damage tallies restart with each attack.
            _dealt.Clear();
            _starMult = DamageOf(Mount.RiddenCharacter());
            // Charged earth hits harder; a beam hits slightly harder than a
            // single cast.
            _attackMult = el == Earth ? 1f + _chargeUsed * (Plugin.DrakeEarthChargeMax.Value - 1f)
                : UsesBeam(el) ? 1.1f : 1f;
            // Example of the multiplier above: Earth with _chargeUsed 0.5 and DrakeEarthChargeMax
            // 3 gives 1 + 0.5 × 2 = 2. The window counts streams and beams as BurstSeconds plus 5
            // s, for example Fire 1.5 + 5 = 6.5 s; a single cast gets 5 s.
            _attackUntil = Time.time + ((IsStream(el) || UsesBeam(el))
                ? BurstSeconds(el) : 0f) + 5f;
        }

        // Party membership from another mod, looked up by reflection
        // (always false without it).
        private static bool IsAlly(Character c)
        {
            Player q = c as Player;
            // Anything that is not a player, and the local player, is never an ally.
            if (q == null || q == Player.m_localPlayer) return false;
            // The reflection search runs once per session, and a failed search is cached as null
            // as well.
            if (!_allyLooked)
            {
                _allyLooked = true;
                try
                {
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type t = a.GetType("Warband.Party", false);
                        if (t != null)
                        {
                            _isAlly = t.GetMethod("IsAlly",
                                BindingFlags.Public | BindingFlags.Static
                                | BindingFlags.FlattenHierarchy);
                            break;
                        }
                    }
                }
                catch (Exception) { _isAlly = null; }
            }
            if (_isAlly == null) return false;
            try
            {
                // The other player's ZDOID UserID is passed; any exception, a wrong signature
                // included, counts as not an ally.
                return (bool)_isAlly.Invoke(null,
                    new object[] { q.GetZDOID().UserID });
            }
            catch (Exception) { return false; }
        }


        /// <summary>Caps the ridden drake's damage per attack and target,
        /// and can spare party members.</summary>
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        private static bool Budget(Character __instance, HitData hit)
        {
            // A prefix: returning false drops the hit entirely, while true lets the game apply it,
            // scaled or not.
            if (hit == null || __instance == null) return true;
            if (Plugin.DrakeSpareParty.Value && __instance is Player)
            {
                // The ridden drake never hits a party member.
                Character spared = hit.GetAttacker();
                if (spared != null && (spared == Mount.RiddenCharacter()
                    && Is(spared)) && IsAlly(__instance))
                {
                    return false;
                }
            }
            // Off-mount drake hits pass, but their burn is capped below.
            Character oa = hit.GetAttacker();
            // Hits from a tamed drake that is not ridden pass uncapped, but they stamp the frame
            // and multiplier so BurnCap can limit the burn this hit lights.
            if (oa != null && oa != Mount.RiddenCharacter() && oa.IsTamed()
                && Is(oa))
            {
                _drakeHitFrame = Time.frameCount; // the burn cap below
                _burnMult = DamageOf(oa);
                return true;
            }
            // Hits after the window that NewAttack opened are not budgeted.
            if (Time.time > _attackUntil) return true;
            Character me = Mount.RiddenCharacter();
            if (me == null || hit.GetAttacker() != me || !Is(me)) return true;
            _drakeHitFrame = Time.frameCount; // AddFireDamage below
            _burnMult = _starMult;
            float dmg = hit.GetTotalDamage();
            if (dmg <= 0f) return true;
            float spent;
            _dealt.TryGetValue(__instance, out spent);
            // Example: DrakeAttackDamage 50 with both multipliers at 1 gives a budget of 100 per
            // target; for Fire the lower of that and DrakeFireMax × _starMult is used.
            float budget = Plugin.DrakeAttackDamage.Value * 2f * _attackMult
                * _starMult;
            // Fire: one cap for the whole burst.
            if (ElementOf(me) == Fire)
                budget = Mathf.Min(budget, Plugin.DrakeFireMax.Value * _starMult);
            // Example: with a budget of 100, 70 already spent and a 50-damage hit, left is 30, the
            // hit is scaled by 0.6 and 100 is recorded, so the next hit on that target is dropped.
            // Anything below 0.01 left counts as spent.
            float left = budget - spent;
            if (left <= 0.01f) return false;
            if (dmg > left) hit.m_damage.Modify(left / dmg);
            _dealt[__instance] = spent + Mathf.Min(dmg, left);
            return true;
        }

        /// <summary>Caps the burn a drake hit just lit to the fire budget,
        /// keeping its number of ticks.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "AddFireDamage")]
        private static void BurnCap(Character __instance)
        {
            // Acts only in the same frame as a drake hit that Budget let through, and only when
            // both reflected burning fields exist.
            if (Time.frameCount != _drakeHitFrame || BurnLeft == null
                || BurnPerHit == null) return;
            SEMan se = __instance.GetSEMan();
            SE_Burning b = se != null
                ? se.GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning
                : null;
            if (b == null) return;
            float cap = Plugin.DrakeFireMax.Value * _burnMult;
            float left = (float)BurnLeft.GetValue(b);
            if (left <= cap) return;
            // The number of ticks is kept and the damage is spread over them. For example, a ttl
            // of 5 with an interval of 1 gives 5 ticks, so a cap of 60 becomes 12 per tick; the
            // count is never below 1.
            int hits = Mathf.Max(1, (int)(b.m_ttl / b.m_damageInterval));
            BurnLeft.SetValue(b, cap);
            BurnPerHit.SetValue(b, cap / hits);
            Plugin.Debug("[drake] burning on " + __instance.name + " held at "
                + cap.ToString("0") + " (was " + left.ToString("0") + ")");
        }

        /// <summary>Speeds up the drake's animation while its swing winds
        /// up.</summary>
        private static void Hurry(Character c, bool on)
        {
            if (!on)
            {
                if (_hurried != null) _hurried.speed = _hurriedSpeed;
                _hurried = null;
                return;
            }
            // Each new hurry clears _saved, so Launch measures only this swing.
            _saved = 0f;
            Animator a = c != null ? c.GetComponentInChildren<Animator>() : null;
            if (a == null) return;
            _hurried = a;
            _hurriedSpeed = a.speed;
            // The animator's speed is multiplied by HurryBy, and the old speed is stored so that
            // turning it off restores it.
            a.speed = _hurriedSpeed * HurryBy;
        }

        /// <summary>During a drake's attack window the drake may move.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "CanMove")]
        private static void MovesWhileAttacking(Character __instance,
            ref bool __result)
        {
            // A Harmony postfix that turns a refused move into an allowed one for the pending
            // drake, unless it is staggering.
            if (!__result && _pending != null && __instance == _pending
                && !__instance.IsStaggering())
                __result = true;
        }

        private static void Launch(Character c, Player rider)
        {
            // Win back most of the time the hurried swing saved.
            if (_hurried != null)
            {
                // Example: if the swing fires 1 s after the start, _saved becomes 0.7 s, which
                // Tick later adds to the cooldown.
                _saved = (Time.time - _startedAt) * (1f - 0.3f);
                Hurry(null, false);
            }
            // _launched is set first, so neither AtTheMoment nor Tick's late launch fires again,
            // even when no shot is found below.
            _launched = true;
            NewAttack(ElementOf(c));
            int el = ElementOf(c);
            Shot shot = ShotOf(el);
            if (shot == null) return;
            // Spike elements erupt and beam elements start a beam instead of spawning a
            // projectile; neither one queues a burst.
            if (UsesSpike(el)) { Erupt(c); return; }
            if (UsesBeam(el))
            {
                BeamStart(c, rider);
                _burstEnd = Time.time + 1f;
                return;
            }
            Spawn(c, rider, shot, true);
            if (IsStream(el))
            {
                // For streams the first shot is already out, and the rest come from Tick: Fire
                // queues RoundToInt(1.5 / 0.25) = 6 more.
                _burstLeft = Mathf.RoundToInt(BurstSeconds(el) / BurstEvery(el));
                _burstNext = Time.time + BurstEvery(el);
                _burstEnd = Time.time + BurstSeconds(el);
            }
        }

    }
}
