/*
 * Keeps one chosen mount per player per world, along with a list of other tamed animals held in
 * Beast Totems. Both are stored as pipe-separated records in the player's custom data, under keys
 * that carry the world UID. Update turns the call key into one of three actions, chosen by what
 * the player is looking at: a totem revives or releases the favorite, a tamed rideable animal
 * toggles its favorite status, and anything else calls the favorite over. A call first moves a
 * loaded instance, then a known but unloaded ZDO; failing both, a client asks the server, which
 * moves the ZDO and answers through a second routed RPC. Each call or release stamps a generation
 * tick, so older called copies are destroyed by a periodic sweep and death notices from them are
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // Each player picks ONE favorite mount per world. The call key brings it to
    // the player's side; a Beast Totem stores it (other tamed animals too) and
    // brings it back when it died, for a price.
    //
    // The record goes in the player's custom data, keyed by world, and each copy
    // remembers which call and player it came from, so switching between worlds
    // mixes nothing up.
    [HarmonyPatch]
    internal static class Favorite
    {
        /// <summary>
        /// Handles the call key once per invocation. The RPCs are registered first, so they exist
        /// before any call can send one.
        /// </summary>
        internal static void Update()
        {
            var p = Player.m_localPlayer;
            if (p == null)
                return;
            // Returns at once unless ZRoutedRpc.instance is a different object from the last one
            // registered on, so a new network session gets its handlers again.
            Register();
            Glow.Register();

            // Runs before the key test, so a pending server ask times out even when the player
            // presses nothing.
            CheckAsk(p);
            // The sweep runs at most once every 2 seconds of game time. For example, a sweep at
            // Time.time 10.5 means the next can happen after 12.5.
            if (Time.time > _nextSweep)
            {
                _nextSweep = Time.time + 2f;
                SendOldAway(p);
            }

            // An unbound key (MainKey None) turns the whole feature off here; HoverLine and
            // TotemLine show nothing for the same reason.
            if (Plugin.CallKey.Value.MainKey == KeyCode.None || !Plugin.CallKey.Value.IsDown())
                return;
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            // Any open text field, menu, inventory, map, totem window or popup swallows the key,
            // so typing or browsing never triggers a call.
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() ||
                InventoryGui.IsVisible() || Minimap.IsOpen() || TotemWindow.Open || UnifiedPopup.IsVisible())
                return;
            if (p.IsDead() || p.InCutscene() || p.IsTeleporting())
                return;

            // The totem is checked before the animal, so a hover object inside a totem always goes
            // to Revive, even if a character is also in its parents.
            var hovered = p.GetHoverObject();
            var totem = hovered != null ? hovered.GetComponentInParent<Totem>() : null;
            if (totem != null)
            {
                // Looking at a Beast Totem and pressing the key brings the favorite
                // back when it died, or takes it out when it is stored there.
                Revive(p, totem);
                return;
            }
            var looked = hovered != null ? hovered.GetComponentInParent<Character>() : null;
            // Only a tamed non-player with a Mount component can be toggled. Sea mounts, untamed
            // animals and characters without Mount fall through to Call.
            var mount = looked != null && !looked.IsPlayer() && looked.IsTamed()
                ? looked.GetComponent<Mount>() : null;
            if (mount != null && !Sea.IsSeaMount(looked))
            {
                Toggle(p, looked);
                return;
            }
            Call(p);
        }

        /// <summary>
        /// Distance in metres between an animal and a totem for storing it there, and for
        /// WindowState to report state 2.
        /// </summary>
        const float StoreRange = 25f;

        // A call can't be repeated sooner than this.
        const float Cooldown = 3f;

        /// <summary>
        /// ZDO key for the favorite id, where 0 means none. The original and every copy spawned
        /// from it carry the same value, so CopyOfKey is what tells them apart.
        /// </summary>
        static readonly int IdKey = "Evremex_favId".GetStableHashCode();

        /// <summary>
        /// Broadcast by OnDeath and handled by OnDied on every peer that registered it.
        /// </summary>
        const string RpcDied = "Evremex_FavoriteDied";

        // The saddle tier the animal wore last.
        static readonly int LastSaddleKey = "Evremex_lastSaddle".GetStableHashCode();

        /// <summary>
        /// Number of food items a revive costs when the animal's kind drops no trophy.
        /// </summary>
        const int ReviveFood = 5;

        /// <summary>
        /// Radius around the totem within which chests are searched by PayFood.
        /// </summary>
        const float ChestRange = 30f;

        // How many animals of one kind the totems hold.
        internal const int StableMax = 10;

        /// <summary>
        /// A nonzero CopyOfKey marks an animal spawned by Spawn, holding the id it was made from.
        /// CopyGenKey holds the generation of the call that spawned or last moved it, and CopyByKey
        /// the player who spawned it.
        /// </summary>
        static readonly int CopyOfKey = "Evremex_copyOf".GetStableHashCode();
        static readonly int CopyGenKey = "Evremex_copyGen".GetStableHashCode();
        static readonly int CopyByKey = "Evremex_copyBy".GetStableHashCode();
        static readonly int OurNameKey = "Evremex_name".GetStableHashCode();
        /// <summary>
        /// The claim on an animal: the id and name of the player whose favorite it is. MakeFavorite
        /// refuses an animal claimed by someone else, and ReleaseLock clears the claim.
        /// </summary>
        static readonly int FavOwnerKey = "Evremex_favOwner".GetStableHashCode();
        static readonly int FavOwnerNameKey = "Evremex_favOwnerName".GetStableHashCode();
        /// <summary>
        /// Fraction of health, 0 to 1, written into the ZDO from the hp= part of a record, or set
        /// to 0 on a revive.
        /// </summary>
        internal static readonly int HpShareKey = "Evremex_hpShare".GetStableHashCode();

        /// <summary>
        /// Reflection handles that may come back null. Every use below tests them for null before
        /// reading or invoking.
        /// </summary>
        static readonly FieldInfo LastHitF = AccessTools.Field(typeof(Character), "m_lastHit");
        static readonly MethodInfo CheckAccess = AccessTools.Method(typeof(Container), "CheckAccess");
        static readonly FieldInfo AllZdos = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

        static float _nextSweep;
        /// <summary>
        /// Starts far in the past, so the first call after loading is not blocked by the 3-second
        /// cooldown.
        /// </summary>
        static float _lastCall = -100f;
        /// <summary>
        /// At most one server ask is pending; a newer call from a client replaces it.
        /// </summary>
        static Ask _ask;
        /// <summary>
        /// The RPC instance the handlers were registered on, compared by reference in Register.
        /// </summary>
        static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Builds a per-world custom data key. For example, "favorite" in a world with UID 42 gives
        /// "Evremex_favorite_42". Without ZNet the UID part is 0.
        /// </summary>
        static string WorldKey(string what)
        {
            var world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            return "Evremex_" + what + "_" + world;
        }

        /// <summary>
        /// Parses the record afresh on every call, so the returned Template is a new object: any
        /// change to it counts only after it is saved back into m_customData.
        /// </summary>
        static Template Get(Player p)
        {
            string v;
            if (p == null || !p.m_customData.TryGetValue(WorldKey("favorite"), out v))
                return null;
            return Template.Load(v);
        }

        internal static bool Has(Player p)
        {
            return Get(p) != null;
        }

        /// <summary>
        /// Returns 0 when no generation was saved or the text does not parse as a long.
        /// </summary>
        static long Gen(Player p)
        {
            string v;
            long gen;
            if (p == null || !p.m_customData.TryGetValue(WorldKey("favoriteGen"), out v) || !long.TryParse(v, out gen))
                return 0L;
            return gen;
        }

        /// <summary>
        /// Null when the character has no valid view, which every caller treats as "not ours to
        /// handle".
        /// </summary>
        static ZDO Zdo(Character c)
        {
            var nv = Leash.View(c);
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        /// <summary>
        /// Compares against the local player's record, not against FavOwnerKey, so a called copy
        /// (same IdKey) also counts as the favorite.
        /// </summary>
        internal static bool IsFavorite(Character c)
        {
            var z = Zdo(c);
            var t = Get(Player.m_localPlayer);
            return z != null && t != null && z.GetLong(IdKey, 0L) == t.Id;
        }

        internal static bool IsCalled(Character c)
        {
            var z = Zdo(c);
            return z != null && z.GetLong(CopyOfKey, 0L) != 0L;
        }

        /// <summary>
        /// Records the saddle tier in the ZDO, so SaddleFor still sees it after the saddle comes
        /// off.
        /// </summary>
        internal static void MarkSaddled(ZNetView nv, int tier)
        {
            if (nv != null && nv.IsValid())
                nv.GetZDO().Set(LastSaddleKey, tier, false);
        }

        // The saddle it wears, else the last one it wore.
        static int SaddleFor(Character c)
        {
            var worn = Mount.SaddleTier(c);
            if (worn > 0) return worn;
            var z = Zdo(c);
            return z == null ? 0 : Mathf.Clamp(z.GetInt(LastSaddleKey, 0), 0, 6);
        }

        /// <summary>
        /// A favorite must be a living, tamed, rideable land mount that wears a saddle or has worn
        /// one.
        /// </summary>
        internal static bool CanBeFavorite(Character c)
        {
            if (c == null || c.IsPlayer() || c.IsDead() || !c.IsTamed() || Sea.IsSeaMount(c) ||
                c.GetComponent<Mount>() == null)
                return false;
            return Mount.Rideable(c) && SaddleFor(c) > 0;
        }

        static string Key()
        {
            return Plugin.CallKey.Value.ToString();
        }

        /// <summary>
        /// Returns a line for hover text that starts with a newline, or an empty string when the
        /// feature is off or the animal can't be a favorite.
        /// </summary>
        internal static string HoverLine(Character c)
        {
            if (!Plugin.Enabled.Value || Plugin.CallKey.Value.MainKey == KeyCode.None || !CanBeFavorite(c))
                return "";
            if (IsFavorite(c))
            {
                var order = Orders.Name(Orders.Of(c));
                return "\n<color=#ffd040>★ Favorite mount</color>" + (IsCalled(c) ? " (called)" : "") +
                    (order != "" ? " - " + order : "") +
                    "  [<color=yellow><b>" + Key() + "</b></color>] Remove" +
                    (Plugin.OrderKey.Value.MainKey != KeyCode.None
                        ? "  [<color=yellow><b>hold " + Plugin.OrderKey.Value + "</b></color>] Orders"
                        : "");
            }
            return "\n[<color=yellow><b>" + Key() + "</b></color>] Make favorite mount";
        }

        /// <summary>
        /// Pressing the key on the current favorite drops it: the record, the stored flag and this
        /// player's claim on the animal go. Any other valid animal becomes the favorite, after a
        /// confirmation when one already exists.
        /// </summary>
        static void Toggle(Player p, Character c)
        {
            var name = c.GetHoverName();
            if (IsFavorite(c))
            {
                p.m_customData.Remove(WorldKey("favorite"));
                SetStored(p, false);
                ReleaseLock(c, p);
                p.Message(MessageHud.MessageType.Center, name + " is no longer your favorite mount.");
                return;
            }
            if (!CanBeFavorite(c))
            {
                p.Message(MessageHud.MessageType.Center,
                    Mount.Rideable(c) ? "Put a saddle on " + name + " first." : name + " can't be ridden.");
                return;
            }
            var old = Get(p);
            if (old != null)
            {
                // The Yes callback runs later, so it checks again that the animal is alive, the
                // player unchanged and the animal still not the favorite before replacing.
                UnifiedPopup.Push(new YesNoPopup("Favorite mount",
                    "Make " + name + " your favorite mount instead of " + old.Name() + "?",
                    () =>
                    {
                        UnifiedPopup.Pop();
                        if (c != null && !c.IsDead() && Player.m_localPlayer == p && !IsFavorite(c))
                            MakeFavorite(p, c);
                    },
                    () => { UnifiedPopup.Pop(); }, false, false));
                return;
            }
            MakeFavorite(p, c);
        }

        /// <summary>
        /// Checks the claim, moves a stored favorite into the stable, gives the animal an id if it
        /// has none, releases the previous favorite, then claims the animal and saves its record.
        /// The order matters: the previous record is read before it is overwritten.
        /// </summary>
        static void MakeFavorite(Player p, Character c)
        {
            var name = c.GetHoverName();
            if (!CanBeFavorite(c))
                return;
            var nv = Leash.View(c);
            var z = nv.GetZDO();
            var owner = z.GetLong(FavOwnerKey, 0L);
            // Another player's claim blocks this one. Zero means unclaimed, and the player's own
            // claim passes.
            if (owner != 0 && owner != p.GetPlayerID())
            {
                var ownerName = z.GetString(FavOwnerNameKey, "");
                p.Message(MessageHud.MessageType.Center, name + " is already " +
                    (ownerName.Length > 0 ? ownerName + "'s" : "another player's") + " favorite mount.");
                return;
            }

            string movedAway = null;
            // A favorite stored in a totem can't simply be dropped: it joins the stable list,
            // which is refused when its kind already has StableMax entries there.
            if (Stored(p))
            {
                // The stored favorite joins the other animals in the totems.
                var stored = Get(p);
                var list = StableList(p);
                if (stored != null && PerKind(list, stored.Prefab) >= StableMax)
                {
                    p.Message(MessageHud.MessageType.Center,
                        "Your favorite rests in a Beast Totem and the totems already hold " + StableMax +
                        " other animals of its kind: take one out first.");
                    return;
                }
                if (stored != null)
                {
                    // Stable records carry no favorite id; Capture(c, 0) gives them the same 0.
                    stored.Id = 0L;
                    list.Add(stored);
                    SaveStable(p, list);
                    movedAway = stored.Name();
                    Plugin.Debug("[favorite] the stored favorite " + stored.Save() + " moved to the other animals (" +
                        PerKind(list, stored.Prefab) + "/" + StableMax + " of its kind)");
                }
                // Cleared even when the record was missing, so the flag never outlives the
                // favorite record.
                SetStored(p, false);
            }

            // An animal that has been a favorite before keeps its id. Otherwise a new one is made
            // from two random ints and the current ticks, retried until it is nonzero, and written
            // only after taking ownership of the ZDO.
            var id = z.GetLong(IdKey, 0L);
            if (id == 0)
            {
                if (!nv.IsOwner()) nv.ClaimOwnership();
                var rnd = new System.Random();
                while (id == 0)
                    id = ((long)rnd.Next() << 31 ^ rnd.Next()) ^ DateTime.UtcNow.Ticks;
                z.Set(IdKey, id);
            }

            // The previous favorite is no longer claimed by this player.
            var previous = Get(p);
            // The old favorite loses this player's claim. A loaded one goes through ReleaseLock.
            // An unloaded ZDO is taken over and cleared here, and only if the claim on it is still
            // this player's.
            if (previous != null && previous.Id != id)
            {
                var live = FindLoaded(previous.Id);
                if (live != null)
                    ReleaseLock(live, p);
                else
                {
                    var far = FindZdo(previous.Id);
                    if (far != null && far.GetLong(FavOwnerKey, 0L) == p.GetPlayerID())
                    {
                        far.SetOwner(ZDOMan.GetSessionID());
                        far.Set(FavOwnerKey, 0L);
                        far.Set(CopyByKey, 0L);
                    }
                }
            }

            // Ownership is claimed again, because the id branch above runs only for an animal
            // without an id.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            z.Set(FavOwnerKey, p.GetPlayerID());
            z.Set(FavOwnerNameKey, p.GetPlayerName());
            // Capture records the animal as it is now, including its look, health share and worn
            // saddle.
            var t = Capture(c, id);
            p.m_customData[WorldKey("favorite")] = t.Save();
            p.Message(MessageHud.MessageType.Center, name + " is now your favorite mount. Press " + Key() + " to call it." +
                (movedAway != null ? "\n" + movedAway + " stays in the Beast Totems with your other animals." : ""));
            Plugin.Debug("[favorite] " + t.Save());
        }

        /// <summary>
        /// Tries, in order: a loaded instance, a known ZDO, the dead flag, a server search when on
        /// a client, and otherwise declares the animal dead. Each branch that finds the animal
        /// stamps a new generation before moving it.
        /// </summary>
        static void Call(Player p)
        {
            var t = Get(p);
            if (t == null)
            {
                p.Message(MessageHud.MessageType.Center,
                    "No favorite mount yet: look at a saddled animal and press " + Key() + ".");
                return;
            }
            // No call while riding or attached to anything.
            if (Mount.RiddenCharacter() != null || p.IsAttached())
                return;
            if (Stored(p))
            {
                p.Message(MessageHud.MessageType.Center,
                    t.Name() + " rests inside a Beast Totem: press E on a totem to take it out.");
                return;
            }
            // Within Cooldown seconds of the last successful call the key does nothing and shows
            // no message.
            if (Time.time - _lastCall < Cooldown)
                return;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(t.Prefab) : null;
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                p.Message(MessageHud.MessageType.Center, "Your favorite mount (" + t.Prefab + ") doesn't exist in this game.");
                return;
            }
            // The cooldown starts only once the prefab check has passed, so the error messages
            // above can be repeated at once.
            _lastCall = Time.time;
            // UTC ticks serve as a generation that grows with each call; it becomes the player's
            // current gen before any copy is moved.
            var gen = DateTime.UtcNow.Ticks;
            var at = Spot(p);
            var facing = Quaternion.LookRotation(Flat(p.transform.forward));

            var live = FindLoaded(t.Id);
            if (live != null)
            {
                var rider = Mount.RiderOf(live);
                // Only a rider who is a different player and can still be found blocks the call; a
                // rider id with no matching player does not.
                if (rider != 0 && rider != p.GetPlayerID() && Leash.FindPlayer(rider) != null)
                {
                    p.Message(MessageHud.MessageType.Center, "Someone is riding " + live.GetHoverName() + ".");
                    return;
                }
                // SetGen comes before MoveLoaded stamps the copy with the same gen, so the
                // SendOldAway right after spares this animal and removes any other copy by this
                // player.
                SetGen(p, gen);
                SetDead(p, false);
                MoveLoaded(live, at, facing, gen);
                SendOldAway(p);
                Arrived(p, live.GetHoverName());
                return;
            }

            var far = FindZdo(t.Id);
            if (far != null)
            {
                var rider = far.GetLong(Mount.RiderKey, 0L);
                if (rider != 0 && rider != p.GetPlayerID() && Leash.FindPlayer(rider) != null)
                {
                    p.Message(MessageHud.MessageType.Center, "Someone is riding " + t.Name() + ".");
                    return;
                }
                SetGen(p, gen);
                SetDead(p, false);
                // The session id is passed as the new owner, so MoveFar keeps ownership on this
                // peer.
                MoveFar(far, at, facing, ZDOMan.GetSessionID(), gen);
                SendOldAway(p);
                Arrived(p, t.Name());
                return;
            }

            // The dead flag is consulted only after both searches fail, so an animal that is found
            // again clears it above.
            if (Dead(p))
            {
                SayDied(p, t);
                return;
            }

            // A client only knows the zones around it: the server looks for it.
            if (ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
            {
                // The answer is waited for 4 seconds of game time before CheckAsk gives up.
                _ask = new Ask { Template = t, At = at, Facing = facing, Gen = gen, Until = Time.time + 4f };
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcCall, t.Id, at, facing, gen);
                return;
            }
            SetDead(p, true);
            SayDied(p, t);
        }

        static bool Dead(Player p)
        {
            string v;
            return p != null && p.m_customData.TryGetValue(WorldKey("favoriteDead"), out v) && v == "1";
        }

        static void SetDead(Player p, bool dead)
        {
            if (dead) p.m_customData[WorldKey("favoriteDead")] = "1";
            else p.m_customData.Remove(WorldKey("favoriteDead"));
        }

        static void SayDied(Player p, Template t)
        {
            p.Message(MessageHud.MessageType.Center,
                t.Name() + " died. Look at a Beast Totem and press " + Key() + " to bring it back.");
        }

        /// <summary>
        /// Harmony prefix on Character.OnDeath. It logs deaths of tamed animals, then has the owner
        /// of the dying animal's ZDO tell every peer when the animal carried a favorite id.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        static void OnDeath(Character __instance)
        {
            if (!Plugin.Enabled.Value || __instance == null || __instance.IsPlayer())
                return;
            if (__instance.IsTamed())
            {
                // The attacker comes from the private m_lastHit field and may be missing, in which
                // case the log line has no killer part.
                var hit = LastHitF != null ? LastHitF.GetValue(__instance) as HitData : null;
                var killer = hit != null ? hit.GetAttacker() : null;
                Plugin.Log.LogInfo("[died] tamed " + __instance.GetHoverName() + " (" + __instance.name + ") at " +
                    __instance.transform.position.ToString("F0") +
                    (killer != null ? ", killed by " + killer.GetHoverName() + " (" + killer.name + ")" : ""));
            }
            if (ZRoutedRpc.instance == null)
                return;
            var z = Zdo(__instance);
            // Only the owner of the ZDO sends, so each death is broadcast by one peer.
            if (z == null || !Leash.View(__instance).IsOwner())
                return;
            // Animals without a favorite id, which includes every stable animal taken out, send
            // nothing.
            var id = z.GetLong(IdKey, 0L);
            if (id == 0)
                return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcDied, id, z.GetLong(CopyOfKey, 0L), z.GetLong(CopyGenKey, 0L));
        }

        /// <summary>
        /// Marks the local favorite dead when the id matches. An original's death (copyOf 0) always
        /// counts; a copy's death counts only when its gen equals the player's current gen.
        /// </summary>
        static void OnDied(long sender, long id, long copyOf, long gen)
        {
            // Everybody hears it; only the player whose favorite it is takes note,
            // and of a copy only when it is from the latest call.
            var p = Player.m_localPlayer;
            var t = Get(p);
            if (t == null || t.Id != id) return;
            if (copyOf != 0 && gen != Gen(p)) return;
            SetDead(p, true);
            p.Message(MessageHud.MessageType.Center,
                t.Name() + " died! A Beast Totem can bring it back (" + Key() + ").");
            Plugin.Debug("[favorite] the favorite mount died");
        }

        /// <summary>
        /// Totem hover text: "Take out" when the favorite is stored, "Bring back" with its price
        /// when it is marked dead or can't be found, and nothing when it is alive somewhere.
        /// </summary>
        internal static string TotemLine()
        {
            var p = Player.m_localPlayer;
            var t = Get(p);
            if (!Plugin.Enabled.Value || t == null || Plugin.CallKey.Value.MainKey == KeyCode.None)
                return "";
            if (Stored(p))
                return "\n[<color=yellow><b>" + Key() + "</b></color>] Take " + t.Name() + " out";
            if (Dead(p) || (FindLoaded(t.Id) == null && FindZdo(t.Id) == null))
                return "\n[<color=yellow><b>" + Key() + "</b></color>] Bring " + t.Name() + " back (" + PriceOf(t.Prefab) + ")";
            return "";
        }

        /// <summary>
        /// On a totem: releases a stored favorite, clears the dead flag if the favorite is found
        /// alive, and otherwise charges the price and spawns a fresh animal with a new id.
        /// </summary>
        internal static void Revive(Player p, Totem totem)
        {
            var t = Get(p);
            if (t == null)
            {
                p.Message(MessageHud.MessageType.Center, "You have no favorite mount.");
                return;
            }
            if (Stored(p))
            {
                TakeOutAt(p, totem);
                return;
            }
            // Finding the animal anywhere overrides a stale dead flag instead of charging for a
            // revive.
            if (FindLoaded(t.Id) != null || FindZdo(t.Id) != null)
            {
                SetDead(p, false);
                p.Message(MessageHud.MessageType.Center, t.Name() + " is alive: press " + Key() + " anywhere to call it.");
                return;
            }
            Plugin.Debug("[favorite] totem: " + t.Name() + " not found (marked dead: " + Dead(p) + "), bringing it back");
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(t.Prefab) : null;
            if (prefab == null || prefab.GetComponent<Character>() == null)
                return;
            string paid;
            // Payment is taken before the record changes, so an unpaid revive leaves the id and
            // flags as they were.
            if (!PayFood(p, totem.transform.position, prefab, out paid))
            {
                p.Message(MessageHud.MessageType.Center, TrophyOf(prefab) != null
                    ? "Bring " + PriceOf(t.Prefab) + " to bring " + t.Name() + " back, in your bag or in chests nearby."
                    : "Bring " + ReviveFood + " food to bring " + t.Name() +
                      " back (what it eats, or food you eat), in your bag or in chests nearby.");
                return;
            }

            // The one that comes back gets a new id: nothing of the dead one answers to it.
            var gen = DateTime.UtcNow.Ticks;
            var oldId = t.Id;
            // The loop rejects both 0 and the old id, so the new record can't match any remaining
            // ZDO of the dead animal.
            var rnd = new System.Random();
            t.Id = 0L;
            while (t.Id == 0 || t.Id == oldId)
                t.Id = (long)rnd.Next() << 31 ^ rnd.Next() ^ gen;
            p.m_customData[WorldKey("favorite")] = t.Save();
            SetGen(p, gen);
            SetDead(p, false);
            // The spot beside the totem is searched starting from the side facing the player; the
            // animal is turned to face the player.
            var at = SpotNear(totem.transform.position, Flat(p.transform.position - totem.transform.position));
            // keepSaddle is false: the animal comes back without a saddle and with HpShareKey set
            // to 0.
            Spawn(p, t, prefab, at, Quaternion.LookRotation(Flat(p.transform.position - at)), gen);
            p.Message(MessageHud.MessageType.Center, t.Name() + " is back (" + paid + "). Saddle it again to ride.");
            Effects.Shake(0.6f);
        }

        /// <summary>
        /// Kinds below tier 3 cost 3 trophies and the rest cost 5; for example, tier 4 costs 5.
        /// </summary>
        static int TrophiesFor(string prefab)
        {
            return Tiers.OfPrefab(prefab) < 3 ? 3 : 5;
        }

        /// <summary>
        /// Returns the shared item name of the first drop whose item type is Trophy, which is a
        /// localization token, or null when the kind drops none.
        /// </summary>
        internal static string TrophyOf(GameObject prefab)
        {
            var drop = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
            if (drop == null || drop.m_drops == null)
                return null;
            foreach (var d in drop.m_drops)
            {
                var item = d != null && d.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
                if (item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    return item.m_itemData.m_shared.m_name;
            }
            return null;
        }

        /// <summary>
        /// The price as shown: "5 food" for kinds without a trophy, else for example "3 " followed
        /// by the localized trophy name.
        /// </summary>
        internal static string PriceOf(string prefabName)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            var trophy = TrophyOf(prefab);
            if (trophy == null)
                return ReviveFood + " food";
            return TrophiesFor(prefabName) + " " +
                (Localization.instance != null ? Localization.instance.Localize(trophy) : trophy);
        }

        internal static string FavoritePrice(Player p)
        {
            var t = Get(p);
            return t == null ? "" : PriceOf(t.Prefab);
        }

        // Takes the price from the bag and the chests in reach: trophies of its kind,
        // else food it eats, else food a player eats.
        static bool PayFood(Player p, Vector3 near, GameObject prefab, out string what)
        {
            // Pays from the player's inventory first, then from nearby chests. Every entry of bags
            // after index 0 is the inventory of chests[i - 1], which the removal loop relies on.
            what = "";
            var bags = new List<Inventory> { p.GetInventory() };
            var chests = new List<Container>();
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Container>())
            {
                // Skips containers named Evremex_Bags, tombstones, chests farther than ChestRange
                // from the given point, chests in use, chests Container.CheckAccess refuses for
                // this player, and chests without a valid view.
                if (c == null || c.GetInventory() == null || c.name == "Evremex_Bags" ||
                    c.GetComponent<TombStone>() != null ||
                    Vector3.Distance(c.transform.position, near) > ChestRange || c.IsInUse())
                    continue;
                if (CheckAccess != null && !(bool)CheckAccess.Invoke(c, new object[] { p.GetPlayerID() }))
                    continue;
                var nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid())
                    continue;
                chests.Add(c);
                bags.Add(c.GetInventory());
            }

            // Totals each item name in two groups. An item the animal consumes
            // (MonsterAI.m_consumeItems) counts only under eats; other consumables giving health,
            // stamina or eitr count under food.
            var ai = prefab.GetComponent<MonsterAI>();
            var eats = new Dictionary<string, int>();
            var food = new Dictionary<string, int>();
            foreach (var inv in bags)
                foreach (var item in inv.GetAllItems())
                {
                    var sh = item.m_shared;
                    var itEats = ai != null && ai.m_consumeItems != null &&
                        ai.m_consumeItems.Exists(f => f != null && f.m_itemData.m_shared.m_name == sh.m_name);
                    var isFood = sh.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                        (sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f);
                    if (itEats)
                        eats[sh.m_name] = (eats.ContainsKey(sh.m_name) ? eats[sh.m_name] : 0) + item.m_stack;
                    else if (isFood)
                        food[sh.m_name] = (food.ContainsKey(sh.m_name) ? food[sh.m_name] : 0) + item.m_stack;
                }

            string pay = null;
            var count = ReviveFood;
            var trophy = TrophyOf(prefab);
            // With a trophy kind, the trophies are the only price: fewer than the count means
            // failure, whatever food is at hand.
            if (trophy != null)
            {
                count = TrophiesFor(Utils.GetPrefabName(prefab));
                var have = 0;
                foreach (var inv in bags)
                    foreach (var item in inv.GetAllItems())
                        if (item.m_shared.m_name == trophy)
                            have += item.m_stack;
                if (have < count)
                    return false;
                pay = trophy;
            }
            else
            {
                // A single item name must reach ReviveFood on its own, animal food before player
                // food. For example, 3 of one berry plus 4 of another fails.
                foreach (var kv in eats)
                    if (kv.Value >= ReviveFood) { pay = kv.Key; break; }
                if (pay == null)
                    foreach (var kv in food)
                        if (kv.Value >= ReviveFood) { pay = kv.Key; break; }
                if (pay == null)
                    return false;
            }

            // Removes the count bag by bag until it is met, claiming each chest's ownership before
            // taking from it. For example, needing 5 with 2 in the inventory and 4 in a chest
            // takes 2, then 3.
            var left = count;
            for (var i = 0; i < bags.Count && left > 0; i++)
            {
                var n = bags[i].CountItems(pay, -1, true);
                if (n <= 0)
                    continue;
                var take = Mathf.Min(n, left);
                if (i > 0)
                {
                    var nv = chests[i - 1].GetComponent<ZNetView>();
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                }
                bags[i].RemoveItem(pay, take, -1, true);
                left -= take;
            }
            what = count + " " + (Localization.instance != null ? Localization.instance.Localize(pay) : pay);
            Plugin.Debug("[favorite] paid " + count + " " + pay + " (" + chests.Count + " chests in reach)");
            return true;
        }

        static void SetGen(Player p, long gen)
        {
            p.m_customData[WorldKey("favoriteGen")] = gen.ToString();
        }

        static void Arrived(Player p, string name)
        {
            p.Message(MessageHud.MessageType.Center, name + " comes to you.");
            Effects.Shake(0.3f);
        }

        /// <summary>
        /// The revive path: no saddle is put back and health share starts at 0.
        /// </summary>
        static void Spawn(Player p, Template t, GameObject prefab, Vector3 at, Quaternion facing, long gen)
        {
            Spawn(p, t, prefab, at, facing, gen, false);
        }

        /// <summary>
        /// Instantiates the prefab and writes the record into its ZDO. The new animal is always
        /// marked as a copy of the id, spawned by this player in the given generation, so the sweep
        /// keeps it and removes older copies.
        /// </summary>
        static Character Spawn(Player p, Template t, GameObject prefab, Vector3 at, Quaternion facing, long gen, bool keepSaddle)
        {
            var go = UnityEngine.Object.Instantiate(prefab, at, facing);
            var c = go.GetComponent<Character>();
            var nv = Leash.View(c);
            if (c == null || nv == null || !nv.IsValid())
            {
                p.Message(MessageHud.MessageType.Center, "Your favorite mount couldn't come.");
                return null;
            }
            var z = nv.GetZDO();
            // Levels above 1 are set through StarCap.Cap; level 1 or less leaves the prefab's own
            // level.
            if (t.Level > 1) c.SetLevel(StarCap.Cap(t.Level));
            z.Set(IdKey, t.Id);
            z.Set(CopyOfKey, t.Id);
            z.Set(CopyGenKey, gen);
            z.Set(CopyByKey, p.GetPlayerID());
            // The last saddle is always written; the worn saddle from SaddleOn is put on only when
            // keepSaddle is true.
            z.Set(LastSaddleKey, t.Saddle, false);
            var saddle = SaddleOn(t);
            if (keepSaddle && saddle > 0) z.Set(Mount.SaddleKey, saddle, false);
            z.Set(FavOwnerKey, p.GetPlayerID());
            z.Set(FavOwnerNameKey, p.GetPlayerName());
            if (t.Halter) z.Set(Halter.Key, 1, false);
            if (!string.IsNullOrEmpty(t.TamedName)) z.Set(ZDOVars.s_tamedName, t.TamedName);
            if (!string.IsNullOrEmpty(t.OurName)) z.Set(OurNameKey, t.OurName);
            // SetLook also writes the stored health share, which the next line then overrides with
            // 0 on a revive.
            SetLook(z, t.Look);
            // Brought back from the dead: it comes with nothing of its old health.
            if (!keepSaddle) z.Set(HpShareKey, 0f);
            c.SetTamed(true);
            if (t.Halter) Home.Set(c, at);
            Plugin.Debug("[favorite] brought back a " + t.Prefab + " (stars " + t.Level + ") at a totem");
            return c;
        }

        /// <summary>
        /// The Look string is LookOf followed by hp, hm and sd parts. For example, 150 of 300
        /// health with no saddle adds ",hp=0.5,hm=300,sd=0". The hp share is clamped to 0.01..1,
        /// and with an empty LookOf the string starts with a comma, whose empty part the parsers
        /// skip.
        /// </summary>
        static Template Capture(Character c, long id)
        {
            var z = Zdo(c);
            return new Template
            {
                Id = id,
                Prefab = Utils.GetPrefabName(c.gameObject),
                Level = StarCap.Cap(c.GetLevel()),
                Saddle = SaddleFor(c),
                Halter = Halter.Wears(c),
                TamedName = z != null ? z.GetString(ZDOVars.s_tamedName, "") : "",
                OurName = z != null ? z.GetString(OurNameKey, "") : "",
                Look = LookOf(z) + ",hp=" +
                    Mathf.Clamp(c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth()), 0.01f, 1f)
                        .ToString("0.###", CultureInfo.InvariantCulture) +
                    ",hm=" + Mathf.RoundToInt(c.GetMaxHealth()) + ",sd=" + Mount.SaddleTier(c)
            };
        }

        // Element, glow and bred color, as a comma list.
        static string LookOf(ZDO z)
        {
            // Writes e only when nonzero, g and hg only when set, and h, s and v only when a bred
            // hue (h >= 0) exists; saturation and value default to 0.55 and 1. Invariant culture
            // keeps decimal commas out of the comma-separated list.
            if (z == null) return "";
            var inv = CultureInfo.InvariantCulture;
            var parts = new List<string>();
            var el = z.GetInt(Drake.ElementKey, 0);
            if (el != 0) parts.Add("e=" + el);
            if (z.GetInt(Drake.GlowKey, 0) == 1) parts.Add("g=1");
            var h = z.GetFloat(Breed.ColorKey, -1f);
            if (h >= 0f)
            {
                parts.Add("h=" + h.ToString("0.####", inv));
                parts.Add("s=" + z.GetFloat(Breed.SatKey, 0.55f).ToString("0.####", inv));
                parts.Add("v=" + z.GetFloat(Breed.ValKey, 1f).ToString("0.####", inv));
            }
            if (z.GetInt(Breed.GlowKey, 0) == 1) parts.Add("hg=1");
            return string.Join(",", parts.ToArray());
        }

        /// <summary>
        /// Reads back a Look string part by part. Parts without an "=" or starting with one are
        /// skipped, and keys it does not know (hm, sd) are left to HpIn, MaxHpIn and SaddleOn.
        /// </summary>
        static void SetLook(ZDO z, string look)
        {
            if (z == null || string.IsNullOrEmpty(look)) return;
            var inv = CultureInfo.InvariantCulture;
            foreach (var part in look.Split(','))
            {
                var eq = part.IndexOf('=');
                if (eq <= 0) continue;
                var key = part.Substring(0, eq);
                var val = part.Substring(eq + 1);
                int n;
                float f;
                if (key == "e" && int.TryParse(val, out n))
                    z.Set(Drake.ElementKey, n, false);
                else if (key == "g" && val == "1")
                    z.Set(Drake.GlowKey, 1, false);
                else if (key == "hp" && float.TryParse(val, NumberStyles.Float, inv, out f))
                    z.Set(HpShareKey, f);
                else if (key == "hg" && val == "1")
                    z.Set(Breed.GlowKey, 1, false);
                else if (key == "h" && float.TryParse(val, NumberStyles.Float, inv, out f))
                    z.Set(Breed.ColorKey, f);
                else if (key == "s" && float.TryParse(val, NumberStyles.Float, inv, out f))
                    z.Set(Breed.SatKey, f);
                else if (key == "v" && float.TryParse(val, NumberStyles.Float, inv, out f))
                    z.Set(Breed.ValKey, f);
            }
        }

        // The saddle it wore when recorded, else the last one it wore.
        static int SaddleOn(Template t)
        {
            if (t.Look != null)
                foreach (var part in t.Look.Split(','))
                    if (part.StartsWith("sd=") && int.TryParse(part.Substring(3), out var sd))
                        return Mathf.Clamp(sd, 0, 6);
            return t.Saddle;
        }

        // --- storing it in a totem -------------------------------------------

        // What is kept of an animal. One format serves the favorite and the
        // animals stored in the totems.
        class Template
        {
            public long Id;
            public string Prefab;
            public int Level;
            public int Saddle;
            public bool Halter;
            public string TamedName;
            public string OurName;
            public string Look = "";

            public string Save()
            {
                // Joins eight fields with "|". For example, id 7, prefab Boar, level 2, saddle 1,
                // no halter, no names and look hp=1 gives "7|Boar|2|1|0|||hp=1".
                return string.Join("|", new[]
                {
                    Id.ToString(), Prefab, Level.ToString(), Saddle.ToString(),
                    Halter ? "1" : "0", Clean(TamedName), Clean(OurName), Clean(Look)
                });
            }

            /// <summary>
            /// Needs at least seven fields with numeric id, level and saddle, else null; the Look
            /// field is optional. The prefab name is taken as it stands and checked by callers
            /// against ZNetScene.
            /// </summary>
            public static Template Load(string v)
            {
                if (string.IsNullOrEmpty(v)) return null;
                var f = v.Split('|');
                if (f.Length < 7) return null;
                var t = new Template();
                if (!long.TryParse(f[0], out t.Id) || !int.TryParse(f[2], out t.Level) ||
                    !int.TryParse(f[3], out t.Saddle))
                    return null;
                t.Prefab = f[1];
                t.Halter = f[4] == "1";
                t.TamedName = f[5];
                t.OurName = f[6];
                t.Look = f.Length > 7 ? f[7] : "";
                return t;
            }

            /// <summary>
            /// Prefers the player-given name, then the tamed name, then the localized creature
            /// name, then the raw prefab name.
            /// </summary>
            public string Name()
            {
                if (!string.IsNullOrEmpty(OurName)) return OurName;
                if (!string.IsNullOrEmpty(TamedName)) return TamedName;
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Prefab) : null;
                var keep = prefab != null ? prefab.GetComponent<Character>() : null;
                return keep != null && Localization.instance != null
                    ? Localization.instance.Localize(keep.m_name) : Prefab;
            }

            /// <summary>
            /// Strips "|" so fields can't split, and line breaks because the stable list puts one
            /// record per line.
            /// </summary>
            static string Clean(string s)
            {
                return (s ?? "").Replace("|", "").Replace("\n", "").Replace("\r", "");
            }
        }

        // One animal in a totem's window.
        internal class Entry
        {
            public string Name = "";
            public string Detail = "";
            public string Prefab = "";
            public string Kind = "";
            public int Stars;
            public bool Glows;
            public Character Animal;
            public int Index = -1;
            public bool Saddled;
            public float Health = 1f;
            public float MaxHealth;
            public int Element;
            public bool HasColor;
            public Color NameColor;
        }

        /// <summary>
        /// Returns null when WindowState reports no favorite. Health and max health come from the
        /// loaded animal when there is one, else from the record's hp and hm parts.
        /// </summary>
        internal static Entry FavoriteEntry(Player p, Totem totem, out int state)
        {
            string name, detail;
            state = WindowState(p, totem, out name, out detail);
            var t = Get(p);
            if (state == 0 || t == null) return null;
            var live = FindLoaded(t.Id);
            var e = new Entry
            {
                Name = name, Detail = detail,
                Prefab = t.Prefab, Kind = KindOf(t.Prefab),
                Stars = Mathf.Max(0, StarCap.Cap(t.Level) - 1),
                Glows = GlowsIn(t.Look),
                Animal = live, Saddled = SaddleOn(t) > 0,
                Health = live != null ? HpOf(live) : HpIn(t.Look),
                Element = ElementIn(t.Look)
            };
            e.HasColor = HareColor(t.Look, out e.NameColor);
            e.MaxHealth = live != null ? live.GetMaxHealth() : MaxHpIn(t.Look);
            return e;
        }

        /// <summary>
        /// Index is the position in StableList, which TakeOutOfStable and RenameStored take back;
        /// it stays valid only until the list changes.
        /// </summary>
        internal static List<Entry> StableEntries(Player p)
        {
            var list = new List<Entry>();
            var stored = StableList(p);
            for (var i = 0; i < stored.Count; i++)
            {
                var t = stored[i];
                list.Add(new Entry
                {
                    Name = t.Name(), Detail = Detail(t),
                    Prefab = t.Prefab, Kind = KindOf(t.Prefab),
                    Stars = Mathf.Max(0, StarCap.Cap(t.Level) - 1),
                    Glows = GlowsIn(t.Look), Index = i,
                    Saddled = SaddleOn(t) > 0, Health = HpIn(t.Look),
                    Element = ElementIn(t.Look)
                });
                list[list.Count - 1].HasColor = HareColor(t.Look, out list[list.Count - 1].NameColor);
                list[list.Count - 1].MaxHealth = MaxHpIn(t.Look);
            }
            return list;
        }

        /// <summary>
        /// Rows for the animals near this totem that StableRefusal allows, nearest first, read from
        /// the live characters.
        /// </summary>
        internal static List<Entry> NearEntries(Player p, Totem totem)
        {
            var list = new List<Entry>();
            foreach (var c in StableCandidates(p, totem))
            {
                var prefab = Utils.GetPrefabName(c.gameObject);
                list.Add(new Entry
                {
                    Name = c.GetHoverName(), Detail = AnimalDetail(c),
                    Prefab = prefab, Kind = KindOf(prefab),
                    Stars = Mathf.Max(0, c.GetLevel() - 1), Glows = GlowsIn(LookOf(Zdo(c))),
                    Animal = c, Saddled = Mount.SaddleTier(c) > 0, Health = HpOf(c),
                    Element = ElementIn(LookOf(Zdo(c)))
                });
                list[list.Count - 1].HasColor = HareColor(LookOf(Zdo(c)), out list[list.Count - 1].NameColor);
                list[list.Count - 1].MaxHealth = c.GetMaxHealth();
            }
            return list;
        }

        internal static int ReviveCost { get { return ReviveFood; } }

        // How close to the totem an animal must be to take it in.
        internal static float StoreRangeShown { get { return StoreRange; } }

        /// <summary>
        /// Counts records with exactly the same prefab name.
        /// </summary>
        static int PerKind(List<Template> list, string prefab)
        {
            var n = 0;
            foreach (var t in list)
                if (t.Prefab == prefab) ++n;
            return n;
        }

        // Only an animal with a bred color (h >= 0) gets one. With almost no
        // saturation it shows as a gray, brighter the higher its value; else its
        // hue at full brightness.
        static bool HareColor(string look, out Color col)
        {
            col = Color.white;
            var h = -1f;
            var s = 0.55f;
            var v = 1f;
            var inv = CultureInfo.InvariantCulture;
            foreach (var part in (look ?? "").Split(','))
                if (part.StartsWith("h=")) float.TryParse(part.Substring(2), NumberStyles.Float, inv, out h);
                else if (part.StartsWith("s=")) float.TryParse(part.Substring(2), NumberStyles.Float, inv, out s);
                else if (part.StartsWith("v=")) float.TryParse(part.Substring(2), NumberStyles.Float, inv, out v);
            if (h < 0f) return false;
            if (s < 0.15f)
            {
                var gray = Mathf.Lerp(0.55f, 1f, Mathf.InverseLerp(0.25f, 1.45f, v));
                col = new Color(gray, gray, gray);
            }
            else
                col = Color.HSVToRGB(Mathf.Repeat(h, 1f), Mathf.Clamp(s, 0.45f, 0.85f), 1f);
            return true;
        }

        // Names and details of the stored animals.
        internal static string[] StableNames(Player p, out string[] details)
        {
            var list = StableList(p);
            var names = new string[list.Count];
            details = new string[list.Count];
            for (var i = 0; i < list.Count; i++)
            {
                names[i] = list[i].Name();
                details[i] = Detail(list[i]);
            }
            return names;
        }

        /// <summary>
        /// One record per line. Lines that fail Template.Load are dropped here and are gone from
        /// the data after the next SaveStable.
        /// </summary>
        static List<Template> StableList(Player p)
        {
            var list = new List<Template>();
            string v;
            if (p == null || !p.m_customData.TryGetValue(WorldKey("stable"), out v) || string.IsNullOrEmpty(v))
                return list;
            foreach (var line in v.Split('\n'))
            {
                var t = Template.Load(line);
                if (t != null) list.Add(t);
            }
            return list;
        }

        /// <summary>
        /// An empty list removes the key instead of saving an empty string.
        /// </summary>
        static void SaveStable(Player p, List<Template> list)
        {
            if (list.Count == 0)
            {
                p.m_customData.Remove(WorldKey("stable"));
                return;
            }
            var lines = new string[list.Count];
            for (var i = 0; i < list.Count; i++)
                lines[i] = list[i].Save();
            p.m_customData[WorldKey("stable")] = string.Join("\n", lines);
        }

        // --- the animal whose rider died at sea -------------------------------

        // Takes it into the totems as it is; the despawn is the caller's.
        internal static bool StoreFromSea(Player p, Character c)
        {
            var z = Zdo(c);
            var nv = Leash.View(c);
            if (p == null || z == null || nv == null || !nv.IsValid()) return false;
            // Another player's favorite is not stored under this account.
            var owner = z.GetLong(FavOwnerKey, 0L);
            if (owner != 0 && owner != p.GetPlayerID()) return false;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            var name = c.GetHoverName();
            var t = Get(p);
            if (t != null && z.GetLong(IdKey, 0L) == t.Id && !Stored(p))
            {
                // The favorite is stored as the favorite.
                p.m_customData[WorldKey("favorite")] = Capture(c, t.Id).Save();
                SetStored(p, true);
                SetDead(p, false);
            }
            else
            {
                // Any other animal joins the stable, even past the limit.
                var list = StableList(p);
                list.Add(Capture(c, 0));
                SaveStable(p, list);
            }
            // Bags and tie are dealt with before the caller despawns the animal.
            Bags.SpillNow(c);
            Tie.Untie(c);
            Plugin.Debug("[stable] " + name + " went to the totems: its rider died at sea");
            p.Message(MessageHud.MessageType.Center,
                name + " rises in a beam of light: it waits for you in the Beast Totem.");
            return true;
        }

        /// <summary>
        /// Refused animals get the reason from StableRefusal. Then the per-kind limit applies,
        /// unlike StoreFromSea. The record is saved with id 0 before Glow.Leave is called on the
        /// animal.
        /// </summary>
        internal static void StoreInStable(Player p, Totem totem, Character c)
        {
            var why = StableRefusal(p, c, totem);
            if (why != null)
            {
                p.Message(MessageHud.MessageType.Center, why);
                return;
            }
            var list = StableList(p);
            var prefab = Utils.GetPrefabName(c.gameObject);
            if (PerKind(list, prefab) >= StableMax)
            {
                p.Message(MessageHud.MessageType.Center, "You already carry " + StableMax + " " + KindOf(prefab) +
                    " in the totems: take one out first.");
                return;
            }
            var nv = Leash.View(c);
            if (nv == null || !nv.IsValid()) return;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            var name = c.GetHoverName();
            var t = Capture(c, 0);
            list.Add(t);
            SaveStable(p, list);
            Bags.SpillNow(c);
            Tie.Untie(c);
            Plugin.Debug("[stable] stored " + t.Save() + " (" + list.Count + "/" + StableMax + ")");
            Glow.Leave(c, true);
            Effects.Shake(0.4f);
            p.Message(MessageHud.MessageType.Center, name + " rests inside the Beast Totem.");
        }

        /// <summary>
        /// The record is removed only after the spawned animal has a valid view, so a failed spawn
        /// keeps the animal in the totem. The new animal gets no favorite id or copy keys.
        /// </summary>
        internal static void TakeOutOfStable(Player p, Totem totem, int index)
        {
            var list = StableList(p);
            if (index < 0 || index >= list.Count)
                return;
            var t = list[index];

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(t.Prefab) : null;
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                p.Message(MessageHud.MessageType.Center, t.Prefab + " doesn't exist in this game.");
                return;
            }

            var at = SpotNear(totem.transform.position, Flat(p.transform.position - totem.transform.position));
            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(Flat(p.transform.position - at)));
            var c = go.GetComponent<Character>();
            var nv = Leash.View(c);
            if (c == null || nv == null || !nv.IsValid())
            {
                p.Message(MessageHud.MessageType.Center, t.Name() + " couldn't come out.");
                return;
            }
            list.RemoveAt(index);
            SaveStable(p, list);

            var z = nv.GetZDO();
            if (t.Level > 1) c.SetLevel(StarCap.Cap(t.Level));
            // LastSaddleKey is written only for a positive tier, while the worn saddle comes from
            // SaddleOn.
            if (t.Saddle > 0) z.Set(LastSaddleKey, t.Saddle, false);
            // The saddle it wore when it was stored.
            var taken = SaddleOn(t);
            if (taken > 0) z.Set(Mount.SaddleKey, taken, false);
            if (t.Halter) z.Set(Halter.Key, 1, false);
            if (!string.IsNullOrEmpty(t.TamedName)) z.Set(ZDOVars.s_tamedName, t.TamedName);
            if (!string.IsNullOrEmpty(t.OurName)) z.Set(OurNameKey, t.OurName);
            SetLook(z, t.Look);
            c.SetTamed(true);
            if (t.Halter) Home.Set(c, at);
            Plugin.Debug("[stable] took out " + t.Save() + " (" + list.Count + "/" + StableMax + " left)");

            Glow.Arrive(c);
            Effects.Shake(0.4f);
            p.Message(MessageHud.MessageType.Center, t.Name() + " comes out of the Beast Totem.");
        }

        // The local player's favorite, if it is loaded.
        internal static Character Loaded()
        {
            var t = Player.m_localPlayer != null ? Get(Player.m_localPlayer) : null;
            return t == null ? null : FindLoaded(t.Id);
        }

        // The original first, else a called copy.
        static Character FindLoaded(long id)
        {
            Character copy = null;
            foreach (var c in Character.GetAllCharacters())
            {
                var z = Zdo(c);
                if (z == null || c.IsDead()) continue;
                if (z.GetLong(IdKey, 0L) != id) continue;
                if (z.GetLong(CopyOfKey, 0L) == 0) return c;
                if (copy == null) copy = c;
            }
            return copy;
        }

        // The same among all the objects this peer knows, loaded or not.
        static ZDO FindZdo(long id)
        {
            if (ZDOMan.instance == null || AllZdos == null) return null;
            var all = AllZdos.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            if (all == null) return null;
            ZDO copy = null;
            foreach (var z in all.Values)
            {
                if (z == null || !z.IsValid() || z.GetLong(IdKey, 0L) != id) continue;
                if (z.GetLong(CopyOfKey, 0L) == 0) return z;
                if (copy == null) copy = z;
            }
            return copy;
        }

        /// <summary>
        /// Claims the view, updates the copy's gen, unties it and moves its home only if one is
        /// set. It then sets the transform, the rigidbody and the ZDO, so both local physics and
        /// the network see the new place.
        /// </summary>
        static void MoveLoaded(Character c, Vector3 at, Quaternion facing, long gen)
        {
            var nv = Leash.View(c);
            if (!nv.IsOwner()) nv.ClaimOwnership();
            var z = nv.GetZDO();
            if (z.GetLong(CopyOfKey, 0L) != 0) z.Set(CopyGenKey, gen);
            Tie.Untie(c);
            if (z.GetVec3(Home.HomeKey, Vector3.zero) != Vector3.zero) Home.Set(c, at);
            c.transform.position = at;
            c.transform.rotation = facing;
            var body = c.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = at;
                body.linearVelocity = Vector3.zero;
            }
            z.SetPosition(at);
            z.SetRotation(facing);
            Plugin.Debug("[favorite] brought " + c.name + " over (it was loaded)");
        }

        /// <summary>
        /// Takes ownership so the writes are allowed, updates a copy's gen, clears its tie, moves a
        /// set home and places it. When newOwner is another peer (the server answering a client),
        /// ownership is then handed over.
        /// </summary>
        static void MoveFar(ZDO z, Vector3 at, Quaternion facing, long newOwner, long gen)
        {
            z.SetOwner(ZDOMan.GetSessionID());
            if (z.GetLong(CopyOfKey, 0L) != 0) z.Set(CopyGenKey, gen);
            Tie.Clear(z);
            if (z.GetVec3(Home.HomeKey, Vector3.zero) != Vector3.zero) z.Set(Home.HomeKey, at);
            z.SetPosition(at);
            z.SetRotation(facing);
            if (newOwner != ZDOMan.GetSessionID()) z.SetOwner(newOwner);
            Plugin.Debug("[favorite] brought it over from far away (" + z.m_uid + ")");
        }

        /// <summary>
        /// Each handler is registered once per ZRoutedRpc instance; the handler signatures must
        /// match the argument types sent by InvokeRoutedRPC.
        /// </summary>
        static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registeredOn) return;
            rpc.Register<long, Vector3, Quaternion, long>(RpcCall, OnCall);
            rpc.Register<bool>(RpcAnswer, OnAnswer);
            rpc.Register<long, long, long>(RpcDied, OnDied);
            _registeredOn = rpc;
        }

        // On the server: looks for the favorite and hands it to the caller.
        static void OnCall(long sender, long id, Vector3 at, Quaternion facing, long gen)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var z = FindZdo(id);
            if (z != null)
            {
                MoveFar(z, at, facing, sender, gen);
                ZDOMan.instance.ForceSendZDO(sender, z.m_uid);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, z != null);
        }

        /// <summary>
        /// Consumes the pending ask. An answer arriving after CheckAsk has expired the ask finds it
        /// null and is dropped. The new gen is stored and old copies swept whether or not the
        /// animal was found.
        /// </summary>
        static void OnAnswer(long sender, bool found)
        {
            var ask = _ask;
            _ask = null;
            var p = Player.m_localPlayer;
            if (ask == null || p == null) return;
            SetGen(p, ask.Gen);
            SendOldAway(p);
            if (found)
            {
                SetDead(p, false);
                Arrived(p, ask.Template.Name());
                return;
            }
            SetDead(p, true);
            SayDied(p, ask.Template);
        }

        /// <summary>
        /// After the 4-second deadline the ask is dropped with a message, so a later answer does
        /// nothing.
        /// </summary>
        static void CheckAsk(Player p)
        {
            if (_ask == null || Time.time < _ask.Until) return;
            var name = _ask.Template.Name();
            _ask = null;
            p.Message(MessageHud.MessageType.Center, name +
                " isn't nearby and the server can't look for it. If it died, look at a Beast Totem and press " + Key() + ".");
        }

        // Copies this player called before the latest call go away, unless someone rides them.
        static void SendOldAway(Player p)
        {
            var me = p.GetPlayerID();
            var gen = Gen(p);
            foreach (var c in Character.GetAllCharacters().ToArray())
            {
                var z = Zdo(c);
                if (z == null || c.IsDead() || z.GetLong(CopyOfKey, 0L) == 0 || z.GetLong(CopyByKey, 0L) != me ||
                    z.GetLong(CopyGenKey, 0L) == gen || Mount.IsRidden(c))
                    continue;
                var rider = Mount.RiderOf(c);
                if (rider != 0 && Leash.FindPlayer(rider) != null)
                    continue;
                var nv = Leash.View(c);
                if (!nv.IsOwner()) nv.ClaimOwnership();
                Bags.SpillNow(c);
                Tie.Untie(c);
                Plugin.Debug("[favorite] sending the old called mount away (" + c.name + ")");
                ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        /// <summary>
        /// Drops the vertical part and normalizes. A vector that is almost vertical or zero gives
        /// Vector3.forward, so LookRotation always gets a usable direction.
        /// </summary>
        static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude < 0.001f ? Vector3.forward : v.normalized;
        }

        /// <summary>
        /// A spot around the player, starting on the player's left.
        /// </summary>
        static Vector3 Spot(Player p)
        {
            return Around(p.transform.position, Flat(p.transform.forward), 0f);
        }

        /// <summary>
        /// Passing cross(up, towardYou) as fwd makes Around's right come out as -towardYou, so the
        /// first spot tried is 2.5 m from the totem toward the player. The 0.6 m skip starts the
        /// line-of-sight test outside the totem's own collider.
        /// </summary>
        static Vector3 SpotNear(Vector3 totem, Vector3 towardYou)
        {
            return Around(totem, Vector3.Cross(Vector3.up, towardYou), 0.6f);
        }

        // A free spot beside root: left, right, behind, ahead; else just behind.
        static Vector3 Around(Vector3 root, Vector3 fwd, float skip)
        {
            var mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            var right = Flat(Vector3.Cross(Vector3.up, fwd));
            fwd = Flat(fwd);
            foreach (var dir in new[] { -right, right, -fwd, fwd })
            {
                var spot = root + dir * 2.5f;
                if (Physics.Linecast(root + dir * skip + Vector3.up, spot + Vector3.up, mask, QueryTriggerInteraction.Ignore) ||
                    Physics.CheckSphere(spot + Vector3.up * 1.3f, 0.6f, mask, QueryTriggerInteraction.Ignore))
                    continue;
                RaycastHit hit;
                if (Physics.Raycast(spot + Vector3.up * 3f, Vector3.down, out hit, 8f, mask, QueryTriggerInteraction.Ignore))
                    spot.y = hit.point.y + 0.1f;
                else if (ZoneSystem.instance != null)
                    spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.1f;
                return spot;
            }
            return root - fwd * 2f;
        }

        // 0 no favorite, 1 stored, 2 near the totem, 3 elsewhere, 4 gone.
        internal static int WindowState(Player p, Totem totem, out string name, out string detail)
        {
            name = "";
            detail = "";
            var t = Get(p);
            if (t == null) return 0;
            name = t.Name();

            // What sets it apart: element, glow, saddle and halter.
            var bits = new List<string>();
            LookTags(t.Look, bits);
            // Falls back to the last saddle when the record says none is worn, unlike Detail,
            // which shows only a worn saddle.
            var sd = SaddleOn(t) > 0 ? SaddleOn(t) : t.Saddle;
            if (sd > 0) bits.Add(SaddleLine(sd));
            if (t.Halter) bits.Add("wears a halter");
            detail = string.Join(", ", bits.ToArray());

            if (Stored(p)) return 1;

            var live = FindLoaded(t.Id);
            if (live != null && !live.IsDead() && Vector3.Distance(live.transform.position, totem.transform.position) <= StoreRange)
                return 2;
            if (live != null || FindZdo(t.Id) != null) return 3;
            return 4;
        }
        const string RpcCall = "Evremex_CallMount";
        const string RpcAnswer = "Evremex_CallMountAnswer";

        // The color each element's name is shown in.
        static string ElementColor(int el)
        {
            switch (el)
            {
                case Drake.Fire:
                    return "#FF7A3D";
                case Drake.Poison:
                    return "#8FE05A";
                case Drake.Earth:
                    return "#C9A26B";
                case Drake.Lightning:
                    return "#FFE45C";
                default:
                    return "#8FD8FF";
            }
        }

        /// <summary>
        /// Adds a colored element tag for e &gt;= 1 and one glow tag when either g=1 or hg=1 is
        /// present.
        /// </summary>
        static void LookTags(string look, List<string> d)
        {
            int el = 0;
            var glow = false;
            foreach (var part in (look ?? "").Split(','))
                if (part.StartsWith("e=")) int.TryParse(part.Substring(2), out el);
                else if (part == "g=1" || part == "hg=1") glow = true;
            if (el >= 1)
                d.Add("<color=" + ElementColor(el) + ">" + Drake.ElementName(el) + "</color>");
            if (glow) d.Add("<color=#FFD66B>glows</color>");
        }

        /// <summary>
        /// Clamps the tier to 1..6 before indexing Tiers.Line, so tier 0 or 9 can't go out of
        /// range.
        /// </summary>
        static string SaddleLine(int tier)
        {
            tier = Mathf.Clamp(tier, 1, 6);
            return "<color=#d8b080>" + Tiers.Line[tier] + " Saddle (armor " +
                Mathf.RoundToInt(SaddleArmor.ArmorOf(tier)) + ")</color>";
        }

        // What sets one animal apart from another: its kind when it carries a
        // name of its own, element and glow, the saddle it wears and its halter.
        static string Detail(Template t)
        {
            var d = new List<string>();
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(t.Prefab) : null;
            var keepKind = prefab != null ? prefab.GetComponent<Character>() : null;
            var kind = keepKind != null && Localization.instance != null
                ? Localization.instance.Localize(keepKind.m_name) : t.Prefab;
            if (kind != t.Name()) d.Add(kind);
            LookTags(t.Look, d);
            if (SaddleOn(t) > 0) d.Add(SaddleLine(SaddleOn(t)));
            if (t.Halter) d.Add("wears a halter");
            return string.Join(", ", d.ToArray());
        }

        /// <summary>
        /// Returns null when the animal may be stored, else the message for the first failed check.
        /// The checks go from basic eligibility through distance, favorite and claim to rider.
        /// </summary>
        static string StableRefusal(Player p, Character c, Totem totem)
        {
            if (c == null || c.IsPlayer() || c.IsDead() || !c.IsTamed() || Sea.IsSeaMount(c))
                return "It can't be stored.";
            if (Vector3.Distance(c.transform.position, totem.transform.position) > StoreRange)
                return c.GetHoverName() + " has to be near the totem.";
            var z = Zdo(c);
            if (z == null) return "It can't be stored.";
            var fav = Get(p);
            if (fav != null && z.GetLong(IdKey, 0L) == fav.Id)
                return c.GetHoverName() + " is your favorite: store it above.";
            var owner = z.GetLong(FavOwnerKey, 0L);
            if (owner != 0 && owner != p.GetPlayerID())
                return c.GetHoverName() + " is another player's favorite mount.";
            var rider = Mount.RiderOf(c);
            if (Mount.IsRidden(c) || (rider != 0 && Leash.FindPlayer(rider) != null))
                return "Someone is riding " + c.GetHoverName() + ".";
            return null;
        }

        /// <summary>
        /// The last e= part that is present sets the value; an unparsable one reads as 0.
        /// </summary>
        static int ElementIn(string look)
        {
            var el = 0;
            foreach (var part in (look ?? "").Split(','))
                if (part.StartsWith("e=")) int.TryParse(part.Substring(2), out el);
            return el;
        }

        // The share of health kept in the look (hp=), full when it is missing.
        static float HpIn(string look)
        {
            foreach (var part in (look ?? "").Split(','))
                if (part.StartsWith("hp=") && float.TryParse(part.Substring(3),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var hp))
                    return Mathf.Clamp01(hp);
            return 1f;
        }

        /// <summary>
        /// Max health is taken as at least 1, so a zero maximum can't divide by zero.
        /// </summary>
        static float HpOf(Character c)
        {
            return c == null ? 1f : Mathf.Clamp01(c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth()));
        }

        // The max health kept in the look (hm=), 0 when it is missing.
        static float MaxHpIn(string look)
        {
            foreach (var part in (look ?? "").Split(','))
                if (part.StartsWith("hm=") && float.TryParse(part.Substring(3),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var hm))
                    return Mathf.Max(0f, hm);
            return 0f;
        }

        /// <summary>
        /// The localized creature name when the prefab and localization exist, else the prefab name
        /// as given.
        /// </summary>
        internal static string KindOf(string prefab)
        {
            var d = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            var c = d != null ? d.GetComponent<Character>() : null;
            return c == null || Localization.instance == null
                ? prefab : Localization.instance.Localize(c.m_name);
        }

        // Whether the look carries a glow.
        static bool GlowsIn(string look)
        {
            foreach (var part in (look ?? "").Split(','))
                if (part == "g=1" || part == "hg=1") return true;
            return false;
        }

        // --- the other animals in the totems ----------------------------------

        // The tamed animals that may be stored at this totem, nearest first.
        internal static List<Character> StableCandidates(Player p, Totem totem)
        {
            var list = new List<Character>();
            var at = totem.transform.position;
            foreach (var c in Character.GetAllCharacters())
                if (c != null && !c.IsPlayer() && c.IsTamed() && StableRefusal(p, c, totem) == null)
                    list.Add(c);
            list.Sort((a, b) => Vector3.Distance(a.transform.position, at)
                .CompareTo(Vector3.Distance(b.transform.position, at)));
            return list;
        }

        internal static string AnimalDetail(Character c)
        {
            var kind = Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
            var d = new List<string>();
            if (kind != c.GetHoverName()) d.Add(kind);
            LookTags(LookOf(Zdo(c)), d);
            if (Mount.SaddleTier(c) > 0) d.Add(SaddleLine(Mount.SaddleTier(c)));
            if (Halter.Wears(c)) d.Add("wears a halter");
            return string.Join(", ", d.ToArray());
        }

        /// <summary>
        /// Stores the favorite as the favorite: the record keeps its id and gets the stored flag,
        /// so Call directs the player to a totem and MakeFavorite knows to move it to the stable.
        /// </summary>
        internal static void StoreAt(Player p, Totem totem)
        {
            var t = Get(p);
            if (t == null || Stored(p)) return;
            var c = FindLoaded(t.Id);
            if (c == null || c.IsDead() || Vector3.Distance(c.transform.position, totem.transform.position) > StoreRange)
            {
                p.Message(MessageHud.MessageType.Center, t.Name() + " has to be near the totem.");
                return;
            }
            var rider = Mount.RiderOf(c);
            if (Mount.IsRidden(c) || (rider != 0 && Leash.FindPlayer(rider) != null))
            {
                p.Message(MessageHud.MessageType.Center, "Someone is riding " + t.Name() + ".");
                return;
            }
            var nv = Leash.View(c);
            if (nv == null || !nv.IsValid()) return;
            if (!nv.IsOwner()) nv.ClaimOwnership();

            // Recorded as it is now (its color, hp, gear, stars) before it goes away.
            p.m_customData[WorldKey("favorite")] = Capture(c, t.Id).Save();
            Bags.SpillNow(c);
            Tie.Untie(c);
            SetStored(p, true);
            SetDead(p, false);
            var name = t.Name();
            Plugin.Debug("[favorite] stored " + name + " in a totem");
            Glow.Leave(c, true);
            Effects.Shake(0.4f);
            p.Message(MessageHud.MessageType.Center, name + " rests inside the Beast Totem.");
        }

        /// <summary>
        /// Spawns the stored favorite under a new generation with keepSaddle true, so its saddle
        /// and health share come back. The spawned animal is marked as a copy carrying the same id.
        /// </summary>
        internal static void TakeOutAt(Player p, Totem totem)
        {
            var t = Get(p);
            if (t == null || !Stored(p)) return;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(t.Prefab) : null;
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                p.Message(MessageHud.MessageType.Center, "Your favorite mount (" + t.Prefab + ") doesn't exist in this game.");
                return;
            }

            var gen = DateTime.UtcNow.Ticks;
            SetGen(p, gen);
            SetStored(p, false);
            SetDead(p, false);

            // Older called copies are sent away by the regular sweep.
            var at = SpotNear(totem.transform.position, Flat(p.transform.position - totem.transform.position));
            var looking = Flat(p.transform.position - at);
            var c = Spawn(p, t, prefab, at, Quaternion.LookRotation(looking), gen, true);
            Glow.Arrive(c);
            p.Message(MessageHud.MessageType.Center, t.Name() + " comes out of the Beast Totem.");
            Effects.Shake(0.4f);
        }

        // --- the claim on a favorite -------------------------------------------

        // Frees the animal from this player's claim on it.
        static void ReleaseLock(Character c, Player p)
        {
            var z = Zdo(c);
            if (z == null || z.GetLong(FavOwnerKey, 0L) != p.GetPlayerID()) return;
            var nv = Leash.View(c);
            if (!nv.IsOwner()) nv.ClaimOwnership();
            z.Set(FavOwnerKey, 0L);
            z.Set(FavOwnerNameKey, "");
            z.Set(CopyByKey, 0L);
        }

        internal static bool Stored(Player p)
        {
            return p != null && p.m_customData.TryGetValue(WorldKey("favoriteStored"), out var v) && v == "1";
        }

        static void SetStored(Player p, bool on)
        {
            if (on) p.m_customData[WorldKey("favoriteStored")] = "1";
            else p.m_customData.Remove(WorldKey("favoriteStored"));
        }

        // --- renaming --------------------------------------------------------

        static void SetTemplateName(Template t, string name)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(t.Prefab) : null;
            if (prefab != null && prefab.GetComponent<Tameable>() != null)
            {
                t.TamedName = name;
                t.OurName = "";
            }
            else
            {
                t.OurName = name;
                t.TamedName = "";
            }
        }

        /// <summary>
        /// For example, " a|b\nc " becomes "ab c". Anything past 20 characters is cut after
        /// trimming.
        /// </summary>
        static string CleanName(string name)
        {
            name = (name ?? "").Replace("|", "").Replace("\n", " ").Replace("\r", "").Trim();
            return name.Length > 20 ? name.Substring(0, 20) : name;
        }

        /// <summary>
        /// Renames the loaded instance, if there is one, and the saved record; an unloaded ZDO is
        /// not touched.
        /// </summary>
        internal static void RenameFavorite(Player p, string name)
        {
            var t = Get(p);
            if (t == null) return;
            name = CleanName(name);
            var live = FindLoaded(t.Id);
            if (live != null) SetLiveName(live, name);
            SetTemplateName(t, name);
            p.m_customData[WorldKey("favorite")] = t.Save();
            Plugin.Debug("[rename] favorite is now '" + name + "'");
        }

        /// <summary>
        /// The debug line shows the name as passed in, before CleanName.
        /// </summary>
        internal static void RenameStored(Player p, int index, string name)
        {
            var list = StableList(p);
            if (index < 0 || index >= list.Count) return;
            SetTemplateName(list[index], CleanName(name));
            SaveStable(p, list);
            Plugin.Debug("[rename] stored animal " + index + " is now '" + name + "'");
        }

        /// <summary>
        /// Renames the live animal; its record is updated only when it is the favorite, because
        /// stable animals are not in the world.
        /// </summary>
        internal static void RenameAnimal(Player p, Character c, string name)
        {
            if (c == null) return;
            name = CleanName(name);
            SetLiveName(c, name);
            var t = Get(p);
            var z = Zdo(c);
            if (t != null && z != null && z.GetLong(IdKey, 0L) == t.Id)
            {
                SetTemplateName(t, name);
                p.m_customData[WorldKey("favorite")] = t.Save();
            }
        }

        /// <summary>
        /// Uses Tameable.SetText when the creature has a Tameable, else Rename.Set.
        /// </summary>
        static void SetLiveName(Character c, string name)
        {
            var tame = c.GetComponent<Tameable>();
            if (tame != null)
            {
                tame.SetText(name);
                return;
            }
            Rename.Set(c, name);
        }

        // A call waiting for the server's answer.
        class Ask
        {
            public Template Template;
            public Vector3 At;
            public Quaternion Facing;
            public long Gen;
            /// <summary>
            /// Game time after which CheckAsk gives up on the answer.
            /// </summary>
            public float Until;
        }
    }
}
