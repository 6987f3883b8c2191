/*
 * Harmony patches for the game client, which DoPatches applies to the annotated methods of this
 * class. Prefixes that return false skip the game's method, so news loading, manifest download,
 * the feedback menu and the game's own anti-cheat calls are replaced. Anti-cheat join, leave and
 * incoming messages are routed to the EOS client held by NostalgiaRustManager. Chat lines starting
 * with "/" go to the command table, and the user-information handshake sends the EOS product user
 * id and a fresh Steam ticket. A postfix on Bootstrap.Start creates the manager once and wraps the
 * startup coroutine.
 */
using HarmonyLib;
using System.Linq;
using NostalgiaRust.Commands;
using NostalgiaRust.EOS;
using NostalgiaRust.Infrastructure;
using UnityEngine;
using NostalgiaRust.Logging;

namespace NostalgiaRust.Patches
{
    internal static class NostalgiaRustPatches
    {
        /// <summary>
        /// Stays empty unless DoPatches caught an exception; it then holds that exception's
        /// message.
        /// </summary>
        public static string PatchError { get; private set; } = string.Empty;

        /// <summary>
        /// The original always is skipped; with no manager, __result is left unchanged, otherwise
        /// it becomes the manager's news enumerator.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(NewsSource), nameof(NewsSource.UpdateNews))]
        static bool UpdateNews(NewsSource __instance, ref System.Collections.IEnumerator __result)
        {
            var manager = NostalgiaRustManager.Instance;

            if (manager == null)
                return false;

            __result = manager.SetNews(__instance);
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MainMenuSystem), nameof(MainMenuSystem.Awake))]
        static void MainMenuLoad(MainMenuSystem __instance)
        {
        }

        /// <summary>
        /// The named lists and categories are destroyed, but returning true still lets the original
        /// Awake run.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ServerBrowser), nameof(ServerBrowser.Awake))]
        static bool ServerBrowserAwake(ServerBrowser __instance)
        {
            foreach (var browserList in __instance.gameObject.GetComponentsInChildren<ServerBrowserList>(true))
            {
                if (browserList.gameObject.name == "Modded" || browserList.gameObject.name == "Official" || browserList.gameObject.name == "LAN")
                {
                    Object.Destroy(browserList.gameObject);
                }
            }

            foreach (var category in __instance.gameObject.GetComponentsInChildren<ServerBrowserCategory>(true))
            {
                if (category.gameObject.name == "Modded" || category.gameObject.name == "Official" || category.gameObject.name == "LAN")
                {
                    Object.Destroy(category.gameObject);
                }

                if (category.gameObject.name == "Community")
                {
                    var child = category.transform.Find("Text");
                    if (child == null)
                        continue;

                    var localizeText = child.GetComponent<LocalizeText>();
                    if (localizeText == null)
                        continue;

                    // Disabling and re-enabling the component runs its enable logic again, now
                    // with the cleared token and the new English text.
                    localizeText.english = "All Servers";
                    localizeText.token = string.Empty;
                    localizeText.enabled = false;
                    localizeText.enabled = true;
                }
            }

            return true;
        }

        /// <summary>
        /// The original feedback window is always skipped; the local player, if any, is pointed to
        /// the chat command instead.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Facepunch.Feedback), nameof(Facepunch.Feedback.Open))]
        static bool OpenReport()
        {
            var player = LocalPlayer.Entity;

            if (player == null)
                return false;

            player.ChatMessage("The F7 menu has been replaced with /report.");
            return false;
        }

        /// <summary>
        /// A chat line that begins with "/" is a player command: its name and the arguments after
        /// it, split on spaces. A registered command is called and the line is not sent on.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Chat), nameof(Chat.Send))]
        static bool ChatCommand(string message)
        {
            if (!message.StartsWith("/"))
                return true;

            // For example, "/report a b" gives the name "report" and the arguments "a" and "b".
            // Repeated spaces yield empty arguments, and a lone "/" looks up the empty name.
            var parts = message.Substring(1).Split(' ');
            // A known command returns false and so stops the line from being sent as chat; an
            // unknown one is sent normally.
            return !NostalgiaCommandManager.TryCallCommand(parts[0], parts.Skip(1).ToArray(), LocalPlayer.Entity);
        }

        /// <summary>
        /// The game's own anti-cheat send and update are skipped; outgoing anti-cheat data comes
        /// from EOSClient.OnNotifyMessageToServer instead.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(EAC), nameof(EAC.SendToServer))]
        static bool SendEACData(ref byte[] message, ref int messageLength)
        {
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(EAC), nameof(EAC.DoUpdate))]
        static bool EACDoUpdate()
        {
            return false;
        }

        /// <summary>
        /// The original is always skipped, even without an EOS client; any error from the EOS side
        /// disconnects the client.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(EAC), nameof(EAC.OnMessageReceived))]
        public static bool EACMessageReceived(ref Network.Message message)
        {
            var eosClient = NostalgiaRustManager.Instance?.EOSClient;
            
            if (eosClient != null)
            {
                try
                {
                    eosClient.PushMessage(message);
                }
                catch (System.Exception ex)
                {
                    Network.Net.cl.Disconnect("EAC error: " + ex.Message);
                    NostalgiaLogger.LogWarning($"EAC message error: {ex.Message}");
                }
            }
            
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(EAC), nameof(EAC.OnLeaveServer))]
        public static bool EACLeaveServer()
        {
            var eosClient = NostalgiaRustManager.Instance?.EOSClient;

            if (eosClient != null)
            {
                try
                {
                    eosClient.OnLeave();
                }
                catch (System.Exception ex)
                {
                    Network.Net.cl.Disconnect("EAC error: " + ex.Message);
                    NostalgiaLogger.LogWarning($"EAC leave error: {ex.Message}");
                }
            }
            
            return false;
        }
        
        [HarmonyPrefix]
        [HarmonyPatch(typeof(EAC), nameof(EAC.OnJoinServer))]
        public static bool EACJoinServer()
        {
            var eosClient = NostalgiaRustManager.Instance?.EOSClient;

            if (eosClient != null)
            {
                try
                {
                    eosClient.OnJoin();
                }
                catch (System.Exception ex)
                {
                    Network.Net.cl.Disconnect("EAC error: " + ex.Message);
                    NostalgiaLogger.LogWarning($"EAC join error: {ex.Message}");
                }
            }
            
            return false;
        }
        

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Client), nameof(Client.OnRequestUserInformation))]
        static bool SendUserInformation(Client __instance, ref Network.Message packet)
        {
            NostalgiaLogger.LogWarning("OnRequestUserInformation");
            
            if (Rust.Global.SteamClient == null)
            {
                Debug.LogWarning("Steam not loaded");
                Network.Net.cl.Disconnect("Steam not loaded");
                return false;
            }

            var manager = NostalgiaRustManager.Instance;
            
            if (manager == null)
            {
                Debug.LogWarning("Nostalgia Rust not loaded correctly");
                Network.Net.cl.Disconnect("Nostalgia Rust not loaded correctly");
                return false;
            }

            var eosClient = manager.EOSClient;

            if (eosClient == null)
            {
                Debug.LogWarning("EOS client not active");
                Network.Net.cl.Disconnect("EOS client not active");
                return false;
            }

            var productUserId = eosClient.ProductUserId;
            
            if (productUserId == null)
            {
                Debug.LogWarning("EOS client not logged in");
                Network.Net.cl.Disconnect("EOS client not logged in");
                return false;
            }

            LoadingScreen.Show();

            if (SingletonComponent<LoadingScreen>.Instance)
            {
                SingletonComponent<LoadingScreen>.Instance.UpdateFromServer("AUTHENTICATING", "AUTHENTICATING WITH NOSTALGIA RUST");
            }

            // The fields are written in a fixed order, which the receiving server must read the
            // same way; the numeric constants are written as they stand.
            if (packet.peer.write.Start())
            {
                packet.peer.write.PacketID(Network.Message.Type.GiveUserInformation);
                packet.peer.write.UInt8(228);
                packet.peer.write.UInt64(Client.Steam.SteamId);
                packet.peer.write.UInt32(2023);
                packet.peer.write.String("windows");
                packet.peer.write.String(Client.Steam.Username);
                packet.peer.write.String(SteamUtil.betaBranch);
                packet.peer.write.String(productUserId.ToString()); // Old: build ID
                packet.peer.write.String(NostalgiaRustManager.VERSION); // Old: app name
                
                // A fresh ticket is taken for every handshake, which cancels any earlier one. An
                // empty ticket disconnects instead of sending.
                var authTicket = EOSClient.GetAuthTicket();

                if (authTicket == null || authTicket.Data.Length < 1)
                {
                    Debug.LogWarning("No Token Data");
                    Network.Net.cl.Disconnect("No Token Data");
                    return false;
                }

                packet.peer.write.BytesWithSize(authTicket.Data);
                packet.peer.write.Send(new Network.SendInfo
                {
                    connection = packet.peer.connection,
                    priority = Network.Priority.Immediate
                });
            }

            // The original handler is always skipped, because this method sends the reply itself.
            return false;
        }

        /// <summary>
        /// Only this class's annotated methods are patched, and the names of the patched methods go
        /// to the log file alone. An exception is not rethrown; it is recorded in PatchError and
        /// the log, and the game continues.
        /// </summary>
        public static void DoPatches()
        {
            try
            {
                var harmony = new Harmony("NostalgiaRust");
                harmony.CreateClassProcessor(typeof(NostalgiaRustPatches)).Patch();

                foreach (var patchedMethod in harmony.GetPatchedMethods())
                {
                    NostalgiaLogger.LogToFile($"Patched: {patchedMethod.DeclaringType.Name}.{patchedMethod.Name}");
                }

                NostalgiaLogger.LogToFile($"Patched: {harmony.GetPatchedMethods().Count()} methods");
            }
            catch (System.Exception ex)
            {
                PatchError = ex.Message;
                NostalgiaLogger.LogToFile($"Patching error: {ex}", NostalgiaLogger.LogType.Error);
            }
        }

        /// <summary>
        /// The Loaded check stops a second manager from being made. DontDestroyOnLoad keeps the
        /// manager across scene loads, and Startup receives the original coroutine and returns the
        /// one the game will run.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Bootstrap), "Start")]
        static void BootstrapStartPatch(Bootstrap __instance, ref System.Collections.IEnumerator __result)
        {
            if (NostalgiaRustManager.Loaded)
                return;

            var manager = new GameObject("NostalgiaRustManager").AddComponent<NostalgiaRustManager>();
            Object.DontDestroyOnLoad(manager.gameObject);

            __result = manager.Startup(__instance, __result);
        }

        /// <summary>
        /// The manifest download and update are both skipped, and UpdateManifest's __result is left
        /// unchanged.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Facepunch.Manifest), nameof(Facepunch.Manifest.Download))]
        static bool ManifestDownload()
        {
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Facepunch.Manifest), nameof(Facepunch.Manifest.UpdateManifest))]
        static bool UpdateManifest(ref System.Collections.IEnumerator __result)
        {
            return false;
        }
    }
}
