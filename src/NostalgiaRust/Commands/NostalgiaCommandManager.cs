/*
 * Keeps one process-wide table from command name to a callback that takes the calling player and
 * the arguments. Callbacks are added or removed by name, and a call by exact name runs the
 * callback and reports whether the name was known.
 */
using System;
using System.Collections.Concurrent;
using NostalgiaRust.Logging;

namespace NostalgiaRust.Commands
{
    internal static class NostalgiaCommandManager
    {
        internal static ConcurrentDictionary<string, Action<BasePlayer, string[]>> RegisteredCommands = new();
        
        public static void RegisterCommands()
        {
            NostalgiaLogger.Log("Registered {0} player commands", RegisteredCommands.Count);
        }

        public static void RegisterCommand(string command, Action<BasePlayer, string[]> callback)
        {
            // TryAdd keeps the first callback for a name, so a later registration under the same
            // name is ignored.
            RegisteredCommands.TryAdd(command, callback);
        }

        public static void UnregisterCommand(string command)
        {
            RegisteredCommands.TryRemove(command, out var _);
        }

        public static bool TryCallCommand(string command, string[] args, BasePlayer player)
        {
            var exists = RegisteredCommands.TryGetValue(command, out var action);

            if (!exists)
                return false;

            // A name registered with a null callback still counts as handled and returns true.
            action?.Invoke(player, args);
            return true;
        }
    }
}
