/*
 * Plays scripted riding scenarios through the Play base class. Each test spawns a tamed animal and
 * saddles it with Saddle, then mounts it with Ride, which needs the saddle already on. It then
 * drives keys and waits with Do. The checks read the lines gathered in Said, the mount's ZDO keys
 * Evremex_saddle and Evremex_rider, and the player's inventory. Tests that change a Plugin setting
 * put it back in finally, so later tests see the earlier value.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class RideTests : Play
    {
        /// <summary>
        /// Spawns the animal tamed at x 4, z 0, then gives and equips the saddle and clicks it onto
        /// the animal in view. Tier 1 is the unsuffixed item, so tier 1 gives "Evremex_Saddle" and
        /// tier 4 gives "Evremex_Saddle4".
        /// </summary>
        private void Saddle(string prefab, int tier)
        {
            string item = tier == 1 ? "Evremex_Saddle" : "Evremex_Saddle" + tier;
            Do("spawn " + prefab + " 4 0 tamed", "give " + item, "equip " + item, "look " + prefab, "press Mouse0", "wait 0.3");
        }

        /// <summary>
        /// The half-second wait lets the mount settle before callers read IsAttached or the rider
        /// key.
        /// </summary>
        private void Ride(string prefab) => Do("look " + prefab, "press E", "wait 0.5");

        /// <summary>
        /// Counts inventory entries rather than stack sizes. Entries with no drop prefab are
        /// skipped before the name is compared.
        /// </summary>
        private static int Count(string item) =>
            Me.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == item);

        [Fact]
        public void ASaddleGoesOnATamedLoxAndSaysPressEToRide()
        {
            Saddle("Lox", 4);
            Assert.Contains("Lox wears the Lox Saddle. Press E to ride.", Said);
            // The ZDO keeps the tier of the worn saddle, and the tier 4 item leaves the inventory.
            Assert.Equal(4, Zdo("Lox").GetInt("Evremex_saddle"));
            Assert.Equal(0, Count("Evremex_Saddle4"));
            // The extra wait gives the visual saddle time to appear before the Lox's children,
            // inactive ones included, are searched.
            Do("wait 0.6");
            Assert.Contains(Host.Game.Nearest("Lox").GetComponentsInChildren<Transform>(true), t => t.name == "Evremex_SaddleLook");
        }

        [Fact]
        public void AltETakesTheSaddleOffIntoTheInventory()
        {
            Saddle("Lox", 4);
            // Holding LeftAlt turns E from mounting into unsaddling: the key drops to 0 and the
            // tier 4 item comes back.
            Do("look Lox", "hold LeftAlt", "press E", "let LeftAlt");
            Assert.Contains("You take the saddle off Lox.", Said);
            Assert.Equal(0, Zdo("Lox").GetInt("Evremex_saddle"));
            Assert.Equal(1, Count("Evremex_Saddle4"));
        }

        [Fact]
        public void EGetsOnASaddledLoxWhichWalksWhereYouSteerAndEGetsOff()
        {
            Saddle("Lox", 4);
            Ride("Lox");
            Assert.Contains("Riding Lox. E to get off.", Said);
            Assert.True(Me.IsAttached());
            Assert.Equal(Me.GetPlayerID(), Zdo("Lox").GetLong("Evremex_rider"));
            // The start is taken while attached, so the 3 m check after two seconds of W shows the
            // Lox itself moved under steering.
            Vector3 from = Host.Game.Nearest("Lox").transform.position;
            Do("hold W", "wait 2", "let W", "wait 0.5");
            Assert.True(Vector3.Distance(from, Host.Game.Nearest("Lox").transform.position) > 3f);
            Assert.Contains("[camera] floating on Lox(Clone)", Said);
            Do("press E", "wait 0.3");
            Assert.False(Me.IsAttached());
            Assert.Equal(0L, Zdo("Lox").GetLong("Evremex_rider"));
        }

        [Fact]
        public void ASlowAccelerationStillGetsTheRiddenLoxGoing()
        {
            // Saved first so finally can restore it even when an assertion throws.
            float was = Evremex.Plugin.RideAcceleration.Value;
            Do("set 6 - Riding/Acceleration 0.5");
            try
            {
                Saddle("Lox", 4);
                Ride("Lox");
                Vector3 from = Host.Game.Nearest("Lox").transform.position;
                Do("hold W", "wait 3", "let W");
                Assert.True(Vector3.Distance(from, Host.Game.Nearest("Lox").transform.position) > 1f);
            }
            finally { Evremex.Plugin.RideAcceleration.Value = was; }
        }

        [Fact]
        public void JumpMakesTheRiddenLoxLeaveTheGround()
        {
            Saddle("Lox", 4);
            Ride("Lox");
            // Space while mounted is the jump, and the ride log line shows the Lox got airborne.
            Do("press Space", "wait 0.5");
            Assert.Contains("[ride] Lox(Clone) left the ground", Said);
        }

        [Fact]
        public void FromTheSaddleLeftClickIsTheWolfsWeakestAttackAndRightClickItsStrongest()
        {
            Saddle("Wolf", 3);
            Ride("Wolf");
            // The 1.5 s gap lets the first attack finish before Mouse1 tries the strong one, and
            // both log lines must appear.
            Do("press Mouse0", "wait 1.5", "press Mouse1", "wait 1");
            Assert.Matches(@"\[fight\] Wolf\(Clone\) attack .*: go", Said);
            Assert.Matches(@"\[fight\] Wolf\(Clone\) strong attack .*: go", Said);
        }

        [Fact]
        public void HoldingEOpensADeersSaddleBagsWhichSpillWhenItDies()
        {
            Saddle("Deer", 1);
            // Holding E for a second, rather than tapping it, opens the bags instead of mounting.
            Do("look Deer", "hold E", "wait 1", "let E");
            Assert.Contains("[bags] opening Deer(Clone)'s bags (5x2)", Said);
            Assert.True(InventoryGui.IsVisible());
            Container bag = Host.Game.Nearest("Deer").GetComponentInChildren<Container>();
            bag.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
            // A 5000 blunt hit kills the deer, so the Club put in the bag must lie in the world
            // afterwards.
            Near<Character>("Deer").Damage(new HitData { m_damage = { m_blunt = 5000f } });
            Do("wait 0.5");
            Assert.Contains("[bags] Deer(Clone) died: bags spilled", Said);
            Assert.NotNull(Host.Game.Nearest("Club"));
        }

        [Fact]
        public void RidingPicksUpLootBesideTheMount()
        {
            Saddle("Lox", 4);
            Ride("Lox");
            // The Club lands at x 4, z 2.8, beside the Lox spawned at x 4, z 0, and riding alone
            // must pick it up within a second.
            World.Spawn("Club", 4f, 2.8f);
            Do("wait 1");
            Assert.Equal(1, Count("Club"));
            Assert.Contains("from the saddle", Said);
        }

        [Fact]
        public void TheRiderSitsAtTheLoxsSeatHeightAndMovesWithItsWalk()
        {
            Saddle("Lox", 4);
            Ride("Lox");
            Transform lox = Host.Game.Nearest("Lox").transform;
            Transform seat = lox.GetComponentsInChildren<Transform>(true).First(t => t.name == "Evremex_Seat");
            // The seat is a child transform named Evremex_Seat, and it must sit 3.3 to 3.7 m above
            // the Lox's root.
            Assert.InRange(seat.position.y - lox.position.y, 3.3f, 3.7f);
            Do("hold W", "wait 2", "let W");
            Assert.Contains("[rider] Lox: ", Said);
        }

        [Fact]
        public void TheGamesLoxSaddleHasNoRecipeAndIsRefused()
        {
            // The game's own SaddleLox recipe must be disabled, and using that saddle is refused,
            // leaving the saddle key at 0.
            Assert.False(ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == "SaddleLox").m_enabled);
            Do("spawn Lox 4 0 tamed", "give SaddleLox", "look Lox", "press Alpha1");
            Assert.Contains("This animal takes a Evremex saddle.", Said);
            Assert.Equal(0, Zdo("Lox").GetInt("Evremex_saddle"));
        }

        [Fact]
        public void ASaddledAnimalTakesLessDamage()
        {
            Saddle("Lox", 4);
            Character saddled = Near<Character>("Lox");
            // A second tamed Lox 8 m further out is the bare control, told apart from the saddled
            // one by reference.
            Do("spawn Lox 12 0 tamed");
            Character bare = Object.FindObjectsOfType<Character>().First(c => c.name == "Lox(Clone)" && c != saddled);
            // Returns the health lost to one 60 slash hit.
            float Lost(Character c)
            {
                float before = c.GetHealth();
                c.Damage(new HitData { m_damage = { m_slash = 60f } });
                return before - c.GetHealth();
            }
            Assert.Equal(60f, Lost(bare), 1);
            // The saddled Lox loses about 39 of 60, some 35 percent less, each value checked to
            // one decimal place.
            Assert.Equal(39f, Lost(saddled), 1);
        }

        [Fact]
        public void RidingThroughAPortalBringsTheMountAndTheLassoedAnimalsAndYouRideOn()
        {
            // The Boar is tied with the lasso before mounting, and the last check expects it
            // within 15 m of the player after the trip.
            Do("give Evremex_Lasso", "equip Evremex_Lasso", "spawn Boar 0 3 tamed", "look Boar", "press E");
            Saddle("Lox", 4);
            Ride("Lox");
            // Both portals carry the tag "far", which pairs them. The first stands 10 m ahead on
            // x, so four seconds of W ride into it and two more allow for the trip.
            World.Spawn("portal_wood", 14f, 0f).GetComponent<TeleportWorld>().SetText("far");
            World.Spawn("portal_wood", 120f, 30f).GetComponent<TeleportWorld>().SetText("far");
            Do("hold W", "wait 4", "let W", "wait 2");
            Assert.Contains("[portal] riding Lox(Clone) again", Said);
            Assert.True(Me.IsAttached());
            // The player must arrive still mounted and within 15 m of the far portal at x 120, z
            // 30.
            Assert.InRange(Vector3.Distance(Me.transform.position, new Vector3(120f, 31f, 30f)), 0f, 15f);
            Assert.InRange(Vector3.Distance(Host.Game.Nearest("Boar").transform.position, Me.transform.position), 0f, 15f);
        }

        /// <summary>
        /// Returns metres per second: one second held to reach steady speed, the distance over the
        /// next second, then one second released so the next call starts from rest.
        /// </summary>
        private float Speed(Transform t, string key)
        {
            Do("hold " + key, "wait 1");
            Vector3 a = t.position;
            Do("wait 1");
            float v = Vector3.Distance(a, t.position);
            Do("let " + key, "wait 1");
            return v;
        }

        [Fact]
        public void RiddenSpeedIsWalkSpeedTimesItsOwnSlowerSidewaysAndBackFullRunAndRampsUpByAcceleration()
        {
            Saddle("Lox", 4);
            Ride("Lox");
            Character lox = Near<Character>("Lox");
            Vector3 a = lox.transform.position;
            Do("hold W", "wait 0.3");
            // In the first 0.3 s the Lox may cover at most half of full walk speed, 0.15 s times
            // m_speed times RideWalkSpeed, which shows it ramps up.
            Assert.InRange(Vector3.Distance(a, lox.transform.position), 0f, 0.3f * lox.m_speed * Evremex.Plugin.RideWalkSpeed.Value * 0.5f);
            Do("let W", "wait 1");
            float ahead = Speed(lox.transform, "W");
            // Forward speed is m_speed scaled by RideWalkSpeed, and A and S are that speed scaled
            // again by RideSideSpeed.
            Assert.Equal(lox.m_speed * Evremex.Plugin.RideWalkSpeed.Value, ahead, 0.3f);
            Assert.Equal(ahead * Evremex.Plugin.RideSideSpeed.Value, Speed(lox.transform, "A"), 0.2f);
            Assert.Equal(ahead * Evremex.Plugin.RideSideSpeed.Value, Speed(lox.transform, "S"), 0.2f);
            // With LeftShift held across the call, W runs, and the speed must match the Lox's own
            // m_runSpeed without scaling.
            Do("hold LeftShift");
            Assert.Equal(lox.m_runSpeed, Speed(lox.transform, "W"), 0.3f);
            Do("let LeftShift");
        }

        /// <summary>
        /// Each row gives a spawn command, a saddle tier and the expected message. An untamed Lox
        /// and a tier 3 saddle on a Lox are refused, and a Hatchling answers as Drake, refusing
        /// tier 5 but taking tier 6.
        /// </summary>
        [Theory]
        [InlineData("Lox 4 0", 4, "Lox must be tamed first.")]
        [InlineData("Hare 4 0 tamed", 5, "Hare is too small to carry you.")]
        [InlineData("Lox_Calf 4 0 tamed", 5, "Lox calf can't be ridden.")]
        [InlineData("Lox 4 0 tamed", 3, "The Wolf Saddle doesn't fit Lox: you need a Lox Saddle or better.")]
        [InlineData("Hatchling 4 0 tamed", 5, "Drake only takes a Drake Saddle.")]
        [InlineData("Hatchling 4 0 tamed", 6, "Drake wears the Drake Saddle. Press E to ride.")]
        public void ASaddleGoesOnlyOnATamedRideableBigEnoughAnimalOfItsTier(string spawn, int tier, string said)
        {
            // The prefab is the first word of the spawn arguments, e.g. "Lox_Calf" from "Lox_Calf
            // 4 0 tamed".
            string prefab = spawn.Split(' ')[0];
            Do("spawn " + spawn, "give Evremex_Saddle" + tier, "equip Evremex_Saddle" + tier, "look " + prefab, "press Mouse0");
            Assert.Contains("[message] " + said, Said);
            // Only a message containing "wears" means the saddle went on, so only then does the
            // key hold the tier; every refusal leaves 0.
            Assert.Equal(said.Contains("wears") ? tier : 0, Zdo(prefab).GetInt("Evremex_saddle"));
        }

        [Fact]
        public void TheSaddleStaysOnWhileItsBagsHoldAnything()
        {
            Saddle("Deer", 1);
            // A Club put straight into the bag container makes the bags non-empty, so Alt+E is
            // refused and the key stays 1.
            Host.Game.Nearest("Deer").GetComponentInChildren<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
            Do("look Deer", "hold LeftAlt", "press E", "let LeftAlt");
            Assert.Contains("Empty Deer's saddle bags first.", Said);
            Assert.Equal(1, Zdo("Deer").GetInt("Evremex_saddle"));
        }

        [Fact]
        public void AnotherPlayerRidingIsSeenInTheLoxsRidingPose()
        {
            Saddle("Lox", 4);
            // A copy of the local player stands 6 m back. Writing its ID into the Lox's rider key
            // makes it the rider with no input of its own.
            Player other = Object.Instantiate(Me.gameObject, World.Ground(-6f, 0f), Quaternion.identity).GetComponent<Player>();
            Zdo("Lox").Set("Evremex_rider", other.GetPlayerID());
            Do("wait 0.6");
            Assert.Contains("rides Lox(Clone) here: their riding pose attach_asksvin", Said);
            // Only the rider's animator gets the attach_asksvin pose; the local player's stays
            // off.
            Assert.True(other.GetComponentInChildren<Animator>().GetBool("attach_asksvin"));
            Assert.False(Me.GetComponentInChildren<Animator>().GetBool("attach_asksvin"));
        }
    }
}
