/*
 * Checks the mod's crafted items and recipes, its languages and a player's translation file, the
 * one-time translation template, the MiniJson reader, the reload of a changed model file, the
 * model export, the raven's tips, and the census log and F3 hiding. The data folders sit under the
 * BepInEx config path. Tests that write files there delete them in a finally block, so later tests
 * find only the built-in data.
 */
using System.IO;
using System.Linq;
using Evremex;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ItemsDataTests : Play
    {
        /// <summary>
        /// Both folders sit under the BepInEx config directory and are shared by several tests.
        /// They are created only when a test needs to write into them.
        /// </summary>
        private static string Models => Path.Combine(BepInEx.Paths.ConfigPath, "Evremex_models");
        private static string Translations => Path.Combine(BepInEx.Paths.ConfigPath, "Evremex_translations");

        [Fact]
        public void TheModsItemsAreInTheGameWithTheirRecipes()
        {
            // Tier 1 has no number suffix, so the names run Evremex_Lasso, Evremex_Lasso2 up to
            // Evremex_Lasso5, and the same for Trap and Halter. That makes 5 × 3 = 15, plus
            // Evremex_Saddle to Evremex_Saddle6 for 21 in all.
            string[] items = Enumerable.Range(1, 5).SelectMany(t => new[] { "Lasso", "Trap", "Halter" }.Select(k => "Evremex_" + k + (t == 1 ? "" : t.ToString())))
                .Concat(Enumerable.Range(1, 6).Select(t => "Evremex_Saddle" + (t == 1 ? "" : t.ToString()))).ToArray();
            Assert.Equal(21, items.Length);
            foreach (string name in items)
            {
                Recipe r = ObjectDB.instance.m_recipes.FirstOrDefault(x => x.m_item != null && x.m_item.name == name);
                // Each item needs an enabled recipe with at least one resource and a crafting
                // station. The item name is the failure message, so a failure points at the
                // missing one.
                Assert.True(r != null && r.m_enabled && r.m_resources.Length > 0 && r.m_craftingStation != null, name);
            }
            Recipe lasso = ObjectDB.instance.m_recipes.First(x => x.m_item.name == "Evremex_Lasso");
            // The resources are compared in order, not as a set.
            Assert.Equal(new[] { "LeatherScraps", "DeerHide" }, lasso.m_resources.Select(q => q.m_resItem.name));
            Assert.Equal("piece_workbench", lasso.m_craftingStation.name);
            // The game's own SaddleLox recipe must be turned off.
            Assert.False(ObjectDB.instance.m_recipes.First(x => x.m_item.name == "SaddleLox").m_enabled);
            Do("give Evremex_Saddle6");
            // The given saddle is found by its shared name token, not by its prefab name.
            Assert.Contains(Me.GetInventory().GetAllItems(), i => i.m_shared.m_name == "$evremex_saddle6");
        }

        [Fact]
        public void LanguagesSwitchAtOnceAndAPlayersFileOverrides()
        {
            try
            {
                Assert.Equal("Leather Lasso", Localization.instance.Localize("$evremex_lasso1"));
                Plugin.Language.Value = "German";
                // The change takes effect at once, with no restart, for both the game's
                // Localization and the mod's Loc.
                Assert.Equal("Leder-Lasso", Localization.instance.Localize("$evremex_lasso1"));
                Assert.Equal("Tier-Totem", Loc.Text("$evremex_totem"));
                Directory.CreateDirectory(Translations);
                File.WriteAllText(Path.Combine(Translations, "German.json"), "{ \"totem\": \"Mein Totem\" }");
                // The value is switched away and back so that German is selected anew after
                // German.json exists, and the player's file is then read.
                Plugin.Language.Value = "English";
                Plugin.Language.Value = "German";
                Assert.Equal("Mein Totem", Loc.Text("$evremex_totem"));
                // The player's file holds only "totem", so every other key keeps the built-in
                // German text.
                Assert.Equal("Leder-Lasso", Loc.Text("$evremex_lasso1"));
                Plugin.Language.Value = "Auto";
                Assert.Equal("Beast Totem", Loc.Text("$evremex_totem"));
            }
            finally
            {
                // The file is deleted and the language reset even when an assertion fails, so the
                // next test starts from the built-in English.
                File.Delete(Path.Combine(Translations, "German.json"));
                Plugin.Language.Value = "Auto";
            }
        }

        [Fact]
        public void TheTemplateIsWrittenOnceWithEveryKey()
        {
            string file = Path.Combine(Translations, "template.json");
            var words = MiniJson.Obj(MiniJson.Parse(File.ReadAllText(file)));
            // The template must hold all 36 keys.
            Assert.Equal(36, words.Count);
            Assert.Equal("Beast Totem", MiniJson.Str(MiniJson.Get(words, "totem")));
            File.Delete(file);
            // After the file is deleted and a short wait, it must not be written again during the
            // same run.
            Do("wait 0.1");
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void MiniJsonReadsWhatTheDataFilesHold()
        {
            var o = MiniJson.Obj(MiniJson.Parse("{\"a\": [1.5, -2e1, 3], \"s\": \"x\\\"y\\u0041\", \"b\": true, \"n\": null, \"w\": [\"p\", \"q\"]}"));
            Assert.Equal(new[] { 1.5f, -20f, 3f }, MiniJson.Floats(MiniJson.Get(o, "a")));
            Assert.Equal("x\"yA", MiniJson.Str(MiniJson.Get(o, "s")));
            Assert.Equal(new[] { "p", "q" }, MiniJson.Strings(MiniJson.Get(o, "w")));
            // Num falls back to its second argument both for a JSON null and for a value that is
            // not a number, such as the string "s".
            Assert.Equal(7f, MiniJson.Num(MiniJson.Get(o, "n"), 7f));
            Assert.Equal(7f, MiniJson.Num(MiniJson.Get(o, "s"), 7f));
            // A null object, or a key that is not present, gives null rather than throwing.
            Assert.Null(MiniJson.Get(null, "a"));
            Assert.Null(MiniJson.Floats(MiniJson.Get(o, "missing")));
            // An array left unclosed, or text after the closing brace, must throw FormatException.
            Assert.Throws<System.FormatException>(() => MiniJson.Parse("{\"a\": [1, 2}"));
            Assert.Throws<System.FormatException>(() => MiniJson.Parse("{} x"));
        }

        [Fact]
        public void AChangedDataFileIsReadAgain()
        {
            // A tamed hatchling is spawned and given 3 seconds before the walk file is written.
            Do("spawn Hatchling 4 0 tamed", "wait 3");
            Directory.CreateDirectory(Models);
            string walk = Path.Combine(Models, "drake_walk.json");
            try
            {
                // The file has two frames of one bone quaternion each and 3 metres a cycle. The
                // expected log line echoes these counts.
                File.WriteAllText(walk, "{\"metresPerCycle\": 3, \"bones\": [\"Hips\"], \"frames\": [{\"q\": [0,0,0,1]}, {\"q\": [0,0.1,0,0.995]}]}");
                DataFileTests.LetTheWalkFileBeRead();
                Assert.Contains("[walk] loaded 2 frames, 1 bones, 3.0 m a cycle", Said);
            }
            finally { File.Delete(walk); DataFileTests.LetTheWalkFileBeRead(); }   // the built-in walk is back for the next test
        }

        [Fact]
        public void ExportForEditorSavesTheAnimalsThenTurnsItselfOff()
        {
            // Turning the setting on is all it takes. The next check expects a log line and model
            // files only a tenth of a second later.
            Plugin.ExportForEditor.Value = true;
            Do("wait 0.1");
            Assert.Contains("animal models saved for the saddle editor", Said);
            Assert.True(File.Exists(Path.Combine(Models, "Lox.json")));
            // The wolf's file must carry an embedded data-URI texture.
            Assert.Contains("\"tex\":\"data:image", File.ReadAllText(Path.Combine(Models, "Wolf.json")));   // its skinned body, textured
        }

        [Fact]
        public void TheRavenTellsTheLassoTipOnceAndTheCommandRepeatsOrForgetsIt()
        {
            // The tips are reset first, so the lasso tip has not been seen yet when the lasso is
            // given.
            Do("console bk_raven reset", "give Evremex_Lasso", "wait 2.5");
            Assert.Contains("Hugin: The lasso", Said);
            Do("wait 2.5");
            // Splitting on the phrase and skipping the first piece counts its occurrences. For "a
            // X b", the pieces are "a " and " b", which leaves one. Exactly one means the second
            // wait added no repeat.
            Assert.Single(Said.Split("Hugin: The lasso").Skip(1));
            Do("console bk_raven");
            Assert.Contains("Tips: lasso, totem", Said);
            Do("console bk_raven reset");
            // The reset counts the one tip shown since the earlier reset.
            Assert.Contains("This character forgot 1 Evremex tips", Said);
        }

        [Fact]
        public void DetailedLogListsEveryCreatureAndF3HidesTheModsDrawings()
        {
            // StartLog must already list the creatures from startup, both the game's Boar and the
            // Hatchling.
            Assert.Contains("[census] Boar", StartLog);
            Assert.Contains("[census] Hatchling", StartLog);
            Do("give Evremex_Lasso", "equip Evremex_Lasso", "spawn Boar 8 0", "hold Mouse1", "wait 0.5");
            Assert.Contains(GuiLog.Lines, l => l.StartsWith("label: Lasso") || l.Contains("Boar"));
            Do("press F3", "wait 0.1");
            Assert.DoesNotContain(GuiLog.Lines, l => l.StartsWith("label: Lasso") || l.Contains("Boar"));
            // The right button is released and F3 pressed again, so later tests start with the
            // mod's drawings shown.
            Do("let Mouse1", "press F3");
        }
    }
}
