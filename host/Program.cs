// The start: does the host's part and no more. It starts the plugin through the loader stand-in as the real
// loader does, then wakes the stand-in game world, runs frames and acts out a script as the player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Drives the game from a text script. Main feeds lines to Act, and the helpers parse numbers
    /// and keys and find items, settings and objects. All of them read Player.m_localPlayer, so
    /// Start must have run first.
    /// </summary>
    public static class Game
    {
        /// <summary>
        /// Once plugins have loaded, this stays true for the process, so a later Start only
        /// rebuilds the world and never loads plugins twice.
        /// </summary>
        private static bool _loaded;

        /// <summary>The loader starts the plugin (once a process, as Harmony patches are); then the world wakes.</summary>
        public static void Start(string root)
        {
            if (!_loaded)
            {
                // The folder is made and handed to Paths before the plugin's assembly is loaded,
                // so the paths are set when the plugin starts.
                Directory.CreateDirectory(root);
                Paths.SetRoot(root);
                Chainloader.LoadPlugins(typeof(Evremex.Plugin).Assembly);
                _loaded = true;
            }
            World.Create();
            // The world runs one frame before the script's first line is read.
            EngineDriver.Frame();
        }

        public static int Main(string[] args)
        {
            Start(Directory.GetCurrentDirectory());
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : System.Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank and '#' lines are skipped. Every other line is echoed. An exception from
                // Act prints "! " with its message and reading goes on, so a bad line never stops
                // the script and Main always returns 0.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                System.Console.WriteLine("> " + line);
                try { Act(line); }
                catch (Exception e) { System.Console.WriteLine("! " + e.Message); }
            }
            return 0;
        }

        /// <summary>One word of the script, acted out as the player, with a frame after it.</summary>
        public static void Act(string line)
        {
            // For "click  Start Game", w[0] is "click" and rest is "Start Game", keeping inner
            // spaces for the free-text words. A missing argument throws IndexOutOfRangeException,
            // which Main reports like any other error.
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(w[0].Length).Trim();
            Player p = Player.m_localPlayer;
            switch (w[0])
            {
                // For "spawn Boar 10 20 stars 2 tamed", a frame runs before the Character is
                // fetched, then SetLevel(3), one above the star count, and SetTamed(true). The
                // test stars > 0 holds whenever "stars" is present, because index 0 is the command
                // word.
                case "spawn":
                    GameObject go = World.Spawn(w[1], Num(w[2]), Num(w[3]));
                    if (go == null) throw new ArgumentException("no prefab " + w[1]);
                    EngineDriver.Frame();
                    Character c = go.GetComponent<Character>();
                    int stars = Array.IndexOf(w, "stars");
                    if (c != null && stars > 0) c.SetLevel(int.Parse(w[stars + 1]) + 1);
                    if (c != null && w.Contains("tamed")) c.SetTamed(true);
                    break;
                case "give":
                    GameObject item = ObjectDB.instance.GetItemPrefab(w[1]);
                    if (item == null) throw new ArgumentException("no item " + w[1]);
                    p.GetInventory().AddItem(item, w.Length > 2 ? int.Parse(w[2]) : 1);
                    break;
                case "equip": p.EquipItem(Held(w[1])); break;
                case "put":
                    // Needs the inventory screen open on a container. "put Wood 50" with 20 held
                    // moves 20. The player's stack is cut only after AddItem succeeds, so a full
                    // container leaves the player's items as they were.
                    Container open = InventoryGui.IsVisible() ? InventoryGui.instance.CurrentContainer : null;
                    if (open == null) throw new ArgumentException("no container open");
                    ItemDrop.ItemData had = Held(w[1]), moved = had.Clone();
                    moved.m_stack = w.Length > 2 ? Math.Min(int.Parse(w[2]), had.m_stack) : had.m_stack;
                    if (!open.GetInventory().AddItem(moved)) throw new ArgumentException("no room for " + w[1]);
                    p.GetInventory().RemoveItem(had, moved.m_stack);
                    break;
                case "at":
                    p.transform.position = World.Ground(Num(w[1]), Num(w[2]));
                    break;
                case "look":
                    GameObject seen = Nearest(w[1]);
                    if (seen == null) throw new ArgumentException("no " + w[1] + " here");
                    // The aim is the bounds centre of the first child collider, or else the
                    // object's origin. The body turns only about the vertical axis and is left
                    // alone when the flat offset is under about 0.03 units (0.001 squared), since
                    // LookRotation needs a non-zero direction. The look direction from the head is
                    // full 3D.
                    Collider body = seen.GetComponentInChildren<Collider>();
                    Vector3 aim = body != null ? body.bounds.center : seen.transform.position;
                    Vector3 to = aim - p.transform.position;
                    to.y = 0f;
                    if (to.sqrMagnitude > 0.001f) p.transform.rotation = Quaternion.LookRotation(to);
                    p.SetLookDir((aim - p.GetHeadPoint()).normalized);
                    break;
                case "press": EngineDriver.Press(Key(w[1])); break;
                case "hold": EngineDriver.KeyDown(Key(w[1])); break;
                case "let": EngineDriver.KeyUp(Key(w[1])); break;
                case "mouse": EngineDriver.MouseDelta = new Vector2(Num(w[1]), Num(w[2])); break;
                case "click": GuiLog.Click(rest); break;
                case "type": GuiLog.Type(rest); break;
                // The global:: prefix picks the game's Console class over System.Console, which
                // the using System directive would otherwise make ambiguous.
                case "console": global::Console.instance.TryRunCommand(rest); break;
                case "language": Localization.instance.SetLanguage(w[1]); break;
                case "set":
                    // For "set General/Speed 2.5", slash is 7 and space is 13, giving section
                    // "General", key "Speed" and value "2.5". With no value, space becomes
                    // rest.Length and the setting is only printed. With no slash, slash + 1 is 0,
                    // so the search is harmless before the usage error.
                    int slash = rest.IndexOf('/'), space = rest.IndexOf(' ', slash + 1);
                    if (slash < 0) throw new ArgumentException("set SECTION/KEY [VALUE]");
                    if (space < 0) space = rest.Length;
                    var def = new ConfigDefinition(rest.Substring(0, slash), rest.Substring(slash + 1, space - slash - 1));
                    // The first file holding the definition wins. An unreadable value is logged by
                    // SetSerializedValue and the old one kept, so the printed line shows what
                    // actually holds.
                    ConfigFile file = Settings().FirstOrDefault(f => f.Keys.Contains(def));
                    if (file == null) throw new ArgumentException("no setting " + def);
                    if (space < rest.Length) file[def].SetSerializedValue(rest.Substring(space + 1).Trim());
                    System.Console.WriteLine("  " + def + " = " + file[def].GetSerializedValue());
                    break;
                // wait, show and state return instead of breaking, so they add no frame of their
                // own.
                case "wait": EngineDriver.Run(Num(w[1])); return;
                case "show":
                    foreach (string drawn in GuiLog.Lines) System.Console.WriteLine("  " + drawn);
                    Hoverable h = p.m_hovering != null ? p.m_hovering.GetComponentInParent<Hoverable>() : null;
                    // Later lines are indented by nine spaces, the width of "  hover: ", so they
                    // line up under the first.
                    if (h != null) System.Console.WriteLine("  hover: " + h.GetHoverText().Replace("\n", "\n         "));
                    return;
                case "state":
                    GameObject one = Nearest(w[1]);
                    ZNetView nv = one != null ? one.GetComponent<ZNetView>() : null;
                    if (nv == null || !nv.IsValid()) throw new ArgumentException("no " + w[1] + " here");
                    System.Console.WriteLine("  " + one.name + " at " + one.transform.position + ": " + nv.GetZDO());
                    return;
                default: throw new ArgumentException("unknown word " + w[0]);
            }
            // Every other word gets one frame before the next line.
            EngineDriver.Frame();
        }

        /// <summary>
        /// Items without a drop prefab never match, and the first match wins when several stacks
        /// share a name.
        /// </summary>
        private static ItemDrop.ItemData Held(string prefab) =>
            Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab)
            ?? throw new ArgumentException("no " + prefab + " in the inventory");

        /// <summary>
        /// The config files of the started plugins, as a settings manager lists them: each plugin's Config, and
        /// any other ConfigFile the plugin holds (where hidden settings live, in memory only).
        /// </summary>
        private static IEnumerable<ConfigFile> Settings() =>
            Chainloader.PluginInfos.Values.Select(i => i.Instance).SelectMany(plugin => plugin.GetType()
                .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(ConfigFile)).Select(f => (ConfigFile)f.GetValue(plugin))
                .Prepend(plugin.Config)).Where(f => f != null);

        /// <summary>
        /// Invariant culture, so "2.5" reads the same under any machine locale.
        /// </summary>
        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Case is ignored, so "press e" and "press E" both mean KeyCode.E.
        /// </summary>
        private static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

        /// <summary>The nearest object to the player whose name is the prefab's.</summary>
        public static GameObject Nearest(string prefab)
        {
            // Candidates are ranked by straight-line distance to the player. Null when none match,
            // which the callers turn into an error.
            Vector3 at = Player.m_localPlayer.transform.position;
            return UnityEngine.Object.FindObjectsOfType<ZNetView>()
                .Where(v => v.IsValid())
                .Select(v => v.gameObject)
                .Where(g => Utils.GetPrefabName(g) == prefab)
                .OrderBy(g => Vector3.Distance(g.transform.position, at))
                .FirstOrDefault();
        }
    }
}
