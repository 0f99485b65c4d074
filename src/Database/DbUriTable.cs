/*
 * Handles the uri table of a safe file. It adds encrypted addresses, hands out entry objects, and
 * removes addresses that no password row refers to. Each entry object gets this table's connection
 * and password.
 */
using System.Data.SQLite;
using Help;
using Log;
using Log.Exceptions;
using SafeLib.Data;
using SafeLib.Helpers;

namespace SafeLib.Database {
    internal class DbUriTable {
        private readonly Password _databasePassword;
        private readonly SQLiteConnection _connection;

        #region Constructors

        public DbUriTable(Password safePassword, SQLiteConnection connection) {
            _databasePassword = safePassword;
            _connection = connection;
        }

        #endregion

        #region Public Methods

        public DbUriTableEntry AddUri(ApmSecureString eUri, string uriEntryUuid = null ) {
            var retVal = new DbUriTableEntry( eAddress: eUri, connection: _connection, safePassword: _databasePassword );

            // An address that is already stored is reused without a write, so a duplicate add
            // returns the existing entry and uriEntryUuid goes unused.
            if( !retVal.Exists ) {
                retVal.Flush( uriEntryUuid );
            }

            return retVal;
        }

        /// <summary>
        /// Gets the URI entry with the passed identifier, if needed.
        /// </summary>
        /// <param name="uriId">The URI identifier.</param>
        /// <returns>Entry</returns>
        public DbUriTableEntry GetEntry(string uriId) {
            return new DbUriTableEntry(safePassword: _databasePassword, connection: _connection, id: uriId);
        }

        /// <summary>
        /// Deletes all URIs, which are not referenced in <code>pwdata</code>.
        /// </summary>
        public void CleanUnusedUris() {
            _connection.EnsureConnected();

            using (var transaction = _connection.BeginTransaction()) {
                using (var cmd = new SQLiteCommand("DELETE FROM uri WHERE id NOT IN (SELECT uriid FROM pwdata);", _connection))
                    cmd.ExecuteNonQuery();
                SqLiteConnectionExtension.Commit( transaction );
            }

            // Runs after the transaction is committed; SQLite does not allow VACUUM inside a
            // transaction.
            _connection.Vacuum();
        }
        #endregion
    }
}
