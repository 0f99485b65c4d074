using System;

namespace Help
{
    /// <summary>
    /// The error handler of the safe files' jobs; it writes to standard error through
    /// Log.Logger.ErrorHandler.
    /// </summary>
    public class Logger
    {
        public static Logger ErrorHandler { get; } = new Logger();

        public void LogInfo(Exception e)
        {
            Log.Logger.ErrorHandler.LogErrorMessage("Info: " + e.Message);
        }

        public void LogException(Exception e)
        {
            Log.Logger.ErrorHandler.LogException(e);
        }

        public void LogErrorMessage(string message)
        {
            Log.Logger.ErrorHandler.LogErrorMessage(message);
        }
    }
}
