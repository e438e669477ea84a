// Stand-in for the engine's Resources, PlayerPrefs and Debug (UnityEngine): the live-object registry,
// in-memory preferences, and log lines printed to the console.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        // Every live object of the type, inactive ones (prefabs) included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Object.all)
                if (!o.destroyed && o is T t) list.Add(t);
            return list.ToArray();
        }
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static void SetInt(string key, int value) => values[key] = value;
        public static bool HasKey(string key) => values.ContainsKey(key);
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.Out.WriteLine("[Info   : Unity Log] " + message);
        public static void LogWarning(object message) => System.Console.Out.WriteLine("[Warning: Unity Log] " + message);
        public static void LogError(object message) => System.Console.Out.WriteLine("[Error  : Unity Log] " + message);
        public static void LogException(Exception exception) => EngineDriver.Report(exception);
    }
}
