/*
 * Connects the game client to Epic Online Services. The constructor only builds options.
 * Initialise must run next: it creates the platform and fetches the title storage, connect and
 * anti-cheat interfaces. AuthEOS then logs in with a Steam session ticket, creating a product user
 * when none exists, and a success stores ProductUserId and sets Authenticated. In a game, OnJoin
 * opens an anti-cheat session under that id, PushMessage feeds server packets to it,
 * OnNotifyMessageToServer sends its outgoing data to the server, and OnLeave ends the session. The
 * Steam ticket and the anti-cheat interface are static, shared by every instance.
 */
using Epic.OnlineServices;
using Epic.OnlineServices.AntiCheatClient;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.Logging;
using Epic.OnlineServices.Platform;
using Facepunch.Steamworks.Auth;
using NostalgiaRust.CloudData;
using NostalgiaRust.Infrastructure;
using NostalgiaRust.Logging;
using System;
using System.Text;
using Application = Rust.Application;

namespace NostalgiaRust.EOS
{
    internal class EOSClient
    {
        internal PlatformInterface PlatformInterface { get; private set; }
        /// <summary>
        /// Null while a login is pending, including while a new user is being created; afterwards
        /// it holds the final result code of the login or the user creation.
        /// </summary>
        internal Epic.OnlineServices.Result? AuthResult;
        internal ConnectInterface ConnectInterface;
        internal Epic.OnlineServices.ProductUserId ProductUserId;
        /// <summary>
        /// The one Steam session ticket held at a time; it is cancelled before a new one is
        /// requested and after EOS login succeeds.
        /// </summary>
        internal static Ticket Ticket;
        /// <summary>
        /// Null when the platform gives no anti-cheat interface; every use goes through ?., so
        /// anti-cheat calls then do nothing.
        /// </summary>
        internal static AntiCheatClientInterface AntiCheatClientInterface;
        public bool Authenticated { get; private set; }

        /// <summary>
        /// The ids returned when the notifications are added are kept so the next SetupCallbacks
        /// can remove them; they are 0 when there is no anti-cheat interface.
        /// </summary>
        private ulong integrityViolatedNotificationId;
        private ulong messageToServerNotificationId;

        private Options clientOptions;
        private InitializeOptions initialiseOptions;

        internal const string ClientID = "YOUR_CLIENT_ID";
        internal const string ClientSecret = "YOUR_CLIENT_SECRET";
        internal const string ProductID = "YOUR_PRODUCT_ID";
        internal const string SandboxID = "YOUR_SANDBOX_ID";
        internal const string DeploymentID = "YOUR_DEPLOYMENT_ID";
        internal const string EncryptionKey = "YOUR_ENCRYPTION_KEY";

        /// <summary>
        /// Throws if Steam is not loaded or the ticket is empty. The result arrives later in
        /// OnEOSLogin, and if Initialise has not set ConnectInterface, no login happens and
        /// AuthResult stays null.
        /// </summary>
        public void AuthEOS()
        {
            if (Rust.Global.SteamClient == null)
            {
                throw new Exception("EOS Error: Steam not loaded");
            }

            NostalgiaLogger.Log("EOS authenticating...");
            AuthResult = null;

            SetupCallbacks();

            // Any earlier ticket is cancelled first so that only one is outstanding.
            CancelAuthTicket();

            Ticket = Client.Steam.Auth.GetAuthSessionTicket();

            if (Ticket == null || Ticket.Data.Length == 0)
            {
                throw new Exception("EOS Error: Failed to get Steam authentication token");
            }

            // The ticket is sent as lowercase hex, two characters per byte; for example, the bytes
            // 0x0A and 0xFF become "0aff".
            var str = new StringBuilder();
            foreach (var b in Ticket.Data) str.AppendFormat("{0:x2}", b);

            var loginOptions = new LoginOptions()
            {
                Credentials = new Epic.OnlineServices.Connect.Credentials()
                {
                    Token = str.ToString(),
                    Type = ExternalCredentialType.SteamSessionTicket
                },
                UserLoginInfo = null,
            };

            ConnectInterface?.Login(ref loginOptions, null, OnEOSLogin);
        }

        /// <summary>
        /// Does nothing when no ticket is held, so it can be called repeatedly.
        /// </summary>
        public static void CancelAuthTicket()
        {
            if (Ticket != null)
            {
                Ticket.Cancel();
                Ticket = null;
            }
        }

        /// <summary>
        /// Always replaces any held ticket with a fresh one; the caller must check for null or
        /// empty data.
        /// </summary>
        public static Ticket GetAuthTicket()
        {
            CancelAuthTicket();
            Ticket = Client.Steam.Auth.GetAuthSessionTicket();
            return Ticket;
        }

        /// <summary>
        /// InvalidUser means no product user exists for these credentials; its continuance token is
        /// passed to CreateUser, and OnEOSUserCreate finishes the flow. Any other failure is stored
        /// in AuthResult but leaves ProductUserId and Authenticated unchanged.
        /// </summary>
        private void OnEOSLogin(ref LoginCallbackInfo data)
        {
            NostalgiaLogger.Log($"EOS Auth Result: {data.ResultCode}");

            if (data.ResultCode == Epic.OnlineServices.Result.InvalidUser)
            {
                NostalgiaLogger.Log("Creating EOS new user...");

                var createUserOptions = new CreateUserOptions()
                {
                    ContinuanceToken = data.ContinuanceToken
                };

                ConnectInterface?.CreateUser(ref createUserOptions, null, OnEOSUserCreate);
            }
            else
            {
                AuthResult = data.ResultCode;

                if (data.ResultCode != Epic.OnlineServices.Result.Success) return;

                OnLoginOrCreate(data.LocalUserId);
                Authenticated = true;
            }
        }

        private void OnEOSUserCreate(ref CreateUserCallbackInfo data)
        {
            AuthResult = data.ResultCode;
            if (data.ResultCode != Epic.OnlineServices.Result.Success) return;
            OnLoginOrCreate(data.LocalUserId);
            Authenticated = true;
        }

        /// <summary>
        /// Once EOS has accepted the login, the Steam ticket is no longer needed, so it is
        /// released.
        /// </summary>
        private void OnLoginOrCreate(ProductUserId productUserId)
        {
            ProductUserId = productUserId;
            CancelAuthTicket();
        }

        /// <summary>
        /// Notifications from an earlier AuthEOS are removed first, so each is handled once.
        /// </summary>
        private void SetupCallbacks()
        {
            AntiCheatClientInterface?.RemoveNotifyClientIntegrityViolated(integrityViolatedNotificationId);
            Epic.OnlineServices.AntiCheatClient.AddNotifyClientIntegrityViolatedOptions antiCheatOptions = default;
            // When the interface is null, `?? 0` stores 0, and the later Remove call on a null
            // interface is skipped.
            integrityViolatedNotificationId = AntiCheatClientInterface?.AddNotifyClientIntegrityViolated(ref antiCheatOptions, null,
                OnClientIntegrityViolated) ?? 0;

            AntiCheatClientInterface?.RemoveNotifyMessageToServer(messageToServerNotificationId);
            AddNotifyMessageToServerOptions messageOptions = default;

            messageToServerNotificationId = AntiCheatClientInterface?.AddNotifyMessageToServer(ref messageOptions, null, OnNotifyMessageToServer) ?? 0;
        }

        /// <summary>
        /// The MemoryStream's buffer can be longer than its content, so the segment is bounded by
        /// Length. A failing result throws, and the caller catches it and disconnects. A null
        /// result (no anti-cheat interface) is accepted.
        /// </summary>
        public void PushMessage(Network.Message packet)
        {
            var stream = packet.read.MemoryStreamWithSize();
            var buffer = stream.GetBuffer();
            int bufferCount = (int)stream.Length;

            ReceiveMessageFromServerOptions receiveMessageFromServerOptions = new()
            {
                Data = new ArraySegment<byte>(buffer, 0, bufferCount),
            };

            var result = AntiCheatClientInterface?.ReceiveMessageFromServer(ref receiveMessageFromServerOptions);

            if (result != Epic.OnlineServices.Result.Success && result != null)
            {
                throw new Exception($"EAC server message corrupt: {result.Value}");
            }
        }

        /// <summary>
        /// Without a product user id, the client disconnects instead of joining without an
        /// anti-cheat session.
        /// </summary>
        public void OnJoin()
        {
            if (ProductUserId == null)
            {
                Network.Net.cl.Disconnect("Not logged in to EOS");
                return;
            }

            var beginSessionOptions = new BeginSessionOptions()
            {
                LocalUserId = ProductUserId,
                Mode = AntiCheatClientMode.ClientServer
            };

            AntiCheatClientInterface?.BeginSession(ref beginSessionOptions);
        }

        public void OnLeave()
        {
            Epic.OnlineServices.AntiCheatClient.EndSessionOptions options = default;
            AntiCheatClientInterface?.EndSession(ref options);
        }

        private void OnClientIntegrityViolated(ref Epic.OnlineServices.AntiCheatClient.OnClientIntegrityViolatedCallbackInfo data)
        {
            NostalgiaLogger.LogError($"Client Integrity Violation ({data.ViolationType}): {data.ViolationMessage}");
        }

        /// <summary>
        /// The frame is the packet id, a uint32 byte count, then the bytes. If write.Start() fails,
        /// the data is dropped.
        /// </summary>
        private void OnNotifyMessageToServer(
            ref Epic.OnlineServices.AntiCheatClient.OnMessageToServerCallbackInfo data)
        {
            if (Network.Net.cl.write.Start())
            {
                Network.Net.cl.write.PacketID(Network.Message.Type.EACData);
                Network.Net.cl.write.UInt32((uint)data.MessageData.Count);
                Network.Net.cl.write.Write(data.MessageData.Array, data.MessageData.Offset, data.MessageData.Count);
                Network.Net.cl.write.Send(new Network.SendInfo(Network.Net.cl.connection));
            }
        }

        /// <summary>
        /// No EOS call happens here; the server flag is passed through as IsServer, and the cache
        /// directory sits under the game install path.
        /// </summary>
        public EOSClient(bool server)
        {
            initialiseOptions = new()
            {
                ProductName = "Nostalgia Rust",
                ProductVersion = NostalgiaRustManager.VERSION
            };

            clientOptions = new()
            {
                ProductId = ProductID,
                SandboxId = SandboxID,
                ClientCredentials = new ClientCredentials()
                {
                    ClientId = ClientID,
                    ClientSecret = ClientSecret,
                },
                DeploymentId = DeploymentID,
                Flags = Epic.OnlineServices.Platform.PlatformFlags.DisableOverlay,
                IsServer = server,
                EncryptionKey = EncryptionKey,
                CacheDirectory = Application.installPath + "/NostalgiaMod/cache"
            };
        }

        /// <summary>
        /// Steps run in order: SDK initialise, platform create, then the interfaces. A missing
        /// title storage or connect interface throws, while a missing anti-cheat interface only
        /// logs a warning.
        /// </summary>
        public void Initialise()
        {
            NostalgiaLogger.Log("Loading EOS...");

            var result = PlatformInterface.Initialize(ref initialiseOptions);

            if (result != Epic.OnlineServices.Result.Success)
            {
                throw new Exception($"EOS Error: {result}");
            }

            NostalgiaLogger.Log("EOS Loaded");

            PlatformInterface = Epic.OnlineServices.Platform.PlatformInterface.Create(ref clientOptions);

            if (PlatformInterface == null)
            {
                throw new Exception("EOS Error: PlatformInterface is null");
            }

            BaseTitleDownloader.TitleStorageInterface = PlatformInterface.GetTitleStorageInterface();
            if (BaseTitleDownloader.TitleStorageInterface == null)
            {
                throw new Exception("EOS Error: BaseTitleDownloader.TitleStorageInterface is null");
            }

            ConnectInterface = PlatformInterface.GetConnectInterface();

            if (ConnectInterface == null)
            {
                throw new Exception("EOS Error: ConnectInterface is null");
            }

            AntiCheatClientInterface = PlatformInterface.GetAntiCheatClientInterface();

            if (AntiCheatClientInterface == null)
            {
                NostalgiaLogger.LogWarning("EAC is not started. Joining protected servers is not possible.");
            }

            // Only messages at Info severity or more severe reach the callback. Any level besides
            // Error and Warning is logged as plain info.
            LoggingInterface.SetLogLevel(LogCategory.AllCategories, LogLevel.Info);
            LoggingInterface.SetCallback((ref LogMessage message) =>
            {
                switch (message.Level)
                {
                    case LogLevel.Error:
                        NostalgiaLogger.LogError($"[{message.Category}]: {message.Message}");
                        break;
                    case LogLevel.Warning:
                        NostalgiaLogger.LogWarning($"[{message.Category}]: {message.Message}");
                        break;
                    case LogLevel.Info:
                        NostalgiaLogger.Log($"[{message.Category}]: {message.Message}");
                        break;
                    default:
                        NostalgiaLogger.Log($"[{message.Category}]: {message.Message}");
                        break;
                }
            });
        }
    }
}
