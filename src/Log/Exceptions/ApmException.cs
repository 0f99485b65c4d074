/*
 * An exception that carries an ApmErrorType alongside its message; UNDEFINED is the enum's default
 * value, 0.
 */
using System;

namespace Log.Exceptions
{
    public enum ApmErrorType
    {
        UNDEFINED,
        UNEXPECTED,
        NO_DATA,
        DatabaseException,
        SQL
    }

    public class ApmException : Exception
    {
        public ApmErrorType ErrorType { get; }

        public ApmException(string message, ApmErrorType errorType) : base(message)
        {
            ErrorType = errorType;
        }
    }
}
