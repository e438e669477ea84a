/*
 * Drives a drake through its attacks, unridden behaviour, nest breeding and console commands, and
 * checks the text in Said, the GUI lines, health, ZDO values and scene objects. Ride builds a
 * grown, saddled and ridden drake. Aim and Attack point the view at a target and fire. Air reads
 * the drake's remaining flight through reflection, so a test can compare it before and after an
 * attack. With changes one config entry for a single action and always restores it, so later tests
 * run with the defaults. Some tests seed UnityEngine.Random so that rolled damage repeats from run
 * to run.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The ridden drake's attacks, the unridden drake, nest breeding and the drake console commands.</summary>
    public class DrakeAttackTests : Play
    {
        /// <summary>
        /// The type is found by its full name in the assembly that holds Evremex.Plugin. If no type
        /// has that name, Type.GetType gives null, and the first read of Air throws a
        /// NullReferenceException.
        /// </summary>
        private static readonly Type Drake = typeof(Evremex.Plugin).Assembly.GetType("Evremex.Drake");

        /// <summary>A grown drake of the element from the console, saddled and ridden.</summary>
        private Character Ride(string element)
        {
            // The saddle is given and equipped before the first click on the hatchling, and E
            // comes only after a fresh look at it. The closing half-second wait lets frames run
            // before the caller acts.
            Do("console bk_drake " + element, "give Evremex_Saddle6", "equip Evremex_Saddle6", "look Hatchling", "press Mouse0",
               "look Hatchling", "press E", "wait 0.5");
            // Takes the nearest Hatchling, so a second hatchling closer to the player would be
            // returned instead of the one just made.
            return Near<Character>("Hatchling");
        }

        /// <summary>Turns the view so the middle of the camera is on the nearest one.</summary>
        private static void Aim(string prefab)
        {
            // Each round reads the target's centre again and sets the direction from the camera's
            // current position, then runs a frame. If the camera shifts when the view turns, the
            // next round corrects for that shift.
            for (int i = 0; i < 3; i++)
            {
                Vector3 at = Host.Game.Nearest(prefab).GetComponent<Character>().GetCenterPoint();
                Me.SetLookDir((at - GameCamera.instance.transform.position).normalized);
                EngineDriver.Frame();
            }
        }

        /// <summary>Aims (right button) at the foe and attacks (left button), then lets the game run.</summary>
        private void Attack(string foe, float seconds)
        {
            // The right button is held and never released here, so aim mode lasts for the rest of
            // the test. Later clicks, such as the cooldown retry, rely on that. The first look
            // gives a rough aim, which Aim then narrows to the centre point.
            Do("look " + foe, "hold Mouse1");
            Aim(foe);
            Do("press Mouse0", "wait " + seconds);
        }

        /// <summary>
        /// Reads the private static _air field every time, so two reads taken around an attack
        /// measure what that attack spent. The unboxing cast throws if the field is not a float.
        /// </summary>
        private static float Air => (float)Drake.GetField("_air", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private static float Health(string prefab)
        {
            GameObject go = Host.Game.Nearest(prefab);
            // A missing prefab reads as 0. A killed or absent troll therefore also passes the
            // "below 600" checks.
            return go == null ? 0f : go.GetComponent<Character>().GetHealth();
        }

        /// <summary>Plays with a setting changed, and puts it back.</summary>
        private static void With<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value, Action act)
        {
            // The old value is saved before the change. The finally restores it even when an
            // assertion inside act fails, so a failed test does not leave a changed setting for
            // the next one.
            T was = entry.Value;
            entry.Value = value;
            try { act(); }
            finally { entry.Value = was; }
        }

        // ---- one test a job ----

        [Fact]
        public void RiddenAttackNeedsAimCostsFlightAndWaitsItsCooldown()
        {
            Ride("lightning");
            // This first click comes before any right-button hold, so it must be refused with the
            // aim hint instead of firing.
            Do("spawn Troll 0 24", "press Mouse0", "wait 0.2");
            Near<MonsterAI>("Troll").enabled = false;   // it only stands as the target: a hit troll may throw at the rider and kill him
            Assert.Contains("Hold the right mouse button to aim", Said);
            // The flight level is taken before the shot, so the difference after it is the
            // attack's cost.
            float full = Air;
            Attack("Troll", 1.3f);
            // This second click comes about a second after the shot, while the cooldown is still
            // running. The single match in the next check proves it was not fired.
            Do("press Mouse0", "wait 1");
            Assert.Equal(1, Regex.Matches(Said, @"Lightning shot from").Count);
            Assert.True(full - Air >= Evremex.Plugin.DrakeAttackAirCost.Value, "flight " + full + " -> " + Air);
            Assert.Contains(GuiLog.Lines, l => Regex.IsMatch(l, @"^label: \d+\.\d$"));   // the cooldown icon's seconds
            // Three more seconds pass before the next click, which is enough for the cooldown to
            // expire, and the right button is still held from Attack. So this click must fire a
            // second shot.
            Do("wait 3", "press Mouse0", "wait 1.3");
            Assert.Equal(2, Regex.Matches(Said, @"Lightning shot from").Count);
        }

        [Fact]
        public void FrostBeamHurtsTheFoeAndItsBlizzardSlowsIt()
        {
            Ride("frost");
            Do("spawn Troll 0 24");
            Attack("Troll", 2.5f);
            Character troll = Near<Character>("Troll");
            Assert.True(troll.GetHealth() < troll.GetMaxHealth());
            Assert.Contains("[blizzard] on Troll", Said);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "Evremex_Blizzard");
            // The speed starts at 1, and the troll's status-effect speed modifiers are applied to
            // it. A result below 1 shows that some effect on the troll slows it.
            float speed = 1f;
            troll.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
            Assert.True(speed < 1f, "speed " + speed);
        }

        [Fact]
        public void FireStreamBurnsHeldAtFireMax()
        {
            // The fixed seed makes the fire damage rolls the same on every run, which keeps the
            // narrow health range below stable.
            UnityEngine.Random.InitState(3);
            Ride("fire");
            Do("spawn Troll 0 12");
            // The fire cap is 30 only during the attack. With the troll at 600, the range below
            // means it lost more than 1 but no more than about 30.1.
            With(Evremex.Plugin.DrakeFireMax, 30f, () => Attack("Troll", 8f));
            Assert.Contains("Fire shot from StaffFireball", Said);
            Assert.InRange(Health("Troll"), 569.9f, 599f);     // the whole stream's burn stays within FireMax
        }

        [Fact]
        public void WithNoSwingTheFireStreamStillBursts()
        {
            ((Humanoid)Ride("fire")).GetInventory().RemoveAll();   // no weapon to swing: the shot launches at once
            // The troll stands 12 units away, close enough for the stream to reach it while the
            // shot launches without a swing. More than one hit line means the stream came out in
            // several bursts.
            Do("spawn Troll 0 12");
            Attack("Troll", 3f);
            Assert.True(Regex.Matches(Said, @"hit Troll\(Clone\)").Count > 1, "one shot only");
        }

        [Fact]
        public void PoisonSprayIsHalfTrueHalfPoison()
        {
            // The fixed seed keeps the spray's random rolls identical between runs.
            UnityEngine.Random.InitState(5);
            Ride("poison");
            Do("spawn Troll 0 12");
            Attack("Troll", 3f);
            // The pattern only matches when poison and true damage print as whole numbers, because
            // "\d+" must be followed directly by " true". Both values are captured.
            Match hit = Regex.Match(Said, @"hit Troll\(Clone\) for [\d.]+ \(\w+; frost 0 fire 0 poison (\d+) true (\d+)");
            Assert.True(hit.Success, "no acid hit");
            // The two captured values are compared as strings, so the two halves must print
            // exactly the same number.
            Assert.Equal(hit.Groups[1].Value, hit.Groups[2].Value);
            Assert.True(Health("Troll") < 600f);
        }

        [Fact]
        public void EarthChargesWhileHeldThenRaisesASpikeUnderTheFoe()
        {
            Ride("earth");
            Do("spawn Troll 0 24", "look Troll", "hold Mouse1");
            Aim("Troll");
            // Holding the left button for 1.7 seconds must reach a full charge, which the GUI
            // shows as "MAX".
            Do("hold Mouse0", "wait 1.7");
            Assert.Contains("label: MAX", GuiLog.Lines);
            Do("let Mouse0", "wait 1.5");
            // After the button is released, the spike is logged at the aimed point with a charge
            // of 1.00, meaning the full hold.
            Assert.Matches(@"\[spike\] at \([\d., -]+\), charge 1\.00", Said);
            Assert.Contains("hit Troll(Clone) for 750.0", Said);      // AttackDamage 250 x 2 x EarthChargeMax 1.5, at the centre
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "Evremex_Crater");
            Assert.True(Health("Troll") < 600f);
        }

        [Fact]
        public void LightningBoltAndStrikeHitTheFoe()
        {
            Ride("lightning");
            Do("spawn Troll 0 24");
            Attack("Troll", 1.5f);
            Assert.Contains("lightning at the target: lightningAOE", Said);
            // The pattern requires non-zero lightning damage and zero for every element listed
            // before it. It is matched against the whole of Said, so any single hit line that fits
            // is enough.
            Assert.Matches(@"hit Troll\(Clone\) for [\d.]+ \(\w+; frost 0 fire 0 poison 0 true 0 blunt 0 lightning [1-9]", Said);
        }

        [Fact]
        public void AimingDrawsThePreviewAndZoomsForFire()
        {
            Ride("lightning");
            Do("spawn Troll 0 24", "look Troll", "hold Mouse1", "wait 0.3");
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<LineRenderer>(), l => l.enabled);
            // The element is switched to fire by console while the drake is ridden. The right
            // button is then held again to start a new aim.
            Do("let Mouse1", "wait 0.1", "console bk_element fire", "hold Mouse1", "wait 0.8");
            Camera cam = GameCamera.instance.GetComponent<Camera>();
            // Fire aiming must narrow the view by more than 5 degrees from the camera's normal
            // field of view within 0.8 seconds.
            Assert.True(cam.fieldOfView < GameCamera.instance.m_fov - 5f, "fov " + cam.fieldOfView);
        }

        [Fact]
        public void UnriddenDrakeWalksThenFliesAndDefends()
        {
            UnityEngine.Random.InitState(2);
            Do("console bk_drake frost");
            Character drake = Near<Character>("Hatchling");
            bool walked = false, flew = false;
            // The walking phase is shortened to half a second so that the switch to flight happens
            // within the loop.
            With(Evremex.Plugin.DrakeWalkSeconds, 0.5f, () =>
            {
                // Up to 100 steps of 0.1 s give the drake 10 seconds, and the loop stops as soon
                // as it flies. It counts as walking only when it is on the ground and moving
                // faster than 1 unit per second.
                for (int i = 0; i < 100 && !flew; i++)
                {
                    Do("wait 0.1");
                    walked |= !drake.IsFlying() && drake.GetVelocity().magnitude > 1f;
                    flew |= drake.IsFlying();
                }
            });
            Assert.True(walked && flew, "walked " + walked + ", flew " + flew);
            Vector3 ahead = drake.transform.position + drake.transform.forward * 8f;     // where it sees it
            // The troll is placed 8 units straight ahead of the drake's facing, so the drake has
            // it in front when it looks for a foe.
            World.Spawn("Troll", ahead.x, ahead.z);
            Do("wait 10");
            Assert.Contains("(not ridden) beams Troll", Said);
            Assert.True(Health("Troll") < 600f);
        }

        [Fact]
        public void TwoGrownDrakesByAStrawRugLayAnEgg()
        {
            World.Spawn("rug_straw", 7f, 6f);
            // Two grown drakes are made and given 11 seconds. The player then stands near the rug,
            // at x 7, z 3.5, and the hover text is shown.
            Do("console bk_drake fire", "console bk_drake frost", "wait 11", "at 7 3.5", "look rug_straw", "show");
            Assert.Contains("Drake nest: next egg in about 1 h 0 min.", Said);     // EggEveryDays 3, of 20 min each here
            // The clock jumps one full egg interval plus a minute, so the next nest check finds
            // the interval has passed.
            ZNet.instance.AddTime(Evremex.Plugin.DrakeEggEveryDays.Value * EnvMan.instance.m_dayLengthSec + 60f);
            Do("wait 11");
            Assert.Contains("Your drakes laid an egg on the straw rug!", Said);
            // First throws if no DragonEgg item is in the scene, which fails the test.
            ItemDrop egg = UnityEngine.Object.FindObjectsOfType<ItemDrop>().First(i => Utils.GetPrefabName(i.gameObject) == "DragonEgg");
            Assert.Equal("1", egg.m_itemData.m_customData["Evremex_laid"]);
            // The parents record is compared as an exact string.
            Assert.Equal("0,0,0,0,2,1", egg.m_itemData.m_customData["Evremex_parents"]);
        }

        [Fact]
        public void ConsoleCommandsMakeAndChangeADrake()
        {
            // Changing the element without riding must be refused before any drake exists.
            Do("console bk_element poison");
            Assert.Contains("Ride the drake first.", Said);
            Do("console bk_drake fire glow 2");
            Assert.Contains("A grown Fire drake with 2 star(s).", Said);
            ZDO z = Zdo("Hatchling");
            // The element code and the glow flag are read from the new drake's ZDO. The same ZDO
            // object is read again after the change, so the change must be made on this drake.
            Assert.Equal(2, z.GetInt("Evremex_element"));
            Assert.Equal(1, z.GetInt("Evremex_drakeGlow"));
            // Two stars give level 3, because the level counts from 1.
            Assert.Equal(3, Near<Character>("Hatchling").GetLevel());
            Do("give Evremex_Saddle6", "equip Evremex_Saddle6", "look Hatchling", "press Mouse0", "look Hatchling", "press E", "wait 0.5",
               "console bk_element poison noglow");
            Assert.Contains("It is a Poison drake now.", Said);
            Assert.Equal(3, z.GetInt("Evremex_element"));
            Assert.Equal(0, z.GetInt("Evremex_drakeGlow"));
        }
    
        // ---- the rules the jobs rest on ----

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HighUpItAttacksOnlyWithAttackInAir(bool inAir)
        {
            Ride("lightning");
            // Holding Space for 3 seconds climbs high before the troll is spawned below.
            Do("hold Space", "wait 3", "let Space", "spawn Troll 0 24");
            With(Evremex.Plugin.DrakeAttackInAir, inAir, () => Attack("Troll", 1.5f));
            // Each case expects exactly one outcome. With attacks in the air turned off, the
            // refusal appears and no shot does. With them turned on, the shot appears and no
            // refusal does.
            Assert.Equal(!inAir, Said.Contains("Too high to attack: fly lower."));
            Assert.Equal(inAir, Said.Contains("Lightning shot from"));
        }

        [Fact]
        public void LightningReachesNoFurtherThanLightningRange()
        {
            Ride("lightning");
            Do("spawn Troll 0 40");
            // The troll is 40 units away and the lightning range is cut to 15, so the shot fires
            // but nothing reaches the troll.
            With(Evremex.Plugin.DrakeLightningRange, 15f, () => Attack("Troll", 2f));
            Assert.Contains("Lightning shot from", Said);
            Assert.DoesNotContain("hit Troll", Said);
            // Exactly 600 is the troll's untouched health, so no damage of any kind landed.
            Assert.Equal(600f, Health("Troll"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PreviewMarksShowOnlyWithAttackPreview(bool preview)
        {
            Ride("earth");
            Do("spawn Troll 0 24", "look Troll");
            With(Evremex.Plugin.DrakeAttackPreview, preview, () => Do("hold Mouse1", "wait 0.3"));
            // Only aiming happens here, with no shot fired. Any enabled LineRenderer in the scene
            // counts as the preview.
            Assert.Equal(preview, UnityEngine.Object.FindObjectsOfType<LineRenderer>().Any(l => l.enabled));
        }

        [Fact]
        public void PoisonAimMarksTheSprayArea()
        {
            Ride("poison");
            Do("spawn Troll 0 12", "look Troll", "hold Mouse1", "wait 0.3");
            // The spray area is drawn as a closed line of 12 points, which sets it apart from
            // other preview lines.
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<LineRenderer>(), l => l.enabled && l.loop && l.positionCount == 12);
        }

        [Fact]
        public void TooManyDrakesNearTheNestLayNoEgg()
        {
            // The rug stands at x 0, while the breeding test uses x 7. The same two drakes and the
            // same time jump are used here.
            World.Spawn("rug_straw", 0f, 6f);
            Do("console bk_drake fire", "console bk_drake frost", "wait 11");
            // With the near-drake limit set to 2, the two drakes made above are already enough to
            // stop laying after the jump.
            With(Evremex.Plugin.DrakeMaxNear, 2, () =>
            {
                ZNet.instance.AddTime(Evremex.Plugin.DrakeEggEveryDays.Value * EnvMan.instance.m_dayLengthSec + 60f);
                Do("wait 11");
            });
            Assert.DoesNotContain("laid an egg", Said);
        }
    
        [Fact]
        public void NoCraterWithoutEarthCrater()
        {
            Ride("earth");
            Do("spawn Troll 0 24");
            // With the crater setting off, the spike must still be logged, but no Evremex_Crater
            // object may appear.
            With(Evremex.Plugin.DrakeEarthCrater, false, () => Attack("Troll", 1.5f));
            Assert.Contains("[spike] at", Said);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "Evremex_Crater");
        }

        [Fact]
        public void AnAttackDearerThanTheFlightLeftIsRefused()
        {
            Ride("lightning");
            Do("spawn Troll 0 24");
            // A cost of 100 is more flight than is left after mounting, so the attack must be
            // refused with the tired message and no shot.
            With(Evremex.Plugin.DrakeAttackAirCost, 100f, () => Attack("Troll", 1.5f));
            Assert.Contains("Your drake is too tired to attack", Said);
            Assert.DoesNotContain("shot from", Said);
        }
    }
}
