/*
 * Checks what loading and starting the game leave behind: every patch applied, the results of the
 * two starts the Game fixture makes, the log file it clears at setup, and address parsing.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Network;
using NostalgiaRust.Extensions;
using NostalgiaRust.Infrastructure;
using NostalgiaRust.Patches;
using Xunit;

namespace NostalgiaRust.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        private readonly Game game;

        public StartTests(Game game) => this.game = game;

        [Fact]
        public void LoadingTheModAppliesEveryPatch()
        {
            Assert.Empty(NostalgiaRustPatches.PatchError);
            // Counts the methods marked HarmonyPatch and expects Harmony to report exactly that
            // many patched methods.
            var patches = typeof(NostalgiaRustPatches).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Count(m => m.IsDefined(typeof(HarmonyPatch)));
            Assert.Equal(patches, Harmony.GetAllPatchedMethods().Count());
        }

        [Fact]
        public void GameStartSignsInANewSteamUserOnceAndRunsTheGamesStartUp()
        {
            Assert.True(game.Started);
            Assert.True(game.Manager.EOSClient.Authenticated);
            Assert.NotNull(game.Manager.EOSClient.ProductUserId);

            // A further start must still finish and keep the same manager instance instead of
            // making a new one.
            Assert.True(Game.Start().finished);
            Assert.Same(game.Manager, NostalgiaRustManager.Instance);
        }

        [Fact]
        public void WithoutSteamTheGameStartsWithoutEOS()
        {
            Assert.True(game.StartedWithoutSteam);
            Assert.Null(game.ManagerWithoutSteam.EOSClient);
            Assert.Contains(", ERROR]: EOS Error: Steam not loaded", File.ReadAllText("nostalgia_rust_log.txt"));
        }

        [Fact]
        public void EOSMessagesReachTheLogFile()
        {
            var line = File.ReadAllLines("nostalgia_rust_log.txt").Single(l => l.Contains("Created product user"));
            // The line must carry a bracketed date, time and INFO level, then the EOS category,
            // and name the fixture's Steam id.
            Assert.Matches(@"^\[\d\d/\d\d/\d{4} \d\d:\d\d:\d\d, INFO\]: \[LogEOSConnect\]: Created product user \w+ for Steam user 76561198000000001$", line);
        }

        [Fact]
        public void AddressWithoutPort()
        {
            // The port after the colon is dropped, and an address without one comes back
            // unchanged.
            Assert.Equal("127.0.0.1", new Connection { ipaddress = "127.0.0.1:28015" }.IPAddressWithoutPort());
            Assert.Equal("127.0.0.1", new Connection { ipaddress = "127.0.0.1" }.IPAddressWithoutPort());
        }
    }
}
