/*
 * Binds every setting of the mod at startup, hooks a few change handlers, starts the feature
 * classes and applies the Harmony patches. After that it drives their per-frame updates and GUI
 * drawing. The setting names listed in Shown, and the four general settings bound straight on
 * Config, are written to the real BepInEx config file. Every other setting is bound to a config
 * file in the temp folder that gets a new random name each run and is never saved, so those
 * settings start at their defaults every launch. Tidy must run after the last binding on the real
 * file, and the patches are applied only after every setting field has been assigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    /// <summary>
    /// Registers the class with BepInEx under the three constants below. BepInEx then creates the
    /// component and calls Awake, Update and OnGUI on it.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id in Awake, so every patch this plugin applies is registered
        /// under this string.
        /// </summary>
        public const string GUID = "dalvolin.Evremex";
        public const string NAME = "Evremex";
        public const string VERSION = "0.11.0";

        /// <summary>
        /// Assigned first in Awake, so every later step, including Tidy's warning and Debug, can
        /// log through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Set in Awake to the single running component, so static code elsewhere can reach the
        /// instance.
        /// </summary>
        internal static Plugin Instance;

        // Only these are kept in the config file; the rest use a temporary one.
        private static readonly string[] Shown =
        {
            "1 - General/Enabled", "10 - Favorite mount/CallKey", "8 - Defending/Enabled",
            "4 - Rope look/ShakeStrength", "9 - Debug/DetailedLog", "2 - Lasso/ExtraAnimals",
            "2 - Lasso/NotAnimals", "6 - Riding/NotRideable", "11 - Drake/OverSea",
        };
        /// <summary>
        /// Created lazily by For on the first setting that is not in Shown, and then reused for all
        /// of them.
        /// </summary>
        private ConfigFile _fixed;
        /// <summary>
        /// Read every frame by Update and OnGUI. When false, no feature updates or drawings run,
        /// although Loc.WriteTemplate still does.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Checked by Debug before each detailed log line.
        /// </summary>
        internal static ConfigEntry<bool> DetailedLog;
        internal static ConfigEntry<bool> SpareBuildings;
        internal static ConfigEntry<bool> TwoStarLimit;
        /// <summary>
        /// Limited to Auto, English or German by an AcceptableValueList. A change calls Loc.Refresh
        /// right away.
        /// </summary>
        internal static ConfigEntry<string> Language;

        /// <summary>
        /// Both lists are plain comma-separated prefab names in one string. This file does no
        /// parsing of them.
        /// </summary>
        internal static ConfigEntry<string> ExtraAnimals;
        internal static ConfigEntry<string> NotAnimals;
        /// <summary>
        /// Limited to 1 through 10 by its AcceptableValueRange.
        /// </summary>
        internal static ConfigEntry<int> MaxLeashed;
        internal static ConfigEntry<float> ThrowSpeed;
        internal static ConfigEntry<float> ThrowRange;
        /// <summary>
        /// Together with the three distances below, this forms a chain whose defaults are 2.5 &lt;
        /// 6 &lt; 10 &lt; 17 metres. The ranges overlap (SlowDistance may be as low as 3,
        /// BreakDistance as low as 4), so nothing here keeps them in order.
        /// </summary>
        internal static ConfigEntry<float> RopeLength;
        internal static ConfigEntry<float> RunDistance;
        internal static ConfigEntry<float> SlowDistance;
        internal static ConfigEntry<float> BreakDistance;
        internal static ConfigEntry<float> SlowestSpeed;
        internal static ConfigEntry<bool> CatchWild;
        internal static ConfigEntry<float> StartProgress;
        internal static ConfigEntry<float> PullPerPress;
        internal static ConfigEntry<float> AnimalPull;
        internal static ConfigEntry<float> HandFeedCooldown;
        internal static ConfigEntry<bool> HandFeeding;
        /// <summary>
        /// Bound after Lasso, Trap, Mount and Totem have run Init, so it is still null while those
        /// four run.
        /// </summary>
        internal static ConfigEntry<string> SeaMounts;
        internal static ConfigEntry<float> SerpentSpeed;
        internal static ConfigEntry<float> SerpentFoodMinutes;
        internal static ConfigEntry<float> SerpentHungrySpeed;
        internal static ConfigEntry<float> SerpentGetOffRange;
        internal static ConfigEntry<float> SerpentSwimDepth;
        internal static ConfigEntry<float> SerpentTurnSpeed;
        internal static ConfigEntry<float> SerpentLift;
        internal static ConfigEntry<float> SerpentSeatUp;
        internal static ConfigEntry<float> SerpentSeatBack;
        internal static ConfigEntry<float> SerpentMinDepth;
        internal static ConfigEntry<float> SerpentCruiseSpeed;
        internal static ConfigEntry<float> SerpentReverseSpeed;
        internal static ConfigEntry<float> SerpentSprintAccel;
        internal static ConfigEntry<float> RopeWidth;
        internal static ConfigEntry<float> ShakeStrength;
        internal static ConfigEntry<bool> ExportForEditor;
        internal static ConfigEntry<string> SaddleFit;
        internal static ConfigEntry<float> SerpentBob;
        internal static ConfigEntry<float> CameraTilt;
        // Bumped when the saddle fit or the seat heights change.
        internal static int FitVersion;
        /// <summary>
        /// Holds one comma-separated entry per prefab, in the colon format given in its
        /// description.
        /// </summary>
        internal static ConfigEntry<string> SeatHeights;
        internal static ConfigEntry<string> NotRideable;
        internal static ConfigEntry<float> TrapRadius;
        internal static ConfigEntry<float> TrapHoldSeconds;
        internal static ConfigEntry<float> RideMinHeight;
        internal static ConfigEntry<float> RideAcceleration;
        internal static ConfigEntry<float> RideWalkSpeed;
        internal static ConfigEntry<float> RideSideSpeed;
        internal static ConfigEntry<float> RideJumpForce;
        internal static ConfigEntry<float> TotemRange;
        internal static ConfigEntry<float> TotemRadius;
        internal static ConfigEntry<float> WanderRadius;
        internal static ConfigEntry<bool> TamedDefend;
        internal static ConfigEntry<string> TamedHealth;
        internal static ConfigEntry<string> TamedDamage;
        internal static ConfigEntry<string> SaddleArmor;
        internal static ConfigEntry<float> DefendRange;
        internal static ConfigEntry<float> ChaseLimit;
        internal static ConfigEntry<float> FavoriteFollow;
        /// <summary>
        /// Both keys use BepInEx's KeyboardShortcut type. CallKey is in Shown; OrderKey is not, so
        /// it stays at Q each launch.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> CallKey;
        internal static ConfigEntry<KeyboardShortcut> OrderKey;
        internal static ConfigEntry<string> DrakeMounts;
        internal static ConfigEntry<string> DrakeOverSea;
        internal static ConfigEntry<float> DrakeSize;
        internal static ConfigEntry<float> DrakeSpeed;
        internal static ConfigEntry<float> DrakeSprintSpeed;
        internal static ConfigEntry<float> DrakeFlightSeconds;
        internal static ConfigEntry<float> DrakeRestSeconds;
        internal static ConfigEntry<float> DrakeMaxAltitude;
        internal static ConfigEntry<bool> DrakeAttackInAir;
        internal static ConfigEntry<bool> DrakeEggNeedsFire;
        internal static ConfigEntry<bool> RiderMotionOn;
        internal static ConfigEntry<bool> DrakeSpareParty;
        internal static ConfigEntry<bool> DrakeEarthRicochet;
        internal static ConfigEntry<bool> DrakeEarthCrater;
        internal static ConfigEntry<bool> DrakeEarthRoll;
        internal static ConfigEntry<bool> DrakeAttackPreview;
        internal static ConfigEntry<int> DrakeFrostShards;
        internal static ConfigEntry<int> DrakeMaxNear;
        internal static ConfigEntry<float> DrakeEggEveryDays;
        internal static ConfigEntry<float> DrakeFrostShardAngle;
        internal static ConfigEntry<float> DrakeEarthChargeSeconds;
        internal static ConfigEntry<float> DrakeEarthChargeMax;
        internal static ConfigEntry<float> DrakeHatchMinutes;
        internal static ConfigEntry<float> DrakeGrowMinutes;
        internal static ConfigEntry<float> DrakeEggAlertRange;
        internal static ConfigEntry<float> DrakeAttackDamage;
        internal static ConfigEntry<float> DrakeFireMax;
        internal static ConfigEntry<float> DrakeAttackSpeed;
        internal static ConfigEntry<float> DrakeGlowChance;
        internal static ConfigEntry<float> FrostCooldown;
        internal static ConfigEntry<float> FireCooldown;
        internal static ConfigEntry<float> PoisonCooldown;
        internal static ConfigEntry<float> EarthCooldown;
        internal static ConfigEntry<float> LightningCooldown;
        /// <summary>
        /// Holds five entries in the order of colorElements in Awake: Frost, Fire, Poison, Earth,
        /// Lightning. Code that indexes it must use that order.
        /// </summary>
        internal static ConfigEntry<string>[] DrakeColors;
        internal static ConfigEntry<float> DrakeWalkSeconds;
        internal static ConfigEntry<float> DrakeGroundSpeed;
        internal static ConfigEntry<float> DrakeFrostSize;
        internal static ConfigEntry<float> DrakeAttackAirCost;
        internal static ConfigEntry<float> DrakeLightningRange;

        /// <summary>
        /// Looked up once, when the type is initialised. If the game has no field by that name,
        /// this is null and HudHidden then always returns false.
        /// </summary>
        private static readonly FieldInfo HudUserHidden = AccessTools.Field(typeof(Hud), "m_userHidden");

        /// <summary>
        /// Order matters here. Logging comes first, then the settings, then the feature Init calls
        /// (in two groups around the sea serpent settings), then Tidy, Halter.Init, the Harmony
        /// patches and Compat.Init.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;
            // These four general settings call Config.Bind directly rather than the Bind wrapper.
            // They skip For, so they always live in the real config file, whether or not they are
            // in Shown.
            Enabled = Config.Bind("1 - General", "Enabled", true, "Turns the whole mod on or off.");
            Language = Config.Bind("1 - General", "Language", "Auto", new ConfigDescription(
                "The language of the mod's item names and descriptions. Auto = the game's language. "
                + "Included: English, German. Your own file BepInEx/config/Evremex_translations/<Language>.json "
                + "adds or overrides one.", new AcceptableValueList<string>("Auto", "English", "German")));
            // The lambda ignores sender and args. Any change, including one made through a config
            // manager at runtime, reloads the translations.
            Language.SettingChanged += (s, e) => Loc.Refresh();
            // This is in the real file, so a player's choice persists across launches.
            TwoStarLimit = Config.Bind("1 - General", "TamedTwoStarLimit", true,
                "Tamed animals never go past 2 stars, like in the game without mods. Turn it off if another mod "
                + "gives more stars: they are then kept, in the totems too. In multiplayer every player should use the same setting.");
            SpareBuildings = Config.Bind("1 - General", "TamedSpareBuildings", true,
                "Tamed animals (drakes, wolves, lox...) never damage what players built, so their attacks and breath can't wreck your base.");

            // From here on each setting goes through Bind, which asks For whether it belongs in
            // the real file or the temp one. ThrowRange is not in Shown, so it always starts at 14
            // each launch.
            ThrowRange = Bind("2 - Lasso", "ThrowRange", 14f,
                new ConfigDescription("How far you can throw the lasso (metres).",
                    new AcceptableValueRange<float>(4f, 40f)));
            ThrowSpeed = Bind("2 - Lasso", "ThrowSpeed", 16f,
                new ConfigDescription("How fast the loop flies (metres per second). It flies in an arc and only catches what it touches.",
                    new AcceptableValueRange<float>(6f, 40f)));
            // This is in Shown, so edits persist. The default adds ten prefab names to what the
            // game itself counts as animals.
            ExtraAnimals = Bind("2 - Lasso", "ExtraAnimals", "Bjorn,Bjorn_sleeping,Hare,Hen,Chicken,Asksvin,Lox,Boar,Wolf,Serpent",
                "Creatures the lasso holds besides the ones the game treats as animals (prefab names, separated by commas).");
            // This is in Shown as well, as a comma-separated exclusion list.
            NotAnimals = Bind("2 - Lasso", "NotAnimals", "Goblin_Gem,Tick,Leech,Leech_cave,Neck,Unbjorn,Volture",
                "Creatures the lasso never holds (prefab names, separated by commas).");
            // The setting key is "MaxAnimals" while the field is MaxLeashed. For matches on the
            // key, so a Shown entry would need "2 - Lasso/MaxAnimals".
            MaxLeashed = Bind("2 - Lasso", "MaxAnimals", 3,
                new ConfigDescription("How many animals you can hold on lassos at once.",
                    new AcceptableValueRange<int>(1, 10)));
            RopeLength = Bind("2 - Lasso", "RopeLength", 2.5f,
                new ConfigDescription("How close a lassoed animal keeps to you (metres).",
                    new AcceptableValueRange<float>(1.5f, 8f)));
            RunDistance = Bind("2 - Lasso", "RunDistance", 6f,
                new ConfigDescription("Beyond this distance a lassoed animal runs to catch up (metres).",
                    new AcceptableValueRange<float>(3f, 20f)));
            SlowDistance = Bind("2 - Lasso", "SlowDistance", 10f,
                new ConfigDescription("Beyond this distance the rope is taut and slows you down when you walk away from the animal (metres).",
                    new AcceptableValueRange<float>(3f, 40f)));
            BreakDistance = Bind("2 - Lasso", "BreakDistance", 17f,
                new ConfigDescription("At this distance the rope slips off the animal and it is free (metres).",
                    new AcceptableValueRange<float>(4f, 50f)));
            // This is a fraction of normal speed. At the default 0.15, the player moves at 15%
            // just before the rope slips.
            SlowestSpeed = Bind("2 - Lasso", "SlowestSpeed", 0.15f,
                new ConfigDescription("Your speed right before the rope slips off (0.3 = 30%).",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            // This is a plain boolean with no range, bound into the temp file, so it is true on
            // every launch.
            CatchWild = Bind("3 - Catching wild animals", "CatchWild", true,
                "Throw the lasso at a wild animal that hasn't noticed you, then win the tug of war to catch it "
                + "(S; harder animals add A / D and the mouse buttons).");
            // Both bar values are fractions. The start value is clamped to 0.05 through 0.95, and
            // each press is clamped to 0.01 through 0.5.
            StartProgress = Bind("3 - Catching wild animals", "StartProgress", 0.35f,
                new ConfigDescription("How full the tug-of-war bar starts.", new AcceptableValueRange<float>(0.05f, 0.95f)));
            PullPerPress = Bind("3 - Catching wild animals", "PullPerPress", 0.06f,
                new ConfigDescription("How much each press of S fills the bar.", new AcceptableValueRange<float>(0.01f, 0.5f)));
            AnimalPull = Bind("3 - Catching wild animals", "AnimalStrength", 1f,
                new ConfigDescription("How hard animals pull back (multiplier). Bigger animals pull harder.",
                    new AcceptableValueRange<float>(0.1f, 5f)));
            HandFeeding = Bind("3 - Catching wild animals", "HandFeeding", true,
                "Look at a tamed animal and use any food from your hotbar: near a Beast Totem it eats from your hand and heals.");
            // A value of 0 is allowed by the range and means no wait between feedings.
            HandFeedCooldown = Bind("3 - Catching wild animals", "HandFeedCooldown", 15f,
                new ConfigDescription("Seconds before the same animal can be hand fed again (by anyone).", new AcceptableValueRange<float>(0f, 600f)));
            // The range allows 0.2 to 4 metres. The default of 1.3 is just above the 1.2 m size
            // the description gives for the trap.
            TrapRadius = Bind("5 - Leg-hold trap", "CatchRadius", 1.3f,
                new ConfigDescription("How close to the middle of the trap any part of an animal's body must come to be caught (metres). "
                    + "The trap with its stake is about 1.2 m.",
                    new AcceptableValueRange<float>(0.2f, 4f)));
            // The lowest allowed value, 5, is also the default, so the hold can only be made
            // longer.
            TrapHoldSeconds = Bind("5 - Leg-hold trap", "HoldSeconds", 5f,
                new ConfigDescription("How long the trap holds an animal before it pulls free.",
                    new AcceptableValueRange<float>(5f, 3600f)));
            // The key is "MinHeight" under "6 - Riding". With the default of 1.3 m, an animal
            // whose body top is at 1.0 m cannot be ridden.
            RideMinHeight = Bind("6 - Riding", "MinHeight", 1.3f,
                new ConfigDescription("Smallest animal you can ride: the top of its body must be at least this high (metres). "
                    + "1.3 leaves out hens, hares, voltures and the like.",
                    new AcceptableValueRange<float>(0.2f, 5f)));
            // Entries are split by commas and then colons, per the description. For example,
            // "Boar:1.03:-0.047:3.5:attach_asksvin" reads as height 1.03, forward -0.047, lean 3.5
            // and pose attach_asksvin. "Serpent:1.2:2.5" gives only height and forward.
            SeatHeights = Bind("6 - Riding", "SeatHeights",
                "Boar:1.03:-0.047:3.5:attach_asksvin,Wolf:1.213:-0.148:0.5:attach_asksvin,Deer:1.367:0.388:4::-45:0,"
                + "Bjorn:2.355:-0.414:0:attach_asksvin:0:21.5,Serpent:1.2:2.5,Lox:3.501:-0.556:0:attach_asksvin:0:23.5,"
                + "Asksvin:1.73:-0.259:0:attach_asksvin:-6:-5.5,Seal:0.773:0.333:0::-36.5:0,Moose:2.944:-0.034,"
                + "Hatchling:1.667:0.039:0:attach_asksvin:0:-10",
                "Where you sit on each animal: prefab:height:forward (metres), then optionally :lean (degrees, your back bent forward), "
                + ":pose (the game's riding pose, e.g. attach_asksvin), :legs forward and :legs open (degrees). "
                + "Made with the saddle editor page. Animals not listed: near the top of their body.");
            // This is in Shown, so the player's own list of animals that cannot be ridden is kept
            // across launches.
            NotRideable = Bind("6 - Riding", "NotRideable", "Neck,Boar_piggy,Wolf_cub,Lox_Calf,Moose_calf,Seal_Pup,Asksvin_hatchling,Unbjorn",
                "Animals that can't be saddled or ridden (prefab names, separated by commas).");
            RideWalkSpeed = Bind("6 - Riding", "WalkSpeed", 1.8f,
                new ConfigDescription("Walking speed of a ridden animal, compared to its own walk (running is unchanged).",
                    new AcceptableValueRange<float>(0.5f, 5f)));
            RiderMotionOn = Bind("6 - Riding", "RiderMotion", true,
                "On: the saddle, the seat and your bones follow each mount's walk and run as posed in the rider editor "
                + "(only seen by players with the mod). Off: they stay still on the animal.");
            // The range includes 0, which the description reserves for turning jumping off.
            RideJumpForce = Bind("6 - Riding", "JumpForce", 5f,
                new ConfigDescription("How high a ridden animal jumps when you press jump "
                    + "(the same for every animal; 5 is about a metre). 0 = no jumping.", new AcceptableValueRange<float>(0f, 20f)));
            RideSideSpeed = Bind("6 - Riding", "SidewaysSpeed", 0.45f,
                new ConfigDescription("Speed going sideways or backwards, compared to going forward.", new AcceptableValueRange<float>(0.1f, 1f)));
            // Each entry is "prefab-Leather:" followed by eleven numbers. The plain "Boar:" and
            // "Wolf:" entries carry eight numbers instead.
            SaddleFit = Bind("6 - Riding", "SaddleFit",
                "Boar:1:0.118:-0.115:-28.6:0:0:0:0,Wolf:0.871:0.115:0:-26.8:0:0:0:0,"
                + "Wolf-Leather:1:-0.01:0.075:11.6:0:0:0:-0.002:0.96:1.47:0,Boar-Leather:1.29:-0.022:0.039:3.1:0:0:0:-0.001:0.93:1.17:0.2,"
                + "Deer-Leather:0.89:0.041:-0.454:0:0:0:0:0:1:1.38:0.16,Bjorn-Leather:1:0.094:0.175:9.6:0:0:0:0:1:1.08:-0.35,"
                + "Lox-Leather:1.24:0.099:0.159:11.9:0:0:0:0:1:1.13:-0.4,Asksvin-Leather:0.84:0.072:0.048:34.4:0:0:0:0:1:0.8:0.09,"
                + "Seal-Leather:1.13:-0.028:-0.434:0:0:0:0:0:1:1:-0.24,Moose-Leather:1.03:0.084:-0.305:6:0:0:0:0.017:1.21:1.03:0,"
                + "Hatchling-Leather:1:0.071:0.116:53.2:0:0:0:-0.005:0.97:0.8:0.22",
                "How the leather saddle sits on each animal: prefab-Leather:size:up:forward:tilt:front:turn:roll:side:width:drop:pinch. "
                + "Made with the saddle editor page. Changes show right away.");
            // Only changes after binding increment the counter. The value loaded at startup does
            // not fire SettingChanged.
            SaddleFit.SettingChanged += (s, e) => FitVersion++;
            CameraTilt = Bind("6 - Riding", "CameraTilt", 0.6f,
                new ConfigDescription("How much the steady riding camera tilts to the sides with your head "
                    + "(0 = none, 1 = as much as your head, up to 3 = three times as much). Always smoothed, at most 15 degrees.",
                    new AcceptableValueRange<float>(0f, 3f)));
            // The counter is shared with SaddleFit, so a change to either string moves FitVersion
            // up by one.
            SeatHeights.SettingChanged += (s, e) => FitVersion++;
            // By its description, at the default of 1.2 an animal reaches full speed in about 0.83
            // s (1/1.2) and stops in about 0.21 s (four times faster).
            RideAcceleration = Bind("6 - Riding", "Acceleration", 1.2f,
                new ConfigDescription("How quickly the animal gets up to speed (full speed in 1/this seconds). It stops four times faster.",
                    new AcceptableValueRange<float>(0.2f, 10f)));
            // Range defines which tamed animals belong to a totem. Radius, just below, is the
            // smaller grazing circle inside it. Their defaults are 60 m and 8 m.
            TotemRange = Bind("7 - Beast totem", "Range", 60f,
                new ConfigDescription("Tamed animals within this distance of a totem belong to it (metres).",
                    new AcceptableValueRange<float>(10f, 300f)));
            TotemRadius = Bind("7 - Beast totem", "Radius", 8f,
                new ConfigDescription("A totem's animals graze inside this circle around it (shown while you place or look at a totem); those that stray further walk back well inside it (metres).",
                    new AcceptableValueRange<float>(3f, 100f)));
            WanderRadius = Bind("7 - Beast totem", "WanderRadius", 6f,
                new ConfigDescription("Animals tamed with a halter graze this far around the spot where you left them (when no totem is near).",
                    new AcceptableValueRange<float>(1f, 50f)));
            // This holds five comma-separated numbers, one per saddle tier, in the order the
            // description gives. It is a single string, so nothing here checks the count.
            TamedHealth = Bind("8 - Defending", "TamedHealth", "120,270,395,460,400",
                "Lowest health of a tamed animal per tier (Leather, Troll, Wolf, Lox, Carapace), before stars; the game's own is kept when higher.");
            TamedDamage = Bind("8 - Defending", "TamedDamage", "2.5,1.2,2.5,1.3,1.6",
                "How much harder a tamed animal hits than the game's own, per tier (Leather, Troll, Wolf, Lox, Carapace).");
            // This has six values, one more than TamedHealth and TamedDamage, because it adds a
            // Drake tier.
            SaddleArmor = Bind("8 - Defending", "SaddleArmor", "2,6,16,21,25,20",
                "Armor a saddle gives the animal wearing it, per saddle tier (Leather, Troll, Wolf, Lox, Carapace, Drake); it works like a player's armor.");
            // The key "Enabled" also appears under "1 - General". For tells them apart by section,
            // and only "8 - Defending/Enabled" is in Shown.
            TamedDefend = Bind("8 - Defending", "Enabled", true,
                "Tamed animals that can fight (wolf, boar, bear, asksvin, lox...) attack enemies that come near, "
                + "even while tied, kept by a totem or on your lasso. Off: they stay calm.");
            // This uses a plain description with no AcceptableValueRange, so its value is not
            // clamped.
            DefendRange = Bind("8 - Defending", "Range", 15f,
                "How close (metres) an enemy must come before a tamed animal fights it. For a tied animal, counted from the reach of its rope.");
            ChaseLimit = Bind("8 - Defending", "ChaseLimit", 30f,
                new ConfigDescription("A tamed animal (a drake too) chases an enemy no further than this from where it was (its totem, its rope, you), then comes back (metres).",
                    new AcceptableValueRange<float>(10f, 200f)));
            // A value of 0 turns following off. The range tops out at 300 m.
            FavoriteFollow = Bind("10 - Favorite mount", "FollowAwayFromTotem", 40f,
                new ConfigDescription("Your favorite mount follows you (about 3 m behind) while you are further than this from any Beast Totem; near one it stays at the totem (metres, 0 = off).",
                    new AcceptableValueRange<float>(0f, 300f)));
            // This defaults to U and is in Shown, so a rebinding persists. Setting it to None
            // disables it, per its description.
            CallKey = Bind("10 - Favorite mount", "CallKey", new KeyboardShortcut(KeyCode.U),
                "Looking at a tamed animal that has worn a saddle: makes it your favorite mount (press again to undo). "
                + "Anywhere else: calls your favorite mount to your side, wherever it is. None = off.");
            OrderKey = Bind("10 - Favorite mount", "OrderKey", new KeyboardShortcut(KeyCode.Q),
                "Hold for the orders wheel of your favorite mount: move the mouse to Stay, Follow or Attack and let go of the key (in the middle: nothing). "
                + "Stay: it stays there. Follow: it follows you everywhere, near a totem too. "
                + "Attack: it follows you and fights what you fight, else the nearest enemy near you that is after someone. None = off.");
            // This is a comma-separated list whose first name matters, per the description. An
            // empty string turns drakes off.
            DrakeMounts = Bind("11 - Drake", "Drakes", "Hatchling",
                "Flying mounts (prefab names, separated by commas; the first is what Moder's eggs hatch into). "
                + "Wild ones can't be caught: after Moder, take a dragon egg from a drake nest, give it an item and keep it by a fire. "
                + "Only a Drake Saddle fits a grown one. Empty = off.");
            DrakeSize = Bind("11 - Drake", "Size", 1.8f,
                new ConfigDescription("How big a tamed drake grows, so a viking fits on its back (1 = the game's size).",
                    new AcceptableValueRange<float>(1f, 3f)));
            DrakeSpeed = Bind("11 - Drake", "FlySpeed", 9f,
                new ConfigDescription("Flying speed of a ridden drake (metres per second).", new AcceptableValueRange<float>(2f, 30f)));
            DrakeSprintSpeed = Bind("11 - Drake", "SprintSpeed", 15f,
                new ConfigDescription("Flying speed with the run key (metres per second).", new AcceptableValueRange<float>(2f, 40f)));
            DrakeFlightSeconds = Bind("11 - Drake", "FlightSeconds", 30f,
                new ConfigDescription("How long a drake flies higher than 3 m before it's tired and glides down (seconds).", new AcceptableValueRange<float>(5f, 600f)));
            DrakeRestSeconds = Bind("11 - Drake", "RestSeconds", 5f,
                new ConfigDescription("How long a tired drake needs near the ground to rest fully (seconds). Hand feeding rests it at once.", new AcceptableValueRange<float>(1f, 600f)));
            // This is limited to Off, Offering or Free, and it is one of the few drake settings in
            // Shown.
            DrakeOverSea = Bind("11 - Drake", "OverSea", "Offering",
                new ConfigDescription("Can a drake fly out over the sea (the serpent's)? Off = never, it stops at the shore. "
                    + "Offering = only after you feed it serpent (cooked meat or stew) by hand at a Beast Totem, for a limited time over deep water. "
                    + "Free = whenever you like, without limit.", new AcceptableValueList<string>("Off", "Offering", "Free")));
            DrakeMaxAltitude = Bind("11 - Drake", "MaxAltitude", 35f,
                new ConfigDescription("The highest a ridden drake flies above the ground or the sea (metres).", new AcceptableValueRange<float>(5f, 300f)));
            DrakeAttackInAir = Bind("11 - Drake", "AttackInAir", false,
                "On: the drake attacks from any height. Off: only near the ground (up to 4 m).");
            DrakeSpareParty = Bind("11 - Drake", "SpareParty", true,
                "On: a ridden drake's attacks never hurt players of your Shieldmates (Warband) party. "
                + "Needs the Shieldmates mod; without it nothing changes.");
            DrakeHatchMinutes = Bind("11 - Drake", "HatchMinutes", 5f,
                new ConfigDescription("How long a woken dragon egg must be kept warm before it hatches (minutes).", new AcceptableValueRange<float>(0.2f, 600f)));
            DrakeEggNeedsFire = Bind("11 - Drake", "EggNeedsFire", true,
                "On: a woken egg only warms up next to a fire (like the game's chicken eggs). Off: it hatches anywhere.");
            DrakeGrowMinutes = Bind("11 - Drake", "GrowMinutes", 30f,
                new ConfigDescription("How long a hatched baby drake takes to grow up and take a saddle (minutes).", new AcceptableValueRange<float>(1f, 600f)));
            DrakeEggAlertRange = Bind("11 - Drake", "EggAlertRange", 60f,
                new ConfigDescription("Taking a dragon egg makes the wild drakes this close come for you (metres; 0 = none).", new AcceptableValueRange<float>(0f, 200f)));
            // FireMaxDamage caps fire burning on one target. AttackDamage, below, is the flat
            // damage per attack for every element.
            DrakeFireMax = Bind("11 - Drake", "FireMaxDamage", 200f,
                new ConfigDescription("Most burning a fire drake puts on one target (all fire damage burns over time): each attack adds at most this much, "
                    + "and what is still burning never goes past it.", new AcceptableValueRange<float>(1f, 2000f)));
            DrakeAttackDamage = Bind("11 - Drake", "AttackDamage", 250f,
                new ConfigDescription("Damage of one ridden drake attack, whatever its element (each keeps its own kind: frost, fire, poison, blunt, lightning).",
                    new AcceptableValueRange<float>(1f, 1000f)));
            DrakeAttackSpeed = Bind("11 - Drake", "AttackSpeed", 1.5f,
                new ConfigDescription("How much faster (and so farther) the attacks fly than the creature it comes from.",
                    new AcceptableValueRange<float>(0.5f, 5f)));
            // colorElements and colorDefaults are matched by index, so both arrays must keep the
            // same length and order.
            string[] colorElements = { "Frost", "Fire", "Poison", "Earth", "Lightning" };
            string[] colorDefaults =
            {
                "scales:original,wings:#56809E,horns:#B3DEFF,eyes:original,glow:#9FDEFE",
                "scales:#813232,wings:#B12A25,horns:#EB2424,eyes:#FFFFFF,glow:#FF0000",
                "scales:#45824C,wings:#11A72F,horns:#BBFE9A,eyes:#DB0000,glow:#75DB42",
                "scales:#7D5936,wings:#82490D,horns:#E69E56,eyes:#FF0000,glow:#AD6500",
                "scales:#A08C40,wings:#B08C07,horns:#CFB34F,eyes:#A30000,glow:#FFC800",
            };
            // The array is sized from colorElements, so adding a sixth element and its default
            // would add a sixth entry.
            DrakeColors = new ConfigEntry<string>[colorElements.Length];
            for (int i = 0; i < colorElements.Length; i++)
            {
                // Each element gets its own key in "12 - Drake colours". For example, "Frost"
                // produces the description "Colours of a frost drake: ...". None of these keys are
                // in Shown.
                DrakeColors[i] = Bind("12 - Drake colours", colorElements[i], colorDefaults[i],
                    "Colours of a " + colorElements[i].ToLowerInvariant()
                    + " drake: scales (the painted part of its skin), wings (the rest), horns, eyes, and glow (eyes and horns "
                    + "of the rare glowing ones). #RRGGBB, or 'original' for the game's own look. Easiest to set in the drake colour editor.");
                // The lambda does not capture i, so every colour entry triggers the same
                // Drake.ColorsChanged call.
                DrakeColors[i].SettingChanged += (s, e) => Drake.ColorsChanged();
            }
            // A value of 0 is in range.
            DrakeWalkSeconds = Bind("11 - Drake", "WalkSeconds", 12f,
                new ConfigDescription("A tamed drake walks this long before it takes off and flies the rest of the way (seconds).", new AcceptableValueRange<float>(0f, 600f)));
            DrakeFrostSize = Bind("11 - Drake", "FrostSize", 2.5f,
                new ConfigDescription("How much bigger than the game's own ice ball a frost drake's shot is.", new AcceptableValueRange<float>(0.5f, 6f)));
            DrakeGroundSpeed = Bind("11 - Drake", "GroundSpeed", 6f,
                new ConfigDescription("How fast a drake walks under its rider after landing (metres per second). On the ground it never runs: this is its top speed.",
                    new AcceptableValueRange<float>(1f, 15f)));
            DrakeGlowChance = Bind("11 - Drake", "GlowChance", 0.2f,
                new ConfigDescription("Chance a drake hatches with eyes and horns that glow in its element's colour (0 = never, 1 = always).",
                    new AcceptableValueRange<float>(0f, 1f)));
            // A value of 0 stops egg laying. Per its description, the default of 3 days is roughly
            // 90 minutes of play.
            DrakeEggEveryDays = Bind("11 - Drake", "EggEveryDays", 3f,
                new ConfigDescription("Two grown tamed drakes near a straw rug lay an egg on it every this many game days "
                    + "(a day is about 30 minutes). One egg waits per pair until someone takes it. 0 = drakes never lay eggs.",
                    new AcceptableValueRange<float>(0f, 30f)));
            // The minimum of 2 matches the pair of drakes needed to lay an egg.
            DrakeMaxNear = Bind("11 - Drake", "MaxDrakesNearNest", 6,
                new ConfigDescription("No eggs are laid while this many grown drakes or more are within 100 m of the straw rug "
                    + "(animals stored in the totem don't count).", new AcceptableValueRange<int>(2, 30)));
            DrakeAttackAirCost = Bind("11 - Drake", "AttackCost", 5f,
                new ConfigDescription("Seconds of flight each ridden drake attack uses from its flight bar "
                    + "(the same for every saddle).", new AcceptableValueRange<float>(0f, 60f)));
            DrakeLightningRange = Bind("11 - Drake", "LightningRange", 40f,
                new ConfigDescription("Farthest a lightning drake's attack reaches (metres).", new AcceptableValueRange<float>(5f, 250f)));
            // The range allows 0 to 12 shards. FrostShardAngle, below, sets the smallest gap
            // between their directions, from 0 to 80 degrees.
            DrakeFrostShards = Bind("11 - Drake", "FrostShards", 6,
                new ConfigDescription("How many ice shards a frost drake's ball breaks into when it hits (0 = none).", new AcceptableValueRange<int>(0, 12)));
            DrakeFrostShardAngle = Bind("11 - Drake", "FrostShardAngle", 40f,
                new ConfigDescription("Smallest angle between two flying shards (degrees). They leave in random directions, never closer than this.",
                    new AcceptableValueRange<float>(0f, 80f)));
            // A value of 0 disables charging. EarthChargeMax, below, is the damage multiplier
            // reached at a full charge.
            DrakeEarthChargeSeconds = Bind("11 - Drake", "EarthChargeSeconds", 1.5f,
                new ConfigDescription("A stone drake charges its rock while you hold the left button: seconds to a full charge (0 = no charging).",
                    new AcceptableValueRange<float>(0f, 10f)));
            DrakeEarthChargeMax = Bind("11 - Drake", "EarthChargeMax", 1.5f,
                new ConfigDescription("A full charge makes the rock hit this many times harder (it costs the same flight seconds as any attack).",
                    new AcceptableValueRange<float>(1f, 5f)));
            DrakeEarthRoll = Bind("11 - Drake", "EarthRoll", true,
                "On: when the stone drake's rock lands on the ground it rolls on for 15 m (hitting enemies in its way), then breaks. "
                + "A wall, tree or boulder breaks it at once.");
            DrakeEarthRicochet = Bind("11 - Drake", "EarthRicochet", false,
                "On: the stone drake's rock bounces once off a wall, tree or boulder in its way (at the angle of the surface) and breaks on the next hit.");
            DrakeAttackPreview = Bind("11 - Drake", "AttackPreview", true,
                "On: while you aim from a drake (right mouse button), gold marks on the ground show where its attack lands: "
                + "the lightning's damage and push circles, the rock's path and landing spot, the poison's spray. Frost and fire mark the enemy they go for.");
            DrakeEarthCrater = Bind("11 - Drake", "EarthCrater", true,
                "On: where the rock lands it splashes earth and dust on the ground (only a visual, it fades after 5 seconds).");
            // Each of the five elements has its own cooldown, each clamped to 0.2 through 10
            // seconds.
            FrostCooldown = Bind("11 - Drake", "FrostCooldown", 2f,
                new ConfigDescription("Seconds a frost drake waits after its frost beam ends before it can attack again.", new AcceptableValueRange<float>(0.2f, 10f)));
            FireCooldown = Bind("11 - Drake", "FireCooldown", 2f,
                new ConfigDescription("Seconds a fire drake waits after its stream of fire ends before it can attack again.", new AcceptableValueRange<float>(0.2f, 10f)));
            PoisonCooldown = Bind("11 - Drake", "PoisonCooldown", 1.5f,
                new ConfigDescription("Seconds a poison drake waits after its stream of poison ends before it can attack again.", new AcceptableValueRange<float>(0.2f, 10f)));
            EarthCooldown = Bind("11 - Drake", "EarthCooldown", 2f,
                new ConfigDescription("Seconds a stone drake waits after its attack ends (the spike is out) before it can attack again.", new AcceptableValueRange<float>(0.2f, 10f)));
            LightningCooldown = Bind("11 - Drake", "LightningCooldown", 1.5f,
                new ConfigDescription("Seconds a lightning drake waits after its attack ends before it can attack again.", new AcceptableValueRange<float>(0.2f, 10f)));
            // This uses a plain string description, so the rope thickness has no range check.
            RopeWidth = Bind("4 - Rope look", "RopeWidth", 0.05f,
                "Thickness of the rope (metres).");
            // This is in Shown. A value of 0 switches the shake off, and 3 triples it.
            ShakeStrength = Bind("4 - Rope look", "ShakeStrength", 1f,
                new ConfigDescription("Camera shake at key moments of a catch (multiplier, 0 = off).",
                    new AcceptableValueRange<float>(0f, 3f)));
            // This is in Shown, so detailed logging stays on across launches once enabled.
            DetailedLog = Bind("9 - Debug", "DetailedLog", false,
                "Writes details to the BepInEx log (for bug reports), and at game start the list of every creature and whether you can tame or ride it.");
            // This lives in the temp file, so it is false at every launch even if it was set
            // before.
            ExportForEditor = Bind("9 - Debug", "ExportForEditor", false,
                "For the saddle editor page: saves the rideable animals' models when you enter a world, and your character in every riding pose the next time you ride "
                + "(to BepInEx/config/Evremex_models), then turns itself off.");

            // These four run after the general, lasso, catching, trap, riding, totem, defending,
            // favorite-mount, drake, drake-colour, rope-look and debug settings are bound, and
            // before the sea serpent settings.
            Lasso.Init();
            Trap.Init();
            Mount.Init();
            Totem.Init();
            // The sea serpent settings use "9 - Sea serpent", which is a different section from "9
            // - Debug". None of them are in Shown.
            SeaMounts = Bind("9 - Sea serpent", "SeaMounts", "Serpent",
                "Creatures ridden on the water: you sit on the head, it stays at the surface, it needs fish (prefab names, separated by commas).");
            // Speed is the top speed while running, and CruiseSpeed is the speed when just
            // swimming forward. Their defaults are 12 and 3 m/s.
            SerpentSpeed = Bind("9 - Sea serpent", "Speed", 12f,
                new ConfigDescription("Top speed of a ridden serpent, when you hold run (metres per second; a longship at full sail does about 10, and only with the wind).",
                    new AcceptableValueRange<float>(2f, 40f)));
            SerpentCruiseSpeed = Bind("9 - Sea serpent", "CruiseSpeed", 3f,
                new ConfigDescription("Speed of a ridden serpent when you just swim forward, without running (metres per second; about a rowed ship).",
                    new AcceptableValueRange<float>(1f, 20f)));
            // This is the speed when backing off, and its description says hunger does not affect
            // it.
            SerpentReverseSpeed = Bind("9 - Sea serpent", "ReverseSpeed", 2f,
                new ConfigDescription("Speed of a ridden serpent backing off with S (metres per second). Always the same, even when it's hungry.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            SerpentSprintAccel = Bind("9 - Sea serpent", "SprintAcceleration", 6f,
                new ConfigDescription("How fast a ridden serpent speeds up when you hold run (metres per second, every second).",
                    new AcceptableValueRange<float>(1f, 30f)));
            SerpentFoodMinutes = Bind("9 - Sea serpent", "FoodMinutes", 5f,
                new ConfigDescription("Minutes of riding each part of the food bar lasts (4 parts, one fish each).",
                    new AcceptableValueRange<float>(0.5f, 60f)));
            // This is a fraction of full speed. At 0.5, a hungry serpent with a 12 m/s top speed
            // manages about 6 m/s.
            SerpentHungrySpeed = Bind("9 - Sea serpent", "HungrySpeed", 0.5f,
                new ConfigDescription("Speed of a hungry serpent (empty food bar), compared to its full speed.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            SerpentGetOffRange = Bind("9 - Sea serpent", "GetOffRange", 20f,
                new ConfigDescription("You can only get off a serpent within this distance of land or a ship (metres).",
                    new AcceptableValueRange<float>(5f, 100f)));
            SerpentTurnSpeed = Bind("9 - Sea serpent", "TurnSpeed", 50f,
                new ConfigDescription("How fast A/D turn a ridden serpent (degrees per second), like steering a boat.",
                    new AcceptableValueRange<float>(10f, 180f)));
            SerpentLift = Bind("9 - Sea serpent", "Lift", 0.6f,
                new ConfigDescription("How much higher a ridden serpent's body shows, so its head is out of the water (metres).",
                    new AcceptableValueRange<float>(0f, 3f)));
            SerpentSeatUp = Bind("9 - Sea serpent", "SeatUp", 0.45f,
                new ConfigDescription("How high above the serpent's head you sit (metres).", new AcceptableValueRange<float>(-1f, 3f)));
            SerpentBob = Bind("9 - Sea serpent", "Bob", 1.4f,
                new ConfigDescription("How much a ridden serpent bobs up and down and sways as it swims (1 = gentle, 2 = twice as much).",
                    new AcceptableValueRange<float>(0f, 3f)));
            SerpentMinDepth = Bind("9 - Sea serpent", "MinDepth", 1.2f,
                new ConfigDescription("A ridden serpent runs aground like a boat: it won't swim where the water is shallower than this (metres).",
                    new AcceptableValueRange<float>(0.2f, 5f)));
            SerpentSeatBack = Bind("9 - Sea serpent", "SeatBack", 0.3f,
                new ConfigDescription("How far behind the tip of the serpent's head you sit (metres).",
                    new AcceptableValueRange<float>(-3f, 3f)));
            SerpentSwimDepth = Bind("9 - Sea serpent", "SwimDepth", 0.3f,
                new ConfigDescription("How deep a ridden serpent swims under the surface (metres). Lower = more of it above the water.", new AcceptableValueRange<float>(0f, 3f)));
            // This must come after the last binding on the real config file. A setting bound on
            // Config after this point would find its saved value already dropped and start at its
            // default.
            Tidy();
            Halter.Init();
            // PatchAll with no arguments applies every Harmony patch class in this assembly. It
            // runs only after all the setting fields above are assigned.
            new Harmony(GUID).PatchAll();
            // This runs last, after the patches are in place.
            Compat.Init();
            Log.LogInfo(NAME + " " + VERSION + " loaded.");
        }

        // Shown settings keep this config file; the rest go to a temporary file the game never saves.
        private ConfigFile For(string section, string key)
        {
            // The key is "section/key". For example, "8 - Defending" and "Enabled" give "8 -
            // Defending/Enabled", which is found in Shown, so the real Config is returned.
            if (Array.IndexOf(Shown, section + "/" + key) >= 0) return Config;
            // The temp file is created once per component and then reused for every setting that
            // is not in Shown.
            if (_fixed == null)
            {
                // The "N" format gives 32 hex digits, so each launch gets a new file name that
                // does not exist yet. The false argument stops the file from being written when it
                // is created.
                _fixed = new ConfigFile(Path.Combine(Path.GetTempPath(), "Evremex_fixed_" + Guid.NewGuid().ToString("N") + ".cfg"), false);
                // Without this, every Bind and every value change would write the temp file to
                // disk.
                _fixed.SaveOnConfigSet = false;
            }
            return _fixed;
        }

        /// <summary>
        /// This overload takes a plain string description with no range, so its values are not
        /// clamped.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description)
        {
            return For(section, key).Bind(section, key, value, description);
        }

        /// <summary>
        /// This overload takes a ConfigDescription, which is how the AcceptableValueRange and
        /// AcceptableValueList limits reach BepInEx.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T value, ConfigDescription description)
        {
            return For(section, key).Bind(section, key, value, description);
        }

        /// <summary>
        /// Removes from the real config file every saved entry that was not bound this session.
        /// This includes keys of settings that now live in the temp file. Afterwards, the file
        /// holds only the bound, Shown entries.
        /// </summary>
        private void Tidy()
        {
            try
            {
                // Reads OrphanedEntries by reflection through Harmony's Traverse. It holds the
                // values read from the file that no Bind has claimed.
                var orphans = Traverse.Create(Config).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
                // If nothing is orphaned, the file is left untouched and not saved again.
                if (orphans != null && orphans.Count > 0)
                {
                    orphans.Clear();
                    // Rewrites the file from the bound entries only, so the dropped keys disappear
                    // from disk.
                    Config.Save();
                }
            }
            catch (Exception e)
            {
                // Any failure, for example a BepInEx build without that property, is only logged
                // as a warning. Startup then continues with the file as it is.
                Log.LogWarning("couldn't tidy the config file: " + e.Message);
            }
        }

        /// <summary>
        /// Unity calls this once per frame. The order below is the order the features update within
        /// that frame.
        /// </summary>
        private void Update()
        {
            // This runs before the Enabled check, so it happens even while the mod is turned off.
            Loc.WriteTemplate();
            // Turning Enabled off at runtime stops every update below from the next frame on.
            // Nothing here resets the state those classes hold.
            if (!Enabled.Value) return;
            Leash.Update();
            Halter.Update();
            Portal.Update();
            Tug.Update();
            Mount.UpdatePress();
            Favorite.Update();
            Orders.Update();
            Throw.Update();
            Show.Update();
            TotemRing.Update();
            Sea.UpdateBar();
            Drake.UpdateBar();
            Drake.Tick();
            Exporter.Update();
            DrakeBreed.Update();
            Tips.Update();
        }

        /// <summary>
        /// Unity may call this several times per frame, once for each GUI event, so every draw call
        /// below runs that often.
        /// </summary>
        private void OnGUI()
        {
            // When the mod is off, even the totem window is not drawn.
            if (!Enabled.Value) return;
            // The totem window is drawn whether or not the game's own HUD is hidden.
            TotemWindow.OnGUI();
            // The drawings below are skipped while the player has hidden the HUD.
            if (HudHidden()) return;
            Throw.OnGUI();
            Tug.OnGUI();
            Orders.OnGUI();
            Drake.DrawCharge();
            Drake.DrawBar();
            Drake.DrawCooldown();
        }

        // F3 in the game hides its HUD: this mod's own drawings go with it.
        private static bool HudHidden()
        {
            // The result is false before the HUD exists, so drawings are not held back while
            // Hud.instance is null.
            Hud hud = Hud.instance;
            // All three checks are needed: without the HUD instance or the field there is nothing
            // to read, and the cast assumes the field is a bool.
            return hud != null && HudUserHidden != null && (bool)HudUserHidden.GetValue(hud);
        }

        /// <summary>
        /// Writes msg at Info level only when detailed logging is on.
        /// </summary>
        internal static void Debug(string msg)
        {
            // The null check makes calls made before DetailedLog is bound in Awake drop the
            // message quietly.
            if (DetailedLog != null && DetailedLog.Value) Log.LogInfo(msg);
        }
    }
}
