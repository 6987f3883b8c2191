using System;
using System.Collections;
using Newtonsoft.Json;
using NostalgiaRust.CloudData;
using NostalgiaRust.Commands;
using NostalgiaRust.EOS;
using NostalgiaRust.Logging;
using NostalgiaRust.Patches;
using UnityEngine;

namespace NostalgiaRust.Infrastructure
{
    /// <summary>
    /// Created once by the Bootstrap patch. Signs in to EOS before the game's own start-up runs,
    /// ticks the EOS platform each frame and serves the main menu's news.
    /// </summary>
    internal class NostalgiaRustManager : MonoBehaviour
    {
        public const string VERSION = "1.0.0";

        public static NostalgiaRustManager Instance;

        /// <summary>
        /// Set when Startup begins, so a second Bootstrap start creates no second manager.
        /// </summary>
        public static bool Loaded;

        /// <summary>
        /// Null when EOS failed to load or sign in; the game still starts.
        /// </summary>
        internal EOSClient EOSClient;

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            EOSClient?.PlatformInterface?.Tick();
        }

        /// <summary>
        /// Waits for the EOS sign-in to report a result, then runs the game's original start-up.
        /// </summary>
        public IEnumerator Startup(Bootstrap bootstrap, IEnumerator original)
        {
            Loaded = true;

            if (!string.IsNullOrEmpty(NostalgiaRustPatches.PatchError))
                NostalgiaLogger.LogError($"Patching failed: {NostalgiaRustPatches.PatchError}");

            NostalgiaCommandManager.RegisterCommands();

            try
            {
                var eosClient = new EOSClient(false);
                eosClient.Initialise();
                eosClient.AuthEOS();
                EOSClient = eosClient;
            }
            catch (Exception ex)
            {
                NostalgiaLogger.LogError(ex.Message);
            }

            while (EOSClient != null && EOSClient.AuthResult == null)
                yield return null;

            yield return original;
        }

        /// <summary>
        /// Shows the news of the title storage manifest. A missing or empty manifest shows none.
        /// </summary>
        public IEnumerator SetNews(NewsSource newsSource)
        {
            if (EOSClient == null)
            {
                NostalgiaLogger.LogWarning("EOS is not loaded, so there is no news");
                yield break;
            }

            using var downloader = new ManifestDownloader();
            yield return downloader.Download(EOSClient.ProductUserId);

            var manifest = string.IsNullOrEmpty(downloader.Data) ? null : JsonConvert.DeserializeObject<Facepunch.Manifest>(downloader.Data);

            if (manifest?.News == null || manifest.News.Length == 0)
            {
                NostalgiaLogger.LogWarning("The title storage manifest has no news");
                yield break;
            }

            newsSource.Show(manifest.News);
        }
    }
}
