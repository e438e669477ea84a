using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Evremex
{
    // Tamed seals and deer breed in pairs when the place is not too crowded. A
    // baby is born a while after, tamed and tied to its mother's home, and grows
    // up on its own.
    [HarmonyPatch]
    internal static class Herd
    {
        /// <summary>
        /// Stored on the ZDO so a pregnancy outlives a reload or an owner change; 0 means not
        /// pregnant.
        /// </summary>
        private static readonly int DueKey = "Evremex_herdDue".GetStableHashCode();
        private const float PregnantSeconds = 60f;
        private const float GrowMinutes = 50f;   // minutes from birth to grown up
        /// <summary>
        /// Passed to Pairing.Tick; HerdLook calls Tick at this same ten-second pace.
        /// </summary>
        private const float CheckEvery = 10f;
        /// <summary>
        /// Metres, measured from this animal's position in Around.
        /// </summary>
        private const float CountRange = 10f;

        // More animals around and they are too crowded to find each other: it waits.
        private const int MaxAround = 5;

        // A fawn starts at half a deer's size.
        private const float FawnSize = 0.5f;

        // "Seal", "Seal_Pup", "Deer" or null.
        internal static string KindOf(Character c)
        {
            if (c == null) return null;

            // Kind is matched ignoring case; any other kind gives null, so Attach does nothing and
            // Breeds and Young are false.
            string kind = Mount.Kind(c.gameObject);
            if (string.Equals(kind, "Seal", StringComparison.OrdinalIgnoreCase)) return "Seal";
            if (string.Equals(kind, "Seal_Pup", StringComparison.OrdinalIgnoreCase)) return "Seal_Pup";
            if (string.Equals(kind, "Deer", StringComparison.OrdinalIgnoreCase)) return "Deer";
            return null;
        }

        internal static bool Breeds(Character c)
        {
            string kind = KindOf(c);
            return kind == "Seal" || kind == "Deer";
        }

        internal static void Attach(Character c)
        {
            if (KindOf(c) == null) return;
            if (c.GetComponent<HerdLook>() == null) c.gameObject.AddComponent<HerdLook>();
        }

        // A baby: a seal pup, or a deer not grown up yet.
        internal static bool Young(Character c)
        {
            string kind = KindOf(c);
            if (kind == "Seal_Pup") return true;
            if (kind != "Deer") return false;

            ZNetView nv = Leash.View(c);
            // A deer without a valid view counts as grown, not young.
            return nv != null && nv.IsValid() && Breed.Grown(nv.GetZDO()) < 1f;
        }

        // How far along is this one, whatever it is.
        internal static float GrownFraction(Character c, ZDO z)
        {
            // Hares go by Breed's clock, everything else by the fifty-minute clock below.
            return Breed.IsHare(c) ? Breed.Grown(z) : Grown(z);
        }

        // 0 just born ... 1 grown up; one without a birth date is grown.
        private static float Grown(ZDO z)
        {
            float born = z.GetFloat(Breed.BornKey, 0f);
            if (born <= 0f) return 1f;
            // Seconds since birth over 3000 seconds; born 1500 s ago gives 0.5.
            return Mathf.Clamp01((Breed.Now() - born) / (GrowMinutes * 60f));
        }

        internal static float Size(Character c, ZDO z)
        {
            if (KindOf(c) != "Deer") return 1f;
            // Only deer shrink, because a seal baby is a separate pup prefab. Half grown gives
            // Lerp(0.5, 1, 0.5) = 0.75.
            return Mathf.Lerp(FawnSize, 1f, Grown(z));
        }

        // A grown, tamed one of ours.
        internal static bool Adult(Character c)
        {
            ZNetView nv = Leash.View(c);
            if (c == null || c.IsDead() || !c.IsTamed() || nv == null || !nv.IsValid()) return false;

            string kind = KindOf(c);
            return (kind == "Seal" || kind == "Deer") && Grown(nv.GetZDO()) >= 1f;
        }

        internal static void Tick(Character c, ZNetView nv)
        {
            ZDO z = nv.GetZDO();

            // A baby grows up on its own, pair or not.
            string kind = KindOf(c);
            if (kind == "Seal_Pup")
            {
                // A grown pup becomes a seal.
                if (z.GetFloat(Breed.BornKey, 0f) > 0f && Grown(z) >= 1f) GrowSeal(c, nv);
                return;
            }

            float due = z.GetFloat(DueKey, 0f);

            // While pregnant, Tick returns here, so no new pairing starts before the birth.
            if (due > 0f)
            {
                if (Breed.Now() >= due)
                {
                    // Cleared before Birth, so a birth that fails for lack of a prefab is not
                    // retried on every check.
                    z.Set(DueKey, 0f);
                    Birth(c, kind);
                }
                return;
            }

            if (!Adult(c)) return;
            // The count includes this animal itself (distance 0), so four others nearby already
            // make five and block breeding.
            int around = Around(c, kind);
            // The partner must be a grown tamed one of the same kind; a true result starts the
            // pregnancy.
            if (Pairing.Tick(c, nv, CheckEvery, o => Adult(o) && KindOf(o) == kind, around >= MaxAround))
            {
                z.Set(DueKey, Breed.Now() + PregnantSeconds);
                Plugin.Debug("[herd] " + kind + " pregnant (" + around + " around)");
            }
        }

        private static int Around(Character c, string kind)
        {
            int n = 0;
            foreach (Character o in Character.GetAllCharacters())
            {
                if (o == null || o.IsDead()) continue;
                string k = KindOf(o);
                // For seals the pups count toward crowding; fawns share the "Deer" kind and always
                // count.
                if (k == kind || (kind == "Seal" && k == "Seal_Pup"))
                    if (Vector3.Distance(o.transform.position, c.transform.position) < CountRange) n++;
            }
            return n;
        }

        // Too crowded to breed.
        internal static bool Full(Character c)
        {
            return Around(c, KindOf(c)) >= MaxAround;
        }

        private static void Birth(Character mother, string kind)
        {
            // A seal is born a pup; a deer is born a small deer.
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(kind == "Seal" ? "Seal_Pup" : "Deer")
                : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[herd] no baby prefab for " + kind);
                return;
            }

            // A point on the circle 1.2 m from the mother, raised 0.2 m.
            Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * 1.2f;
            Vector3 at = mother.transform.position + new Vector3(off.x, 0.2f, off.y);

            ZNetView mv = Leash.View(mother);
            // Vector3.zero means no home, and then the baby is homed where it was born.
            Vector3 home = mv != null && mv.IsValid() ? mv.GetZDO().GetVec3(Home.HomeKey, Vector3.zero) : Vector3.zero;

            // Level 1, which Spawn leaves as the prefab's own.
            Character baby = Spawn(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f),
                home != Vector3.zero ? home : at, 1);
            if (baby == null) return;

            // The birth date is what makes HerdLook shrink a fawn to 0.5 and makes OurPup keep
            // vanilla Growup off.
            Leash.View(baby).GetZDO().Set(Breed.BornKey, Breed.Now());
            Breed.Effect("m_birthEffects", at);
            Plugin.Debug("[herd] a baby " + kind + " is born, scale " + baby.transform.localScale.x.ToString("0.00")
                + ", grown " + Mathf.RoundToInt(Grown(Leash.View(baby).GetZDO()) * 100f) + "%, look "
                + (baby.GetComponent<HerdLook>() != null ? "yes" : "NO"));
        }

        // seal_pup -> seal, same place. The pup's Growup has already been switched
        // off (Herd.OurPup), so it will not race this.
        private static void GrowSeal(Character pup, ZNetView nv)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Seal") : null;
            if (prefab == null) return;

            ZDO z = nv.GetZDO();
            Vector3 home = z.GetVec3(Home.HomeKey, Vector3.zero);
            Character seal = Spawn(prefab, pup.transform.position, pup.transform.rotation,
                home != Vector3.zero ? home : pup.transform.position, pup.GetLevel());
            if (seal == null) return;

            // The pup goes only after the seal exists; if the spawn fails, the pup keeps its birth
            // date and is retried at the next check.
            nv.Destroy();
            Plugin.Debug("[herd] a seal pup grew up");
        }

        // A baby of ours: tamed, wearing a halter, tied to its home.
        private static Character Spawn(GameObject prefab, Vector3 at, Quaternion rot, Vector3 home, int level)
        {
            GameObject go = Object.Instantiate(prefab, at, rot);
            Character c = go.GetComponent<Character>();
            ZNetView nv = go.GetComponent<ZNetView>();
            if (c == null || nv == null || !nv.IsValid()) return null;

            // Wears the halter from the moment it exists.
            nv.GetZDO().Set(Halter.Key, 1);

            // SetTamed, not Tameable.Tame, so OnlyByHalter is never involved.
            c.SetTamed(true);
            if (level > 1) c.SetLevel(level);
            Home.Set(c, home);
            return c;
        }

        // The test command (bk_herd): grow the babies nearby up in a few seconds,
        // or make the nearby pregnant ones give birth now.
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        private static void Command()
        {
            new Terminal.ConsoleCommand("bk_herd",
                "[grow|due] - seals and deer near you (Evremex, for testing): grow = babies grow up in a few seconds, due = pregnant ones give birth now",
                args =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) return;

                    string what = args.Length > 1 ? args[1].ToLowerInvariant() : "grow";
                    int n = 0;
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        string kind = KindOf(c);
                        if (kind == null) continue;
                        if (Vector3.Distance(c.transform.position, p.transform.position) > 20f) continue;

                        ZNetView nv = Leash.View(c);
                        if (nv == null || !nv.IsValid()) continue;
                        // The ZDO writes below need ownership.
                        if (!nv.IsOwner()) nv.ClaimOwnership();

                        ZDO z = nv.GetZDO();
                        // "due" touches only pregnant ones and "grow" only babies born here that
                        // are not yet grown. A grow sets the birth 5 s short of 3000 s, and the 10
                        // s breeding check then finishes it.
                        if (what == "due" && z.GetFloat(DueKey, 0f) > 0f)
                        {
                            z.Set(DueKey, Breed.Now());
                            n++;
                        }
                        else if (what == "grow" && z.GetFloat(Breed.BornKey, 0f) > 0f && Grown(z) < 1f)
                        {
                            // A few seconds from grown.
                            z.Set(Breed.BornKey, Breed.Now() - GrowMinutes * 60f + 5f);
                            n++;
                        }
                    }
                    args.Context.AddString(n + (what == "due"
                        ? " births in the next 10 s." : " babies grow up in the next 15 s."));
                });
        }

        // Vanilla Growup leaves our babies alone: they grow up here.
        [HarmonyPatch(typeof(Growup), "GrowUpdate")]
        [HarmonyPrefix]
        private static bool OurPup(Growup __instance)
        {
            ZNetView nv = __instance.GetComponent<ZNetView>();
            // Returning false skips vanilla growing for any creature with a birth date.
            return nv == null || !nv.IsValid() || nv.GetZDO().GetFloat(Breed.BornKey, 0f) <= 0f;
        }
    }

    // Keeps a herd animal's size in step with its age, and on the owner checks
    // breeding every ten seconds.
    internal class HerdLook : MonoBehaviour
    {
        private Character _c;
        private ZNetView _nv;
        private Vector3 _baseScale;
        private float _next;
        private float _nextBreed;

        private void Awake()
        {
            _c = GetComponent<Character>();
            _nv = GetComponent<ZNetView>();
            // Taken before any resize, so the size factor always applies to the prefab scale.
            _baseScale = transform.localScale;

            // Differently per animal, so not all of a place decide at once.
            _nextBreed = Time.time + UnityEngine.Random.Range(2f, 10f);
        }

        private void Update()
        {
            if (Time.time < _next || _nv == null || !_nv.IsValid() || !Plugin.Enabled.Value) return;
            _next = Time.time + 1f;

            // Scale from the prefab's own size, so it never keeps compounding.
            transform.localScale = _baseScale * Herd.Size(_c, _nv.GetZDO());

            // Every client rescales, but only the owner breeds, so one peer alone writes the due
            // time.
            if (!_nv.IsOwner() || Time.time < _nextBreed) return;
            _nextBreed = Time.time + 10f;
            Herd.Tick(_c, _nv);
        }
    }
}
