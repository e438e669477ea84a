using System;
using System.IO;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test plays on a fresh world, with the plugin started once a run as the host starts it. What the
    /// game prints (messages, console lines, log lines) is kept in Said.
    /// </summary>
    public abstract class Play : IDisposable
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "evremex-tests-" + Environment.ProcessId);
        private static readonly TextWriter Standard = System.Console.Out;
        private readonly StringWriter _out = new StringWriter();

        protected Play()
        {
            System.Console.SetOut(_out);
            UnityEngine.Random.InitState(7);
            Game.Start(Root);
            if (Evremex.Plugin.DetailedLog.Value) return;
            Evremex.Plugin.DetailedLog.Value = true;
            Game.Start(Root);
            StartLog = Said;
        }

        /// <summary>What the first start printed: the plugin loading, and the first world with DetailedLog on.</summary>
        protected static string StartLog { get; private set; }

        protected static Player Me => Player.m_localPlayer;

        protected string Said => _out.ToString();

        /// <summary>Script words, as the host's player says them.</summary>
        protected void Do(params string[] lines)
        {
            foreach (string line in lines) Game.Act(line);
        }

        protected static T Near<T>(string prefab) where T : Component => Game.Nearest(prefab).GetComponent<T>();

        protected static ZDO Zdo(string prefab) => Game.Nearest(prefab).GetComponent<ZNetView>().GetZDO();

        public void Dispose()
        {
            System.Console.SetOut(Standard);
            Assert.Empty(EngineDriver.Errors);
        }
    }
}
