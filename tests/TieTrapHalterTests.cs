/*
 * Tests for the lasso's tie and untie, the trap, the halter and taming. Each test drives the
 * player with text steps and then checks the messages in Said and the per-object fields stored on
 * each ZDO. The tie point in Evremex_tie and the leash owner in Evremex_leash move between each
 * other as an animal is tied and untied. Trap fields link a held animal to its trap piece. The
 * tests that change a shared config value restore it in a finally block.
 */
using BepInEx;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Tying to a post or tree, the leg-hold trap, the halter and taming.</summary>
    public class TieTrapHalterTests : Play
    {
        /// <summary>
        /// World time in seconds, compared against the timestamps the mod stores on ZDOs.
        /// </summary>
        private static float Now => (float)ZNet.instance.GetTimeSeconds();

        /// <summary>
        /// Distance on the ground plane: the height difference is dropped so slopes don't count.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;

        /// <summary>A tamed boar taken onto the lasso with E, then tied with E to what the player looks at.</summary>
        private Character TiedBoar(string anchor = "wood_pole")
        {
            // The boar spawns tamed 2 m away and the anchor 3 m ahead. The first E takes the boar
            // onto the lasso; the second E, aimed at the anchor, ties it there.
            Do("give Evremex_Lasso", "equip Evremex_Lasso", "spawn Boar 2 0 tamed", "spawn " + anchor + " 0 3",
                "look Boar", "press E", "wait 0.5", "look " + anchor, "press E");
            return Near<Character>("Boar");
        }

        /// <summary>A wild animal set on by a trap, lassoed and pulled in: caught on the player's rope. Hotbar 1 is then the halter.</summary>
        private Character Caught(string prefab, string stars = "")
        {
            // Hotbar 1 first sets the trap, since the trap is the first item given; the spawned
            // animal steps into it. The lasso throw is a Mouse1 hold with a Mouse0 press.
            Do("give Evremex_Trap", "give Evremex_Halter", "give Evremex_Lasso", "press Alpha1", "spawn " + prefab + " 0 3" + stars, "wait 1",
                "equip Evremex_Lasso", "look " + prefab, "hold Mouse1", "wait 0.5", "look " + prefab, "press Mouse0", "let Mouse1", "wait 1");
            // Backs off with S in 0.1 s steps, at most 60 times, until the catch message appears;
            // the bound keeps a missed catch from looping for ever.
            for (int i = 0; i < 60 && !Said.Contains(" is caught!"); i++) Do("press S", "wait 0.1");
            Assert.Contains(" is caught!", Said);
            return Near<Character>(prefab);
        }

        // ---- tie, take onto the lasso, untie ----

        [Theory]
        [InlineData("wood_pole", "Wood pole")]
        [InlineData("Beech1", "tree")]
        public void TieToAPostOrTreeThenUntieOntoTheLasso(string anchor, string what)
        {
            TiedBoar(anchor);
            Assert.Contains("Boar is on your lasso.", Said);
            Assert.Contains("You tie Boar to the " + what + ".", Said);
            ZDO z = Zdo("Boar");
            // Once tied, the ZDO holds a non-zero tie point and the leash owner is cleared to 0.
            Assert.NotEqual(Vector3.zero, z.GetVec3("Evremex_tie", Vector3.zero));
            Assert.Equal(0L, z.GetLong("Evremex_leash"));

            // The hover must read Tied up before E unties it.
            Do("look Boar", "show", "press E");
            Assert.Contains("Tied up", Said);
            Assert.Contains("You untie Boar. It's on your lasso.", Said);
            // Untying reverses both fields: the tie point goes back to zero and the leash owner
            // becomes the player's id.
            Assert.Equal(Vector3.zero, z.GetVec3("Evremex_tie", Vector3.zero));
            Assert.Equal(Me.GetPlayerID(), z.GetLong("Evremex_leash"));
        }

        [Fact]
        public void AWildAnimalIsNotTied()
        {
            Caught("Deer");
            // The caught deer is still wild, so tying it to the new pole is refused and it stays
            // on the player's leash.
            Do("spawn wood_pole 2 -2", "look wood_pole", "press E");
            Assert.Contains("Tame it first: a wild animal would chew through the rope.", Said);
            Assert.Equal(Me.GetPlayerID(), Zdo("Deer").GetLong("Evremex_leash"));
        }

        [Fact]
        public void ELeavesATamedAnimalFreeWhenTheLassoIsFull()
        {
            // The limit is global config and is restored in finally, so a failed step can't leak
            // it into other tests.
            Evremex.Plugin.MaxLeashed.Value = 1;
            try
            {
                // The first boar fills the one-animal lasso. The second spawns at -9 0, and the
                // player moves to -8 0 so that boar is within reach when E is pressed.
                Do("give Evremex_Lasso", "equip Evremex_Lasso", "spawn Boar 2 0 tamed", "look Boar", "press E",
                    "spawn Boar -9 0 tamed", "at -8 0", "look Boar", "press E");
            }
            finally { Evremex.Plugin.MaxLeashed.Value = (int)Evremex.Plugin.MaxLeashed.DefaultValue; }
            Assert.Contains("You can't hold more than 1 animals at once.", Said);
            Assert.Equal(0L, Zdo("Boar").GetLong("Evremex_leash"));
        }

        // ---- life on the rope ----

        [Fact]
        public void ATiedAnimalStaysWithinReachOfItsPost()
        {
            Character boar = TiedBoar();
            Vector3 post = Zdo("Boar").GetVec3("Evremex_tie", Vector3.zero);
            // Places the boar 12 m along x from the post, on the ground. After 6 s it must be back
            // within its rope reach plus 0.6 m.
            boar.transform.position = World.Ground(post.x + 12f, post.z);      // something drags it off
            Do("wait 6");
            Assert.InRange(Flat(boar.transform.position, post), 0f, Evremex.Tie.Reach(boar) + 0.6f);
        }

        [Fact]
        public void AHitSlipsTheKnotForAWhile()
        {
            Character boar = TiedBoar();
            Vector3 post = Zdo("Boar").GetVec3("Evremex_tie", Vector3.zero);
            // A hit of 1 blunt damage is enough to loosen the knot.
            boar.Damage(new HitData { m_damage = { m_blunt = 1f } });
            Do("wait 0.1");
            // The loose time is stored as an absolute world time. The 19 to 20.1 window around 20
            // s allows for the 0.1 s wait.
            Assert.InRange(Zdo("Boar").GetFloat("Evremex_tieLoose") - Now, 19f, 20.1f);
            boar.transform.position = World.Ground(post.x + 12f, post.z);
            Do("wait 1");
            // After 1 s it is still over 8 m from the post, so a loose knot doesn't pull it back.
            Assert.True(Flat(boar.transform.position, post) > 8f);              // loose: not pulled back
            // Moving the world clock 21 s forward passes the loose time. The next 3 s let the tie
            // pull it back within reach.
            ZNet.instance.AddTime(21);
            Do("wait 3");
            Assert.InRange(Flat(boar.transform.position, post), 0f, Evremex.Tie.Reach(boar) + 0.6f);
        }

        [Fact]
        public void WhenThePostGoesTheAnimalIsFree()
        {
            Character boar = TiedBoar();
            // 1000 blunt damage destroys the pole outright.
            Near<WearNTear>("wood_pole").Damage(new HitData { m_damage = { m_blunt = 1000f } });
            Do("wait 0.5");
            Assert.Null(Host.Game.Nearest("wood_pole"));
            // With the anchor gone, the tie point is cleared and home is set where the boar
            // stands, equal to one decimal place.
            Assert.Equal(Vector3.zero, Zdo("Boar").GetVec3("Evremex_tie", Vector3.zero));
            Assert.Equal(0f, Flat(Zdo("Boar").GetVec3("Evremex_home", Vector3.zero), boar.transform.position), 1);
        }

        // ---- set a trap ----

        [Fact]
        public void ATrapIsSetFromTheHotbar()
        {
            // Of the two traps given, hotbar 1 sets one, which must be armed and of tier 1.
            Do("give Evremex_Trap 2", "press Alpha1");
            Assert.Contains("Trap set.", Said);
            ZDO trap = Zdo("Evremex_TrapPiece");
            Assert.Equal(1, trap.GetInt("Evremex_armed"));
            Assert.Equal(1, trap.GetInt("Evremex_trapTier"));
            // The piece lands about 1.3 m from the player on the ground plane, compared to one
            // decimal place. The other trap stays in the first slot.
            Assert.Equal(1.3f, Flat(Host.Game.Nearest("Evremex_TrapPiece").transform.position, Me.transform.position), 1);
            Assert.Equal(1, Me.GetInventory().GetAllItems()[0].m_stack);
        }

        [Fact]
        public void NoTrapIsSetOffSolidGround()
        {
            Do("at 260 0", "give Evremex_Trap", "wait 0.5", "press Alpha1");           // out at sea
            Assert.Contains("Stand on solid ground to set a trap.", Said);
            Assert.Null(Host.Game.Nearest("Evremex_TrapPiece"));
            // Nothing is placed at sea, and the trap stays as the only item.
            Assert.Single(Me.GetInventory().GetAllItems());
        }

        // ---- the trap catches and holds ----

        [Fact]
        public void ATrapCatchesAndHoldsAWildAnimalThatThenCountsAsNotNoticing()
        {
            Do("give Evremex_Trap", "give Evremex_Lasso", "press Alpha1", "spawn Deer 0 3", "wait 1");
            ZDO deer = Zdo("Deer");
            // The deer's Evremex_trap field holds the trap piece's id, and the trap is no longer
            // armed once it holds something.
            Assert.Equal(Zdo("Evremex_TrapPiece").m_uid, deer.GetZDOID("Evremex_trap"));
            Assert.Equal(0, Zdo("Evremex_TrapPiece").GetInt("Evremex_armed"));
            Near<BaseAI>("Deer").Alert();                                      // it has seen the player ...
            Do("equip Evremex_Lasso", "look Deer", "hold Mouse1", "wait 0.5", "look Deer", "show");
            Assert.Contains("Caught in a trap", Said);
            Assert.True(Near<BaseAI>("Deer").IsAlerted());
            Assert.DoesNotContain("It has noticed you", Said);                  // ... yet counts as not noticing
            Do("let Mouse1", "look Evremex_TrapPiece", "show");
            Assert.Contains("Holding Deer", Said);

            // Once the hold time has passed, the deer's trap link is empty again.
            Do("wait 5");                                                        // HoldSeconds
            Assert.True(deer.GetZDOID("Evremex_trap").IsNone());
        }

        [Theory]
        [InlineData("Evremex_Trap", false)]     // a Flint trap (tier 1) can't hold a wolf (tier 3)
        [InlineData("Evremex_Trap3", true)]
        public void ATrapHoldsOnlyAnimalsOfItsTierOrLower(string trap, bool holds)
        {
            Do("give " + trap, "press Alpha1", "spawn Wolf 0 2", "wait 1");
            // A trap that holds the wolf links the wolf to itself and disarms. One that can't hold
            // it stays armed and leaves no link.
            Assert.Equal(holds, !Zdo("Wolf").GetZDOID("Evremex_trap").IsNone());
            Assert.Equal(holds ? 0 : 1, Zdo("Evremex_TrapPiece").GetInt("Evremex_armed"));
        }

        // ---- pick up or set again ----

        [Fact]
        public void ASprungTrapIsSetAgainWithShiftEAndPickedUpWithE()
        {
            // Waiting 6 s lets the deer be held and then released, so the trap shows Sprung.
            Do("give Evremex_Trap", "press Alpha1", "spawn Deer 0 3", "wait 6", "look Evremex_TrapPiece", "show");
            Assert.Contains("Sprung", Said);
            // Shift held with E re-arms the trap; a plain E afterwards picks it up and gives back
            // the trap item.
            Do("hold LeftShift", "press E", "let LeftShift");
            Assert.Contains("Trap set again.", Said);
            Assert.Equal(1, Zdo("Evremex_TrapPiece").GetInt("Evremex_armed"));
            Do("press E", "wait 0.1");
            Assert.Contains("You pick up the trap.", Said);
            Assert.Null(Host.Game.Nearest("Evremex_TrapPiece"));
            Assert.Equal("Evremex_Trap", Me.GetInventory().GetAllItems()[0].m_dropPrefab.name);
        }

        // ---- the halter tames ----

        [Fact]
        public void AHalterTamesACaughtAnimal()
        {
            Character deer = Caught("Deer");
            // The halter is in hotbar 1 after Caught. It doesn't tame at once: the deer is still
            // wild until the 1.5 s wait ends.
            Do("look Deer", "press Alpha1");
            Assert.Contains("Putting the halter on Deer...", Said);
            Assert.False(deer.IsTamed());
            Do("wait 1.5");
            Assert.Contains("Deer wears the halter: tamed!", Said);
            Assert.True(deer.IsTamed());
            // A successful halter sets the halter flag and a home point, and the halter item is
            // used up.
            Assert.Equal(1, Zdo("Deer").GetInt("Evremex_halter"));
            Assert.NotEqual(Vector3.zero, Zdo("Deer").GetVec3("Evremex_home", Vector3.zero));
            Assert.DoesNotContain(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "Evremex_Halter");
        }

        [Theory]
        [InlineData("", "Catch Deer with your lasso first.")]
        [InlineData(" tamed", "Deer is already tamed.")]
        public void AHalterGoesOnlyOnAnAnimalCaughtOnYourRope(string tamed, string refusal)
        {
            // The 1.5 s wait is as long as a successful halter takes, so the refusal can't be a
            // timing effect. The flag stays 0 in both cases.
            Do("give Evremex_Halter", "spawn Deer 0 2" + tamed, "look Deer", "press Alpha1", "wait 1.5");
            Assert.Contains(refusal, Said);
            Assert.Equal(0, Zdo("Deer").GetInt("Evremex_halter"));
        }

        [Fact]
        public void AFreeTamedAnimalGrazesAroundWhereItWasLeft()
        {
            // A tamed animal gets a home point within a second of spawning.
            Do("spawn Deer 30 0 tamed", "wait 1");
            Vector3 home = Zdo("Deer").GetVec3("Evremex_home", Vector3.zero);
            Assert.NotEqual(Vector3.zero, home);
            Character deer = Near<Character>("Deer");
            // Moved 15 m east of home, the deer must head back and end within the wander radius
            // plus 1.5 m after 15 s.
            deer.transform.position = World.Ground(home.x + 15f, home.z);
            Do("wait 15");
            Assert.Contains("coming back", Said);
            Assert.InRange(Flat(deer.transform.position, home), 0f, Evremex.Plugin.WanderRadius.Value + 1.5f);
        }

        // ---- only the halter tames ----

        [Fact]
        public void FeedingAWildAnimalNoLongerTamesIt()
        {
            // A wild boar with a raspberry 1 m away gets 12 s to eat.
            Do("spawn Boar 20 0", "spawn Raspberry 20 1", "wait 12");
            Assert.False(Near<Tameable>("Boar").IsHungry());                     // it ate
            // The -1 default means TameTimeLeft was never written, so taming never started.
            Assert.Equal(-1f, Zdo("Boar").GetFloat("TameTimeLeft", -1f));        // and the taming time did not run
            // Taming time set to zero: the test expects that without the mod this alone would tame
            // the boar, and checks that the mod still blocks it and logs that.
            Near<Tameable>("Boar").m_tamingTime = 0f;                            // vanilla would now tame it
            Do("wait 4");
            Assert.False(Near<Character>("Boar").IsTamed());
            Assert.Contains("[halter] blocked taming without a halter on Boar", Said);
        }

        /// <summary>
        /// A minimal plugin under the other mod's GUID, whose Awake binds its three taming entries
        /// with their defaults (speed 3, both switches on).
        /// </summary>
        [BepInPlugin("MidnightsFX.ImpactfulSkills", "Impactful Skills", "1.0.0")]
        public class ImpactfulSkills : BaseUnityPlugin
        {
            internal static BepInEx.Configuration.ConfigEntry<float> Speed;
            internal static BepInEx.Configuration.ConfigEntry<bool> HandFeeding, Progress;

            private void Awake()
            {
                Speed = Config.Bind("Taming", "AnimalTamingSpeedFactor", 3f, "");
                HandFeeding = Config.Bind("Taming", "EnableTamingHandFeeding", true, "");
                Progress = Config.Bind("Taming", "EnableTamingProgressDisplay", true, "");
            }
        }

        [Fact]
        public void AnotherModsTamingOptionsAreTurnedOff()
        {
            // The host loads only this mod; the other one is loaded beside it and the mod's start step runs again.
            BepInEx.Bootstrap.Chainloader.LoadPlugins(typeof(ImpactfulSkills).Assembly);
            // Runs the compatibility step again, now that the other plugin is loaded, so it finds
            // those entries.
            Evremex.Compat.Init();
            Do("wait 0.1");
            // The speed factor is forced from 3 to 1 and both switches to false, and each change
            // is logged.
            Assert.Equal(1f, ImpactfulSkills.Speed.Value);
            Assert.False(ImpactfulSkills.HandFeeding.Value);
            Assert.False(ImpactfulSkills.Progress.Value);
            Assert.Contains("[compat] Impactful Skills: EnableTamingHandFeeding set to False", Said);
        }

        // ---- tamed animals stay and keep at most two stars ----

        [Fact]
        public void ATamedAnimalNoLongerDespawns()
        {
            Do("spawn Boar 3 0");
            MonsterAI ai = Near<MonsterAI>("Boar");
            // Both flags are set before taming, so the check shows that taming clears them.
            ai.SetDespawnInDay(true);                     // as a night or raid spawn is marked
            ai.SetEventCreature(true);
            Near<Character>("Boar").SetTamed(true);
            Do("wait 0.5");
            Assert.False(ai.DespawnInDay());
            Assert.False(ai.IsEventCreature());
        }

        [Theory]
        [InlineData(true, 3)]
        [InlineData(false, 5)]
        public void ATamedAnimalKeepsAtMostTwoStars(bool limit, int level)
        {
            // The limit is shared config, restored to true afterwards whatever happens.
            Evremex.Plugin.TwoStarLimit.Value = limit;
            try
            {
                Do("spawn Boar 3 0 tamed");
                Near<Character>("Boar").SetLevel(5);
                // With the limit on, level 5 is held at 3, which this test counts as two stars;
                // with it off, 5 stays.
                Assert.Equal(level, Near<Character>("Boar").GetLevel());
            }
            finally { Evremex.Plugin.TwoStarLimit.Value = true; }
        }

        [Theory]
        [InlineData("Boar")]    // tamed through its Tameable
        [InlineData("Deer")]    // no Tameable: the halter sets it tamed
        public void AHalterOnAFourStarAnimalBringsItDownToTwoStars(string prefab)
        {
            // A four-star animal, caught and haltered, comes down to level 3 once tamed.
            Character animal = Caught(prefab, " stars 4");
            Do("look " + prefab, "press Alpha1", "wait 1.5");
            Assert.True(animal.IsTamed());
            Assert.Equal(3, animal.GetLevel());
        }
    }
}
