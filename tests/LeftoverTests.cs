using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Leftovers: the thrown lasso as other players see it, the Asksvin's lunge, the drake that follows you.</summary>
    public class LeftoverTests : Play
    {
        private const long Peer = 77;

        /// <summary>Another player's character on this machine: a copy of the player made by another peer.</summary>
        private static Player Other(float x) =>
            ZNetScene.instance.CopyFromPeer(Me.gameObject, Peer, World.Ground(x, 0f)).GetComponent<Player>();

        private static bool Loop() => Object.FindObjectsOfType<LineRenderer>().Any(l => l.name == "Evremex_ThrowLoop");

        // ---- 6. The thrown loop as other players see it ----

        [Fact]
        public void AnotherPlayersThrowFliesHereUntilItsEndComes()
        {
            Player other = Other(4f);
            Do("wait 0.1");
            Vector3 hand = other.transform.position + Vector3.up * 1.5f;
            ZRoutedRpc.instance.SendAs(Peer, () => Evremex.Show.SendStart(1, hand, new Vector3(0f, 3f, 8f), 10f));
            Do("wait 0.2");
            Assert.True(Loop());
            ZRoutedRpc.instance.SendAs(Peer, () => Evremex.Show.SendEnd(1, ZDOID.None, hand + Vector3.forward * 5f));
            Do("wait 1.5");
            Assert.False(Loop());
        }

        [Theory]
        [InlineData(false, 4f)]     // our own throw is already shown: its message is not replayed
        [InlineData(true, 300f)]    // a thrower farther than 120 m is not played
        public void AThrowIsNotReplayedFromThisMachineOrFromFarOff(bool fromPeer, float x)
        {
            Player other = Other(x);
            Do("wait 0.1");
            System.Action send = () => Evremex.Show.SendStart(1, Me.transform.position + Vector3.up * 1.5f, Vector3.forward * 8f, 10f);
            if (fromPeer) ZRoutedRpc.instance.SendAs(Peer, send);
            else send();
            Do("wait 0.2");
            Assert.False(Loop());
        }

        // ---- 19. Jump and lunge while riding ----

        [Fact]
        public void JumpMakesTheRiddenAsksvinLungeForward()
        {
            Do("spawn Asksvin 4 0 tamed", "give Evremex_Saddle5", "equip Evremex_Saddle5", "look Asksvin", "press Mouse0", "wait 0.3",
               "look Asksvin", "press E", "wait 0.5");
            Assert.Contains("Riding Asksvin. E to get off.", Said);
            Character asksvin = Near<Character>("Asksvin");
            Vector3 from = asksvin.transform.position;
            Do("press Space", "wait 0.3");
            Assert.Contains("[ride] Asksvin(Clone) left the ground", Said);
            Vector3 went = asksvin.transform.position - from;
            went.y = 0f;
            Assert.True(Vector3.Dot(went, asksvin.transform.forward) > 1.5f, "lunged " + went);
        }

        // ---- 61. The unridden tamed drake ----

        /// <summary>A grown drake, given an order on the wheel (Follow up, Stay down left), then you walk off for a while.</summary>
        private Character OrderedDrake(Vector2 slot, float walk)
        {
            Do("console bk_drake frost", "wait 0.5", "look Hatchling", "hold Q");
            EngineDriver.MouseDelta = slot;
            EngineDriver.Frame();
            Do("let Q", "wait 1", "hold W", "wait " + walk, "let W", "wait 0.2");
            return Near<Character>("Hatchling");
        }

        [Fact]
        public void ADrakeToldToFollowFliesAfterYouAndLandsWhenYouStop()
        {
            Character drake = OrderedDrake(new Vector2(0f, 10f), 2f);
            Assert.Contains("Drake follows you.", Said);
            Assert.Contains("[drake] " + drake.name + " flies after you", Said);
            Assert.True(drake.IsFlying());
            Do("wait 4");
            Assert.False(drake.IsFlying());
        }

        [Theory]
        [InlineData(0f, 10f, 0.4f)]     // following, but you went less than 3 m
        [InlineData(-10f, -5f, 2f)]     // told to stay
        public void ADrakeStaysOnTheGroundUnlessYouGoFarWhileItFollows(float x, float y, float walk)
        {
            Character drake = OrderedDrake(new Vector2(x, y), walk);
            Assert.False(drake.IsFlying());
            Assert.DoesNotContain("flies after you", Said);
        }
    }
}
