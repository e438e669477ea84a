using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The built-in data files are read and what they hold reaches the drake's walk, the rider, the glow and the skins.</summary>
    public class DataFileTests : Play
    {
        private static Transform Bone(GameObject go, string name) => go.GetComponentsInChildren<Transform>().First(t => t.name == name);

        private static float LegX(GameObject drake) => Bone(drake, "LeftUpLeg").localRotation.x;

        private static readonly System.Type Walk = typeof(Evremex.Plugin).Assembly.GetType("Evremex.DrakeWalk");
        private static object WalkField(string name) => Walk.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// The mod looks at the walk file every 2 s of game time (while a tamed drake is about), on a worker thread that runs
        /// in real time: plays until a look begun after now is over and its answer is taken in, however slow the worker is.
        /// </summary>
        internal static void LetTheWalkFileBeRead()
        {
            SpinWait.SpinUntil(() => !(bool)WalkField("_busy"), 5000);              // a look begun before now is over
            object next = WalkField("_nextCheck");
            for (int i = 0; i < 150 && WalkField("_nextCheck").Equals(next); i++) EngineDriver.Frame();   // a new look begins
            SpinWait.SpinUntil(() => !(bool)WalkField("_busy"), 5000);
            EngineDriver.Frame();                                                    // its answer is taken in
        }

        [Fact] // drake_walk.json and drake_collision.json: the walk's frames turn the legs and arms of a walking drake
        public void TheDrakeWalksByTheCycleOfTheBuiltInWalk()
        {
            Do("spawn Hatchling 4 0 tamed", "wait 2.5");
            LetTheWalkFileBeRead();     // the built-in walk is read on a worker, when no file is on disk
            GameObject drake = Host.Game.Nearest("Hatchling");
            // drake_collision.json: its body capsule, and a hit shape on the head.
            Assert.Equal(0.45f, drake.GetComponent<CapsuleCollider>().radius);
            Assert.Equal(0.15f, Bone(drake, "Head").GetComponentInChildren<CapsuleCollider>().radius, 3);
            var seen = new List<float>();
            Zdo("Hatchling").Set(Evremex.Home.HomeKey, World.Ground(20, 0));   // a stray walks back home
            for (int i = 0; i < 30; i++)
            {
                Do("wait 0.05");
                seen.Add(LegX(drake));
                // The thighs swing opposite ways, as the two frames hold them.
                Assert.Equal(-LegX(drake), Bone(drake, "RightUpLeg").localRotation.x, 3);
            }
            // Both frames (the left thigh 20 degrees forward, then back) and the blends between them.
            Assert.Contains(seen, x => x > 0.12f);
            Assert.Contains(seen, x => x < -0.12f);
            Assert.Contains(seen, x => Mathf.Abs(x) < 0.1f);
            Assert.DoesNotContain("could not be read", Said);   // the built-in walk (a copy on disk may be mid-write from another test)
        }

        [Fact] // a walk file without bones is refused: no drake walks until it is gone and the built-in one is back
        public void AWalkFileWithoutBonesStopsTheWalkUntilItIsRemoved()
        {
            string walk = Path.Combine(BepInEx.Paths.ConfigPath, "Evremex_models", "drake_walk.json");
            Directory.CreateDirectory(Path.GetDirectoryName(walk));
            Do("spawn Hatchling 4 0 tamed");
            GameObject drake = Host.Game.Nearest("Hatchling");
            var still = new List<float>();
            try
            {
                File.WriteAllText(walk, "{\"frames\": [{\"q\": [0,0,0,1]}]}");
                LetTheWalkFileBeRead();
                Zdo("Hatchling").Set(Evremex.Home.HomeKey, World.Ground(30, 0));
                for (int i = 0; i < 10; i++) { Do("wait 0.05"); still.Add(LegX(drake)); }
            }
            finally { File.Delete(walk); }
            Assert.Contains("drake_walk.json has no frames or bones (1 frames, 0 bones)", Said);
            Assert.Single(still.Distinct());
            LetTheWalkFileBeRead();
            var moving = new List<float>();
            for (int i = 0; i < 10; i++) { Do("wait 0.05"); moving.Add(LegX(drake)); }
            Assert.True(moving.Distinct().Count() > 5);
        }

        [Fact] // riders.json: while a Lox is ridden, the seat bobs with the clip
        public void TheRidersSeatFollowsTheClipOfItsMount()
        {
            Do("give Evremex_Saddle4", "equip Evremex_Saddle4", "spawn Lox 3 0 tamed", "look Lox", "press Mouse0", "wait 0.5",
                "look Lox", "press E", "wait 0.5");
            Transform seat = Bone(Host.Game.Nearest("Lox"), "Evremex_Seat");
            float rest = seat.localPosition.y;
            var heights = new List<float>();
            Do("hold W");
            for (int i = 0; i < 30; i++) { Do("wait 0.05"); heights.Add(seat.localPosition.y - rest); }
            Do("let W");
            Assert.Contains("[rider] Lox: walk -> run", Said);
            // The run clip's seat offset swings from -0.05 to +0.05 m.
            Assert.InRange(heights.Max(), 0.03f, 0.051f);
            Assert.InRange(heights.Min(), -0.051f, -0.03f);
            Assert.DoesNotContain("[Warning:Evremex] [rider]", Said);
        }

        [Fact] // glow.txt: a wolf sent into a totem glows at its row's spot, with its row's ball size
        public void TheGlowSitsWhereItsRowSays()
        {
            World.Spawn("Evremex_TotemPiece", 0, 5);
            Do("spawn Wolf 2 6 tamed", "at 0 3", "look Evremex_TotemPiece", "press E", "wait 0.2", "click Store", "wait 0.45");
            Transform wolf = Host.Game.Nearest("Wolf").transform;
            Transform ball = Object.FindObjectsOfType<Transform>().Single(t => t.name == "Evremex_LightBall");
            Assert.Contains("[glow] Wolf (idle): light where the editor put it, ball 0.55 m", Said);
            Assert.True(Vector3.Distance(wolf.TransformPoint(new Vector3(0f, 0.55f, 0f)), ball.position) < 0.01f);
            Assert.Equal(0.55f, ball.localScale.x, 3);
            Do("press Escape");
        }

        private static Texture Skin(string prefab)
        {
            var block = new MaterialPropertyBlock();
            Host.Game.Nearest(prefab).GetComponentInChildren<SkinnedMeshRenderer>().GetPropertyBlock(block);
            return block.GetTexture("_MainTex");
        }

        // A texture's first texel, read back as the mod reads a skin.
        private static Color32 Texel(Texture t)
        {
            RenderTexture rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(t, rt);
            var read = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0);
            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(rt);
            return read.GetPixel(0, 0);
        }

        [Fact] // drake_mask.png and hare_mask.png: a fire drake's and a farm hare's skins are painted through the masks
        public void TheSkinsArePaintedThroughTheMasks()
        {
            Do("console bk_drake fire", "console bk_hare 1", "wait 1.2");
            Texture drake = Skin("Hatchling"), hare = Skin("Hare");
            Assert.StartsWith("Evremex_Drake_", drake.name);
            Assert.StartsWith("Evremex_Hare_", hare.name);
            Assert.Equal(64, drake.width);                                      // the outputs take the masks' size
            Assert.Equal(64, hare.height);
            Assert.Equal(new Color32(0x81, 0x32, 0x32, 255), Texel(drake));     // the white mask is all scales: #813232
        }
    }
}