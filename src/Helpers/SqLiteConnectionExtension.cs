/*
 * Extension methods that read, write and delete one column or row of a SQLite table, matched by
 * its id column. Every call first runs EnsureConnected, which polls the connection up to ten
 * times, 300 ms apart, opening it when Closed and throwing CannotConnectToDatabaseException if it
 * never reaches Open. Writes and deletes hold one static lock shared by all connections and run
 * inside a transaction committed through Commit, which retries before it rolls back; the query
 * methods take no lock. Table and field names are spliced into the SQL text, while the id and the
 * value are bound as @id and @value.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using Log.Exceptions;
using Log.Logger;
using SafeLib.Database.Exceptions;

namespace SafeLib.Helpers
{
    internal static class SqLiteConnectionExtension
    {
        /// <summary>
        /// One lock for the whole process, not one per connection, so writes to different databases
        /// also wait on each other; the Query methods never take it.
        /// </summary>
        private static readonly object s_SyncLock = new object();

        /// <summary>
        /// Returns at once when the connection is already Open; otherwise it waits through
        /// WaitForConnecting and throws CannotConnectToDatabaseException if that gives up.
        /// </summary>
        public static void EnsureConnected(this SQLiteConnection sqLiteConnection)
        {
            if (sqLiteConnection.State == ConnectionState.Open)
            {
                return;
            }

            bool isConnected = WaitForConnecting(sqLiteConnection);
            if (isConnected == false)
            {
                throw new CannotConnectToDatabaseException(sqLiteConnection);
            }
        }

        /// <summary>
        /// Runs at most ten passes and calls Open only when the state is Closed; any other state
        /// that is not Open is just waited on. Each pass sleeps 300 ms even after a successful
        /// Open, which is seen on the next pass, so a closed connection that opens at once returns
        /// after about 300 ms, and one that keeps failing returns false after about 3 s. Open
        /// errors are swallowed, and only the one on the tenth pass is logged.
        /// </summary>
        private static bool WaitForConnecting(SQLiteConnection sqLiteConnection)
        {
            int tryCount = 1;
            int maxConnectTries = 10;
            while (tryCount <= maxConnectTries)
            {
                if (sqLiteConnection.State == ConnectionState.Open)
                {
                    return true;
                }

                if (sqLiteConnection.State == ConnectionState.Closed)
                {
                    try
                    {
                        OpenConnection(sqLiteConnection);
                    }
                    catch (Exception exception)
                    {
                        if (tryCount == maxConnectTries)
                        {
                            ErrorHandler.LogException(exception);
                        }
                    }
                }
                Thread.Sleep(300);
                tryCount += 1;
            }

            // Reached after ten passes without seeing Open, including when the connection stays in
            // a state that is neither Open nor Closed.
            return false;
        }

        private static void OpenConnection(SQLiteConnection sqLiteConnection)
        {
            sqLiteConnection.Open();
        }

        /// <summary>
        /// Reads one field of the row whose id matches and parses it with DateTime.Parse, so the
        /// stored text must be a parsable date, such as the "s" form GetDateTimeString writes. No
        /// matching row makes ExecuteScalar return null and throws ApmException with the command
        /// text; a NULL column gives DBNull, whose empty string makes DateTime.Parse throw. It
        /// returns a value or throws, never null.
        /// </summary>
        public static DateTime? QueryDateTime(this SQLiteConnection connection, string tableName, string fieldName, int entryId)
        {
            connection.EnsureConnected();
            string commandText = string.Concat("SELECT ", fieldName, " FROM ", tableName, " WHERE id=@id");
            using (SQLiteCommand command = new SQLiteCommand(commandText, connection))
            {
                command.Parameters.Add(new SQLiteParameter("@id", entryId));
                object result = command.ExecuteScalar();
                if (result == null)
                    throw new ApmException("Can't find id: '" + commandText + "'", ApmErrorType.UNDEFINED) ;

                return DateTime.Parse(result.ToString());
            }   
        }

        public static DateTime? QueryDateTime(this SQLiteConnection connection, string tableName, string fieldName, string entryId)
        {
            connection.EnsureConnected();
            string commandText = string.Concat("SELECT ", fieldName, " FROM ", tableName, " WHERE id=@id");
            using (SQLiteCommand command = new SQLiteCommand(commandText, connection))
            {
                command.Parameters.Add(new SQLiteParameter("@id", entryId));
                object result = command.ExecuteScalar();
                if (result == null)
                    throw new ApmException("Can't find id: '" + commandText + "'", ApmErrorType.UNDEFINED);

                return DateTime.Parse(result.ToString());
            }
        }

        /// <summary>
        /// Returns the field as text; no matching row throws ApmException, while a NULL column
        /// comes back as an empty string because DBNull converts to one.
        /// </summary>
        public static string QueryString(this SQLiteConnection connection, string tableName, string fieldName, int entryId)
        {
            connection.EnsureConnected();
            string commandText = string.Concat("SELECT ", fieldName, " FROM ", tableName, " WHERE id=@id");
            using (SQLiteCommand command = new SQLiteCommand(commandText, connection))
            {
                command.Parameters.Add(new SQLiteParameter("@id", entryId));
                object result = command.ExecuteScalar();
                if (result == null)
                    throw new ApmException("Can't find id: '" + commandText + "'", ApmErrorType.UNDEFINED);

                return result.ToString();
            }
        }

        /// <summary>
        /// Same as the int-id overload, with the id bound as text. A missing row and a failed
        /// connection throw.
        /// </summary>
        public static string QueryString(this SQLiteConnection connection, string tableName, string fieldName, string entryId)
        {
            connection.EnsureConnected();
            string commandText = string.Concat("SELECT ", fieldName, " FROM ", tableName, " WHERE id=@id");
            using (SQLiteCommand command = new SQLiteCommand(commandText, connection))
            {
                command.Parameters.Add(new SQLiteParameter("@id", entryId));
                object result = command.ExecuteScalar();
                if (result == null)
                    throw new ApmException("Can't find id: '" + commandText + "'", ApmErrorType.UNDEFINED);

                return result.ToString();
            }
        }

        /// <summary>
        /// Goes through QueryString, so a missing row throws there; an empty or NULL field throws
        /// ApmException here. Int32.Parse throws FormatException on non-numeric text and
        /// OverflowException past Int32.MaxValue, for example on "3000000000".
        /// </summary>
        public static int QueryInt(this SQLiteConnection connection, string tableName, string fieldName, int entryId)
        {
            string queryValue = QueryString(connection, tableName, fieldName, entryId);
            if (string.IsNullOrEmpty(queryValue))
            {
                throw new ApmException("Can't find value: ", ApmErrorType.UNDEFINED);
            }
            return Int32.Parse(queryValue);
        }

        /// <summary>
        /// As the int-id QueryInt, through the text-id QueryString.
        /// </summary>
        public static int QueryInt(this SQLiteConnection connection, string tableName, string fieldName, string entryId)
        {
            string queryValue = QueryString(connection, tableName, fieldName, entryId);
            if (string.IsNullOrEmpty(queryValue))
            {
                throw new ApmException("Can't find value: ", ApmErrorType.UNDEFINED); 
            }
            return Int32.Parse(queryValue);
        }

        /// <summary>
        /// As the text-id QueryInt, with Int64.Parse.
        /// </summary>
        public static long QueryLong(this SQLiteConnection connection, string tableName, string fieldName, string entryId)
        {
            string queryValue = QueryString(connection, tableName, fieldName, entryId);
            if (string.IsNullOrEmpty(queryValue))
            {
                throw new ApmException("Can't find value: ", ApmErrorType.UNDEFINED); 
            }
            // The Int64 range lets "3000000000", which overflows the Int32 overloads, parse to
            // 3000000000.
            return Int64.Parse(queryValue);
        }

        /// <summary>
        /// Takes the shared lock, connects, updates the field inside a transaction and commits
        /// through Commit. The count of changed rows is not checked, so an id with no row changes
        /// nothing without error, and the returned string is the argument passed in, not read back.
        /// </summary>
        public static string UpdateValue(this SQLiteConnection connection, string tableName, string fieldName, string value, int entryId)
        {
            lock (s_SyncLock)
            {
                connection.EnsureConnected();

                string commandText = "UPDATE " + tableName + " SET " + fieldName + "=@value WHERE id=@id";
                // If ExecuteNonQuery throws, the using block disposes the uncommitted transaction,
                // which rolls it back, and the exception propagates.
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(commandText, connection, transaction))
                    {
                        command.Parameters.Add(new SQLiteParameter("@id", entryId));
                        command.Parameters.Add(new SQLiteParameter("@value", value));
                        command.ExecuteNonQuery();
                    }

                    Commit(transaction);
                }
                return value;
            }
        }

        public static string UpdateValue(this SQLiteConnection connection, string tableName, string fieldName, string value, string entryId)
        {
            lock (s_SyncLock)
            {
                connection.EnsureConnected();

                string commandText = "UPDATE " + tableName + " SET " + fieldName + "=@value WHERE id=@id";
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(commandText, connection, transaction))
                    {
                        command.Parameters.Add(new SQLiteParameter("@id", entryId));
                        command.Parameters.Add(new SQLiteParameter("@value", value));
                        command.ExecuteNonQuery();
                    }

                    Commit(transaction);
                }
                return value;
            }
        }

        /// <summary>
        /// Stores an int with the same lock, transaction and Commit steps, and returns nothing.
        /// </summary>
        public static void UpdateValue(this SQLiteConnection connection, string tableName, string fieldName, int value, int entryId)
        {
            lock (s_SyncLock)
            {
                connection.EnsureConnected();

                string commandText = "UPDATE " + tableName + " SET " + fieldName + "=@value WHERE id=@id";
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(commandText, connection, transaction))
                    {
                        command.Parameters.Add(new SQLiteParameter("@id", entryId));
                        command.Parameters.Add(new SQLiteParameter("@value", value));
                        command.ExecuteNonQuery();
                    }

                    Commit(transaction);
                }
            }
        }

        /// <summary>
        /// Int value with a text id; otherwise it works as the other UpdateValue overloads.
        /// </summary>
        public static void UpdateValue(this SQLiteConnection connection, string tableName, string fieldName, int value, string entryId)
        {
            lock (s_SyncLock)
            {
                connection.EnsureConnected();

                string commandText = "UPDATE " + tableName + " SET " + fieldName + "=@value WHERE id=@id";
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(commandText, connection, transaction))
                    {
                        command.Parameters.Add(new SQLiteParameter("@id", entryId));
                        command.Parameters.Add(new SQLiteParameter("@value", value));
                        command.ExecuteNonQuery();
                    }

                    Commit(transaction);
                }
            }
        }

        /// <summary>
        /// Writes a date as the "s" text from GetDateTimeString, so QueryDateTime can parse it
        /// back.
        /// </summary>
        public static void UpdateValue(this SQLiteConnection connection, string tableName, string fieldName, DateTime? value, int entryId)
        {
            // A null date returns before locking or connecting, leaving the stored field unchanged
            // rather than clearing it.
            if (value.HasValue == false) return;
            string dateValueString = GetDateTimeString(value.Value);
            lock (s_SyncLock)
            {
                connection.EnsureConnected();

                string commandText = "UPDATE " + tableName + " SET " + fieldName + "=@value WHERE id=@id";
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(commandText, connection, transaction))
                    {
                        command.Parameters.Add(new SQLiteParameter("@id", entryId));
                        command.Parameters.Add(new SQLiteParameter("@value", dateValueString));
                        command.ExecuteNonQuery();
                    }

                    Commit(transaction);
                }
            }
        }

        /// <summary>
        /// Long value with a text id; otherwise it works as the other UpdateValue overloads.
        /// </summary>
        public static void UpdateValue(this SQLiteConnection connection, string tableName, string fieldName,
                                          long value, string entryId)
        {
            lock (s_SyncLock)
            {
                connection.EnsureConnected();

                string commandText = "UPDATE " + tableName + " SET " + fieldName + "=@value WHERE id=@id";
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(commandText, connection, transaction))
                    {
                        command.Parameters.Add(new SQLiteParameter("@id", entryId));
                        command.Parameters.Add(new SQLiteParameter("@value", value));
                        command.ExecuteNonQuery();
                    }

                    Commit(transaction);
                }
            }
        }

        /// <summary>
        /// Unlike the other overloads, the id comes before the value here, so positional callers
        /// must keep this order.
        /// </summary>
        public static void UpdateValue(this SQLiteConnection connection, string tableName, string fieldName, string entryId, DateTime? value)
        {
            if (value.HasValue == false) return;
            string dateValueString = GetDateTimeString(value.Value);
            lock (s_SyncLock)
            {
                connection.EnsureConnected();

                string commandText = "UPDATE " + tableName + " SET " + fieldName + "=@value WHERE id=@id";
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(commandText, connection, transaction))
                    {
                        command.Parameters.Add(new SQLiteParameter("@id", entryId));
                        command.Parameters.Add(new SQLiteParameter("@value", dateValueString));
                        command.ExecuteNonQuery();
                    }

                    Commit(transaction);
                }
            }
        }

        /// <summary>
        /// The "s" sortable pattern, yyyy-MM-ddTHH:mm:ss, does not depend on culture and drops
        /// fractions of a second and any time-zone kind, so a time of 13:45:30.789 is stored ending
        /// in T13:45:30.
        /// </summary>
        public static string GetDateTimeString(DateTime value)
        {
            return value.ToString("s");
        }

        /// <summary>
        /// Deletes the row in a transaction, commits, then runs VACUUM while still holding the
        /// lock, so the file is compacted before any other write starts. An id with no row deletes
        /// nothing and still vacuums.
        /// </summary>
        public static void DeleteEntry(this SQLiteConnection connection, string tableName, int entryId)
        {
            lock (s_SyncLock)
            {
                connection.EnsureConnected();

                string commandText = "DELETE FROM " + tableName + " WHERE id=@id;";
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(commandText, connection, transaction))
                    {
                        command.Parameters.Add(new SQLiteParameter("@id", entryId));
                        command.ExecuteNonQuery();
                    }
                    Commit(transaction);
                }
                // VACUUM cannot run inside an open transaction, so it must follow the using block
                // that ends the committed one; its failures are only logged.
                Vacuum(connection);
            }
        }

        public static void DeleteEntry(this SQLiteConnection connection, string tableName, string entryId)
        {
            lock (s_SyncLock)
            {
                connection.EnsureConnected();

                string commandText = "DELETE FROM " + tableName + " WHERE id=@id;";
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(commandText, connection, transaction))
                    {
                        command.Parameters.Add(new SQLiteParameter("@id", entryId));
                        command.ExecuteNonQuery();
                    }
                    Commit(transaction);
                }
                Vacuum(connection);
            }
        }

        /// <summary>
        /// Tries the commit up to three times, 300 ms apart; a success leaves the loop at break.
        /// After the third failure it logs, rolls back and rethrows the original exception, unless
        /// Rollback itself throws, in which case that exception propagates instead.
        /// </summary>
        public static void Commit(SQLiteTransaction transaction)
        {
            int tryCount = 1;
            int maxTryCount = 3;
            while (tryCount <= maxTryCount)
            {
                try
                {
                    transaction.Commit();
                }
                catch (Exception exception)
                {
                    if (tryCount >= maxTryCount)
                    {
                        ErrorHandler.LogException(exception);
                        ErrorHandler.LogErrorMessage("Transaction rollback started.");
                        transaction.Rollback();
                        throw;
                    }
                    Thread.Sleep(300);
                    tryCount += 1;
                    continue;
                }                
                break;
            }
        }

        /// <summary>
        /// Does not call EnsureConnected, so the connection must already be open. Only
        /// SQLiteException is caught and logged; other exceptions reach the caller.
        /// </summary>
        public static void Vacuum(this SQLiteConnection connection)
        {
            using (SQLiteCommand command = new SQLiteCommand("VACUUM;", connection))
            {
                try
                {
                    command.ExecuteNonQuery();
                }
                catch (SQLiteException e)
                {
                    ErrorHandler.LogErrorMessage("Cannot perform VACCUM command.");
                    ErrorHandler.LogException(e);
                }
            }
        }
    }
}
