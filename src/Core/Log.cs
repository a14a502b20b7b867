/*
 * Routes the mod's messages to the BepInEx log source given to Init, and writes nothing before
 * Init; Debug writes only with Cfg.Verbose on, at info level with a "[dbg]" prefix.
 */
using BepInEx.Logging;

namespace LateJoin.Core;

internal static class Log
{
    private static ManualLogSource _src;
    internal static void Init(ManualLogSource src) => _src = src;
    internal static void Info(string msg) => _src?.LogInfo(msg);
    internal static void Warn(string msg) => _src?.LogWarning(msg);
    internal static void Error(string msg) => _src?.LogError(msg);
    internal static void Debug(string msg) { if (Cfg.Verbose != null && Cfg.Verbose.Value) _src?.LogInfo("[dbg] " + msg); }
}
