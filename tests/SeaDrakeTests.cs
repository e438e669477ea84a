/*
 * Drives sea serpent and drake scenarios. These cover catching a serpent with harpoon and lasso,
 * then riding, feeding and leaving it on the water. They also cover hatching a drake from an
 * offered egg, its growth, colours and drops, and flying it over land and sea. Helpers spawn the
 * animal and mount it before the steering checks. The Serpent and Drake properties look up the
 * nearest one again on every read. Checks read Said, the GUI log and ZDO keys such as Evremex_air,
 * Evremex_seaFood and Evremex_element, and settings changed for speed are restored in finally.
 */
using System;
using System.Linq;
using Evremex;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Sea serpents and drakes.</summary>
    public class SeaDrakeTests : Play
    {
        private static Character Serpent => Near<Character>("Serpent");
        private static Character Drake => Near<Character>("Hatchling");

        /// <summary>
        /// Drops the height, so distances and angles count only travel across the surface and not
        /// bobbing or climbing.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        // The player throws the loop at the serpent.
        private void Throw() => Do("look Serpent", "hold Mouse1", "wait 0.5", "press Mouse0", "let Mouse1", "wait 1.5");

        // A tamed serpent at sea, saddled and ridden.
        private void RideSerpent(float x, float z = 0f)
        {
            // The player stands 4 m short of the serpent along x so it is in view. Alpha1 after
            // the give puts the saddle on, and E then mounts.
            Do($"spawn Serpent {x} {z} tamed", $"at {x - 4} {z}", "give Evremex_Saddle", "look Serpent", "press Alpha1",
                "look Serpent", "press E", "wait 0.5");
        }

        private void RideDrake(float x = 4f)
        {
            // Tier 6 is the Drake Saddle, and the player stands 4 m short of the tamed Hatchling.
            Do($"at {x - 4} 0", $"spawn Hatchling {x} 0 tamed", "give Evremex_Saddle6", "look Hatchling", "press Alpha1", "wait 0.5",
                "look Hatchling", "press E", "wait 0.5");
        }

        // The player throws the harpoon at the serpent, then takes the lasso.
        private void Harpoon() => Do("give SpearChitin", "equip SpearChitin", "look Serpent", "press Mouse0", "wait 1", "equip Evremex_Lasso");

        // ---- 47. Catch a serpent ----

        [Fact]
        public void AHarpoonedSerpentIsLassoedAndPulledIn()
        {
            // The player stands 10 m from the serpent at x 205.
            Do("give Evremex_Lasso", "at 195 0", "spawn Serpent 205 0");
            Harpoon();
            Assert.True(Serpent.GetBaseAI().IsAlerted());   // the harpoon's hit has alerted it
            Throw();
            Assert.Contains("Sea serpent fights the rope! Tap S to pull.", Said);
            Assert.Contains(GuiLog.Lines, l => l.Contains("Pull Sea serpent in!") && l.EndsWith("**"));   // a tier 2 tug
            Assert.DoesNotContain(Serpent.GetSEMan().GetStatusEffects(), se => se is SE_Harpooned);    // the lasso took over
            // Twenty taps of S must be enough pulls to land it.
            for (int i = 0; i < 20; i++) Do("press S");
            Assert.Contains("Sea serpent is caught! Put a Leather Halter or better on it", Said);
        }

        [Theory]
        [InlineData(0f, true)]      // the loop lands about 1 s after the throw
        [InlineData(1f, false)]
        public void AHarpoonCountsForASecondAndAHalfAfterItLetsGo(float after, bool caught)
        {
            Do("give Evremex_Lasso", "at 195 0", "spawn Serpent 205 0");
            Harpoon();
            Do("look Serpent", "hold Mouse1", "wait 1");
            Assert.Contains(GuiLog.Lines, l => l.StartsWith("label: Sea serpent") && l.EndsWith(" m"));   // not "It has noticed you"
            // Removing Harpooned starts the window. With after 0 the loop lands about 1 s later,
            // inside 1.5 s, and catches; with after 1 it lands about 2 s later and is shaken off.
            Serpent.GetSEMan().RemoveStatusEffect("Harpooned".GetStableHashCode());
            Do("wait " + after, "press Mouse0", "let Mouse1", "wait 1.5");
            // Exactly one of the two messages must appear.
            Assert.Equal(caught, Said.Contains("fights the rope"));
            Assert.Equal(!caught, Said.Contains("Sea serpent saw you coming and shook the rope off."));
        }

        // ---- 48. Ride the serpent ----

        [Fact]
        public void ASerpentIsRiddenLikeABoat()
        {
            RideSerpent(230f);
            Assert.Contains("Riding Sea serpent. Crouch to get off.", Said);
            Transform visual = Serpent.transform.Find("Visual");
            Assert.True(visual.position.y - Serpent.transform.position.y > 0.2f);   // it rides higher in the water

            Vector3 start = Serpent.transform.position;
            Do("hold W", "wait 3");
            // Three seconds at 3 m/s is at most 9 m, and the lower bound of 5 leaves room for
            // getting under way.
            float cruise = Vector3.Distance(Flat(start), Flat(Serpent.transform.position));
            Assert.InRange(cruise, 5f, 9f);                                          // 3 m/s once under way
            start = Serpent.transform.position;
            Do("hold LeftShift", "wait 3", "let LeftShift", "let W");
            // Three seconds at 12 m/s would be 36 m, so more than 20 leaves time to speed up.
            Assert.True(Vector3.Distance(Flat(start), Flat(Serpent.transform.position)) > 20f);   // sprints to 12 m/s

            Vector3 was = Serpent.transform.forward;
            Do("hold A", "wait 1.8", "let A");
            // 1.8 s of A must turn the heading by roughly a quarter turn, 70 to 110 degrees,
            // negative about the up axis.
            Assert.InRange(Vector3.SignedAngle(Flat(was), Flat(Serpent.transform.forward), Vector3.up), -110f, -70f);  // A turns left
        }

        [Fact]
        public void ASerpentRunsAgroundBeforeTheShallows()
        {
            // Starting at x 207 puts the serpent near the shallows, and after turning and holding
            // W it must stop short, still beyond x 201.
            RideSerpent(207f);
            Do("hold A", "wait 1.8", "let A", "hold W", "wait 4", "let W");   // turned towards the shore, then on
            Assert.Contains("Too shallow: Sea serpent can't swim there.", Said);
            Assert.True(Serpent.transform.position.x > 201f);
        }

        [Fact]
        public void ASerpentBacksOffAtReverseSpeed()
        {
            RideSerpent(230f);
            Vector3 start = Serpent.transform.position, fwd = Serpent.transform.forward;
            Do("hold S", "wait 3", "let S");
            // Projecting on the flat starting forward counts only backward travel. An even ramp to
            // 2 m/s over 2/3 s gives about 0.67 + 4.67 = 5.3 m in three seconds.
            float back = Vector3.Dot(Serpent.transform.position - start, Flat(fwd).normalized);
            Assert.InRange(back, -5.5f, -3f);   // 2 m/s, reached in 2/3 s
        }

        // ---- 49. Food and getting off ----

        [Fact]
        public void ASerpentEatsFishOnlyWhenHungryAndSlowsWhenEmpty()
        {
            RideSerpent(230f);
            Do("give Fish1 2");
            // The first Alpha1 is refused while the serpent is full, and the food bar must hang
            // beside the stamina bar.
            Do("press Alpha1");
            Assert.Contains("Sea serpent isn't hungry.", Said);
            Assert.NotNull(Hud.instance.m_staminaBar2Root.parent.Find("Evremex_SerpentFood"));

            float minutes = Plugin.SerpentFoodMinutes.Value;
            Plugin.SerpentFoodMinutes.Value = 0.5f;   // each fish lasts 30 s
            // At 30 s a fish, 121 s empties the store, and finally puts the saved minutes back
            // even if the wait throws.
            try { Do("wait 121"); }
            finally { Plugin.SerpentFoodMinutes.Value = minutes; }
            Assert.Contains("Sea serpent is hungry and slows down. Feed it fish.", Said);
            // The default of 4 means a missing key would fail, so the store must read exactly 0.
            Assert.Equal(0f, Zdo("Serpent").GetFloat("Evremex_seaFood", 4f));

            Vector3 start = Serpent.transform.position;
            // Half of 3 m/s for three seconds is at most 4.5 m.
            Do("hold W", "wait 3", "let W");
            Assert.InRange(Vector3.Distance(Flat(start), Flat(Serpent.transform.position)), 2f, 5f);   // at half speed

            Do("press Alpha1");
            Assert.Contains("Sea serpent gulps the fish down.", Said);
            // One fish fills the store to 1, read with default 0, and one of the two fish given
            // remains.
            Assert.Equal(1f, Zdo("Serpent").GetFloat("Evremex_seaFood", 0f), 2);
            Assert.Equal(1, Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Fish1").Sum(i => i.m_stack));
        }

        [Theory]
        [InlineData(230f, false)]
        [InlineData(212f, true)]
        public void TheRiderGetsOffOnlyNearLand(float x, bool off)
        {
            RideSerpent(x);
            // At x 230 the crouch is refused as too far from land. At x 212 the player leaves and
            // has no doodad controller.
            Do("press LeftControl", "wait 0.5");
            Assert.Equal(!off, Said.Contains("Too far from land or a ship to get off."));
            Assert.Equal(off, Me.GetDoodadController() == null);
        }

        // ---- 50. A drake from an egg ----

        [Fact]
        public void AnEggLaidByAFireAndOfferedACoreHatchesAFireDrake()
        {
            Do("console setkey defeated_dragon");
            // The Hatchling 40 m away is the drake that sees the egg being taken.
            Do("spawn fire_pit 4 0", "spawn DragonEgg 0 3", "spawn Hatchling 40 0", "wait 1", "look DragonEgg", "press E");
            Assert.Contains("A drake saw you take the egg!", Said);
            // With the egg carried, Alpha1 at the fire pit lays it there, and show prints its
            // hover text.
            Do("look fire_pit", "press Alpha1", "look DragonEgg");
            Assert.Contains("You lay the egg by the fire. Make it an offering to wake it.", Said);
            Do("show");
            Assert.Contains("Make an offering", Said);
            // The Surtling Core is the offering, and element 2 read later is fire.
            Do("give SurtlingCore", "press Alpha1", "wait 6");
            Assert.Contains("The egg stirs: a fire drake grows inside. Keep it warm by a fire.", Said);
            Do("look DragonEgg", "show");
            Assert.Contains("Fire drake egg, warm. Hatching", Said);

            // AddTime moves the network clock on by the whole hatch time instead of waiting it
            // out.
            ZNet.instance.AddTime(Plugin.DrakeHatchMinutes.Value * 60f);   // a night by the fire
            Do("wait 6");
            Assert.Contains("A fire drake hatched!", Said);
            // Single demands exactly one tamed drake. It starts with halter 1 and a birth time,
            // and the egg is gone.
            Character baby = Character.GetAllCharacters().Single(c => c.IsTamed() && Evremex.Drake.Is(c));
            ZDO z = baby.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(2, z.GetInt("Evremex_element", 0));
            Assert.Equal(1, z.GetInt("Evremex_halter", 0));
            Assert.True(z.GetFloat("Evremex_drakeBorn", 0f) > 0f);
            Assert.Null(Host.Game.Nearest("DragonEgg"));
        }

        [Fact]
        public void AnEggAwayFromAFireStaysCold()
        {
            Do("console setkey defeated_dragon");
            // Obsidian wakes an earth drake, but with no fire the egg stays cold at 0% and has not
            // hatched even after the full hatch time.
            Do("spawn DragonEgg 0 3", "wait 1", "look DragonEgg", "give Obsidian", "press Alpha1", "wait 6", "look DragonEgg", "show");
            Assert.Contains("Earth drake egg, cold: lay it by a fire. Hatching 0%", Said);
            ZNet.instance.AddTime(Plugin.DrakeHatchMinutes.Value * 60f);
            Do("wait 6");
            Assert.DoesNotContain("hatched", Said);
        }

        [Fact]
        public void TheEggWantsAnElement()
        {
            Do("console setkey defeated_dragon");
            // Wood is no element, so the egg doesn't stir.
            Do("spawn DragonEgg 0 3", "wait 1", "look DragonEgg", "give Wood", "press Alpha1");
            Assert.Contains("The egg doesn't stir. It wants something else.", Said);
        }

        // ---- 51. Size, colours, glow, drop ----

        [Fact]
        public void AHatchedDrakeGrowsToDrakeSizeInItsColoursAndDropsItsElement()
        {
            float chance = Plugin.DrakeGlowChance.Value;
            try
            {
                // A chance of 1 makes the glow certain, and dropping the fire need lets the egg
                // hatch without a pit; finally resets both.
                Plugin.DrakeGlowChance.Value = 1f;
                Do("console setkey defeated_dragon");
                Plugin.DrakeEggNeedsFire.Value = false;
                Do("spawn DragonEgg 0 3", "wait 1", "look DragonEgg", "give SurtlingCore", "press Alpha1", "wait 6");
                ZNet.instance.AddTime(Plugin.DrakeHatchMinutes.Value * 60f);
                Do("wait 6");
            }
            finally
            {
                Plugin.DrakeGlowChance.Value = chance;
                Plugin.DrakeEggNeedsFire.Value = true;
            }
            Assert.Contains("A fire drake hatched! Its eyes and horns glow!", Said);
            Character baby = Drake;
            // A new hatchling is 0.4 of the 1.8 drake scale, 0.72, and it reaches 1.8 once the
            // grow time has passed.
            Assert.Equal(1.8f * 0.4f, baby.transform.localScale.x, 2);
            ZNet.instance.AddTime(Plugin.DrakeGrowMinutes.Value * 60f);
            Do("wait 1");
            Assert.Equal(1.8f, baby.transform.localScale.x, 2);

            var block = new MaterialPropertyBlock();
            baby.GetComponentsInChildren<Renderer>().First(r => r.name == "body").GetPropertyBlock(block);
            Assert.Contains("_2_Body_", block.GetTexture("_MainTex").name);         // its skin painted in the fire palette
            Assert.NotNull(baby.GetComponentInChildren<Light>());                   // the head light of a glowing drake

            // A fire drake drops SurtlingCore, and neither the Hatchling trophy nor FreezeGland.
            var drops = baby.GetComponent<CharacterDrop>().GenerateDropList().Select(kv => kv.Key.name).ToList();
            Assert.Contains("SurtlingCore", drops);
            Assert.DoesNotContain("TrophyHatchling", drops);
            Assert.DoesNotContain("FreezeGland", drops);
        }

        // ---- 52. Ride and fly ----

        [Fact]
        public void ADrakeTakesOffClimbsAndLandsAgain()
        {
            RideDrake();
            Assert.Contains("Riding Drake.", Said);
            // Pressing and then holding Space takes off and climbs, so after 3 s the drake must be
            // above y 40.
            Do("press Space", "hold Space", "wait 3", "let Space");
            Assert.Contains("Your drake takes off.", Said);
            Assert.True(Drake.transform.position.y > 40f);
            Assert.True(Zdo("Hatchling").GetFloat("Evremex_air", 30f) < 30f);   // the flight bar empties in the air
            Do("press E");
            Assert.Contains("Land first to get off", Said);
            // Eight seconds of LeftControl bring it down. Six seconds at rest before E let the air
            // key fill back to 30.
            Do("hold LeftControl", "wait 8", "let LeftControl");
            Assert.Contains("Your drake lands. It walks now: jump to take off.", Said);
            Do("wait 6", "press E", "wait 0.5");
            Assert.Null(Me.GetDoodadController());
            Assert.Equal(30f, Zdo("Hatchling").GetFloat("Evremex_air", 0f), 1);   // filled again at rest
        }

        [Fact]
        public void ADrakeClimbsNoHigherThanMaxAltitude()
        {
            RideDrake();
            Do("press Space", "hold Space", "wait 12", "let Space");
            // Height is measured above 31. After 12 s of climbing it must be at least 30 and no
            // more than DrakeMaxAltitude plus 4.5 of slack.
            Assert.InRange(Drake.transform.position.y - 31f, 30f, Plugin.DrakeMaxAltitude.Value + 4.5f);
        }

        [Fact]
        public void ATiredDrakeComesDownToRest()
        {
            RideDrake();
            // After a 2 s climb it stays up for the flight time plus one second, which must tire
            // it, and 30 s more bring it below y 33.
            Do("press Space", "hold Space", "wait 2", "let Space", "wait " + (Plugin.DrakeFlightSeconds.Value + 1f));
            Assert.Contains("Your drake is tired: it comes down to rest.", Said);
            Do("wait 30");
            Assert.Contains("Your drake lands to rest.", Said);
            Assert.True(Drake.transform.position.y < 33f);
        }

        // ---- 53. Over the sea ----

        [Fact]
        public void AFedDrakeFliesOverTheSeaUntilItsCourageRunsOutAndThrowsYouOff()
        {
            // Cooked serpent meat fed to the Hatchling beside the totem piece must show a 5:00
            // timer.
            Do("at 190 0", "spawn Evremex_TotemPiece 188 2", "spawn Hatchling 194 0 tamed", "give SerpentMeatCooked", "look Hatchling", "press Alpha1");
            Assert.Contains("5:00", Said);
            Do("give Evremex_Saddle6", "look Hatchling", "press Alpha1", "wait 0.5", "look Hatchling", "press E", "wait 0.5");
            Do("press Space", "hold Space", "wait 1", "let Space", "hold W", "wait 4", "let W");   // out over the sea
            Assert.Contains("Your drake soars out over the sea", Said);
            float air = Zdo("Hatchling").GetFloat("Evremex_air", 0f);
            // At 290 of the 300 s the warning shows 30 s left, and 20 s more run past zero so the
            // drake throws the rider.
            Do("wait 290");
            Assert.True(Zdo("Hatchling").GetFloat("Evremex_air", 0f) >= air);   // a brave drake spends no air over the sea
            Assert.Contains("courage over the sea runs low: 0:30 left", Said);
            Do("wait 20");
            Assert.Contains("Your drake throws you off into the sea!", Said);
            Assert.Null(Me.GetDoodadController());
            Do("wait 3");
            Assert.True(Vector3.Distance(Drake.transform.position, Me.transform.position) < 6f);   // it hovers beside the swimmer
            Do("look Hatchling", "press E");
            Assert.Contains("won't let you on over the sea: its courage is gone.", Said);
        }

        [Fact]
        public void AnUnfedDrakeTurnsBackAtTheShore()
        {
            // Unfed, the drake spawned at x 196 must stop before x 200 instead of going out to
            // sea.
            RideDrake(196f);
            Do("press Space", "hold Space", "wait 1", "let Space", "hold W", "wait 6", "let W");
            Assert.Contains("Your drake won't fly out over deep water: it senses sea serpents watching from below.", Said);
            Assert.True(Drake.transform.position.x < 200f);
        }
    }
}
