/*
 * Writes one line per message to standard error: the UTC time in round-trip "O" format, the level
 * in brackets, then the message. The five level methods differ only in the tag they pass, and
 * nothing filters by level.
 */
using System;

namespace Shared.Debug
{
    public static class Log
    {
        public static void Trace(string message) => Write("TRACE", message);

        public static void Debug(string message) => Write("DEBUG", message);

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Error(string message) => Write("ERROR", message);

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine($"{DateTime.UtcNow:O} [{level}] {message}");
        }
    }
}
