/*
 * An exception whose message quotes the full connection string of the SQLite connection passed in.
 */
using System;
using System.Data.SQLite;

namespace SafeLib.Database.Exceptions
{
    public class CannotConnectToDatabaseException : Exception
    {
        public CannotConnectToDatabaseException(SQLiteConnection connection)
            : base("Cannot connect to database with '" + connection.ConnectionString + "'.")
        {
        }
    }
}
