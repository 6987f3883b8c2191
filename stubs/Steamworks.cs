// Stand-in for Steam (a sign-in service): a signed-in user and its session tickets. A ticket's data
// is the 8-byte SteamId followed by random bytes, so the EOS stand-in can tell whose it is.
using System;

namespace Facepunch.Steamworks
{
    public class Client
    {
        public readonly ulong SteamId;
        public readonly string Username;
        public readonly Auth.Tickets Auth = new();

        public Client(ulong steamId, string username)
        {
            SteamId = steamId;
            Username = username;
            Auth.owner = this;
        }
    }
}

namespace Facepunch.Steamworks.Auth
{
    public class Tickets
    {
        internal Client owner;

        /// <summary>Null when no user is signed in (SteamId 0).</summary>
        public Ticket GetAuthSessionTicket()
        {
            if (owner.SteamId == 0) return null;
            var data = new byte[32];
            Random.Shared.NextBytes(data);
            BitConverter.TryWriteBytes(data, owner.SteamId);
            return new Ticket { Data = data };
        }
    }

    public class Ticket
    {
        public byte[] Data;

        /// <summary>Nothing holds a ticket here, so there is nothing to release.</summary>
        public void Cancel() { }
    }
}
