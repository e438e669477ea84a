/*
 * Drives a play session through text commands passed to Do, then checks the text in Said, values
 * stored on the creatures' ZDOs, and their health, scale and renderers. The areas covered are
 * hand-feeding, tamed creatures defending and sparing player buildings, the order wheel, and
 * breeding. The helpers are shared across tests: FeedFromHotbar puts the player beside a creature
 * and uses a hotbar slot on it, Pass advances game time in 10 s steps, FedPair sets up a fed pair
 * inside a totem circle, and All gathers every networked instance of a prefab. ZDO fields are read
 * by hashed-name keys, and the fallback value passed to each read tells whether the field was ever
 * set.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Feeding, defending, toughness, sparing buildings, the orders wheel and breeding.</summary>
    public class CareBreedTests : Play
    {
        /// <summary>
        /// A value above 0 under these keys marks a creature that was hand-fed, or one born from a
        /// pair; the 0 fallback means neither.
        /// </summary>
        private static readonly int HandFed = "Evremex_handfed".GetStableHashCode();
        private static readonly int Born = "Evremex_born".GetStableHashCode();

        private static int Key(string name) => name.GetStableHashCode();

        /// <summary>The player walks up to the nearest one of a kind and uses hotbar slot n on it.</summary>
        private void FeedFromHotbar(string prefab, int slot = 1)
        {
            // Stands the player 2 m toward -x from the nearest one, at the same z. Invariant
            // formatting keeps '.' as the decimal separator under any culture, and 0.## allows at
            // most two decimals; for example, a boar at (3, 0) gives "at 1 0".
            Vector3 at = Host.Game.Nearest(prefab).transform.position;
            Do(FormattableString.Invariant($"at {at.x - 2f:0.##} {at.z:0.##}"), "look " + prefab, "press Alpha" + slot);
        }

        // ---- 38. Hand-feed a tamed animal ----

        [Fact]
        public void AHandFedAnimalHealsAndIsNotHungryAgainUntilTheCooldownHasPassed()
        {
            // The totem piece 5 m away makes hand-feeding possible; without it, the refusal in the
            // theory below is given. Three raspberries let the stack be followed from 3 to 2 to 1.
            Do("spawn Evremex_TotemPiece 0 5", "spawn Boar 3 0 tamed", "give Raspberry 3");
            Character boar = Near<Character>("Boar");
            // The 40 set here plus the announced 30 over 10 s is the 70 checked after wait 11.
            boar.SetHealth(40f);
            FeedFromHotbar("Boar");
            Assert.Contains("Boar eats from your hand: +30 health over 10 s.", Said);
            Assert.Equal(2, Me.GetInventory().GetAllItems()[0].m_stack);
            // The hand-fed value is stored above its 0 fallback once the boar eats.
            Assert.True(Zdo("Boar").GetFloat(HandFed, 0f) > 0f);
            Do("wait 11");
            Assert.True(boar.GetHealth() >= 70f, "health " + boar.GetHealth());
            // Tried again right after the heal, the boar still has 4 s of cooldown and eats
            // nothing. Adding 5 s of game time clears it, so the third raspberry is eaten and one
            // item with a stack of 1 is left.
            FeedFromHotbar("Boar");
            Assert.Contains("Boar isn't hungry yet (4 s).", Said);
            ZNet.instance.AddTime(5);
            FeedFromHotbar("Boar");
            Assert.Single(Me.GetInventory().GetAllItems());
            Assert.Equal(1, Me.GetInventory().GetAllItems()[0].m_stack);
        }

        [Theory]
        [InlineData(true, "RawMeat", "Boar won't eat that. Offer proper food.")]
        [InlineData(false, "Raspberry", "Boar eats from your hand only near a Beast Totem.")]
        public void FoodThatIsRefusedStaysInTheHand(bool totem, string item, string told)
        {
            // Both refusals must leave the single item in slot 1 and the hand-fed value at its 0
            // fallback.
            if (totem) Do("spawn Evremex_TotemPiece 0 5");
            Do("spawn Boar 3 0 tamed", "give " + item);
            FeedFromHotbar("Boar");
            Assert.Contains(told, Said);
            Assert.Equal(1, Me.GetInventory().GetAllItems()[0].m_stack);
            Assert.Equal(0f, Zdo("Boar").GetFloat(HandFed, 0f));
        }

        [Fact]
        public void SerpentMeatRestsADrakesFlightAndGivesItSeaCourage()
        {
            Do("spawn Evremex_TotemPiece 0 5", "spawn Hatchling 3 0 tamed", "give SerpentMeatCooked");
            // The air value is 2 before feeding and reads 30 afterward; sea courage reads 300 s,
            // shown to the player as 5:00.
            Zdo("Hatchling").Set(Key("Evremex_air"), 2f);
            FeedFromHotbar("Hatchling");
            Assert.Contains("It dares to fly over the sea for 5:00", Said);
            Assert.Equal(30f, Zdo("Hatchling").GetFloat(Key("Evremex_air"), 0f));
            Assert.Equal(300f, Zdo("Hatchling").GetFloat(Key("Evremex_seaCourage"), 0f));
        }

        // ---- 39. Tamed animals defend ----

        [Fact]
        public void ATamedWolfAtItsTotemFightsATrollThatComesNear()
        {
            // The troll spawns 8 m along z from the wolf. Any troll health below the full 600 used
            // elsewhere in this class shows a hit landed.
            Do("spawn Evremex_TotemPiece 0 5", "spawn Wolf 3 0 tamed", "spawn Troll 3 8", "wait 4");
            Assert.Contains("[defend] Wolf(Clone) sees a threat: it fights", Said);
            Assert.True(Near<Character>("Troll").GetHealth() < 600f);
        }

        [Fact]
        public void AFollowerThatChasedTooFarFromItsPlayerComesBack()
        {
            Do("spawn Wolf 3 0 tamed", "spawn Troll 3 8");
            Near<MonsterAI>("Wolf").SetFollowTarget(Me.gameObject);
            // After 2 s of chasing, the player jumps to x 60, which is 57 m from the wolf near x
            // 3. Three seconds later the wolf must be heading back and already past x 5.
            Do("wait 2", "at 60 0", "wait 3");
            Assert.Contains("[defend] Wolf(Clone) chased 57 m away: it comes back", Said);
            Assert.True(Near<Character>("Wolf").transform.position.x > 5f);
        }

        // ---- 40. Tougher tamed animals ----

        [Fact]
        public void TamedAnimalsHaveTheirTiersHealthAndHitHarder()
        {
            Do("spawn Boar -5 0 tamed", "spawn Wolf 3 0 tamed", "spawn Troll 3 3", "wait 3");
            Assert.Equal(120f, Near<Character>("Boar").GetMaxHealth());
            Assert.Equal(395f, Near<Character>("Wolf").GetMaxHealth());
            // Loss is counted from the troll's 600. Bites of 50 leave a multiple of 50 however
            // many land; for example, 3 bites take 150.
            float lost = 600f - Near<Character>("Troll").GetHealth();
            Assert.True(lost > 0f && lost % 50f == 0f, "the troll lost " + lost); // a wolf bite is 20, times 2.5
        }

        [Fact]
        public void TheHealthFloorNeverLowersAnAnimalsOwnHealth()
        {
            // The lox's own 1000 is above the floor, so it keeps 1000.
            Do("spawn Lox 3 0 tamed");
            Assert.Equal(1000f, Near<Character>("Lox").GetMaxHealth());
        }

        [Fact]
        public void AnUnlistedKindKeepsItsTierWhenItLoadsAgain()
        {
            Do("spawn Seal_Pup 3 0 tamed");
            // The ZDO is kept before the object is destroyed, so CreateObject rebuilds the
            // creature from stored data alone. Reading 120 again shows the tier survived that
            // round trip.
            ZDO z = Zdo("Seal_Pup");
            UnityEngine.Object.Destroy(Host.Game.Nearest("Seal_Pup"));
            Do("wait 0.1");
            ZNetScene.instance.CreateObject(z);    // the zone loads again
            Do("wait 0.1");
            Assert.Equal(120f, Near<Character>("Seal_Pup").GetMaxHealth());
        }

        // ---- 41. Tamed animals spare buildings ----

        [Fact]
        public void ATamedAnimalsBitesSpareWhatPlayersBuilt()
        {
            // The creator is set before the Neck appears, so every bite near the pole lands on a
            // player-built piece. The Neck gone and the pole still at its full 400 show the wolf
            // fought but left the building whole.
            Do("spawn wood_pole 3 1.2", "spawn Wolf 3 0 tamed");
            WearNTear pole = Near<WearNTear>("wood_pole");
            Near<Piece>("wood_pole").SetCreator(Me.GetPlayerID());
            Do("spawn Neck 3 2.5", "wait 3");
            Assert.Null(Host.Game.Nearest("Neck"));
            Assert.Contains("[spare] Wolf(Clone) hit wood_pole(Clone): no damage (tamed)", Said);
            Assert.Equal(400f, pole.GetHealth());
        }

        [Theory]
        [InlineData(true, 400f)]   // fire with no attacker right after a tamed animal's hit there
        [InlineData(false, 380f)]  // the same fire where no tamed animal hit (far from other tests' hits)
        public void FireWithNoAttackerIsSparedOnlyNearARecentTamedHit(bool tamedHitFirst, float left)
        {
            // The two cases use spots far apart, so a tamed hit remembered from one case or from
            // another test cannot spare the other case's fire. With full health of 400, the fire
            // of 20 is either spared (400) or lands in full (380).
            Do(tamedHitFirst ? "at 120 -40" : "at 160 -80", tamedHitFirst ? "spawn wood_pole 120 -40" : "spawn wood_pole 160 -80");
            WearNTear pole = Near<WearNTear>("wood_pole");
            Near<Piece>("wood_pole").SetCreator(Me.GetPlayerID());
            if (tamedHitFirst)
            {
                Do("spawn Wolf 121 -40 tamed");
                var bite = new HitData { m_damage = new HitData.DamageTypes { m_blunt = 5f } };
                // The bite names the tamed wolf as attacker, so it costs the pole nothing but
                // leaves the recent tamed hit the fire then relies on.
                bite.SetAttacker(Near<Character>("Wolf"));
                pole.Damage(bite);
            }
            // No attacker is set on this fire hit.
            pole.Damage(new HitData { m_damage = new HitData.DamageTypes { m_fire = 20f } });
            Assert.Equal(left, pole.GetHealth());
        }

        // ---- 42. Orders wheel ----

        [Theory]
        [InlineData(-10f, -5f, "Lox stays here.", 1)]
        [InlineData(0f, 10f, "Lox follows you.", 2)]
        [InlineData(10f, -5f, "Lox follows you and attacks your enemies.", 3)]
        public void HoldingQOnATamedMountOpensTheWheelAndTheChosenOrderIsGiven(float x, float y, string told, int order)
        {
            // The lox is 6 m away. Q is held while a single frame runs with the mouse offset, so
            // the wheel is drawn and a choice is made in that frame.
            Do("spawn Lox 6 0 tamed", "look Lox", "hold Q");
            EngineDriver.MouseDelta = new Vector2(x, y);
            EngineDriver.Frame();
            // Copied while Q is still held, so these are the lines drawn with the wheel open.
            string[] drawn = GuiLog.Lines.ToArray();
            Do("let Q");
            Assert.Contains(drawn, l => l.Contains("Lox"));
            Assert.Contains(drawn, l => l.Contains("Stay"));
            Assert.Contains(drawn, l => l.Contains("Follow"));
            Assert.Contains(drawn, l => l.Contains("Attack"));
            Assert.Contains(told, Said);
            // The fallback 0 means no order was stored. The data rows map left-down (-10, -5) to 1
            // for stay, up (0, 10) to 2 for follow and right-down (10, -5) to 3 for attack.
            Assert.Equal(order, Zdo("Lox").GetInt(Key("Evremex_order"), 0));
        }

        [Fact]
        public void AStayOrderHoldsWhenThePlayerWalksAway()
        {
            Do("spawn Lox 6 0 tamed", "look Lox", "hold Q");
            EngineDriver.MouseDelta = new Vector2(-10f, -5f);
            // Uses the same left-down offset that picks stay; the player then moves 34 m off and
            // 10 s pass. Only x and z are compared, since the expected point copies the lox's own
            // y.
            Do("let Q", "at 40 0", "wait 10");
            Vector3 lox = Near<Character>("Lox").transform.position;
            Assert.True(Vector3.Distance(lox, new Vector3(6f, lox.y, 0f)) < 2f, "the lox is at " + lox);
        }

        [Fact]
        public void WithNobodyToOrderTheWheelStaysShut()
        {
            // No tamed creature exists in this test, so pressing Q only produces the message.
            Do("press Q");
            Assert.Contains("Neither your favorite mount nor the animal you rode last is near", Said);
        }

        [Fact]
        public void AnAnimalThatCantFightFollowsInsteadOfAttacking()
        {
            // Right-down is the attack choice; a deer gets follow instead, and the message says
            // so.
            Do("spawn Deer 4 0 tamed", "look Deer", "hold Q");
            EngineDriver.MouseDelta = new Vector2(10f, -5f);
            Do("let Q");
            Assert.Contains("Deer can't fight: it follows you.", Said);
        }

        // ---- 43-46. Breeding ----

        /// <summary>Game time runs twice as fast as the frames: each 10 s of frames the clock also jumps 10 s.</summary>
        private void Pass(int seconds)
        {
            // Rounds up to whole 10 s steps, each adding 20 s of game time. Pass(15) runs two
            // steps for 40 s, and Pass(60) six steps for 120 s; 0 or less does nothing.
            for (int t = 0; t < seconds; t += 10)
            {
                ZNet.instance.AddTime(10);
                Do("wait 10");
            }
        }

        /// <summary>A tamed pair in a small totem circle, each fed from the hand as it arrives.</summary>
        private void FedPair(string prefab, string food)
        {
            // Two of the food, one per animal. Each animal is fed from slot 1 right after it
            // spawns, with the player 2 m to its -x side.
            Do("spawn Evremex_TotemPiece 0 5", "give " + food + " 2");
            Zdo("Evremex_TotemPiece").Set(Key("Evremex_totemArea"), 4f); // the smallest grazing circle, a pen
            Do($"spawn {prefab} 3 0 tamed", "at 1 0", "look " + prefab, "press Alpha1");
            Do($"spawn {prefab} 3 3 tamed", "at 1 3", "look " + prefab, "press Alpha1");
            // An empty inventory proves both animals ate.
            Assert.Empty(Me.GetInventory().GetAllItems());
        }

        /// <summary>
        /// Any object carrying a ZNetView whose prefab name matches, so parents and babies are
        /// gathered alike.
        /// </summary>
        private static GameObject[] All(string prefab) => UnityEngine.Object.FindObjectsOfType<ZNetView>()
            .Select(v => v.gameObject).Where(g => Utils.GetPrefabName(g) == prefab).ToArray();

        [Fact]
        public void TwoFedTamedBoarsTogetherHaveAPiglet()
        {
            FedPair("Boar", "Raspberry");
            // Six steps (120 s of game time) let the pair form, then ten more (200 s) bring the
            // piglet.
            Pass(60);
            Do("look Boar", "show");
            Assert.Contains("[pair] Boar(Clone) pairs with Boar(Clone)", Said);
            // The regex accepts 1 to 99 followed by %, for example "With a partner: 42%".
            Assert.Matches("With a partner: [1-9][0-9]?%", Said);
            Pass(100);
            Assert.Contains("[pair] Boar(Clone) and its partner: a baby on the way", Said);
            Assert.True(Near<Character>("Boar_piggy").IsTamed());
        }

        [Theory]
        [InlineData(2, "Waiting: hungry")]
        [InlineData(4, "Waiting: too many of its kind around")]
        public void TheHoverSaysWhyAPairWaits(int boars, string why)
        {
            // Boars spawn at z 0, 1 and so on, with no food and no totem: two give the hungry
            // reason, four the crowding one. The player then hovers each boar from 1 m on its -x
            // side.
            for (int i = 0; i < boars; i++) Do($"spawn Boar 3 {i} tamed");
            Do("wait 30");
            foreach (GameObject boar in All("Boar"))
            {
                Vector3 at = boar.transform.position;
                Do(FormattableString.Invariant($"at {at.x - 1f:0.##} {at.z:0.##}"), "look Boar", "show");
            }
            Assert.Contains(why, Said);
            // Neither count may breed within the 30 s.
            Assert.DoesNotContain("a baby on the way", Said);
        }

        [Fact]
        public void TwoFedTamedHaresHaveAColouredLeveretThatGrowsUp()
        {
            FedPair("Hare", "Raspberry");
            Pass(150);
            // The baby is the hare whose birth value is above 0, and the parent is one still at
            // the 0 fallback.
            GameObject baby = All("Hare").First(h => h.GetComponent<ZNetView>().GetZDO().GetFloat(Born, 0f) > 0f);
            ZDO z = baby.GetComponent<ZNetView>().GetZDO();
            Assert.True(baby.GetComponent<Character>().IsTamed());
            // The -1 fallback means no hue was stored; any value from 0 up shows one was chosen.
            Assert.True(z.GetFloat(Key("Evremex_hue"), -1f) >= 0f);
            GameObject parent = All("Hare").First(h => h.GetComponent<ZNetView>().GetZDO().GetFloat(Born, 0f) == 0f);
            // Measured as a ratio against a parent, so the parent's own scale does not matter.
            Assert.InRange(baby.transform.localScale.x / parent.transform.localScale.x, 0.5f, 0.6f);
            var block = new MaterialPropertyBlock();
            // The colouring is read back from the renderer's property block as a main texture.
            baby.GetComponentInChildren<Renderer>().GetPropertyBlock(block);
            Assert.NotNull(block.GetTexture("_MainTex"));
        }

        [Fact]
        public void TwoFedTamedDeerHaveAFawnThatStartsAtHalfSize()
        {
            FedPair("Deer", "Raspberry");
            // Eighteen steps, which is 360 s of game time.
            Pass(180);
            Assert.Contains("[herd] Deer pregnant", Said);
            Assert.Contains("[herd] a baby Deer is born, scale", Said);
            GameObject fawn = All("Deer").First(d => d.GetComponent<ZNetView>().GetZDO().GetFloat(Born, 0f) > 0f);
            // Two more seconds, then the fawn's x scale must be between 0.45 and 0.55, about half.
            Do("wait 2");
            Assert.InRange(fawn.transform.localScale.x, 0.45f, 0.55f);
            Assert.True(fawn.GetComponent<Character>().IsTamed());
        }

        [Fact]
        public void SealsHaveAPupThatTheHerdCommandBringsOnAndGrowsIntoASeal()
        {
            ZNet.instance.AddTime(3000); // "grow" dates the birth 50 minutes back, which must stay after the world's start
            FedPair("Seal", "Fish1");
            // Runs 10 s steps until the pregnancy message appears, at most 30 of them.
            for (int t = 0; t < 300 && !Said.Contains("[herd] Seal pregnant"); t += 10) Pass(10);
            Assert.Contains("[herd] Seal pregnant", Said);
            // bk_herd due makes the birth fall within 10 s, so wait 11 lets exactly one pup
            // arrive.
            Do("console bk_herd due", "wait 11");
            Assert.Contains("1 births in the next 10 s.", Said);
            Assert.Single(All("Seal_Pup"));
            // grow brings the pup to adulthood within 15 s, and wait 16 covers it. That leaves no
            // pup and three seals: the pair plus the grown pup.
            Do("console bk_herd grow", "wait 16");
            Assert.Contains("1 babies grow up in the next 15 s.", Said);
            Assert.Empty(All("Seal_Pup"));
            Assert.Equal(3, All("Seal").Length);
        }

        [Fact]
        public void TheTameAndHareCommandsDoWhatTheySay()
        {
            // The boar at x 3 and the Neck at x 5 count within the 15 m, while the troll at x 40
            // does not, which gives the count of 2.
            Do("spawn Boar 3 0", "spawn Neck 5 0", "spawn Troll 40 0", "console bk_tame");
            Assert.Contains("2 creature(s) tamed within 15 m.", Said);
            Assert.True(Near<Character>("Boar").IsTamed());
            Assert.False(Near<Character>("Troll").IsTamed());
            Do("console bk_hare 3 glow", "wait 2");
            Assert.Contains("3 hare(s), all glowing.", Said);
            // Each of the three glowing hares must carry a Light somewhere among its children.
            Assert.All(All("Hare"), h => Assert.NotNull(h.GetComponentInChildren<Light>()));
        }
    }
}
