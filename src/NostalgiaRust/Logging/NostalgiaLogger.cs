/*
 * Sends each message to the Unity console, prefixed and formatted with its arguments, and appends
 * it as a timestamped line to a text file.
 */
using System;
using System.IO;
using UnityEngine;

namespace NostalgiaRust.Logging
{
    internal class NostalgiaLogger
    {
        private const string LOG_PREFIX = "[NR]: ";

        internal enum LogType
        {
            Info,
            Warning,
            Error
        }

        /// <summary>
        /// The relative path puts the file in the process's working directory; the file is opened
        /// and closed on every call.
        /// </summary>
        public static void LogToFile(string content, LogType type = LogType.Info)
        {
            var logFilePath = "nostalgia_rust_log.txt";
            // The timestamp is UTC, in "dd/MM/yyyy HH:mm:ss" form, followed by the level in upper
            // case, such as WARNING.
            File.AppendAllText(logFilePath, $"[{DateTime.UtcNow.ToString("dd/MM/yyyy HH:mm:ss")}, {type.ToString().ToUpper()}]: " + content + "\n");
        }

        public static void Log(string message, params object[] args)
        {
            Debug.LogFormat(LOG_PREFIX + message, args);
            LogToFile(message, LogType.Info);
        }

        public static void LogWarning(string message, params object[] args)
        {
            Debug.LogWarningFormat(LOG_PREFIX + message, args);
            LogToFile(message, LogType.Warning);
        }

        public static void LogError(string message, params object[] args)
        {
            Debug.LogErrorFormat(LOG_PREFIX + message, args);
            LogToFile(message, LogType.Error);
        }
    }
}
