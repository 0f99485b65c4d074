/*
 * Writes each error as one line on standard error, prefixed with the local time in sortable "s"
 * form; LogException writes the exception's full ToString text.
 */
using System;

namespace Log.Logger
{
    /// <summary>
    /// Writes errors to standard error.
    /// </summary>
    public static class ErrorHandler
    {
        public static void LogException(this Exception e)
        {
            LogErrorMessage(e.ToString());
        }

        public static void LogErrorMessage(string message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("s") + " " + message);
        }
    }
}
