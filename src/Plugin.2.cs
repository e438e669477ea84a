/*
 * Builds the mod's whole setup when BepInEx loads it and then drives it once per frame. Awake
 * binds every setting into static ConfigEntry fields, runs the subsystems' Init calls, applies all
 * Harmony patches in the assembly and logs a load line. Update and OnGUI forward each frame to the
 * subsystems in a fixed order, but only while Enabled is on. Rename stores a free-text name for
 * qualifying tamed creatures in their networked ZDO, shows it as the hover name, and opens the
 * game's text panel on an alt-interaction.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Evremex
{
    /// <summary>
    /// BepInEx reads GUID, NAME and VERSION from this attribute to identify the plugin, and GUID is
    /// also used below as the Harmony instance id.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "dalvolin.Evremex";
        public const string NAME = "Evremex";
        public const string VERSION = "0.2.0";

        /// <summary>
        /// Log and Instance are set at the start of Awake, so both are null before the plugin has
        /// loaded.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Plugin Instance;

        /// <summary>
        /// The settings are static so other classes read them as Plugin.X.Value, which always
        /// returns the current value, including edits made while the game runs.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, DetailedLog;
        internal static ConfigEntry<string> ExtraAnimals, NotAnimals;
        internal static ConfigEntry<int> MaxLeashed;
        internal static ConfigEntry<float> ThrowSpeed, ThrowRange;
        internal static ConfigEntry<float> RopeLength, RunDistance, SlowDistance, BreakDistance, SlowestSpeed;
        internal static ConfigEntry<bool> CatchWild;
        internal static ConfigEntry<float> StartProgress, PullPerPress, AnimalPull;
        internal static ConfigEntry<float> HandFeedCooldown;
        internal static ConfigEntry<bool> HandFeeding;
        internal static ConfigEntry<string> SeaMounts;
        internal static ConfigEntry<float> SerpentSpeed, SerpentFoodMinutes, SerpentHungrySpeed, SerpentGetOffRange, SerpentSwimDepth;
        internal static ConfigEntry<float> SerpentTurnSpeed, SerpentLift, SerpentSeatUp, SerpentSeatBack, SerpentMinDepth;
        internal static ConfigEntry<float> SerpentCruiseSpeed, SerpentReverseSpeed, SerpentSprintAccel;
        internal static ConfigEntry<float> RopeWidth, ShakeStrength;
        internal static ConfigEntry<bool> ExportForEditor;
        internal static ConfigEntry<string> SaddleFit;
        internal static ConfigEntry<float> SerpentBob;
        internal static ConfigEntry<float> CameraTilt;
        /// <summary>
        /// This counter goes up by one each time SaddleFit or SeatHeights changes, so code that
        /// keeps parsed fits can compare it with a stored copy to see when to re-read them.
        /// </summary>
        internal static int FitVersion = 0;
        internal static ConfigEntry<string> SeatHeights, NotRideable;
        internal static ConfigEntry<float> TrapRadius, TrapHoldSeconds, RideMinHeight, RideAcceleration;
        internal static ConfigEntry<float> RideWalkSpeed, RideSideSpeed, RideJumpForce;
        internal static ConfigEntry<float> TotemRange, TotemRadius, WanderRadius;
        internal static ConfigEntry<bool> TamedDefend;
        internal static ConfigEntry<float> DefendRange;
        internal static ConfigEntry<KeyboardShortcut> CallKey;

        /// <summary>
        /// Entries are bound in groups, with Init calls and patching placed between them, so the
        /// order of the lines below decides which settings already exist when each later call runs.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            Instance = this;

            // An entry that already exists in the config file keeps its saved value, and the
            // default given here only applies when the file has no value for it.
            Enabled = Config.Bind("1 - General", "Enabled", true, "Turns the whole mod on or off.");

            // Entries with an AcceptableValueRange are clamped by BepInEx, so a ThrowRange of 100
            // in the file is read as 40 and 1 is read as 4.
            ThrowRange = Config.Bind("2 - Lasso", "ThrowRange", 14f, new ConfigDescription("How far you can throw the lasso (metres).", new AcceptableValueRange<float>(4f, 40f)));
            ThrowSpeed = Config.Bind("2 - Lasso", "ThrowSpeed", 16f, new ConfigDescription("How fast the loop flies (metres per second). It flies in an arc and only catches what it touches.", new AcceptableValueRange<float>(6f, 40f)));
            // These lists are single comma-separated strings of prefab names, and the parsing of
            // them is left to whoever reads them.
            ExtraAnimals = Config.Bind("2 - Lasso", "ExtraAnimals", "Bjorn,Bjorn_sleeping,Hare,Hen,Chicken,Asksvin,Lox,Boar,Wolf,Serpent", "Creatures the lasso holds besides the ones the game treats as animals (prefab names, separated by commas).");
            NotAnimals = Config.Bind("2 - Lasso", "NotAnimals", "Goblin_Gem,Tick,Leech,Leech_cave,Neck,Unbjorn,Volture", "Creatures the lasso never holds (prefab names, separated by commas).");
            // This is an int entry, so 1 to 10 lasso slots are allowed and there is no fractional
            // value.
            MaxLeashed = Config.Bind("2 - Lasso", "MaxAnimals", 3, new ConfigDescription("How many animals you can hold on lassos at once.", new AcceptableValueRange<int>(1, 10)));
            RopeLength = Config.Bind("2 - Lasso", "RopeLength", 2.5f, new ConfigDescription("How close a lassoed animal keeps to you (metres).", new AcceptableValueRange<float>(1.5f, 8f)));
            RunDistance = Config.Bind("2 - Lasso", "RunDistance", 6f, new ConfigDescription("Beyond this distance a lassoed animal runs to catch up (metres).", new AcceptableValueRange<float>(3f, 20f)));
            SlowDistance = Config.Bind("2 - Lasso", "SlowDistance", 10f, new ConfigDescription("Beyond this distance the rope is taut and slows you down when you walk away from the animal (metres).", new AcceptableValueRange<float>(3f, 40f)));
            BreakDistance = Config.Bind("2 - Lasso", "BreakDistance", 17f, new ConfigDescription("At this distance the rope slips off the animal and it is free (metres).", new AcceptableValueRange<float>(4f, 50f)));
            SlowestSpeed = Config.Bind("2 - Lasso", "SlowestSpeed", 0.15f, new ConfigDescription("Your speed right before the rope slips off (0.3 = 30%).", new AcceptableValueRange<float>(0.05f, 1f)));

            CatchWild = Config.Bind("3 - Catching wild animals", "CatchWild", true, "Throw the lasso at a wild animal that hasn't noticed you, then win the tug of war to catch it (S; harder animals add A / D and the mouse buttons).");

            StartProgress = Config.Bind("3 - Catching wild animals", "StartProgress", 0.35f, new ConfigDescription("How full the tug-of-war bar starts.", new AcceptableValueRange<float>(0.05f, 0.95f)));
            PullPerPress = Config.Bind("3 - Catching wild animals", "PullPerPress", 0.06f, new ConfigDescription("How much each press of S fills the bar.", new AcceptableValueRange<float>(0.01f, 0.5f)));
            AnimalPull = Config.Bind("3 - Catching wild animals", "AnimalStrength", 1f, new ConfigDescription("How hard animals pull back (multiplier). Bigger animals pull harder.", new AcceptableValueRange<float>(0.1f, 5f)));

            HandFeeding = Config.Bind("3 - Catching wild animals", "HandFeeding", true, "Look at a tamed animal and use any food from your hotbar: it eats from your hand and heals.");

            // A value of 0 is within range and means no wait between feedings.
            HandFeedCooldown = Config.Bind("3 - Catching wild animals", "HandFeedCooldown", 15f, new ConfigDescription("Seconds before the same animal can be hand fed again (by anyone).", new AcceptableValueRange<float>(0f, 600f)));

            TrapRadius = Config.Bind("5 - Leg-hold trap", "CatchRadius", 1.3f, new ConfigDescription("How close to the middle of the trap any part of an animal's body must come to be caught (metres). The trap with its stake is about 1.2 m.", new AcceptableValueRange<float>(0.2f, 4f)));
            // The lower bound equals the default, so the hold can be made longer but never shorter
            // than 5 seconds.
            TrapHoldSeconds = Config.Bind("5 - Leg-hold trap", "HoldSeconds", 5f, new ConfigDescription("How long the trap holds an animal before it pulls free.", new AcceptableValueRange<float>(5f, 3600f)));

            RideMinHeight = Config.Bind("6 - Riding", "MinHeight", 1.3f, new ConfigDescription("Smallest animal you can ride: the top of its body must be at least this high (metres). 1.3 leaves out hens, hares, voltures and the like.", new AcceptableValueRange<float>(0.2f, 5f)));
            // Each comma-separated entry is prefab:height:forward followed by the optional fields.
            // For example, Deer:1.367:0.388:4::-45:0 means height 1.367, forward 0.388, lean 4, an
            // empty pose, legs forward -45 and legs open 0, while Serpent:1.2:2.5 gives only
            // height and forward.
            SeatHeights = Config.Bind("6 - Riding", "SeatHeights",
                "Boar:1.03:-0.047:3.5:attach_asksvin,Wolf:1.213:-0.148:0.5:attach_asksvin,Deer:1.367:0.388:4::-45:0,Bjorn:2.355:-0.414:0:attach_asksvin:0:21.5,Serpent:1.2:2.5,Lox:3.501:-0.556:0:attach_asksvin:0:23.5,Asksvin:1.73:-0.259:0:attach_asksvin:-6:-5.5,Seal:0.773:0.333:0::-36.5:0,Moose:2.944:-0.034",
                "Where you sit on each animal: prefab:height:forward (metres), then optionally :lean (degrees, your back bent forward), :pose (the game's riding pose, e.g. attach_asksvin), :legs forward and :legs open (degrees). Made with the saddle editor page. Animals not listed: near the top of their body.");
            NotRideable = Config.Bind("6 - Riding", "NotRideable", "Neck,Boar_piggy,Wolf_cub,Lox_Calf,Moose_calf,Seal_Pup,Asksvin_hatchling,Unbjorn", "Animals that can't be saddled or ridden (prefab names, separated by commas).");

            RideWalkSpeed = Config.Bind("6 - Riding", "WalkSpeed", 1.8f, new ConfigDescription("Walking speed of a ridden animal, compared to its own walk (running is unchanged).", new AcceptableValueRange<float>(0.5f, 5f)));
            RideJumpForce = Config.Bind("6 - Riding", "JumpForce", 5f, new ConfigDescription("How high a ridden animal jumps when you press jump (the same for every animal; 5 is about a metre). 0 = no jumping.", new AcceptableValueRange<float>(0f, 20f)));
            RideSideSpeed = Config.Bind("6 - Riding", "SidewaysSpeed", 0.45f, new ConfigDescription("Speed going sideways or backwards, compared to going forward.", new AcceptableValueRange<float>(0.1f, 1f)));
            // Leather entries follow the field order in the description. For example,
            // Deer-Leather:0.89:0.041:-0.454:0:0:0:0:0:1:1.38:0.16 reads as size 0.89, up 0.041,
            // forward -0.454, tilt, front, turn, roll and side 0, width 1, drop 1.38 and pinch
            // 0.16.
            SaddleFit = Config.Bind("6 - Riding", "SaddleFit",
                "Boar:1:0.118:-0.115:-28.6:0:0:0:0,Wolf:0.871:0.115:0:-26.8:0:0:0:0,Wolf-Leather:1:-0.01:0.075:11.6:0:0:0:-0.002:0.96:1.47:0,Boar-Leather:1.29:-0.022:0.039:3.1:0:0:0:-0.001:0.93:1.17:0.2,Deer-Leather:0.89:0.041:-0.454:0:0:0:0:0:1:1.38:0.16,Bjorn-Leather:1:0.094:0.175:9.6:0:0:0:0:1:1.08:-0.35,Lox-Leather:1.24:0.099:0.159:11.9:0:0:0:0:1:1.13:-0.4,Asksvin-Leather:0.84:0.072:0.048:34.4:0:0:0:0:1:0.8:0.09,Seal-Leather:1.13:-0.028:-0.434:0:0:0:0:0:1:1:-0.24,Moose-Leather:1.03:0.084:-0.305:6:0:0:0:0.017:1.21:1.03:0",
                "How the leather saddle sits on each animal: prefab-Leather:size:up:forward:tilt:front:turn:roll:side:width:drop:pinch. Made with the saddle editor page. Changes show right away.");
            // Both fit strings bump FitVersion from their SettingChanged event, so editing either
            // one during play raises the same counter.
            SaddleFit.SettingChanged += (s, e) => { FitVersion++; };
            CameraTilt = Config.Bind("6 - Riding", "CameraTilt", 0.6f, new ConfigDescription("How much the steady riding camera tilts to the sides with your head (0 = none, 1 = as much as your head, up to 3 = three times as much). Always smoothed, at most 15 degrees.", new AcceptableValueRange<float>(0f, 3f)));
            SeatHeights.SettingChanged += (s, e) => { FitVersion++; };
            RideAcceleration = Config.Bind("6 - Riding", "Acceleration", 1.2f, new ConfigDescription("How quickly the animal gets up to speed (full speed in 1/this seconds). It stops four times faster.", new AcceptableValueRange<float>(0.2f, 10f)));

            TotemRange = Config.Bind("7 - Beast totem", "Range", 60f, new ConfigDescription("Tamed animals within this distance of a totem belong to it (metres).", new AcceptableValueRange<float>(10f, 300f)));
            TotemRadius = Config.Bind("7 - Beast totem", "Radius", 12f, new ConfigDescription("Tamed animals that stray further than this from their totem walk back (metres).", new AcceptableValueRange<float>(3f, 100f)));
            WanderRadius = Config.Bind("7 - Beast totem", "WanderRadius", 6f, new ConfigDescription("Animals tamed with a halter graze this far around the spot where you left them (when no totem is near).", new AcceptableValueRange<float>(1f, 50f)));

            TamedDefend = Config.Bind("8 - Defending", "Enabled", true, "Tamed animals that can fight (wolf, boar, bear, asksvin, lox...) attack enemies that come near, even while tied, kept by a totem or on your lasso. Off: they stay calm.");
            // RopeWidth and DefendRange are bound without a ConfigDescription range, so whatever
            // number the file holds is used unclamped.
            DefendRange = Config.Bind("8 - Defending", "Range", 15f, "How close (metres) an enemy must come before a tamed animal fights it. For a tied animal, counted from the reach of its rope.");

            // The default KeyboardShortcut is U with no modifier keys, and the description notes
            // that setting it to None turns the key off.
            CallKey = Config.Bind("10 - Favorite mount", "CallKey", new KeyboardShortcut(KeyCode.U), "Looking at a tamed animal that has worn a saddle: makes it your favorite mount (press again to undo). Anywhere else: calls your favorite mount to your side, wherever it is. None = off.");

            RopeWidth = Config.Bind("4 - Rope look", "RopeWidth", 0.05f, "Thickness of the rope (metres).");
            ShakeStrength = Config.Bind("4 - Rope look", "ShakeStrength", 1f, new ConfigDescription("Camera shake at key moments of a catch (multiplier, 0 = off).", new AcceptableValueRange<float>(0f, 3f)));

            DetailedLog = Config.Bind("9 - Debug", "DetailedLog", false, "Writes details to the BepInEx log (for bug reports), and at game start the list of every creature and whether you can tame or ride it.");
            ExportForEditor = Config.Bind("9 - Debug", "ExportForEditor", false, "For the saddle editor page: saves the rideable animals' models when you enter a world, and your character in every riding pose the next time you ride (to BepInEx/config/Evremex_models), then turns itself off.");

            // These four Init calls run before the sea-serpent entries are bound, so those entries
            // are still null while these calls execute.
            Lasso.Init();
            Trap.Init();
            Mount.Init();
            Totem.Init();
            // The serpent settings are bound here, after Totem.Init and before Halter.Init.
            SeaMounts = Config.Bind("9 - Sea serpent", "SeaMounts", "Serpent", "Creatures ridden on the water: you sit on the head, it stays at the surface, it needs fish (prefab names, separated by commas).");
            SerpentSpeed = Config.Bind("9 - Sea serpent", "Speed", 12f, new ConfigDescription("Top speed of a ridden serpent, when you hold run (metres per second; a longship at full sail does about 10, and only with the wind).", new AcceptableValueRange<float>(2f, 40f)));
            SerpentCruiseSpeed = Config.Bind("9 - Sea serpent", "CruiseSpeed", 3f, new ConfigDescription("Speed of a ridden serpent when you just swim forward, without running (metres per second; about a rowed ship).", new AcceptableValueRange<float>(1f, 20f)));
            SerpentReverseSpeed = Config.Bind("9 - Sea serpent", "ReverseSpeed", 2f, new ConfigDescription("Speed of a ridden serpent backing off with S (metres per second). Always the same, even when it's hungry.", new AcceptableValueRange<float>(0.5f, 10f)));
            SerpentSprintAccel = Config.Bind("9 - Sea serpent", "SprintAcceleration", 6f, new ConfigDescription("How fast a ridden serpent speeds up when you hold run (metres per second, every second).", new AcceptableValueRange<float>(1f, 30f)));
            SerpentFoodMinutes = Config.Bind("9 - Sea serpent", "FoodMinutes", 5f, new ConfigDescription("Minutes of riding each part of the food bar lasts (4 parts, one fish each).", new AcceptableValueRange<float>(0.5f, 60f)));
            SerpentHungrySpeed = Config.Bind("9 - Sea serpent", "HungrySpeed", 0.5f, new ConfigDescription("Speed of a hungry serpent (empty food bar), compared to its full speed.", new AcceptableValueRange<float>(0.1f, 1f)));
            SerpentGetOffRange = Config.Bind("9 - Sea serpent", "GetOffRange", 20f, new ConfigDescription("You can only get off a serpent within this distance of land or a ship (metres).", new AcceptableValueRange<float>(5f, 100f)));
            SerpentTurnSpeed = Config.Bind("9 - Sea serpent", "TurnSpeed", 50f, new ConfigDescription("How fast A/D turn a ridden serpent (degrees per second), like steering a boat.", new AcceptableValueRange<float>(10f, 180f)));
            SerpentLift = Config.Bind("9 - Sea serpent", "Lift", 0.6f, new ConfigDescription("How much higher a ridden serpent's body shows, so its head is out of the water (metres).", new AcceptableValueRange<float>(0f, 3f)));
            SerpentSeatUp = Config.Bind("9 - Sea serpent", "SeatUp", 0.45f, new ConfigDescription("How high above the serpent's head you sit (metres).", new AcceptableValueRange<float>(-1f, 3f)));
            SerpentBob = Config.Bind("9 - Sea serpent", "Bob", 1.4f, new ConfigDescription("How much a ridden serpent bobs up and down and sways as it swims (1 = gentle, 2 = twice as much).", new AcceptableValueRange<float>(0f, 3f)));
            SerpentMinDepth = Config.Bind("9 - Sea serpent", "MinDepth", 1.2f, new ConfigDescription("A ridden serpent runs aground like a boat: it won't swim where the water is shallower than this (metres).", new AcceptableValueRange<float>(0.2f, 5f)));
            SerpentSeatBack = Config.Bind("9 - Sea serpent", "SeatBack", 0.3f, new ConfigDescription("How far behind the tip of the serpent's head you sit (metres).", new AcceptableValueRange<float>(-3f, 3f)));
            SerpentSwimDepth = Config.Bind("9 - Sea serpent", "SwimDepth", 0.3f, new ConfigDescription("How deep a ridden serpent swims under the surface (metres). Lower = more of it above the water.", new AcceptableValueRange<float>(0f, 3f)));
            Halter.Init();
            // PatchAll comes after every Bind, so patched methods such as ShowName and Press,
            // which read Enabled.Value, never meet a null entry. Compat.Init runs once the patches
            // are in place.
            new Harmony(GUID).PatchAll();
            Compat.Init();
            Log.LogInfo(NAME + " " + VERSION + " loaded.");
        }

        /// <summary>
        /// Unity calls this every frame, and the subsystems are updated in the order listed, so
        /// each one sees any state the earlier ones changed in the same frame.
        /// </summary>
        void Update()
        {
            // With Enabled off, the whole frame update is skipped, but Harmony patches stay
            // applied, which is why the patched methods check Enabled themselves.
            if (!Enabled.Value) return;
            Leash.Update();
            Tug.Update();
            Mount.UpdatePress();
            Favorite.Update();
            Throw.Update();
            Show.Update();
            Sea.UpdateBar();
            Exporter.Update();
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, so Throw.OnGUI and Tug.OnGUI run once per
        /// GUI event, not once per frame.
        /// </summary>
        void OnGUI()
        {
            if (!Enabled.Value) return;
            Throw.OnGUI();
            Tug.OnGUI();
        }

        /// <summary>
        /// The null check turns this into a silent no-op if it is called before Awake has bound
        /// DetailedLog.
        /// </summary>
        internal static void Debug(string msg)
        {
            if (DetailedLog != null && DetailedLog.Value) Log.LogInfo(msg);
        }
    }

    // Name your animal with the game's "Enter name" panel
    [HarmonyPatch]
    internal static class Rename
    {
        /// <summary>
        /// GetStableHashCode gives the same int on every machine and every run, so all clients read
        /// and write the name under the same ZDO key.
        /// </summary>
        static readonly int NameKey = "Evremex_name".GetStableHashCode();

        /// <summary>
        /// Accepts only non-player characters that are tamed, have no game Tameable component and
        /// are not sea mounts. Players, creatures with a Tameable and serpents used as sea mounts
        /// all fail, and a null character returns false before any call on it.
        /// </summary>
        internal static bool Ours(Character c)
        {
            return c != null && !c.IsPlayer() && c.GetComponent<Tameable>() == null && c.IsTamed() && !Sea.IsSeaMount(c);
        }
        /// <summary>
        /// Returns an empty string when the creature has no valid network view or no stored name,
        /// so callers test for a name with Length instead of null.
        /// </summary>
        static string Name(Character c)
        {
            ZNetView z = Leash.View(c);
            if (z == null || !z.IsValid()) return "";
            return z.GetZDO().GetString(NameKey, "");
        }

        /// <summary>
        /// This is the receiver handed to the game's text panel. GetText pre-fills the panel with
        /// the current name, and SetText saves what was typed for the one creature captured at
        /// construction.
        /// </summary>
        class Box : TextReceiver
        {
            readonly Character _c;
            internal Box(Character c) { _c = c; }
            public string GetText() { return Name(_c); }
            /// <summary>
            /// Null text is stored as an empty string and other text is trimmed, so typing only
            /// spaces stores an empty name and ShowName then falls back to the creature's normal
            /// hover name.
            /// </summary>
            public void SetText(string text)
            {
                ZNetView z = Leash.View(_c);
                if (z == null || !z.IsValid()) return;
                // Ownership is claimed first so that the ZDO write is made by this client as
                // owner, which lets the new value spread to other players.
                if (!z.IsOwner()) z.ClaimOwnership();
                z.GetZDO().Set(NameKey, (text ?? "").Trim());
                // The log line shows the untrimmed text, while the ZDO holds the trimmed version.
                Plugin.Debug("[rename] " + _c.name + " is now " + text);
            }
        }

        /// <summary>
        /// Does nothing when the text panel does not exist yet or no creature is given, so it is
        /// harmless to call at any time.
        /// </summary>
        internal static void Ask(Character c)
        {
            if (TextInput.instance == null || c == null) return;
            // The last argument is the character limit, so names are capped at 10 characters, and
            // $hud_rename is the game's localization key for the panel title.
            TextInput.instance.RequestText(new Box(c), "$hud_rename", 10);
        }

        /// <summary>
        /// This postfix runs after the game's GetHoverName and only replaces its result when a
        /// non-empty name is stored. It does not test IsTamed, so a stored name keeps showing even
        /// if the creature is no longer tamed.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Character), "GetHoverName")]
        static void ShowName(Character __instance, ref string __result)
        {
            if (!Plugin.Enabled.Value || __instance.IsPlayer() || __instance.GetComponent<Tameable>() != null) return;
            string n = Name(__instance);
            if (n.Length > 0) __result = n;
        }

        // Alt+use on your tamed animal opens the name panel
        [HarmonyPriority(Priority.Low)]
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "Interact")]
        static bool Press(Player __instance, GameObject go, bool hold, bool alt, bool __runOriginal)
        {
            // Low priority lets other prefixes run first. If one of them has already cancelled
            // Interact, this returns false to keep the original skipped.
            if (!__runOriginal) return false;
            // Anything other than the local player's non-hold alt-interaction on an object falls
            // through to normal handling.
            if (!Plugin.Enabled.Value || !alt || hold || __instance != Player.m_localPlayer || go == null) return true;
            Character c = go.GetComponentInParent<Character>();
            // GetComponentInParent lets a hit on a child collider still find the creature. Saddled
            // or busy creatures are left to their own interactions.
            if (!Ours(c) || Mount.Saddled(c) || Tie.Busy(__instance, c)) return true;
            Ask(c);
            // Returning false skips the game's Interact, so the same press does not also trigger
            // the vanilla alt action.
            return false;
        }

        /// <summary>
        /// Returns an empty string when renaming does not apply, so callers can append the result
        /// to a hover text unconditionally. The leading newline puts the hint on its own line.
        /// </summary>
        internal static string HoverLine(Character c)
        {
            if (!Plugin.Enabled.Value || !Ours(c) || Mount.Saddled(c)) return "";
            return "\n[<color=yellow><b>Shift + E</b></color>] Rename";
        }
    }
}
