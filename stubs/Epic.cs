// Stand-in for the EOS SDK (Epic's sign-in, title storage and anti-cheat services): no service is
// called, but each answer is computed from its input. As in the SDK, callbacks arrive only on Tick.
using System;
using System.Collections.Generic;
using System.IO;
using Epic.OnlineServices.AntiCheatClient;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.Logging;
using Epic.OnlineServices.Platform;
using Epic.OnlineServices.TitleStorage;

namespace Epic.OnlineServices
{
    /// <summary>
    /// Holds only the codes this code uses; the SDK's enum has many more.
    /// </summary>
    public enum Result
    {
        Success,
        NotFound,
        InvalidParameters,
        InvalidRequest,
        InvalidUser,
        AlreadyConfigured,
        Canceled
    }

    public class ProductUserId
    {
        private readonly string id = Guid.NewGuid().ToString("N");

        public override string ToString() => id;
    }
}

namespace Epic.OnlineServices.Platform
{
    public enum PlatformFlags
    {
        None = 0,
        DisableOverlay = 1
    }

    public struct InitializeOptions
    {
        public string ProductName;
        public string ProductVersion;
    }

    public struct ClientCredentials
    {
        public string ClientId;
        public string ClientSecret;
    }

    public struct Options
    {
        public string ProductId;
        public string SandboxId;
        public ClientCredentials ClientCredentials;
        public string DeploymentId;
        public PlatformFlags Flags;
        public bool IsServer;
        public string EncryptionKey;
        public string CacheDirectory;
    }

    public struct AndroidInitializeOptionsInternal { }

    public class PlatformInterface
    {
        private static bool initialized;
        internal static readonly Queue<Action> pending = new();
        private readonly TitleStorageInterface titleStorage = new();
        private readonly ConnectInterface connect = new();
        private readonly AntiCheatClientInterface antiCheatClient = new();

        public static Result Initialize(ref InitializeOptions options)
        {
            if (initialized) return Result.AlreadyConfigured;
            initialized = true;
            return Result.Success;
        }

        public static PlatformInterface Create(ref Options options) =>
            string.IsNullOrEmpty(options.ProductId) || string.IsNullOrEmpty(options.ClientCredentials.ClientId) ? null : new PlatformInterface();

        public TitleStorageInterface GetTitleStorageInterface() => titleStorage;
        public ConnectInterface GetConnectInterface() => connect;
        public AntiCheatClientInterface GetAntiCheatClientInterface() => antiCheatClient;

        /// <summary>Delivers the callbacks queued before this call.</summary>
        public void Tick()
        {
            for (var count = pending.Count; count > 0; count--) pending.Dequeue()();
        }
    }
}

namespace Epic.OnlineServices.Logging
{
    public enum LogCategory
    {
        AllCategories = 0x7fffffff
    }

    public enum LogLevel
    {
        Off = 0,
        Fatal = 100,
        Error = 200,
        Warning = 300,
        Info = 400,
        Verbose = 500,
        VeryVerbose = 600
    }

    public struct LogMessage
    {
        public string Category;
        public string Message;
        public LogLevel Level;
    }

    public delegate void LogMessageFunc(ref LogMessage message);

    public static class LoggingInterface
    {
        private static LogLevel level = LogLevel.Off;
        private static LogMessageFunc callback;

        public static Result SetLogLevel(LogCategory logCategory, LogLevel logLevel)
        {
            // The category is ignored and one level covers all categories, whereas the SDK keeps a
            // level per category.
            level = logLevel;
            return Result.Success;
        }

        public static Result SetCallback(LogMessageFunc callback)
        {
            LoggingInterface.callback = callback;
            return Result.Success;
        }

        internal static void Info(string category, string text)
        {
            var message = new LogMessage { Category = category, Message = text, Level = LogLevel.Info };
            if (level >= LogLevel.Info) callback?.Invoke(ref message);
        }
    }
}

namespace Epic.OnlineServices.Connect
{
    public enum ExternalCredentialType
    {
        Epic,
        SteamSessionTicket
    }

    public struct Credentials
    {
        public string Token;
        public ExternalCredentialType Type;
    }

    public struct LoginOptions
    {
        public Credentials Credentials;
        public object UserLoginInfo;
    }

    /// <summary>Names the external user that a failed login found no product user for.</summary>
    public class ContinuanceToken
    {
        internal ulong SteamId;
    }

    public struct LoginCallbackInfo
    {
        public Result ResultCode;
        public ProductUserId LocalUserId;
        public ContinuanceToken ContinuanceToken;
    }

    public struct CreateUserOptions
    {
        public ContinuanceToken ContinuanceToken;
    }

    public struct CreateUserCallbackInfo
    {
        public Result ResultCode;
        public ProductUserId LocalUserId;
    }

    public delegate void OnLoginCallback(ref LoginCallbackInfo data);
    public delegate void OnCreateUserCallback(ref CreateUserCallbackInfo data);

    public class ConnectInterface
    {
        private readonly Dictionary<ulong, ProductUserId> users = new();

        /// <summary>Reads the SteamId back out of a hex Steam session ticket.</summary>
        public void Login(ref LoginOptions options, object clientData, OnLoginCallback completionDelegate)
        {
            var info = new LoginCallbackInfo { ResultCode = Result.InvalidParameters };
            byte[] ticket = null;
            try { ticket = Convert.FromHexString(options.Credentials.Token ?? ""); } catch (FormatException) { }
            if (options.Credentials.Type == ExternalCredentialType.SteamSessionTicket && ticket?.Length >= 8)
            {
                // The SDK sends the ticket to Epic's service to be checked; here its first 8 bytes
                // are taken as the SteamId unchecked, and the only users known are those made by
                // CreateUser on this instance.
                var steamId = BitConverter.ToUInt64(ticket);
                info.ResultCode = users.TryGetValue(steamId, out info.LocalUserId) ? Result.Success : Result.InvalidUser;
                if (info.LocalUserId == null) info.ContinuanceToken = new ContinuanceToken { SteamId = steamId };
                LoggingInterface.Info("LogEOSConnect", $"Login of Steam user {steamId}: {info.ResultCode}");
            }
            PlatformInterface.pending.Enqueue(() => completionDelegate(ref info));
        }

        public void CreateUser(ref CreateUserOptions options, object clientData, OnCreateUserCallback completionDelegate)
        {
            var info = new CreateUserCallbackInfo { ResultCode = Result.InvalidParameters };
            var token = options.ContinuanceToken;
            if (token != null && !users.ContainsKey(token.SteamId))
            {
                users[token.SteamId] = info.LocalUserId = new ProductUserId();
                info.ResultCode = Result.Success;
                LoggingInterface.Info("LogEOSConnect", $"Created product user {info.LocalUserId} for Steam user {token.SteamId}");
            }
            PlatformInterface.pending.Enqueue(() => completionDelegate(ref info));
        }
    }
}

namespace Epic.OnlineServices.TitleStorage
{
    public enum ReadResult
    {
        RrContinuereading,
        RrFailrequest,
        RrCancelrequest
    }

    public struct ReadFileDataCallbackInfo
    {
        public ArraySegment<byte> DataChunk;
    }

    public struct ReadFileCallbackInfo
    {
        public Result ResultCode;
    }

    public delegate ReadResult OnReadFileDataCallback(ref ReadFileDataCallbackInfo data);
    public delegate void OnReadFileCompleteCallback(ref ReadFileCallbackInfo data);

    public struct ReadFileOptions
    {
        public ProductUserId LocalUserId;
        public string Filename;
        public uint ReadChunkLengthBytes;
        public OnReadFileDataCallback ReadFileDataCallback;
    }

    public class TitleStorageFileTransferRequest
    {
        /// <summary>
        /// Does nothing here; in the SDK it frees the request's handle without canceling the
        /// transfer.
        /// </summary>
        public void Release() { }
    }

    public class TitleStorageInterface
    {
        /// <summary>
        /// Hands the file from the folder that EOS_TITLE_STORAGE names (default TitleStorage) to the
        /// data callback in chunks, as segments of one array, then completes.
        /// </summary>
        public TitleStorageFileTransferRequest ReadFile(ref ReadFileOptions options, object clientData, OnReadFileCompleteCallback completionCallback)
        {
            // LocalUserId is ignored and the file comes from the local disk, read when the next
            // Tick runs, while the SDK downloads it from the product's title storage.
            var path = Path.Combine(Environment.GetEnvironmentVariable("EOS_TITLE_STORAGE") ?? "TitleStorage", options.Filename);
            var (chunk, onData) = ((int)options.ReadChunkLengthBytes, options.ReadFileDataCallback);
            LoggingInterface.Info("LogEOSTitleStorage", $"Reading {path}");
            PlatformInterface.pending.Enqueue(() =>
            {
                var info = new ReadFileCallbackInfo { ResultCode = Result.NotFound };
                if (File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    info.ResultCode = Result.Success;
                    for (var offset = 0; offset < bytes.Length && info.ResultCode == Result.Success; offset += chunk)
                    {
                        var data = new ReadFileDataCallbackInfo { DataChunk = new ArraySegment<byte>(bytes, offset, Math.Min(chunk, bytes.Length - offset)) };
                        if (onData(ref data) != ReadResult.RrContinuereading) info.ResultCode = Result.Canceled;
                    }
                }
                completionCallback(ref info);
            });
            return new TitleStorageFileTransferRequest();
        }
    }
}

namespace Epic.OnlineServices.AntiCheatClient
{
    public enum AntiCheatClientMode
    {
        Invalid,
        ClientServer
    }

    public enum AntiCheatClientViolationType
    {
        Invalid
    }

    public struct AddNotifyClientIntegrityViolatedOptions { }

    public struct AddNotifyMessageToServerOptions { }

    public struct EndSessionOptions { }

    public struct BeginSessionOptions
    {
        public ProductUserId LocalUserId;
        public AntiCheatClientMode Mode;
    }

    public struct ReceiveMessageFromServerOptions
    {
        public ArraySegment<byte> Data;
    }

    public struct OnClientIntegrityViolatedCallbackInfo
    {
        public AntiCheatClientViolationType ViolationType;
        public string ViolationMessage;
    }

    public struct OnMessageToServerCallbackInfo
    {
        public ArraySegment<byte> MessageData;
    }

    public delegate void OnClientIntegrityViolatedCallback(ref OnClientIntegrityViolatedCallbackInfo data);
    public delegate void OnMessageToServerCallback(ref OnMessageToServerCallbackInfo data);

    public class AntiCheatClientInterface
    {
        private readonly Dictionary<ulong, OnClientIntegrityViolatedCallback> integrityViolated = new();
        private readonly Dictionary<ulong, OnMessageToServerCallback> messageToServer = new();
        private ulong lastNotificationId;
        private ProductUserId session;

        /// <summary>Ids start at 1; 0 is never handed out, so removing it does nothing.</summary>
        public ulong AddNotifyClientIntegrityViolated(ref AddNotifyClientIntegrityViolatedOptions options, object clientData, OnClientIntegrityViolatedCallback notificationFn)
        {
            // Callbacks stored here are never called by this stub, while the SDK calls them when
            // it detects an integrity violation.
            integrityViolated[++lastNotificationId] = notificationFn;
            return lastNotificationId;
        }

        public void RemoveNotifyClientIntegrityViolated(ulong notificationId) => integrityViolated.Remove(notificationId);

        public ulong AddNotifyMessageToServer(ref AddNotifyMessageToServerOptions options, object clientData, OnMessageToServerCallback notificationFn)
        {
            messageToServer[++lastNotificationId] = notificationFn;
            return lastNotificationId;
        }

        public void RemoveNotifyMessageToServer(ulong notificationId) => messageToServer.Remove(notificationId);

        public Result BeginSession(ref BeginSessionOptions options)
        {
            if (options.LocalUserId == null || options.Mode == AntiCheatClientMode.Invalid) return Result.InvalidParameters;
            session = options.LocalUserId;
            LoggingInterface.Info("LogEOSAntiCheat", $"Session begun for {session} in {options.Mode} mode");
            return Result.Success;
        }

        public Result EndSession(ref EndSessionOptions options)
        {
            if (session == null) return Result.InvalidRequest;
            LoggingInterface.Info("LogEOSAntiCheat", $"Session ended for {session}");
            session = null;
            return Result.Success;
        }

        /// <summary>Answers a server message with a reply of the same bytes, sent on the next Tick.</summary>
        public Result ReceiveMessageFromServer(ref ReceiveMessageFromServerOptions options)
        {
            if (session == null) return Result.InvalidRequest;
            if (options.Data.Count == 0) return Result.InvalidParameters;
            // The SDK hands the message to its anti-cheat module, which decides what to send back;
            // here the reply is only a copy of the input, given to every MessageToServer callback.
            var reply = options.Data.ToArray();
            PlatformInterface.pending.Enqueue(() =>
            {
                foreach (var callback in messageToServer.Values)
                {
                    var info = new OnMessageToServerCallbackInfo { MessageData = reply };
                    callback(ref info);
                }
            });
            return Result.Success;
        }
    }
}
