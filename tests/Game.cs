using System;
using System.IO;
using System.Reflection;
using Epic.OnlineServices.Platform;
using NostalgiaRust.Infrastructure;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NostalgiaRust.Tests
{
    /// <summary>
    /// The game as the example runs it, once for all tests: the mod is loaded, the game starts once
    /// without Steam, then, as on a fresh process, with Steam and a new Steam user.
    /// </summary>
    public class Game
    {
        public const ulong SteamId = 76561198000000001;
        internal readonly NostalgiaRustManager ManagerWithoutSteam;
        internal readonly bool StartedWithoutSteam;
        internal readonly NostalgiaRustManager Manager;
        internal readonly bool Started;

        public Game()
        {
            File.Delete("nostalgia_rust_log.txt");
            Doorstop.Entrypoint.Start();
            new GameObject("Client").AddComponent<Client>();

            StartedWithoutSteam = Start().finished;
            ManagerWithoutSteam = NostalgiaRustManager.Instance;

            NostalgiaRustManager.Loaded = false;
            typeof(PlatformInterface).GetField("initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Client.Steam = new Facepunch.Steamworks.Client(SteamId, "Alice");
            Started = Start().finished;
            Manager = NostalgiaRustManager.Instance;
        }

        public static Bootstrap Start()
        {
            var bootstrap = new GameObject("Bootstrap").AddComponent<Bootstrap>();
            for (var frame = 0; frame < 100 && !bootstrap.finished; frame++) PlayerLoop.Step();
            return bootstrap;
        }

        /// <summary>What the game prints while the action runs and a few frames after it.</summary>
        public static string Run(Action action)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
                for (var frame = 0; frame < 5; frame++) PlayerLoop.Step();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<Game> { }
}
