/*
 * Carries the local player's ridden animal and every animal on their lasso through a portal, then
 * puts the player back in the saddle on arrival. Before and After bracket the game's portal
 * Teleport so that Went, on TeleportTo, acts only on portal crossings. Went places the animals
 * ahead of the exit and stores the mount's ZDOID. While the player is teleporting, Update keeps
 * the quiet window and the remount deadline alive. Afterwards it retries Remount until that works
 * or expires, and otherwise has Touching send a ridden animal's portal contact through the game's
 * Teleport.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Evremex;

[HarmonyPatch]
internal static class Portal
{
    /// <summary>
    /// Seconds of quiet kept alive while teleporting; a fresh crossing gets 8 × 3.75 = 30 seconds.
    /// </summary>
    const float QuietAfter = 8f;
    const float RemountWait = 15f;
    /// <summary>
    /// Seconds between portal overlap checks in Touching.
    /// </summary>
    const float Touch = 0.1f;

    /// <summary>
    /// True only between Before and After for the local player, so Went acts only on a TeleportTo
    /// reached from inside a portal teleport.
    /// </summary>
    static bool _viaPortal;
    static float _quietUntil;
    static float _remountUntil;
    static float _nextTouch;
    static float _lastTry;
    /// <summary>
    /// With _lastTry, this keeps Touching from invoking the same portal again within 3 seconds.
    /// </summary>
    static TeleportWorld _lastPortal;

    /// <summary>
    /// ZDOID of the mount to ride again after arrival; None means nothing is pending, and Update
    /// picks Remount or Touching by it.
    /// </summary>
    static ZDOID _remount = ZDOID.None;

    /// <summary>
    /// Null when the method can't be found, in which case Touching never fires.
    /// </summary>
    static readonly MethodInfo TeleportM = AccessTools.Method(typeof(TeleportWorld), "Teleport", new[] { typeof(Player) });

    internal static bool Quiet() => Time.time < _quietUntil;

    [HarmonyPatch(typeof(TeleportWorld), "Teleport"), HarmonyPrefix]
    static void Before(Player player)
    {
        _viaPortal = player != null && player == Player.m_localPlayer;
    }

    [HarmonyPatch(typeof(TeleportWorld), "Teleport"), HarmonyPostfix]
    static void After()
    {
        _viaPortal = false;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo)), HarmonyPostfix]
    static void Went(Player __instance, Vector3 pos, Quaternion rot, bool __result)
    {
        if (!_viaPortal || !__result || __instance != Player.m_localPlayer || !Plugin.Enabled.Value)
        {
            return;
        }
        // Cleared at once so a further TeleportTo inside the same portal call is not handled
        // twice.
        _viaPortal = false;

        Player player = __instance;
        _quietUntil = Time.time + QuietAfter * 3.75f;

        // Forward off the wall, whatever the portal's own pitch.
        Vector3 fwd = rot * Vector3.forward;
        fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.01f)
        {
            fwd = Vector3.forward;
        }
        fwd.Normalize();
        // Horizontal right of fwd: Cross(up, (0,0,1)) gives (1,0,0). Lassoed animals are spread
        // along this line.
        Vector3 side = Vector3.Cross(Vector3.up, fwd);

        Character mine = Mount.LeaveForPortal(player);
        if (mine != null)
        {
            Send(mine, pos + fwd * (mine.GetRadius() + 0.5f), rot);
            ZNetView nv = mine.GetComponent<ZNetView>();
            // Kept as an id rather than the Character so Remount can find the animal through
            // ZNetScene once the destination side is loaded.
            _remount = nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None;
            // Sixty seconds to start with; while the player is still teleporting, Update keeps
            // resetting it to RemountWait.
            _remountUntil = Time.time + 60f;
            Plugin.Debug($"[portal] {mine.name} goes through with you; you'll ride it again on the other side");
        }

        long id = player.GetPlayerID();
        int n = 0;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer() || c.IsDead() || c == mine)
            {
                continue;
            }
            if (Leash.Holder(Leash.View(c)) != id)
            {
                continue;
            }
            // Animals alternate sides, and the gap widens by one unit every second animal. With
            // radius 0.5 the offsets are +2, -2, +3, -3 and so on, each 1 + radius ahead.
            float sw = (n % 2 == 0 ? 1f : -1f) * (1.5f + c.GetRadius() + 1f * (n / 2));
            Send(c, pos + side * sw + fwd * (1f + c.GetRadius()), rot);
            n++;
        }
        if (n > 0)
        {
            Plugin.Debug($"[portal] {n} animal(s) on your lasso go through with you");
        }
    }

    static void Send(Character c, Vector3 at, Quaternion rot)
    {
        ZNetView nv = Leash.View(c);
        if (nv == null || !nv.IsValid())
        {
            return;
        }
        // Ownership is claimed so the position written below is the one the network keeps.
        if (!nv.IsOwner())
        {
            nv.ClaimOwnership();
        }

        c.transform.position = at;
        c.transform.rotation = rot;
        Rigidbody body = Leash.Body(c);
        if (body != null)
        {
            body.position = at;
            body.velocity = Vector3.zero;
        }

        // Saved to the ZDO too, so the animal stays where it landed however
        // late a zone loads it.
        nv.GetZDO().SetPosition(at);
        nv.GetZDO().SetRotation(rot);
        Home.Set(c, at);
        Leash.Grace(c);
    }

    internal static void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            // Without a local player, any pending remount is dropped.
            _remount = ZDOID.None;
            return;
        }

        // Still going through: keep the quiet wide and the wait alive, so a
        // slow portal never looks like a failed one.
        if (player.IsTeleporting())
        {
            _quietUntil = Mathf.Max(_quietUntil, Time.time + QuietAfter);
            if (!_remount.IsNone())
            {
                _remountUntil = Time.time + RemountWait;
            }
            return;
        }

        // While a remount is pending, no portal touch is checked.
        if (!_remount.IsNone())
        {
            Remount(player);
            return;
        }

        Touching(player);
    }

    static void Remount(Player p)
    {
        if (Time.time > _remountUntil)
        {
            Plugin.Debug("[portal] your animal didn't turn up on this side in time: get on it yourself");
            _remount = ZDOID.None;
            return;
        }

        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(_remount) : null;
        Character c = go != null ? go.GetComponent<Character>() : null;
        // The animal isn't found yet, so nothing changes and a later Update tries again until the
        // deadline.
        if (c == null || c.IsDead())
        {
            return;
        }

        // Brought forward so the mount happens where the player actually is, not
        // where the animal was left standing.
        if (Vector3.Distance(c.transform.position, p.transform.position) > 30f)
        {
            Send(c, p.transform.position + p.transform.forward * (c.GetRadius() + 0.5f), p.transform.rotation);
        }
        // The pending id is cleared only on success; a refused mount is retried on the next
        // Update.
        if (Mount.RideAgain(p, c))
        {
            Plugin.Debug($"[portal] riding {c.name} again");
            _remount = ZDOID.None;
        }
    }

    // Done by hand rather than waiting for a collision callback.
    static void Touching(Player p)
    {
        Character c = Mount.RiddenCharacter();
        if (c == null || Time.time < _nextTouch || TeleportM == null)
        {
            return;
        }
        // Checks run at most every Touch seconds.
        _nextTouch = Time.time + Touch;

        // All layers are searched with triggers included, because the portal's trigger collider is
        // what is looked for.
        Collider[] cols = Physics.OverlapSphere(c.GetCenterPoint(), c.GetRadius() + 0.4f, ~0, QueryTriggerInteraction.Collide);
        for (int i = 0; i < cols.Length; i++)
        {
            Collider col = cols[i];
            if (col == null || !col.isTrigger || col.GetComponent<TeleportWorldTrigger>() == null)
            {
                continue;
            }
            TeleportWorld tw = col.GetComponentInParent<TeleportWorld>();
            if (tw == null)
            {
                continue;
            }
            // One touch per crossing.
            if (tw == _lastPortal && Time.time < _lastTry + 3f)
            {
                // Break ends the scan for this tick even when the repeat guard blocks.
                break;
            }
            _lastPortal = tw;
            _lastTry = Time.time;
            // Invoking Teleport with the local player runs Before, so Went then carries the ridden
            // animal through just as for a walked crossing.
            Plugin.Debug($"[portal] {c.name} touched a portal with you on its back");

            // Through the game's own teleport code.
            TeleportM.Invoke(tw, new object[] { p });
            break;
        }
    }
}
