/*
 * Checks that the plugin started and that every method it marks as a Harmony patch was applied
 * under its GUID. It also checks that the written config file has the expected sections. The patch
 * check builds the set of patch methods that Harmony reports for the plugin's owner id. It then
 * compares that set with the attribute-marked static methods found by reflection in the plugin
 * assembly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace Tests
{
    public class StartTests : Play
    {
        [Fact]
        public void ThePluginLoadsAndEveryPatchTakes()
        {
            Assert.NotNull(Evremex.Plugin.Instance);
            var applied = new HashSet<MethodInfo>();
            foreach (var target in Harmony.GetAllPatchedMethods())
            {
                Patches info = Harmony.GetPatchInfo(target);
                // All four patch kinds count, but only those whose owner is the plugin GUID, so
                // other mods' patches on the same targets are ignored.
                foreach (Patch p in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                    if (p.owner == Evremex.Plugin.GUID) applied.Add(p.PatchMethod);
            }
            var declared = typeof(Evremex.Plugin).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttributes<HarmonyPatch>().Any() || m.IsDefined(typeof(HarmonyPrefix)) || m.IsDefined(typeof(HarmonyPostfix)))
                .ToList();
            // An empty or near-empty scan would make the next check pass trivially, so the count
            // must exceed 100.
            Assert.True(declared.Count > 100);
            // Reports unapplied patches as Type.Method, so a failure names each one.
            Assert.Empty(declared.Where(m => !applied.Contains(m)).Select(m => m.DeclaringType.Name + "." + m.Name));
        }

        [Fact]
        public void TheSettingsAreInTheConfigFile()
        {
            string cfg = System.IO.File.ReadAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "dalvolin.Evremex.cfg"));
            Assert.Contains("[1 - General]", cfg);
            Assert.Contains("Enabled = true", cfg);
            Assert.Contains("[9 - Debug]", cfg);
            Assert.DoesNotContain("ThrowRange", cfg);
        }
    }
}
