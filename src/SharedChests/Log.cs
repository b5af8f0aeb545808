/*
 * Writes warnings tagged "[Shared]" to the logger set by Init; warnings are dropped until Init has
 * run.
 */
using BepInEx.Logging;

namespace ChestLink.SharedChests;

public static class Log
{
    private static ManualLogSource logger;

    public static void Init(ManualLogSource source)
    {
        logger = source;
    }

    public static void Warning(string message)
    {
        logger?.LogWarning("[Shared] " + message);
    }
}
