/*
 * Writes the layer's log lines through MelonLoader at message, warning and error level, each with
 * a [Sellarel] prefix; exceptions are logged with their full text.
 */
using System;
using MelonLoader;

namespace LabFusion.Utilities
{
    internal static class FusionLogger
    {
        internal static void Log(string message)
        {
            MelonLogger.Msg("[Sellarel] " + message);
        }

        internal static void Warn(string message)
        {
            MelonLogger.Warning("[Sellarel] " + message);
        }

        internal static void LogException(string task, Exception error)
        {
            MelonLogger.Error($"[Sellarel] Failed {task}: {error}");
        }
    }
}
