/*
 * Lets the local player name tamed creatures that have no Tameable component, and stores the name
 * as a string in the creature's ZDO under a hashed key. Press catches the alternate, non-held
 * interact on such a creature and opens the game's text input through Box, whose GetText and
 * SetText route to Name and Set. ShowName then shows any stored name in place of the hover name.
 */
using HarmonyLib;
using UnityEngine;

namespace Evremex;

[HarmonyPatch]
internal static class Rename
{
    static readonly int NameKey = "Evremex_name".GetStableHashCode();

    internal static bool Ours(Character c)
    {
        // Creatures with a Tameable are left to the game's own naming, and sea mounts are left out
        // too.
        return c != null && !c.IsPlayer() && c.GetComponent<Tameable>() == null && c.IsTamed() && !Sea.IsSeaMount(c);
    }

    static string Name(Character c)
    {
        ZNetView nv = Leash.View(c);
        return nv != null && nv.IsValid() ? nv.GetZDO().GetString(NameKey, "") : "";
    }

    // The game's own naming sheet, so the keyboard, the escape key, and the
    // cancel are all theirs too.
    internal static void Ask(Character c)
    {
        if (TextInput.instance == null || c == null)
        {
            return;
        }
        // Names are capped at 10 characters.
        TextInput.instance.RequestText(new Box(c), "$hud_rename", 10);
    }

    // The animal's name travels to every client through its own ZDO.
    internal static void Set(Character c, string text)
    {
        ZNetView nv = Leash.View(c);
        if (nv == null || !nv.IsValid())
        {
            return;
        }
        if (!nv.IsOwner())
        {
            nv.ClaimOwnership();
        }
        // Null becomes empty and whitespace is trimmed; an empty name makes ShowName fall back to
        // the game's name.
        nv.GetZDO().Set(NameKey, (text ?? "").Trim());
        Plugin.Debug($"[rename] {c.name} is now {text}");
    }

    [HarmonyPatch(typeof(Character), "GetHoverName"), HarmonyPostfix]
    static void ShowName(Character __instance, ref string __result)
    {
        if (!Plugin.Enabled.Value || __instance.IsPlayer() || __instance.GetComponent<Tameable>() != null)
        {
            return;
        }
        string given = Name(__instance);
        if (given.Length > 0)
        {
            __result = given;
        }
    }

    [HarmonyPriority(Priority.Low), HarmonyPatch(typeof(Player), nameof(Player.Interact)), HarmonyPrefix]
    static bool Press(Player __instance, GameObject go, bool hold, bool alt, bool __runOriginal)
    {
        // A decline higher up must not be spoken over.
        if (!__runOriginal)
        {
            // Returning false keeps the original skipped.
            return false;
        }
        if (!Plugin.Enabled.Value || !alt || hold || __instance != Player.m_localPlayer || go == null)
        {
            return true;
        }
        Character c = go.GetComponentInParent<Character>();
        if (!Ours(c) || Mount.Saddled(c) || Tie.Busy(__instance, c))
        {
            return true;
        }
        Ask(c);
        // Returning false also stops the game's own interact from running.
        return false;
    }

    internal static string HoverLine(Character c)
    {
        if (!Plugin.Enabled.Value || !Ours(c) || Mount.Saddled(c))
        {
            return "";
        }
        return "\n[<color=yellow><b>Shift + E</b></color>] Rename";
    }

    class Box : TextReceiver
    {
        readonly Character _c;
        internal Box(Character c) { _c = c; }
        public string GetText() { return Rename.Name(_c); }
        public void SetText(string text) { Rename.Set(_c, text); }
    }
}
