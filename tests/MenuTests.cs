/*
 * Drives the main menu, the F7 feedback key, game start-up and chat through Game.Run and checks
 * what they print. News is read from the folder named by EOS_TITLE_STORAGE, which is cleared
 * afterwards; the local player and the registered command are also reset in finally blocks,
 * because every test shares the same running game.
 */
using System;
using System.IO;
using System.Linq;
using NostalgiaRust.CloudData;
using NostalgiaRust.Commands;
using NostalgiaRust.Infrastructure;
using UnityEngine;
using Xunit;

namespace NostalgiaRust.Tests
{
    [Collection("Game")]
    public class MenuTests
    {
        /// <summary>
        /// Takes the fixture only so the game has started before any test runs; the instance is not
        /// kept.
        /// </summary>
        public MenuTests(Game game) { }

        [Fact]
        public void NewsComesFromTheTitleStorageManifest()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            // A 3000-character body checks that long news text is printed whole rather than cut.
            var text = new string('x', 3000);
            File.WriteAllText(Path.Combine(folder, "Manifest"), $$"""{"News":[{"Title":"One","Date":"2026-12-01","Text":"First","Url":"u1"},{"Title":"Two","Date":"2026-12-02","Text":"{{text}}","Url":"u2"}]}""");
            // Points title storage at the temporary folder so the manifest is read from disk
            // there.
            Environment.SetEnvironmentVariable("EOS_TITLE_STORAGE", folder);
            try
            {
                var output = Game.Run(() => MainMenuSystem.Open());
                Assert.Contains("News: One (2026-12-01) First <u1>", output);
                Assert.Contains($"News: Two (2026-12-02) {text} <u2>", output);
                Assert.DoesNotContain("the game's own news", output);

                // With the manifest removed the menu warns and shows no news, and a direct
                // download leaves Data null.
                File.Delete(Path.Combine(folder, "Manifest"));
                output = Game.Run(() => MainMenuSystem.Open());
                Assert.Contains("[Warning] [NR]: The title storage manifest has no news", output);
                Assert.DoesNotContain("News:", output);
                var downloader = new ManifestDownloader();
                Game.Run(() => NostalgiaRustManager.Instance.StartCoroutine(downloader.Download()));
                Assert.Null(downloader.Data);
            }
            finally
            {
                Environment.SetEnvironmentVariable("EOS_TITLE_STORAGE", null);
            }
        }

        [Fact]
        public void ServerBrowserKeepsCommunityAsAllServersAndFavorites()
        {
            MainMenuSystem menu = null;
            Game.Run(() => menu = MainMenuSystem.Open());
            // The browser keeps just these two lists, in this order, and the community tab is
            // labelled All Servers.
            Assert.Equal(["Community", "Favorites"], menu.GetComponentsInChildren<ServerBrowserList>(true).Select(l => l.name));
            Assert.Equal(["Community: All Servers", "Favorites: Favorites"], menu.GetComponentsInChildren<ServerBrowserCategory>(true)
                .Select(t => $"{t.name}: {t.transform.Find("Text").GetComponent<LocalizeText>().text}"));
        }

        [Fact]
        public void F7PointsThePlayerToReport()
        {
            // With no local player F7 prints nothing; once a player exists it gets the /report
            // hint in chat.
            Assert.Empty(Game.Run(Facepunch.Feedback.Open));
            LocalPlayer.Entity = new GameObject("Alice").AddComponent<BasePlayer>();
            try
            {
                Assert.Equal("Chat to Alice: The F7 menu has been replaced with /report.", Game.Run(Facepunch.Feedback.Open).Trim());
            }
            finally
            {
                LocalPlayer.Entity = null;
            }
        }

        [Fact]
        public void SkippedGameMethodsLeaveNoTrace()
        {
            var output = Game.Run(() =>
            {
                // Starting again prints the ready line, while the game's own manifest and legacy
                // EAC sending print nothing.
                Game.Start();
                EAC.SendToServer([1], 1);
            });
            Assert.Contains("Bootstrap: the game is ready", output);
            Assert.DoesNotContain("Manifest:", output);
            Assert.DoesNotContain("EAC: legacy", output);
        }

        [Fact]
        public void ChatCallsRegisteredCommandsByExactName()
        {
            string[] called = null;
            NostalgiaCommandManager.RegisterCommand("report", (player, args) => called = args);
            try
            {
                // Lookup is case-sensitive: /report runs locally with its words as arguments,
                // while /Report and the unregistered /kill go to the server, as /report does once
                // unregistered.
                Assert.DoesNotContain("sent to the server", Game.Run(() => Chat.Send("/report bob cheating")));
                Assert.Equal(["bob", "cheating"], called);
                Assert.Contains("Chat sent to the server: /Report bob", Game.Run(() => Chat.Send("/Report bob")));
                Assert.Contains("Chat sent to the server: /kill", Game.Run(() => Chat.Send("/kill")));
            }
            finally
            {
                NostalgiaCommandManager.UnregisterCommand("report");
            }
            Assert.Contains("Chat sent to the server: /report bob", Game.Run(() => Chat.Send("/report bob")));
        }
    }
}
