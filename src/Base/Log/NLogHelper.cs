/*
 * Thin static wrappers that send info, debug and error messages to one shared NLog logger named
 * "brireria", with errors carrying their exception.
 */
using NLog;

namespace Brireria.Base.Log;

public static class NLogHelper
{
    private static readonly Logger Logger = LogManager.GetLogger("brireria");

    public static void LogInfo(string message)
    {
        Logger.Info(message);
    }

    public static void LogDebug(string message)
    {
        Logger.Debug(message);
    }

    public static void LogError(string message, Exception exception)
    {
        Logger.Error(exception, message);
    }
}
