using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Building the Beast Totem with the hammer, as a player does: build menu (RMB), ghost, LMB.</summary>
    public class BuildTests : Play
    {
        /// <summary>Hammer in hand, the build menu opened and the totem chosen: its ghost stands 8 m ahead, at (0, 8).</summary>
        private void ChooseTotem() => Do("give Hammer", "equip Hammer", "press Mouse1", "click Beast Totem", "wait 0.1");

        private static bool Built() =>
            Object.FindObjectsOfType<ZNetView>().Any(v => v.IsValid() && v.name.StartsWith("Evremex_TotemPiece"));

        private static LineRenderer[] Ring() => Object.FindObjectsOfType<LineRenderer>()
            .Where(l => l.gameObject.activeInHierarchy && l.transform.parent != null && l.transform.parent.name == "Evremex_TotemRing").ToArray();

        [Fact]
        public void TheHammerBuildsABeastTotemAtTheWorkbench()
        {
            Do("spawn piece_workbench 3 -3", "spawn Boar 2 6 tamed", "give Wood 10", "give Dandelion 6", "give LeatherScraps 2");
            ChooseTotem();
            Do("show");
            Assert.Contains("label: Beast Totem: Wood 10, Dandelion 6, Leather Scraps 2 (Workbench)", Said);
            Do("press Mouse0", "wait 0.1", "press R", "wait 0.1");
            Assert.Single(Me.GetInventory().GetAllItems()); // the hammer; the materials are spent
            Assert.Equal(Me.GetPlayerID(), Near<Piece>("Evremex_TotemPiece").GetCreator());
            Do("at 0 5", "look Evremex_TotemPiece", "show");
            Assert.Contains("label: Beast Totem 1 tamed animal around Circle, 8 m Pantry: 0 food [E] Open", Said);
        }

        [Theory] // the totem's station and cost hold: no workbench near, or too little wood, builds nothing
        [InlineData(false, 10, "Requires Workbench nearby")]
        [InlineData(true, 9, "Missing: Wood 9/10")]
        public void WithoutTheWorkbenchOrTheCostNothingIsBuilt(bool bench, int wood, string says)
        {
            if (bench) Do("spawn piece_workbench 3 -3");
            Do($"give Wood {wood}", "give Dandelion 6", "give LeatherScraps 2");
            ChooseTotem();
            Do("press Mouse0", "wait 0.1");
            Assert.Contains("[message] " + says, Said);
            Assert.Equal(wood, Me.GetInventory().CountItems("$item_wood"));
            Assert.False(Built());
        }

        [Fact] // the ring marks the area around the ghost while the totem is being placed
        public void TheRingShowsAroundTheTotemGhostWhilePlacing()
        {
            ChooseTotem();
            LineRenderer[] ring = Ring();
            Assert.Equal(36, ring.Length);
            Vector3 p = ring[0].GetPosition(0);
            Assert.Equal(8f, new Vector2(p.x, p.z - 8f).magnitude, 1);
            Do("press R", "wait 0.1");
            Assert.Empty(Ring());
        }
    }
}
