/*
 * Registers four console commands for testing and calls a handler for each when it is typed, all
 * working around the local player. bk_element rewrites the element, and maybe the glow, on the ZDO
 * of the drake being ridden. bk_tame tames nearby wild creatures, bk_hare spawns hares through
 * Breed.SpawnBaby, and bk_drake instantiates a Hatchling and sets its element, glow, stars and
 * tameness. Change and Tame claim a creature's network view before writing to it.
 */
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// Development console commands, so a single element can be tested without waiting for the loot lottery to land on one:
    /// <c>bk_drake [frost|fire|poison|earth|lightning] [glow]</c>, <c>bk_tame [range]</c> tames what is around, and
    /// <c>bk_element ...</c> changes the drake you are riding afterwards.
    /// </summary>
    [HarmonyPatch]
    internal static class DrakeCommand
    {
        /// <summary>
        /// Runs after the terminal sets up, so these commands are created alongside its own; none
        /// is kept in a variable here.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        private static void Add()
        {
            new Terminal.ConsoleCommand("bk_element", "[frost|fire|poison|earth|lightning] [glow|noglow] - changes the drake you are riding (Evremex)",
                (Terminal.ConsoleEvent)Change, true, false, false, false, false, false, null, false, false, false);
            new Terminal.ConsoleCommand("bk_tame", "[range=15] - tames every creature near you, any kind (Evremex, for testing)",
                (Terminal.ConsoleEvent)Tame, true, false, false, false, false, false, null, false, false, false);
            new Terminal.ConsoleCommand("bk_hare", "[count=6] [glow] [grown] - tamed hares in random farm colours (Evremex, for testing)",
                (Terminal.ConsoleEvent)Hares, true, false, false, false, false, false, null, false, false, false);
            new Terminal.ConsoleCommand("bk_drake", "[frost|fire|poison|earth|lightning] [glow] [stars 0-2] - a tamed grown drake (Evremex)",
                (Terminal.ConsoleEvent)Run, true, false, false, false, false, false, null, false, false, false);
        }

        /// <summary>A few hares in front of you, spawned as young ones are (glowing or grown if asked).</summary>
        private static void Hares(Terminal.ConsoleEventArgs args)
        {
            Player you = Player.m_localPlayer;
            if (you == null) return;

            int count = 6;
            bool glowing = false, grown = false;
            // args[0] is the command word itself, so reading starts at 1 and words may come in any
            // order. For example, "bk_hare 30 glow" gives 20 hares (clamped), all glowing. Unknown
            // words are ignored.
            for (int i = 1; i < args.Length; i++)
            {
                string w = args[i].ToLowerInvariant();
                if (w == "glow") glowing = true;
                else if (w == "grown") grown = true;
                else if (int.TryParse(w, out int n)) count = Mathf.Clamp(n, 1, 20);
            }

            // Hares are scattered within 2 m of a point 3 m ahead of the player.
            Vector3 spot = you.transform.position + you.transform.forward * 3f;
            for (int i = 0; i < count; i++)
            {
                Vector2 off = UnityEngine.Random.insideUnitCircle * 2f;
                Vector3 at = spot + new Vector3(off.x, 0f, off.y);
                // When solid ground height is found, the hare sits 0.2 m above it; otherwise it is
                // raised 0.5 m from the player's height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float h, 1000)) at.y = h + 0.2f;
                else at.y += 0.5f;
                Breed.SpawnBaby(at, spot, glowing, grown);
            }
            args.Context.AddString(count + " hare(s)" + (glowing ? ", all glowing" : "") + (grown ? ", grown" : "") + ".");
        }

        /// <summary>
        /// Any word not matched, "frost" included, gives Frost, and "stone" is taken as Earth.
        /// </summary>
        private static int Element(string want)
        {
            return want == "fire" ? Drake.Fire : want == "poison" ? Drake.Poison : want == "earth" || want == "stone" ? Drake.Earth
                : want == "lightning" ? Drake.Lightning : Drake.Frost;
        }

        private static void Change(Terminal.ConsoleEventArgs args)
        {
            Character riding = Mount.RiddenCharacter();
            ZNetView nv = riding != null && Drake.Is(riding) ? Leash.View(riding) : null;
            if (nv == null || !nv.IsValid()) { args.Context.AddString("Ride the drake first."); return; }
            // Ownership is claimed first, so the ZDO writes below come from the owner.
            if (!nv.IsOwner()) nv.ClaimOwnership();

            // With no element word, the drake becomes frost.
            int element = Element(args.Length > 1 ? args[1].ToLowerInvariant() : "frost");
            nv.GetZDO().Set(Drake.ElementKey, element);
            // A third word of "glow" sets glow to 1 and any other word, such as "noglow", sets it
            // to 0. Without a third word, glow is left as it was.
            if (args.Length > 2) nv.GetZDO().Set(Drake.GlowKey, args[2].ToLowerInvariant() == "glow" ? 1 : 0);
            args.Context.AddString("It is a " + Drake.ElementName(element) + " drake now. (A glow shows after getting off and on, or a moment later.)");
        }

        /// <summary>Tames every living wild creature around you, within 15 m or the range given.</summary>
        private static void Tame(Terminal.ConsoleEventArgs args)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            float range = 15f;
            // The range is parsed with the invariant culture, so "20.5" reads the same on every
            // locale.
            if (args.Length > 1) float.TryParse(args[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out range);

            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Players, dead creatures and tamed ones are skipped; any other kind counts.
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (Vector3.Distance(c.transform.position, me.transform.position) > range) continue;
                ZNetView nv = Leash.View(c);
                if (nv == null || !nv.IsValid()) continue;
                if (!nv.IsOwner()) nv.ClaimOwnership();
                c.SetTamed(true);
                n++;
            }
            args.Context.AddString(n + " creature(s) tamed within " + range + " m.");
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null) return;
            // args[1] is the element, and stars and glow are read from index 2 on.
            string want = args.Length > 1 ? args[1].ToLowerInvariant() : "frost";
            int element = Element(want);

            GameObject prefab = ZNetScene.instance.GetPrefab("Hatchling");
            if (prefab == null) { args.Context.AddString("No drake prefab."); return; }

            Vector3 at = player.transform.position + player.transform.forward * 4f + Vector3.up;
            // The drake is turned to face the player.
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-player.transform.forward));
            Character c = go.GetComponent<Character>();
            ZNetView nv = Leash.View(c);
            if (c == null || nv == null || !nv.IsValid()) return;
            ZDO z = nv.GetZDO();
            z.Set(Drake.ElementKey, element);
            int stars = 0;
            // For example, "bk_drake fire 5 glow" sets glow and clamps the stars to 2, giving
            // level 3 below. With 0 stars, SetLevel is not called and the prefab's level stays.
            for (int i = 2; i < args.Length; i++)
            {
                string a = args[i].ToLowerInvariant();
                if (a == "glow") z.Set(Drake.GlowKey, 1);
                else if (int.TryParse(a, out int s)) stars = Mathf.Clamp(s, 0, 2);
            }
            if (stars > 0) c.SetLevel(stars + 1);
            z.Set(Halter.Key, 1);
            c.SetTamed(true);
            Home.Set(c, at);
            Drake.KeepSize(c);
            args.Context.AddString("A grown " + Drake.ElementName(element) + " drake" + (stars > 0 ? " with " + stars + " star(s)" : "") + ".");
        }
    }
}
