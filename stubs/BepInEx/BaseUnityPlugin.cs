// Stand-in for the mod loader's plugin base (BepInEx): BaseUnityPlugin, BepInPlugin, PluginInfo and Paths, only what the mod uses.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    // As the real loader does, the constructor sets Info, Logger and Config, so they are ready when Awake runs.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because the BepInPlugin attribute is missing.");
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
                Info = info;
            else
                Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        // The real loader takes the root from the game's executable; until SetRoot is called it is the program's folder.
        static Paths()
        {
            SetRoot(AppContext.BaseDirectory);
        }

        public static string GameRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        /// <summary>Stand-in helper (not the loader's API): sets the game root; ConfigPath = root/BepInEx/config.</summary>
        public static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            ConfigPath = Path.Combine(GameRootPath, "BepInEx", "config");
        }
    }
}
