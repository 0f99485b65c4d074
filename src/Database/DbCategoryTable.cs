/*
 * Wraps the pwcategory table of an open SQLite safe. It creates category rows, hands out
 * DbCategoryTableEntry objects bound to the same password, connection, Safe and this table, and
 * deletes categories that no password row references. Entries are built from either an encrypted
 * title or a row id, and each loads the other from the database when needed. Inserting, retitling
 * and pruning categories raise PASSWORD_CATEGORY_UPDATED on the Safe.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Text;
using SafeLib.Data;
using SafeLib.Helpers;
using Log.Exceptions;

namespace SafeLib.Database
{
    public class DbCategoryTable
    {
        private readonly Password _safePassword;
        private readonly SQLiteConnection _connection;

        protected Safe Safe { get; private set; }

        /// <summary>
        /// Runs a fresh query on every read. The returned entries carry only their ids, so each
        /// title is read when first asked for.
        /// </summary>
        public IEnumerable<IPasswordCategory> Categories
        {
            get { return QueryCategories(); }
        }

        public DbCategoryTable(Password safePassword, SQLiteConnection connection, Safe safe)
        {
            if (safePassword == null) throw new ArgumentNullException("safePassword");
            if (connection == null) throw new ArgumentNullException("connection");
            if (safe == null) throw new ArgumentNullException("safe");
            _safePassword = safePassword;
            _connection = connection;
            Safe = safe;
        }

        /// <summary>
        /// Takes the title already encrypted. A row is inserted only when no row has that exact
        /// encrypted title, and the entry is returned either way, so two calls with the same value
        /// leave one row. A null categoryUuid lets Flush generate the id.
        /// </summary>
        public DbCategoryTableEntry AddCategory(string eCategory, string categoryUuid = null)
        {
            var dbCategoryTableEntry = new DbCategoryTableEntry(eCategory, _safePassword, _connection, Safe, this);
            if (!dbCategoryTableEntry.Exists)
            {
                dbCategoryTableEntry.Flush(categoryUuid);
            }
            return dbCategoryTableEntry;
        }

        public DbCategoryTableEntry GetEntry(string categoryId)
        {
            return new DbCategoryTableEntry(_safePassword, _connection, Safe, this, categoryId);
        }

        private IEnumerable<DbCategoryTableEntry> QueryCategories()
        {
            _connection.EnsureConnected();
            IList<DbCategoryTableEntry> result = new List<DbCategoryTableEntry>();
            const string cmdText = "SELECT id FROM pwcategory;";
            using (var cmd = new SQLiteCommand(cmdText, _connection))
            {
                using (var sqLiteDataReader = cmd.ExecuteReader())
                {
                    if (sqLiteDataReader == null) throw new ApmException("No data reader (==null)", ApmErrorType.DatabaseException);
                    if (sqLiteDataReader.HasRows)
                    {
                        while (sqLiteDataReader.Read())
                        {
                            var id = sqLiteDataReader.GetString(0);
                            var dbCatTableEntry = new DbCategoryTableEntry(_safePassword, _connection, Safe, this, id);
                            result.Add(dbCatTableEntry);
                        }
                    }
                }
            }

            return result;
        }

        public void CleanUnusedCategories()
        {
            _connection.EnsureConnected();

            using (var transaction = _connection.BeginTransaction())
            {
                // The IS NOT NULL filter matters: if the subquery returned a NULL, NOT IN would be
                // unknown for every id and nothing would be deleted.
                using (var queryCmd = new SQLiteCommand("DELETE FROM pwcategory WHERE id NOT IN (SELECT categoryid FROM pwdata WHERE categoryid IS NOT NULL);", _connection))
                {
                    queryCmd.ExecuteNonQuery();
                }

                SqLiteConnectionExtension.Commit(transaction);
            }

            // Runs only after the transaction has been committed and disposed.
            _connection.Vacuum();
            Safe.InvokeSafeDataUpdated(new SafeDataUpdatedEventArgs(SafeDataEventType.PASSWORD_CATEGORY_UPDATED, this.Safe));
        }
    }
}
