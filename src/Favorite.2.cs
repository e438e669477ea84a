using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Evremex;

/// One animal can be your favorite mount. Press your call key facing a
/// saddled animal of yours and it remembers what it takes to bring it back:
/// its prefab name, its stars, its saddle, its halter and its names.
///
/// Press the call key anywhere and the favorite comes to you, loaded close by
/// or far away. After it dies, look at a Beast Totem and press the call key:
/// the totem brings the animal back for five food, taken from your own bag
/// and from the chests around it, in that order.
[HarmonyPatch]
static class Favorite
{
    /// <summary>
    /// The stable string hash gives the same key on every machine, so all peers read the same ZDO
    /// fields.
    /// </summary>
    static readonly int IdKey = "Evremex_favId".GetStableHashCode();
    static readonly int LastSaddleKey = "Evremex_lastSaddle".GetStableHashCode();

    // An animal brought back at a totem is a COPY of the favorite: it remembers
    // who made it and in which call generation, so copies from older calls are
    // sent away on the next sweep.
    static readonly int CopyOfKey = "Evremex_copyOf".GetStableHashCode();
    static readonly int CopyGenKey = "Evremex_copyGen".GetStableHashCode();
    static readonly int CopyByKey = "Evremex_copyBy".GetStableHashCode();
    static readonly int OurNameKey = "Evremex_name".GetStableHashCode();

    const float Cooldown = 3f;
    static float _lastCall = -100f;
    static float _nextSweep;

    /// <summary>
    /// The world UID is part of the key, so a player has one favorite per world. With no ZNet the
    /// UID is 0.
    /// </summary>
    static string WorldKey(string what)
    {
        long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
        return "Evremex_" + what + "_" + world;
    }

    static Template Get(Player p)
    {
        if (p != null && p.m_customData.TryGetValue(WorldKey("favorite"), out string v))
            return Template.Load(v);
        return null;
    }

    static long Gen(Player p)
    {
        if (p != null && p.m_customData.TryGetValue(WorldKey("favoriteGen"), out string v)
            && long.TryParse(v, out long g)) return g;
        return 0L;
    }

    static ZDO Zdo(Character c)
    {
        ZNetView nv = Leash.View(c);
        return nv != null && nv.IsValid() ? nv.GetZDO() : null;
    }

    internal static bool IsFavorite(Character c)
    {
        ZDO z = Zdo(c);
        Template t = Get(Player.m_localPlayer);
        return z != null && t != null && z.GetLong(IdKey, 0L) == t.Id;
    }

    /// A called copy of the favorite, made at a totem.
    internal static bool IsCalled(Character c)
    {
        ZDO z = Zdo(c);
        return z != null && z.GetLong(CopyOfKey, 0L) != 0L;
    }

    /// Remembers the saddle tier last seen on this animal.
    internal static void MarkSaddled(ZNetView nv, int tier)
    {
        if (nv != null && nv.IsValid()) nv.GetZDO().Set(LastSaddleKey, tier);
    }

    static int SaddleFor(Character c)
    {
        int now = Mount.SaddleTier(c);
        if (now > 0) return now;
        ZDO z = Zdo(c);
        // When no saddle is worn now, the tier remembered by MarkSaddled is used, kept to 0–5. An
        // animal that ever wore a saddle can stay the favorite.
        return z == null ? 0 : Mathf.Clamp(z.GetInt(LastSaddleKey, 0), 0, 5);
    }

    // Only a real steed can be the favorite: tamed, rideable, with a saddle
    // worn now or before. Sea mounts are handled elsewhere.
    internal static bool CanBeFavorite(Character c) =>
        c != null && !c.IsPlayer() && !c.IsDead() && c.IsTamed()
        && !Sea.IsSeaMount(c) && c.GetComponent<Mount>() != null
        && Mount.Rideable(c) && SaddleFor(c) > 0;

    static string Key() => Plugin.CallKey.Value.ToString();

    internal static string HoverLine(Character c)
    {
        if (!Plugin.Enabled.Value || Plugin.CallKey.Value.MainKey == KeyCode.None
            || !CanBeFavorite(c))
            return "";

        return IsFavorite(c)
            ? "\n<color=#ffd040>★ Favorite mount</color>" + (IsCalled(c) ? " (called)" : "")
              + "  [<color=yellow><b>" + Key() + "</b></color>] Remove"
            : "\n[<color=yellow><b>" + Key() + "</b></color>] Make favorite mount";
    }

    internal static void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;

        Register();
        CheckAsk(p);

        if (Time.time > _nextSweep)
        {
            _nextSweep = Time.time + 2f;
            SendOldAway(p);
        }

        bool down = Plugin.CallKey.Value.MainKey != KeyCode.None
            && Plugin.CallKey.Value.IsDown();
        if (!down) return;
        if (Chat.instance != null && Chat.instance.HasFocus()) return;
        if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
            || InventoryGui.IsVisible() || Minimap.IsOpen()) return;
        if (p.IsDead() || p.InCutscene() || p.IsTeleporting()) return;

        GameObject hover = p.GetHoverObject();

        // A totem brings a dead favorite back.
        Totem totem = hover != null ? hover.GetComponentInParent<Totem>() : null;
        if (totem != null)
        {
            Revive(p, totem);
            return;
        }

        // Looking at a tamed land mount makes it the favorite (or undoes it).
        Character under = hover != null ? hover.GetComponentInParent<Character>() : null;
        if (under != null && !under.IsPlayer() && under.IsTamed()
            && under.GetComponent<Mount>() != null && !Sea.IsSeaMount(under))
        {
            Toggle(p, under);
            return;
        }

        Call(p);
    }

    static void Toggle(Player p, Character c)
    {
        string name = c.GetHoverName();
        if (IsFavorite(c))
        {
            p.m_customData.Remove(WorldKey("favorite"));
            p.Message(MessageHud.MessageType.Center, name + " is no longer your favorite mount.");
            return;
        }
        if (!CanBeFavorite(c))
        {
            p.Message(MessageHud.MessageType.Center,
                Mount.Rideable(c) ? "Put a saddle on " + name + " first." : name + " can't be ridden.");
            return;
        }

        // Its id lives on the animal's own ZDO, so it stays the same body
        // wherever it goes.
        ZNetView nv = Leash.View(c);
        ZDO z = nv.GetZDO();
        long id = z.GetLong(IdKey, 0L);
        if (id == 0L)
        {
            // The id is written to the ZDO only by its owner, so ownership is claimed first;
            // otherwise the write would not be kept.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            System.Random rnd = new System.Random();
            while (id == 0L) id = ((long)rnd.Next() << 31) ^ rnd.Next() ^ System.DateTime.UtcNow.Ticks;
            z.Set(IdKey, id);
        }

        Template t = new Template
        {
            Id = id,
            Prefab = Utils.GetPrefabName(c.gameObject),
            Level = c.GetLevel(),
            Saddle = SaddleFor(c),
            Halter = Halter.Wears(c),
            TamedName = z.GetString(ZDOVars.s_tamedName, ""),
            OurName = z.GetString(OurNameKey, "")
        };
        p.m_customData[WorldKey("favorite")] = t.Save();
        p.Message(MessageHud.MessageType.Center,
            name + " is now your favorite mount. Press " + Key() + " to call it.");
        Plugin.Debug("[favorite] " + t.Save());
    }

    /// Press your call key and the favorite mount comes: a loaded body is
    /// moved next to you, a far one is moved through its ZDO, and on a client
    /// the server is asked to bring it over. If it died, a Beast Totem brings
    /// it back.
    static void Call(Player p)
    {
        Template t = Get(p);
        if (t == null)
        {
            p.Message(MessageHud.MessageType.Center,
                "No favorite mount yet: look at a saddled animal and press " + Key() + ".");
            return;
        }
        // Riding: never yank yourself off it.
        if (Mount.RiddenCharacter() != null || p.IsAttached()) return;
        // The cooldown is checked before _lastCall is set, so a failed lookup below doesn't start
        // the three seconds.
        if (Time.time - _lastCall < Cooldown) return;

        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(t.Prefab) : null;
        if (prefab == null || prefab.GetComponent<Character>() == null)
        {
            p.Message(MessageHud.MessageType.Center,
                "Your favorite mount (" + t.Prefab + ") doesn't exist in this game.");
            return;
        }

        _lastCall = Time.time;
        // Ticks are used as the generation. Each call gets a larger number than the last, and any
        // nonzero value differs from the 0 of a fresh player.
        long gen = System.DateTime.UtcNow.Ticks;
        Vector3 at = Spot(p);
        Quaternion facing = Quaternion.LookRotation(Flat(p.transform.forward));

        Character loaded = FindLoaded(t.Id);
        if (loaded != null)
        {
            // A rider id is only a block while that player can still be found. A stale id from
            // someone who left doesn't stop the call.
            long rider = Mount.RiderOf(loaded);
            if (rider != 0 && rider != p.GetPlayerID() && Leash.FindPlayer(rider) != null)
            {
                p.Message(MessageHud.MessageType.Center, "Someone is riding " + loaded.GetHoverName() + ".");
                return;
            }
            // The generation is stored before the sweep, so the sweep sees copies with the old
            // generation as old. The body being moved already has its CopyGenKey updated inside
            // MoveLoaded.
            SetGen(p, gen);
            SetDead(p, false);
            MoveLoaded(loaded, at, facing, gen);
            SendOldAway(p);
            Arrived(p, loaded.GetHoverName());
            return;
        }

        // Not loaded here, but its ZDO is known: move it through the ZDO.
        ZDO z = FindZdo(t.Id);
        if (z != null)
        {
            long rider = z.GetLong(Mount.RiderKey, 0L);
            if (rider != 0L && rider != p.GetPlayerID() && Leash.FindPlayer(rider) != null)
            {
                p.Message(MessageHud.MessageType.Center, "Someone is riding " + t.Name() + ".");
                return;
            }
            SetGen(p, gen);
            SetDead(p, false);
            MoveFar(z, at, facing, ZDOMan.GetSessionID(), gen);
            SendOldAway(p);
            Arrived(p, t.Name());
            return;
        }

        if (Dead(p)) SayDied(p, t);

        // On a client the server knows every body: ask it to bring the
        // favorite over.
        else if (ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
        {
            // The request is remembered, so the answer can apply its generation and name, and a
            // missing answer can be reported.
            _ask = new Ask { Template = t, At = at, Facing = facing, Gen = gen, Until = Time.time + 4f };
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcCall,
                new object[] { t.Id, at, facing, gen });
        }
        else
        {
            // We are the server: it is gone.
            SetDead(p, true);
            SayDied(p, t);
        }
    }

    static bool Dead(Player p)
    {
        return p != null && p.m_customData.TryGetValue(WorldKey("favoriteDead"), out string v) && v == "1";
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

    // ------------------------------------------------------------------
    // Multiplayer: a client asks the server to move a far body, and
    // whoever owns a dying favorite tells everyone.
    // ------------------------------------------------------------------

    static void SetGen(Player p, long gen)
    {
        p.m_customData[WorldKey("favoriteGen")] = gen.ToString();
    }

    static void Arrived(Player p, string name)
    {
        p.Message(MessageHud.MessageType.Center, name + " comes to you.");
        Effects.Shake(0.3f);
    }

    /// A fresh copy from the favorite's template: saddle, halter, level,
    /// name, home.
    static void Spawn(Player p, Template t, GameObject prefab, Vector3 at, Quaternion facing, long gen)
    {
        GameObject go = Object.Instantiate(prefab, at, facing);
        Character c = go.GetComponent<Character>();
        ZNetView nv = Leash.View(c);
        if (c == null || nv == null || !nv.IsValid())
        {
            p.Message(MessageHud.MessageType.Center, "Your favorite mount couldn't come.");
            return;
        }
        ZDO z = nv.GetZDO();
        // Level 1 is the base, so SetLevel is called only for starred animals.
        if (t.Level > 1) c.SetLevel(t.Level);
        z.Set(IdKey, t.Id);
        z.Set(CopyOfKey, t.Id);
        z.Set(CopyGenKey, gen);
        z.Set(CopyByKey, p.GetPlayerID());
        // The saddle is remembered, not worn: the copy comes back bare but can still be a
        // favorite, and the message tells the player to saddle it again.
        z.Set(LastSaddleKey, t.Saddle);
        if (t.Halter) z.Set(Halter.Key, 1);
        if (!string.IsNullOrEmpty(t.TamedName)) z.Set(ZDOVars.s_tamedName, t.TamedName);
        if (!string.IsNullOrEmpty(t.OurName)) z.Set(OurNameKey, t.OurName);
        c.SetTamed(true);
        if (t.Halter) Home.Set(c, at);
        Plugin.Debug("[favorite] brought back a " + t.Prefab + " (stars " + t.Level + ") at a totem");
    }

    static Character FindLoaded(long id)
    {
        Character stray = null;
        foreach (Character c in Character.GetAllCharacters())
        {
            ZDO z = Zdo(c);
            if (z == null || c.IsDead() || z.GetLong(IdKey, 0L) != id) continue;
            // A body without CopyOfKey is the tamed original, and it wins over any copy. Otherwise
            // the first living copy found is used.
            if (z.GetLong(CopyOfKey, 0L) == 0)
                return c;                                       // the real one
            if (stray == null) stray = c;                       // else the first copy
        }
        return stray;
    }

    static ZDO FindZdo(long id)
    {
        if (ZDOMan.instance == null || AllZdos == null) return null;
        // The game's ZDO table is read by reflection. If that field can't be found, the far lookup
        // simply finds nothing.
        Dictionary<ZDOID, ZDO> all = AllZdos.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
        if (all == null) return null;
        ZDO stray = null;
        foreach (ZDO z in all.Values)
        {
            if (z == null || !z.IsValid() || z.GetLong(IdKey, 0L) != id) continue;
            // Same rule as FindLoaded: the original ZDO is preferred, and a copy is used only when
            // no original is left.
            if (z.GetLong(CopyOfKey, 0L) == 0) return z;
            if (stray == null) stray = z;
        }
        return stray;
    }

    static void MoveLoaded(Character c, Vector3 at, Quaternion facing, long gen)
    {
        ZNetView nv = Leash.View(c);
        if (!nv.IsOwner()) nv.ClaimOwnership();
        ZDO z = nv.GetZDO();
        // A copy is moved into the current generation, so the sweep that follows doesn't send away
        // the body it just brought.
        if (z.GetLong(CopyOfKey, 0L) != 0) z.Set(CopyGenKey, gen);
        Tie.Untie(c);
        // A home is moved only if one was set. A zero vector means no home, so free-roaming
        // animals get no new home.
        if (z.GetVec3(Home.HomeKey, Vector3.zero) != Vector3.zero) Home.Set(c, at);

        c.transform.position = at;
        c.transform.rotation = facing;
        Rigidbody body = c.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.position = at;
            // The rigidbody is reset as well as the transform. Otherwise physics would pull the
            // body back or keep its old speed.
            body.linearVelocity = Vector3.zero;
        }
        z.SetPosition(at);
        z.SetRotation(facing);
        Plugin.Debug("[favorite] brought " + c.name + " over (it was loaded)");
    }

    static void MoveFar(ZDO z, Vector3 at, Quaternion facing, long newOwner, long gen)
    {
        // The ZDO is taken over first so the position and home changes are ours to make, then it
        // is handed to newOwner. On a server call newOwner is the asking client, so that client
        // simulates the body when it arrives.
        z.SetOwner(ZDOMan.GetSessionID());
        if (z.GetLong(CopyOfKey, 0L) != 0) z.Set(CopyGenKey, gen);
        Tie.Clear(z);
        if (z.GetVec3(Home.HomeKey, Vector3.zero) != Vector3.zero) z.Set(Home.HomeKey, at);
        z.SetPosition(at);
        z.SetRotation(facing);
        if (newOwner != ZDOMan.GetSessionID()) z.SetOwner(newOwner);
        Plugin.Debug("[favorite] brought it over from far away (" + z.m_uid + ")");
    }

    static void Register()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        // Registration is tied to the current RPC instance, so it runs again after a new session
        // creates a new instance, and never twice on the same one.
        if (rpc == null || rpc == _registeredOn) return;
        rpc.Register<long, Vector3, Quaternion, long>(RpcCall, OnCall);
        rpc.Register<bool>(RpcAnswer, OnAnswer);
        rpc.Register<long, long, long>(RpcDied, OnDied);
        _registeredOn = rpc;
    }
    static ZRoutedRpc _registeredOn;

    static void OnCall(long sender, long id, Vector3 at, Quaternion facing, long gen)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;   // server only
        ZDO z = FindZdo(id);
        if (z != null)
        {
            MoveFar(z, at, facing, sender, gen);
            // The moved ZDO is pushed to the asking client at once, instead of waiting for normal
            // sync, so the body shows up next to that player.
            ZDOMan.instance.ForceSendZDO(sender, z.m_uid);
        }
        // The answer is always sent, found or not. The client uses it to decide between "comes to
        // you" and "died".
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, new object[] { z != null });
    }

    static void OnAnswer(long sender, bool found)
    {
        Ask ask = _ask;
        _ask = null;
        Player p = Player.m_localPlayer;
        // The answer is dropped if CheckAsk already gave up after its four-second window, or if no
        // call is waiting.
        if (ask == null || p == null) return;       // too late, or a stray answer
        SetGen(p, ask.Gen);
        SendOldAway(p);
        if (found)
        {
            SetDead(p, false);
            Arrived(p, ask.Template.Name());
        }
        else
        {
            SetDead(p, true);
            SayDied(p, ask.Template);
        }
    }

    static void CheckAsk(Player p)
    {
        // Until is four seconds after the ask. With no answer by then, the server is taken not to
        // run this add-on.
        if (_ask == null || Time.time < _ask.Until) return;
        string name = _ask.Template.Name();
        _ask = null;
        p.Message(MessageHud.MessageType.Center,
            name + " is too far away to call. On a server, Evremex must be on the server too for that.");
    }

    /// Copies of the favorite that you made in an older call generation are
    /// sent away, unless someone is riding them.
    static void SendOldAway(Player p)
    {
        long me = p.GetPlayerID();
        long gen = Gen(p);
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            ZDO z = Zdo(c);
            if (z == null || c.IsDead() || z.GetLong(CopyOfKey, 0) == 0) continue;
            // Only copies made by this player in another generation are sent away. A copy in the
            // current generation, or one being ridden, stays.
            if (z.GetLong(CopyByKey, 0) != me || z.GetLong(CopyGenKey, 0) == gen || Mount.IsRidden(c)) continue;

            long rider = Mount.RiderOf(c);
            // This is a second rider check by player id, so a mount ridden by someone else is not
            // taken from under them.
            if (rider != 0 && Leash.FindPlayer(rider) != null) continue;   // someone is riding it now
            ZNetView nv = Leash.View(c);
            if (!nv.IsOwner()) nv.ClaimOwnership();
            // Its saddlebags are spilled before it goes.
            Bags.SpillNow(c);
            Tie.Untie(c);
            Plugin.Debug("[favorite] sending the old called mount away (" + c.name + ")");
            ZNetScene.instance.Destroy(c.gameObject);
        }
    }

    // ------------------------------------------------------------------
    // Death, and bringing it back at a Beast Totem (five food from you
    // or nearby chests). If the favorite is still alive, the totem takes
    // nothing.
    // ------------------------------------------------------------------

    const int ReviveFood = 5;
    const float ChestRange = 30f;
    const string RpcDied = "Evremex_FavoriteDied";
    const string RpcCall = "Evremex_CallMount";
    const string RpcAnswer = "Evremex_CallMountAnswer";
    static readonly MethodInfo CheckAccess =
        AccessTools.Method(typeof(Container), "CheckAccess");
    static readonly FieldInfo AllZdos = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

    /// The owner of a dying animal with a favorite id tells everyone, so the
    /// player whose favorite it is can mark it dead.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    [HarmonyPrefix]
    static void OnDeath(Character __instance)
    {
        if (!Plugin.Enabled.Value || __instance == null || __instance.IsPlayer()
            || ZRoutedRpc.instance == null) return;
        ZDO z = Zdo(__instance);
        // Only the owner sends the message, so each death is reported once, not once per client
        // that has the animal loaded.
        if (z == null || !Leash.View(__instance).IsOwner()) return;
        long id = z.GetLong(IdKey, 0L);
        if (id == 0L) return;
        // The target 0 sends it to everyone. Each receiver checks in OnDied whether the id is its
        // own favorite.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcDied,
            new object[] { id, z.GetLong(CopyOfKey, 0L), z.GetLong(CopyGenKey, 0L) });
    }

    static void OnDied(long sender, long id, long copyOf, long gen)
    {
        Player p = Player.m_localPlayer;
        Template t = Get(p);
        if (t == null || t.Id != id) return;
        // A copy from an older call dying says nothing about the current
        // favorite: only the current generation counts.
        if (copyOf != 0L && gen != Gen(p)) return;
        SetDead(p, true);
        p.Message(MessageHud.MessageType.Center,
            t.Name() + " died! A Beast Totem can bring it back (" + Key() + ").");
        Plugin.Debug("[favorite] the favorite mount died");
    }

    /// The tooltip line for a Beast Totem while your favorite is dead.
    internal static string TotemLine()
    {
        Player p = Player.m_localPlayer;
        Template t = Get(p);
        return Plugin.Enabled.Value && t != null && Dead(p)
            && Plugin.CallKey.Value.MainKey != KeyCode.None
            ? "\n[<color=yellow><b>" + Key() + "</b></color>] Bring " + t.Name()
              + " back (" + ReviveFood + " food)"
            : "";
    }

    static void Revive(Player p, Totem totem)
    {
        Template t = Get(p);
        if (t == null)
        {
            p.Message(MessageHud.MessageType.Center, "You have no favorite mount.");
            return;
        }
        // A dead flag alone is not trusted. If a loaded body or a ZDO with this id still exists,
        // it is called, not rebuilt, so two living copies never come out of one call.
        if (!Dead(p) || FindLoaded(t.Id) != null || FindZdo(t.Id) != null)
        {
            SetDead(p, false);
            // Any body still known by this id means the animal is alive. The dead flag is cleared
            // so the totem takes nothing and the call key is used instead.
            p.Message(MessageHud.MessageType.Center,
                t.Name() + " is alive: press " + Key() + " anywhere to call it.");
            return;
        }
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(t.Prefab) : null;
        if (prefab == null || prefab.GetComponent<Character>() == null) return;

        if (!PayFood(p, totem.transform.position, prefab, out string paid))
        {
            p.Message(MessageHud.MessageType.Center,
                "Bring " + ReviveFood + " food to bring " + t.Name()
                + " back (what it eats, or food you eat), in your bag or in chests nearby.");
            return;
        }

        // A fresh generation makes every copy from earlier calls older than this one, so the next
        // sweep sends them away. This copy keeps the new generation.
        long gen = System.DateTime.UtcNow.Ticks;
        SetGen(p, gen);
        SetDead(p, false);
        Vector3 at = SpotNear(totem.transform.position, Flat(p.transform.position - totem.transform.position));
        Spawn(p, t, prefab, at, Quaternion.LookRotation(Flat(p.transform.position - at)), gen);
        p.Message(MessageHud.MessageType.Center,
            t.Name() + " is back (" + ReviveFood + " " + paid + "). Saddle it again to ride.");
        Effects.Shake(0.6f);
    }

    /// Five food of one kind, your own bag first, then the chests around the
    /// totem: what the animal eats first, else food you eat yourself.
    static bool PayFood(Player p, Vector3 near, GameObject prefab, out string what)
    {
        what = "";
        List<Inventory> invs = new List<Inventory> { p.GetInventory() };
        List<Container> boxes = new List<Container>();
        foreach (Container c in Object.FindObjectsOfType<Container>())
        {
            if (c == null || c.GetInventory() == null) continue;
            // Saddlebag containers and graves are left out, so the price is never taken from an
            // animal's bags or a death pile.
            if (c.name == "Evremex_Bags" || c.GetComponent<TombStone>() != null) continue;
            if (Vector3.Distance(c.transform.position, near) > ChestRange) continue;
            if (c.IsInUse()) continue;
            // If CheckAccess can't be found by reflection, the access check is skipped and every
            // chest in range counts.
            if (CheckAccess != null && !(bool)CheckAccess.Invoke(c, new object[] { p.GetPlayerID() })) continue;
            ZNetView cnv = c.GetComponent<ZNetView>();
            if (cnv == null || !cnv.IsValid()) continue;
            boxes.Add(c);
            invs.Add(c.GetInventory());
        }

        MonsterAI ai = prefab.GetComponent<MonsterAI>();
        Dictionary<string, int> own = new Dictionary<string, int>();
        Dictionary<string, int> any = new Dictionary<string, int>();
        foreach (Inventory inv in invs)
        {
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                ItemDrop.ItemData.SharedData sh = it.m_shared;
                // What this animal eats, from its consume list.
                bool eats = ai != null && ai.m_consumeItems != null
                    && ai.m_consumeItems.Exists(f => f != null && f.m_itemData.m_shared.m_name == sh.m_name);
                // Food you eat yourself: kept as the last choice.
                bool edible = sh.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                    && (sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f);
                if (eats) own[sh.m_name] = (own.ContainsKey(sh.m_name) ? own[sh.m_name] : 0) + it.m_stack;
                else if (edible) any[sh.m_name] = (any.ContainsKey(sh.m_name) ? any[sh.m_name] : 0) + it.m_stack;
            }
        }
        string pick = null;
        // Food the animal eats is tried first, then any food the player could eat. Only a kind
        // with at least five in total across the bag and chests counts, so one kind pays the whole
        // price.
        foreach (KeyValuePair<string, int> kv in own) if (kv.Value >= ReviveFood) { pick = kv.Key; break; }
        if (pick == null) foreach (KeyValuePair<string, int> kv in any) if (kv.Value >= ReviveFood) { pick = kv.Key; break; }
        if (pick == null) return false;

        int need = ReviveFood;
        // Index 0 is the player's bag. Chest i sits at boxes[i - 1], so the bag is emptied first
        // and chests follow in the order they were found.
        for (int i = 0; i < invs.Count && need > 0; i++)
        {
            int have = invs[i].CountItems(pick, -1, true);
            if (have <= 0) continue;
            int take = Mathf.Min(have, need);
            if (i > 0)
            {
                ZNetView cnv = boxes[i - 1].GetComponent<ZNetView>();
                // Chest contents are changed only after claiming ownership, so the removal is
                // kept.
                if (!cnv.IsOwner()) cnv.ClaimOwnership();
            }
            invs[i].RemoveItem(pick, take, -1, true);
            need -= take;
        }
        what = Localization.instance != null ? Localization.instance.Localize(pick) : pick;
        Plugin.Debug("[favorite] paid " + ReviveFood + " " + pick + " (" + boxes.Count + " chests in reach)");
        return true;
    }

    // ------------------------------------------------------------------
    // What the favorite is remembered by, and where it comes to.
    // ------------------------------------------------------------------

    class Template
    {
        public long Id;
        public string Prefab;
        public int Level;
        public int Saddle;
        public bool Halter;
        public string TamedName;
        public string OurName;

        public string Save() => string.Join("|", new string[]
        {
            Id.ToString(), Prefab, Level.ToString(), Saddle.ToString(),
            Halter ? "1" : "0", Clean(TamedName), Clean(OurName)
        });

        public static Template Load(string v)
        {
            if (string.IsNullOrEmpty(v)) return null;
            string[] bits = v.Split('|');
            // Seven fields are needed. A shorter value counts as no favorite at all.
            if (bits.Length < 7) return null;
            Template t = new Template();
            if (!long.TryParse(bits[0], out t.Id) || !int.TryParse(bits[2], out t.Level)
                || !int.TryParse(bits[3], out t.Saddle)) return null;
            t.Prefab = bits[1];
            t.Halter = bits[4] == "1";
            t.TamedName = bits[5];
            t.OurName = bits[6];
            return t;
        }

        public string Name()
        {
            if (!string.IsNullOrEmpty(OurName)) return OurName;
            if (!string.IsNullOrEmpty(TamedName)) return TamedName;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Prefab) : null;
            Character c = prefab != null ? prefab.GetComponent<Character>() : null;
            return c != null && Localization.instance != null
                ? Localization.instance.Localize(c.m_name) : Prefab;
        }

        /// <summary>
        /// The pipe is the field separator, so it is stripped from names. For example "A|B" is
        /// saved as "AB", and Load still sees seven fields.
        /// </summary>
        static string Clean(string s) => (s ?? "").Replace("|", "");
    }

    /// A call still waiting for the server's answer.
    class Ask
    {
        public Template Template;
        public Vector3 At;
        public Quaternion Facing;
        public long Gen;
        public float Until;
    }
    static Ask _ask;

    /// Directions on the X/Z plane only, without a lean.
    static Vector3 Flat(Vector3 v)
    {
        v.y = 0;
        // A direction that is almost vertical has no flat part. It falls back to world forward, so
        // LookRotation never gets a zero vector.
        return v.sqrMagnitude < 0.001f ? Vector3.forward : v.normalized;
    }

    /// A clear little patch on the ground beside the player.
    static Vector3 Spot(Player p)
    {
        return Around(p.transform.position, Flat(p.transform.forward), 0f);
    }

    /// Beside the totem, sideways of the way to you.
    static Vector3 SpotNear(Vector3 totem, Vector3 towardYou)
    {
        // The totem spot starts sideways of the way to the player, so the copy doesn't appear
        // between the player and the totem.
        return Around(totem, Vector3.Cross(Vector3.up, towardYou), 0.6f);
    }

    /// Tries the four sides around a point, starting sideways of `fwd`: the one
    /// with a clear sightline on the ground and head height. `skip` moves the
    /// start of the sightline out from the point.
    static Vector3 Around(Vector3 root, Vector3 fwd, float skip)
    {
        int mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
        Vector3 side = Flat(Vector3.Cross(Vector3.up, fwd));
        fwd = Flat(fwd);
        foreach (Vector3 dir in new[] { -side, side, -fwd, fwd })
        {
            Vector3 p = root + dir * 2.5f;
            // A side is used only if nothing blocks the way at one unit up, and a 0.6 sphere at
            // head height is clear.
            if (!Physics.Linecast(root + dir * skip + Vector3.up,
                    p + Vector3.up, mask, QueryTriggerInteraction.Ignore)
                && !Physics.CheckSphere(p + Vector3.up * 1.3f, 0.6f, mask, QueryTriggerInteraction.Ignore))
            {
                if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit hit,
                        8f, mask, QueryTriggerInteraction.Ignore))
                    p.y = hit.point.y + 0.1f;
                else if (ZoneSystem.instance != null)
                    p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.1f;
                return p;
            }
        }
        // If all four sides are blocked, it lands 2 units behind the player, or behind the totem's
        // sideways start, with no clearance check.
        return root - fwd * 2f;
    }
}
