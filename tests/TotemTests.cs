/*
 * Each test drives the game through the script words of Play.Do and then checks the printed text
 * in Said, the GUI lines in GuiLog, or keys on an object's ZDO. The helpers build the setup that
 * most tests share: Totem spawns a totem piece on the ground, Favourite saddles a tamed deer and
 * marks it with U, and OpenTotem walks up to a totem and opens its window. Tests that store
 * animals must open the window before clicking Store or Take out, and must press Escape before
 * moving on, because the open window blocks the player's input.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The favourite mount, the Beast Totem and its stable.</summary>
    public class TotemTests : Play
    {
        /// <summary>
        /// Returns the spawned object so that tests can read its position, its ZDO or its child
        /// pantry Container.
        /// </summary>
        private static GameObject Totem(float x, float z) => World.Spawn("Evremex_TotemPiece", x, z);

        /// <summary>
        /// Vector3 is a struct, so zeroing y changes only the local copies and the distance is
        /// measured on the ground plane; for example, (0,10,0) and (3,0,4) give 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }

        /// <summary>A tamed deer at X Z gets the leather saddle (hotbar) and becomes the favourite (U).</summary>
        private Character Favourite(float x, float z, string stars = "")
        {
            // The player stands 3 m short of the deer on the x axis before looking at it; with
            // stars " stars 1" the spawn word becomes "tamed stars 1", and the default "" leaves
            // plain "tamed". Alpha1 uses the first hotbar slot, where the given saddle is expected
            // to land.
            Do("give Evremex_Saddle", $"spawn Deer {x} {z} tamed{stars}", $"at {x - 3} {z}", "look Deer", "press Alpha1", "wait 0.2", "press U", "wait 0.2");
            return Near<Character>("Deer");
        }

        /// <summary>
        /// The player stands 2 m south of the totem so that the look and the E press reach it.
        /// </summary>
        private void OpenTotem(float x, float z) => Do($"at {x} {z - 2}", "look Evremex_TotemPiece", "press E", "wait 0.2");

        /// <summary>
        /// activeInHierarchy is checked, so a ring object that still exists but has been
        /// deactivated counts as not shown.
        /// </summary>
        private static bool RingShown() =>
            Object.FindObjectsOfType<Transform>().Any(t => t.name == "Evremex_TotemRing" && t.gameObject.activeInHierarchy);

        private static ZDO ZdoOf(Component c) => c.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// The damage is far above any tested animal's health, so a single hit kills it.
        /// </summary>
        private static void Kill(Character c) =>
            c.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 100000f } });

        [Fact]
        public void USetsAndDropsTheFavouriteMount()
        {
            Character deer = Favourite(4, 0);
            Assert.Contains("Deer is now your favorite mount. Press U to call it.", Said);
            Assert.Equal(Me.GetPlayerID(), ZdoOf(deer).GetLong("Evremex_favOwner"));
            // The favourite is recorded twice: on the animal's ZDO by owner ID, and in the
            // player's custom data under a key with the Evremex_favorite_ prefix.
            Assert.Contains(Me.m_customData, kv => kv.Key.StartsWith("Evremex_favorite_") && kv.Value.Contains("Deer"));
            Do("show");
            Assert.Contains("★ Favorite mount", Said);
            Do("press U", "wait 0.2");
            Assert.Contains("Deer is no longer your favorite mount.", Said);
            Assert.DoesNotContain(Me.m_customData.Keys, k => k.StartsWith("Evremex_favorite_"));
        }

        [Fact]
        public void UCallsTheFavouriteFromFarAway()
        {
            Character deer = Favourite(4, 0);
            // 150 60 is well away from the deer, so arriving within 5 m shows that it was moved to
            // the player rather than walking there in time.
            Do("at 150 60", "wait 3", "press U", "wait 0.5");
            Assert.Contains("Deer comes to you.", Said);
            Assert.True(Flat(deer.transform.position, Me.transform.position) < 5f);
        }

        [Fact] // a favourite that is not loaded (only its ZDO is known) is moved by its ZDO
        public void UCallsAFavouriteThatIsNotLoaded()
        {
            Character deer = Favourite(4, 0);
            ZDO z = ZdoOf(deer);
            // The ZDO reference is kept, so after the object is gone the test reads the moved
            // position from the ZDO itself.
            Object.Destroy(deer.gameObject); // the zone unloads: the object goes, its ZDO stays
            Do("at 150 60", "wait 3.5", "press U", "wait 0.2");
            Assert.Contains("Deer comes to you.", Said);
            Assert.True(Flat(z.GetPosition(), Me.transform.position) < 5f);
        }

        [Fact]
        public void TheFavouriteFollowsAwayFromTotems()
        {
            Character deer = Favourite(4, 0);
            Do("at 20 0", "wait 8");
            // The lower bound of 1 m checks that the favourite keeps a gap rather than standing on
            // the player.
            Assert.InRange(Flat(deer.transform.position, Me.transform.position), 1f, 5f);
        }

        [Fact] // near a totem the favourite stays at the totem
        public void NearATotemTheFavouriteStays()
        {
            Totem(4, 2);
            Character deer = Favourite(4, 0);
            Do("at 20 0", "wait 6");
            // The totem sits at (4, 2); the deer must end within 9 m of it even though the player
            // went 16 m further east.
            Assert.True(Flat(deer.transform.position, new Vector3(4, 0, 2)) < 9f);
        }

        [Fact]
        public void TheDeadFavouriteComesBackAtATotemForItsPrice()
        {
            GameObject totem = Totem(0, 5);
            GameObject chest = World.Spawn("piece_chest_wood", 3, 5);
            chest.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("TrophyDeer"), 1);
            // One star makes the deer level 2, and the expected price is three trophies: one sits
            // in the chest beside the totem and two are given later.
            Character deer = Favourite(30, 0, " stars 1");
            Do("at 30 -15");
            Kill(deer);
            Do("wait 0.5");
            Assert.Contains("Deer died! A Beast Totem can bring it back (U).", Said);
            OpenTotem(0, 5);
            Do("press Escape", "wait 0.2", "show");
            Assert.Contains("Bring Deer back (3 ", Said);
            Do("press U", "wait 0.2");
            // With only the chest's one trophy available, the revive is refused and the player is
            // told to bring 3.
            Assert.Contains("Bring 3 ", Said); // one trophy is not enough
            Do("give TrophyDeer 2", "press U", "wait 0.5");
            Assert.Contains("Deer is back (3 ", Said);
            // A sum of zero means that the revive took the trophy from the chest as well as the
            // two from the player's inventory.
            Assert.Equal(0, Me.GetInventory().CountItems("$item_trophydeer") + chest.GetComponent<Container>().GetInventory().NrOfItems());
            Assert.True(Flat(Near<Character>("Deer").transform.position, totem.transform.position) < 6f);
            // Full health equal to max health checks both that it is healed and that the level was
            // restored along with it.
            Assert.Equal(Near<Character>("Deer").GetMaxHealth(), Near<Character>("Deer").GetHealth());   // whole again, at its level
        }

        [Fact]
        public void AStrayWalksBackIntoTheGrazingArea()
        {
            GameObject totem = Totem(0, 5);
            Do("spawn Boar 20 5 tamed", "at 30 30", "wait 10");
            // The boar starts 20 m east of the totem while the player goes elsewhere, so only its
            // own walk brings it back within 8.5 m.
            Assert.True(Flat(Near<Character>("Boar").transform.position, totem.transform.position) <= 8.5f);
        }

        [Fact] // the window sets size and shape; the ring marks the edge
        public void TheWindowSetsTheAreaAndTheRingShowsIt()
        {
            GameObject totem = Totem(0, 5);
            OpenTotem(0, 5);
            Do("click +", "wait 0.1", "click Square", "wait 0.1");
            // After one "+" the area reads 9 and Square is stored as shape 1; both live on the
            // totem's ZDO, not on the window.
            Assert.Equal(9f, ZdoOf(totem.transform).GetFloat("Evremex_totemArea"));
            Assert.Equal(1, ZdoOf(totem.transform).GetInt("Evremex_totemShape"));
            Assert.True(RingShown());
            // Moving 40 m away after closing the window hides the ring.
            Do("press Escape", "wait 0.2", "at 40 40", "wait 0.2");
            Assert.False(RingShown());
        }

        [Fact]
        public void TheTotemWindowListsTheStableAndBlocksInputUntilEsc()
        {
            Totem(0, 5);
            Do("spawn Boar 2 6 tamed", "spawn Wolf 3 7 tamed");
            OpenTotem(0, 5);
            Assert.True(Evremex.TotemWindow.Open);
            // TakeInput stays false while the window is open, so key presses go to the window
            // instead of the character.
            Assert.False(Me.TakeInput());
            Do("show");
            Assert.Contains("label: By the totem", Said);
            Assert.Contains("button: Wolf", Said);
            // Clicking an animal's button switches the detail view, so the Wolf label appears and
            // the Boar label does not.
            Do("click Wolf", "wait 0.1");
            Assert.Contains("label: Wolf", GuiLog.Lines);
            Assert.DoesNotContain("label: Boar", GuiLog.Lines);
            Do("click ?", "wait 0.1");
            Assert.Contains("label: The Beast Totem", GuiLog.Lines);
            Do("press Escape", "wait 0.2");
            Assert.False(Evremex.TotemWindow.Open);
            Assert.True(Me.TakeInput());
        }

        [Fact]
        public void AnAnimalStoredInOneTotemComesOutAtAnother()
        {
            Totem(0, 5);
            Do("spawn Boar 2 6 tamed stars 1");
            OpenTotem(0, 5);
            Do("click Store", "wait 3");
            Assert.Contains("Boar rests inside the Beast Totem.", Said);
            // Nearest returns null when no such object is loaded, which shows that storing removed
            // the boar from the world.
            Assert.Null(Host.Game.Nearest("Boar"));
            Do("press Escape");
            Totem(80, 5);
            OpenTotem(80, 5);
            Do("click Take out", "wait 3", "press Escape");
            Assert.Contains("Boar comes out of the Beast Totem.", Said);
            Character boar = Near<Character>("Boar");
            // Level 2 matches the one star it was stored with, and x above 70 places it at the
            // second totem at 80 rather than the first.
            Assert.True(boar.IsTamed() && boar.GetLevel() == 2 && boar.transform.position.x > 70f);
        }

        [Fact] // in the window
        public void TheWindowRenamesAnAnimal()
        {
            Totem(0, 5);
            Do("spawn Boar 2 6 tamed");
            OpenTotem(0, 5);
            Do("click Rename", "wait 0.1", "type Snout", "click OK", "wait 0.1", "press Escape", "look Boar", "show");
            Assert.Contains("hover: Snout", Said);
        }

        [Fact] // from the hover, an animal without the game's naming (a deer) gets the mod's dialog
        public void ShiftERenamesFromTheHover()
        {
            Do("spawn Deer 3 0 tamed", "look Deer", "hold LeftShift", "press E", "let LeftShift", "wait 0.1");
            Assert.True(TextInput.IsVisible());
            Do("type Bambi", "click OK", "wait 0.1", "look Deer", "show");
            Assert.Contains("hover: Bambi", Said);
        }

        [Fact]
        public void AnimalsEatFromThePantryAndItsFoodIsLeftInACrate()
        {
            GameObject totem = Totem(0, 5);
            Do("spawn Boar 3 6 tamed");
            Inventory pantry = totem.GetComponentInChildren<Container>().GetInventory();
            pantry.AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 5);
            Do("wait 16");
            // Five raspberries less the one eaten within 16 s leaves four.
            Assert.Equal(4, pantry.CountItems("$item_raspberry"));
            Assert.Contains("eats", Said);
            Near<Character>("Boar").transform.position = World.Ground(20f, 5f);       // out of the way: it grazes right at the pole
            Do("give Hammer", "equip Hammer", "at 0 2", "look Evremex_TotemPiece", "press Mouse2", "wait 0.1");   // taken down
            // Taking the totem down with the hammer moves the four remaining raspberries into a
            // CargoCrate instead of dropping them.
            Assert.Equal(4, Near<Container>("CargoCrate").GetInventory().CountItems("$item_raspberry"));
        }

        [Fact]
        public void TamedAnimalsHealOnlyNearATotem()
        {
            Totem(0, 5);
            Do("spawn Boar 2 6 tamed", "spawn Boar 150 6 tamed");
            Character near = Near<Character>("Boar");
            Do("at 150 8");
            Character far = Near<Character>("Boar");
            near.SetHealth(60f);
            far.SetHealth(60f);
            Do("wait 7");
            Assert.True(near.GetHealth() > 60.5f);
            // The far boar stays at exactly 60, so healing happens only near the totem and not as
            // ordinary regeneration.
            Assert.Equal(60f, far.GetHealth());
        }
    

        // ---- rules the jobs rest on ----

        [Theory] // who can't be chosen
        [InlineData(false, "Put a saddle on Deer first.")]
        [InlineData(true, "Deer is already Bob's favorite mount.")]
        public void UMakesNoFavouriteOfAnUnsaddledOrClaimedAnimal(bool saddled, string told)
        {
            Do("give Evremex_Saddle", "spawn Deer 3 0 tamed", "look Deer");
            ZDO z = Zdo("Deer");
            // Only the saddled case presses Alpha1, and it then fakes another owner with ID 42 and
            // the name Bob; the other case leaves the deer without a saddle.
            if (saddled) { Do("press Alpha1"); z.Set("Evremex_favOwner", 42L); z.Set("Evremex_favOwnerName", "Bob"); }
            Do("press U", "wait 0.2");
            Assert.Contains(told, Said);
            Assert.DoesNotContain(Me.m_customData.Keys, k => k.StartsWith("Evremex_favorite_"));
        }

        [Fact] // another player's animal refused, the stored favourite stays where it rests
        public void AClaimedAnimalLeavesTheStoredFavouriteAsItWas()
        {
            Totem(0, 5);
            Favourite(2, 6);
            OpenTotem(0, 5);
            Do("click Store", "wait 3", "press Escape", "give Evremex_Saddle", "spawn Deer 4 20 tamed", "at 1 20", "look Deer", "press Alpha1");
            Zdo("Deer").Set("Evremex_favOwner", 42L);
            Zdo("Deer").Set("Evremex_favOwnerName", "Bob");
            // Yes answers a replace prompt, because a stored favourite already exists; the claim
            // check must still refuse, and the next U shows the stored deer unchanged.
            Do("press U", "wait 0.2", "click Yes", "wait 0.2");
            Assert.Contains("Deer is already Bob's favorite mount.", Said);
            Do("press U", "wait 0.2");
            Assert.Contains("Deer rests inside a Beast Totem: press E on a totem to take it out.", Said);
        }

        [Fact] // a second favourite replaces the first only after Yes
        public void ASecondFavouriteAsksFirst()
        {
            Character first = Favourite(4, 0);
            Character second = Favourite(4, 20);
            // The second deer stays unclaimed until the prompt is answered, while the first keeps
            // its owner.
            Assert.Equal(0L, ZdoOf(second).GetLong("Evremex_favOwner"));
            Assert.Equal(Me.GetPlayerID(), ZdoOf(first).GetLong("Evremex_favOwner"));
            Do("click Yes", "wait 0.2");
            Assert.Equal(Me.GetPlayerID(), ZdoOf(second).GetLong("Evremex_favOwner"));
            Assert.Equal(0L, ZdoOf(first).GetLong("Evremex_favOwner"));
        }

        [Fact] // a stored favourite is not called; U at a totem takes it out
        public void AStoredFavouriteComesOutAtATotem()
        {
            Totem(0, 5);
            Favourite(2, 6);
            OpenTotem(0, 5);
            Do("click Store", "wait 3", "press Escape", "wait 0.2");
            Assert.Null(Host.Game.Nearest("Deer"));
            Do("at 60 60", "press U", "wait 0.2");
            Assert.Contains("Deer rests inside a Beast Totem: press E on a totem to take it out.", Said);
            Do("at 0 3", "look Evremex_TotemPiece", "press U", "wait 3");
            GameObject first = Host.Game.Nearest("Deer");
            Assert.NotNull(first);
            // another favourite, called: the one taken out is no longer this player's and stays
            Favourite(204, 200);
            // Going far away and pressing U calls the new favourite, and this must not bring back
            // or remove the deer taken out earlier.
            Do("click Yes", "wait 0.2", "at 220 210", "wait 1", "press U", "wait 3");
            // Unity overloads == for objects, so a destroyed deer would compare equal to null
            // here.
            Assert.True(first != null);
        }

        [Fact] // ten of a kind at most
        public void TheTotemsHoldTenOfAKind()
        {
            Totem(0, 5);
            for (int i = 0; i < 11; i++) Do($"spawn Boar {i - 5} 9 tamed");
            OpenTotem(0, 5);
            // Eleven Store clicks against ten boars of room: the eleventh is refused and the
            // button reads Full.
            for (int i = 0; i < 11; i++) Do("click Store", "wait 0.5");
            Assert.Contains("button: Full", GuiLog.Lines);
            Assert.Contains("[stable] stored 0|Boar|1|0|0|||,hp=1,hm=120,sd=0 (10/10)", Said);
            // The eleventh boar is still in the world because it was never stored.
            Assert.NotNull(Host.Game.Nearest("Boar"));
            Do("press Escape");
        }

        [Fact] // the area is whole metres, never under 3 m
        public void TheAreaStopsAtItsSmallestSize()
        {
            GameObject totem = Totem(0, 5);
            OpenTotem(0, 5);
            // Seven clicks push past the smallest size, and the stored area must stay clamped at
            // 3.
            for (int i = 0; i < 7; i++) Do("click -", "wait 0.05");
            Do("press Escape");
            Assert.Equal(3f, ZdoOf(totem.transform).GetFloat("Evremex_totemArea"));
        }
    }
}
