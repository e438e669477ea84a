/*
 * Covers the lasso: aiming and throwing, leading tamed animals, the tug of war with untamed ones,
 * letting go, a taut rope, what other players see, and hover lines. Holder reads who holds an
 * animal from the leash key on its ZDO: the holding player's ID, or 0 when nobody does. Aim equips
 * a lasso and holds the right button, and Throw clicks, waits for the loop and releases. Shown
 * returns only the text that a single "show" step adds to Said. Tests read the result both from
 * messages in Said and from the ZDO values set on the animal or the player.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Aim and throw the lasso, lead, tug of war, let go, taut rope, what others see, hover lines.</summary>
    public class LassoTests : Play
    {
        /// <summary>
        /// The key is hashed once and used for every ZDO read of the leash holder.
        /// </summary>
        private static readonly int Leash = "Evremex_leash".GetStableHashCode();

        /// <summary>Lasso in hand, aiming (block held past the click time) at the nearest one of a prefab.</summary>
        private void Aim(string prefab, string lasso = "Evremex_Lasso")
        {
            // Aim always gives and equips the lasso again, so a test can name a stronger tier,
            // such as Evremex_Lasso4.
            Do("give " + lasso, "equip " + lasso, "look " + prefab, "hold Mouse1", "wait 0.4");
        }

        /// <summary>
        /// The 1.2-second wait covers the loop's flight and landing before the right button is
        /// released.
        /// </summary>
        private void Throw() => Do("press Mouse0", "wait 1.2", "let Mouse1", "wait 0.1");

        /// <summary>
        /// A default of 0L means that an animal whose ZDO has no leash entry reads as not held.
        /// </summary>
        private static long Holder(string prefab) => Zdo(prefab).GetLong(Leash, 0L);

        private void Tap(string key, int times)
        {
            for (int i = 0; i < times; i++) Do("press " + key);
        }

        private string Shown()
        {
            // The current length of Said marks the start. If Said held 120 characters before
            // "show", the text returned begins at index 120.
            int at = Said.Length;
            Do("show");
            return Said.Substring(at);
        }

        // ---- 1. aim and throw ----

        [Fact]
        public void AimingNamesTheAnimalAndTheThrownLoopCatchesIt()
        {
            Do("spawn Boar 6 0 tamed");
            Aim("Boar");
            // The label gives the distance to the boar in whole metres.
            Assert.Contains("label: Boar 6 m", Shown());
            Throw();
            Assert.Contains("[message] Boar is on your lasso.", Said);
            Assert.Equal(Me.GetPlayerID(), Holder("Boar"));
        }

        [Theory]
        [InlineData("spawn Boar 14.6 0 tamed", "label: Boar - Too far (15 m)")]
        [InlineData("spawn Troll 6 0", "label: Troll - The lasso won't hold it")]
        [InlineData("spawn Deer 0 -7", "label: Deer - It has noticed you")]
        [InlineData("at 100 0", "label: Lasso: aim at an animal")]
        public void TheAimLabelSaysWhyNot(string setup, string label)
        {
            Do(setup, "give Evremex_Lasso", "equip Evremex_Lasso");
            // The look target is the second word of the setup, the prefab name. The "at 100 0"
            // case has nothing to look at.
            if (setup.StartsWith("spawn")) Do("look " + setup.Split(' ')[1]);
            Do("hold Mouse1", "wait 0.4");
            Assert.Contains(label, Shown());
        }

        [Fact]
        public void ALoopLandingOnWaterSinksOntoASwimmer()
        {
            // The player is moved to x 196 and the seal spawned 10 units further along x, with 2
            // seconds for it to settle before aiming.
            Do("at 196 0", "spawn Seal 206 0", "wait 2");
            Aim("Seal");
            Throw();
            Assert.Contains("the loop sank onto Seal under the water", Said);
            Assert.Equal(Me.GetPlayerID(), Holder("Seal"));
        }

        // ---- 2. lead a tamed animal ----

        [Fact]
        public void ETakesATamedAnimalOnTheLassoAndItFollows()
        {
            Do("spawn Boar 2 0 tamed", "give Evremex_Lasso", "equip Evremex_Lasso", "look Boar", "press E");
            Assert.Contains("[message] Boar is on your lasso.", Said);
            // The player is moved 12 units away. After 4 seconds, a distance of 1.5 to 4 shows the
            // boar has walked after the player.
            Do("at -12 0", "wait 4");
            float d = Vector3.Distance(Host.Game.Nearest("Boar").transform.position, Me.transform.position);
            Assert.InRange(d, 1.5f, 4f);
        }

        [Fact]
        public void NoMoreThanMaxAnimalsGoOnTheLasso()
        {
            Do("spawn Boar 2 0 tamed", "spawn Boar 0 2 tamed", "spawn Boar -2 0 tamed", "spawn Deer 0 -2 tamed");
            Do("give Evremex_Lasso", "equip Evremex_Lasso");
            // The boars are collected into a list before any presses. Name matching by the "Boar"
            // prefix also covers names such as "Boar(Clone)".
            foreach (GameObject b in Object.FindObjectsOfType<Character>().Where(c => c.name.StartsWith("Boar")).Select(c => c.gameObject).ToList())
                CatchByE(b);
            // Three boars are already held, so E on the deer must be refused and the deer left
            // with no holder.
            Do("look Deer", "press E");
            Assert.Contains("[message] You can't hold more than 3 animals at once.", Said);
            Assert.Equal(0L, Holder("Deer"));
        }

        private void CatchByE(GameObject animal)
        {
            // Aiming at the centre of the collider's bounds, rather than at the object's origin,
            // puts E on the animal's body.
            Vector3 to = animal.GetComponentInChildren<Collider>().bounds.center - Me.GetHeadPoint();
            Me.SetLookDir(to.normalized);
            Do("press E");
        }

        // ---- 3. tug of war ----

        [Fact]
        public void TappingSWinsTheTugAndTheAnimalWaitsForAHalter()
        {
            Do("spawn Boar 6 0");
            Aim("Boar");
            Throw();
            Assert.Contains("[message] Boar fights the rope! Tap S to pull.", Said);
            // The stars in the prompt differ by animal: one for the boar here, and four for the
            // lox in the later test.
            Assert.Contains("Pull Boar in!  Tap  S   *", Shown());
            // Fourteen taps of S are enough to win the tug against a boar.
            Tap("S", 14);
            Assert.Contains("[message] Boar is caught! Put a Leather Halter or better on it to tame it.", Said);
            Assert.Equal(Me.GetPlayerID(), Holder("Boar"));
            // A caught animal stays held on the lasso but is not tamed until a halter goes on it.
            Assert.False(Near<Character>("Boar").IsTamed());
            Do("wait 2", "look Boar");
            Assert.Contains("Put a Halter on it to tame it", Strip(Shown()));
        }

        [Fact]
        public void AnUntendedTugIsLostAndTheAnimalIsFree()
        {
            Do("spawn Boar 6 0");
            Aim("Boar");
            Throw();
            // With no taps for 4 seconds, the tug is lost and the leash holder goes back to 0.
            Do("wait 4");
            Assert.Contains("[message] Boar broke free!", Said);
            Assert.Equal(0L, Holder("Boar"));
        }

        [Theory]
        [InlineData("Wolf", "", "[message] Your Leather Lasso is too weak for Wolf: you need a Wolf Lasso or better.")]
        [InlineData("Boar", "alert", "[message] Boar saw you coming and shook the rope off.")]
        [InlineData("Troll", "", "[message] The lasso won't hold Troll.")]
        public void TheLoopRefusesWhatItCannotHold(string prefab, string how, string message)
        {
            Do("spawn " + prefab + " 6 0");
            // Only the "alert" case calls Alert, so that boar has noticed the player before the
            // throw.
            if (how == "alert") Near<BaseAI>(prefab).Alert();
            Aim(prefab);
            Throw();
            Assert.Contains(message, Said);
            // Each refusal happens before any tug starts, and the animal is never held.
            Assert.DoesNotContain("fights the rope", Said);
            Assert.Equal(0L, Holder(prefab));
        }

        [Fact]
        public void AHighTierAnimalThrowsPromptsAtYou()
        {
            Do("spawn Lox 7 0");
            Aim("Lox", "Evremex_Lasso4");
            Throw();
            Assert.Contains("Pull Lox in!  Tap  S   ****", Shown());
            string seen = "";
            // Up to 15 presses, 0.15 s apart, give the lox time to throw a prompt. The loop stops
            // at the first GUI line that shows one.
            for (int i = 0; i < 15 && seen == ""; i++)
            {
                Do("press S", "wait 0.15");
                seen = string.Join("\n", GuiLog.Lines.Where(l => l.Contains("tap!") || l.Contains("HOLD") || l.Contains("it rears!")));
            }
            Assert.NotEqual("", seen);
        }

        // ---- 4. let go ----

        [Fact]
        public void AQuickRightClickLetsATamedAnimalGoAndItStaysThere()
        {
            Do("spawn Boar 6 0 tamed");
            Aim("Boar");
            Throw();
            // A quick right click, unlike the 0.4-second hold used for aiming, lets the animal go.
            Do("press Mouse1", "wait 0.1");
            Assert.Contains("[message] You let go of Boar.", Said);
            Assert.Equal(0L, Holder("Boar"));
            // Letting go stores a non-zero home position on the boar's ZDO.
            Assert.NotEqual(Vector3.zero, Zdo("Boar").GetVec3("Evremex_home".GetStableHashCode(), Vector3.zero));
        }

        [Fact]
        public void TheClickLetsGoOfTheAimedOneBeforeTheLastCaught()
        {
            Do("spawn Boar 2 0 tamed", "give Evremex_Lasso", "equip Evremex_Lasso", "look Boar", "press E");
            // The deer is caught after the boar, but looking at the boar makes the click release
            // the boar first.
            Do("spawn Deer -2 0 tamed", "look Deer", "press E", "look Boar", "press Mouse1", "wait 0.1");
            Assert.Contains("[message] You let go of Boar.", Said);
            Assert.Equal(Me.GetPlayerID(), Holder("Deer"));
            Do("look Boar", "press E", "wait 0.3");
            // Looking straight up aims at no animal. The click then releases the boar, which was
            // caught last, and leaves the deer held.
            Me.SetLookDir(Vector3.up);
            Do("press Mouse1", "wait 0.1");
            Assert.Equal(0L, Holder("Boar"));
            Assert.Equal(Me.GetPlayerID(), Holder("Deer"));
        }

        [Fact]
        public void AClickDuringATugAbandonsIt()
        {
            Do("spawn Boar 6 0");
            Aim("Boar");
            Throw();
            // A click during the tug frees the boar without the "broke free" message a lost tug
            // would give.
            Do("press Mouse1", "wait 0.1");
            Assert.Equal(0L, Holder("Boar"));
            Assert.DoesNotContain("Pull Boar in!", Shown());
            Assert.DoesNotContain("broke free", Said);
        }

        // ---- 5. taut rope ----

        [Fact]
        public void ATautRopeSlowsYouAndThenSlipsOff()
        {
            EngineDriver.Frame(31f);   // past any after-portal quiet window an earlier test left (time runs on)
            Do("spawn Boar 2 0 tamed", "give Evremex_Lasso", "equip Evremex_Lasso", "look Boar", "press E");
            // Walking away from it: first the rope is slack, then it is taut past SlowDistance.
            Do("at 0 0", "look Boar", "hold S", "wait 0.5");
            // Speed while walking with S held and the rope still slack, which is the baseline.
            float free = Me.GetVelocity().magnitude;
            // At x −14 the rope is taut, so the player is slower than the baseline.
            Do("at -14 0", "wait 0.5");
            float taut = Me.GetVelocity().magnitude;
            Do("let S");
            // The taut speed must be below 80% of the slack speed.
            Assert.True(taut < free * 0.8f, "free " + free + ", taut " + taut);
            // At x −40 the pull is too far, so the rope slips off and the holder goes back to 0.
            Do("at -40 0", "wait 0.5");
            Assert.Contains("[message] The rope slipped off Boar.", Said);
            Assert.Equal(0L, Holder("Boar"));
        }

        // ---- 6. what everybody sees ----

        [Fact]
        public void TheSpinTheDigAndTheHipShowOnThePlayer()
        {
            Do("spawn Boar 6 0");
            Aim("Boar");
            // The spin and dig flags live on the player's own ZDO, where other players can read
            // them.
            ZDO me = Me.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(1, me.GetInt("Evremex_spin".GetStableHashCode(), 0));
            Assert.NotNull(Me.transform.Find("Evremex_SpinLoop"));
            Throw();
            LineRenderer rope = Near<Transform>("Boar").Find("Evremex_Rope").GetComponent<LineRenderer>();
            Assert.True(rope.enabled);
            Do("press S");
            Assert.Equal(1, me.GetInt("Evremex_dig".GetStableHashCode(), 0));
            // Four seconds with no more taps end the tug, and the dig flag drops back to 0.
            Do("wait 4");
            Assert.Equal(0, me.GetInt("Evremex_dig".GetStableHashCode(), 0));
            // Pressing R must leave an OnHip component somewhere in the scene.
            Do("press R", "wait 0.1");
            Assert.NotNull(Object.FindObjectOfType<Evremex.OnHip>());
        }

        // ---- 7. hover lines ----

        [Fact]
        public void TheHoverSaysWhatTheLassoDoes()
        {
            Do("spawn Boar 2 0 tamed", "give Evremex_Lasso", "equip Evremex_Lasso", "look Boar");
            Assert.Contains("[E] Take on your lasso", Strip(Shown()));
            Do("press E", "look Boar");
            Assert.Contains("On your lasso (right-click with the lasso to let go)", Strip(Shown()));
        }

        /// <summary>
        /// Removes every tag between angle brackets. For example, "&lt;b&gt;[E]&lt;/b&gt; Take"
        /// becomes "[E] Take", so the checks compare plain text.
        /// </summary>
        private static string Strip(string s) => System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", "");
    }
}
