/*
 * Tests the client's join path through one shared Game fixture: Connect asks for user information
 * on a local connection and returns only what the game printed, and Sent pulls the hex of a sent
 * packet out of that text. Tests that take away Steam, the manager, the EOS client or its product
 * user id put it back in a finally block, because later tests see the same objects.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Network;
using NostalgiaRust.EOS;
using NostalgiaRust.Infrastructure;
using Xunit;

namespace NostalgiaRust.Tests
{
    [Collection("Game")]
    public class JoinTests
    {
        private readonly Game game;

        public JoinTests(Game game) => this.game = game;

        private static string Connect() => Game.Run(() =>
        {
            Net.cl.connection = new Connection { ipaddress = "127.0.0.1:28015" };
            Client.Instance.OnRequestUserInformation(new Message { peer = Net.cl });
        });

        /// <summary>
        /// Prefixes the payload with its length as a four-byte uint in machine byte order, so data
        /// 0a 0b 0c is read as 03 00 00 00 0a 0b 0c on a little-endian machine.
        /// </summary>
        private static Message FromServer(params byte[] data) =>
            new() { peer = Net.cl, read = new NetRead([.. BitConverter.GetBytes((uint)data.Length), .. data]) };

        /// <summary>
        /// Takes the hex after the first printed line that reads Sent followed by the given type.
        /// </summary>
        private static string Sent(string output, Message.Type type) => Regex.Match(output, $"Sent {type} .*: ([0-9a-f]+)").Groups[1].Value;

        [Fact]
        public void UserInformationCarriesTheEOSIdAndAFreshSteamTicket()
        {
            var output = Connect();
            Assert.Contains("Loading screen: AUTHENTICATING / AUTHENTICATING WITH NOSTALGIA RUST", output);
            // Fields are read in order: type byte, one more byte, Steam id, a uint, five strings,
            // then the ticket as a uint length and its bytes; the last check proves nothing
            // follows the ticket.
            using var packet = new BinaryReader(new MemoryStream(Convert.FromHexString(Sent(output, Message.Type.GiveUserInformation))));
            Assert.Equal((byte)Message.Type.GiveUserInformation, packet.ReadByte());
            Assert.Equal(228, packet.ReadByte());
            Assert.Equal(Game.SteamId, packet.ReadUInt64());
            Assert.Equal(2023u, packet.ReadUInt32());
            Assert.Equal(["windows", "Alice", "public", game.Manager.EOSClient.ProductUserId.ToString(), NostalgiaRustManager.VERSION],
                Enumerable.Range(0, 5).Select(_ => packet.ReadString()));
            Assert.Equal(EOSClient.Ticket.Data, packet.ReadBytes((int)packet.ReadUInt32()));
            Assert.Equal(packet.BaseStream.Length, packet.BaseStream.Position);
        }

        [Fact]
        public void MissingPrerequisitesDisconnectAndSendNothing()
        {
            // Each prerequisite is taken away and restored before the next, so every Expect call
            // sees exactly one thing missing.
            var (steam, manager, eosClient) = (Client.Steam, game.Manager, game.Manager.EOSClient);
            var productUserId = eosClient.ProductUserId;
            void Expect(string reason)
            {
                var output = Connect();
                Assert.Contains($"Disconnected: {reason}", output);
                Assert.DoesNotContain("Sent", output);
            }
            try
            {
                Client.Steam = null;
                Expect("Steam not loaded");
                Client.Steam = steam;
                NostalgiaRustManager.Instance = null;
                Expect("Nostalgia Rust not loaded correctly");
                NostalgiaRustManager.Instance = manager;
                manager.EOSClient = null;
                Expect("EOS client not active");
                manager.EOSClient = eosClient;
                eosClient.ProductUserId = null;
                Expect("EOS client not logged in");
                eosClient.ProductUserId = productUserId;
                // With a Steam client whose id is 0, the client is expected to disconnect for lack
                // of token data.
                Client.Steam = new Facepunch.Steamworks.Client(0, "Nobody");
                Expect("No Token Data");
            }
            finally
            {
                (Client.Steam, NostalgiaRustManager.Instance, manager.EOSClient, eosClient.ProductUserId) = (steam, manager, eosClient, productUserId);
            }
        }

        [Fact]
        public void JoinBeginsASessionOnlyWhenSignedIn()
        {
            var productUserId = game.Manager.EOSClient.ProductUserId;
            game.Manager.EOSClient.ProductUserId = null;
            try
            {
                // Without a product user id joining must disconnect instead of beginning a
                // session; the id is restored before the signed-in join below.
                Assert.Contains("Disconnected: Not logged in to EOS", Game.Run(EAC.OnJoinServer));
            }
            finally
            {
                game.Manager.EOSClient.ProductUserId = productUserId;
            }
            Assert.Contains($"Session begun for {productUserId} in ClientServer mode", Game.Run(EAC.OnJoinServer));
            Game.Run(EAC.OnLeaveServer);
        }

        [Fact]
        public void ServerMessagesAreAnsweredAsEACDataWithTheirLength()
        {
            // Signs in to EOS again and connects first, so the session below starts from a fresh
            // sign-in.
            Game.Run(game.Manager.EOSClient.AuthEOS);
            Connect();
            var output = Game.Run(() =>
            {
                EAC.OnJoinServer();
                EAC.OnMessageReceived(FromServer(0x0a, 0x0b, 0x0c));
            });
            Game.Run(EAC.OnLeaveServer);
            // The three bytes from the server, 0a0b0c, end the expected hex, and one server
            // message may cause only one EACData packet.
            Assert.Equal("01030000000a0b0c", Sent(output, Message.Type.EACData));
            Assert.Single(Regex.Matches(output, "Sent EACData"));
        }

        [Fact]
        public void AfterLeaveAServerMessageDisconnectsAsCorrupt()
        {
            Connect();
            var output = Game.Run(() =>
            {
                EAC.OnJoinServer();
                EAC.OnLeaveServer();
                // After leave, an incoming message must end the connection as corrupt and nothing
                // is sent back.
                EAC.OnMessageReceived(FromServer(1));
            });
            Assert.Contains("Disconnected: EAC error: EAC server message corrupt: InvalidRequest", output);
            Assert.DoesNotContain("Sent EACData", output);
        }
    }
}
