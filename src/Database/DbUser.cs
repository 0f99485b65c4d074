/*
 * Adds, reads and deletes rows of the user table in a safe file. Rows are written as given, and
 * GetEntry wraps a row in a DbUserEntry that carries the password used to decrypt the name.
 * Inserts are serialized across all instances by a static lock.
 */
using System.Data.Common;
using Help;
using SafeLib.Helpers;
using Log;
using Log.Exceptions;
using System.Data.SQLite;

namespace SafeLib.Database {
    internal class DbUser {
        private readonly SQLiteConnection _connection;
        private readonly Data.Password _databasePassword;
        /// <summary>
        /// Static, so inserts from any DbUser in the process wait for each other, even on different
        /// connections.
        /// </summary>
        private static readonly object s_SyncRoot = new object();

        #region Constructors

        public DbUser(SQLiteConnection connection, Data.Password databasePassword) {
            _connection = connection;
            _databasePassword = databasePassword;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Write-only from outside; read only by GetEntry.
        /// </summary>
        public Data.Password DecryptionPassword { private get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// The name and email are stored as given. A provided userEntryUuid is used as the id;
        /// otherwise one is generated. The id written is returned.
        /// </summary>
        public string AddNewUser(string eUserName, string eEmail = null, string userEntryUuid = null) {

            // Held across the connect, the insert and the commit.
            lock( s_SyncRoot ) {
                _connection.EnsureConnected();

                string id = null;
                using(var transaction = _connection.BeginTransaction()) {
                    using(var cmd = new SQLiteCommand( "INSERT INTO user (id, name, email) VALUES (@id, @name, @email);", _connection)) {
                        // Example: passing userEntryUuid keeps that id, while passing null
                        // generates a base32 id instead; the value returned is always the one
                        // inserted.
                        string uniqueId =  userEntryUuid ?? UniqueIdGenerator.Instance.GetBase32UniqueId();

                        cmd.Parameters.Add( new SQLiteParameter( "@id", uniqueId ) );
                        cmd.Parameters.Add( new SQLiteParameter( "@name", eUserName) );
                        cmd.Parameters.Add( new SQLiteParameter( "@email", eEmail) );
                        cmd.ExecuteNonQuery();
                        id = uniqueId;
                    }

                    SqLiteConnectionExtension.Commit( transaction );
                }

                return id;
            }

        }

        /// <summary>
        /// Gets the user entry.
        /// </summary>
        /// <returns>The user entry.</returns>
        public DbUserEntry GetEntry(string userId) {
            _connection.EnsureConnected();

            using( var cmd = new SQLiteCommand("SELECT name, email FROM user WHERE id = @id;", _connection) ) {
                cmd.Parameters.Add( new SQLiteParameter( "@id", userId ) );

                using (var reader = cmd.ExecuteReader()) {
                    // Only the first row is used, since the method returns from inside the loop.
                    if(reader.HasRows) {
                        while(reader.Read()) {
                            string name = reader.GetString(0);
                            // A NULL email becomes null.
                            string email = reader.IsDBNull(1) ? null : reader.GetString(1);

                            // Entries get the decryption password, or until one is set the password
                            // passed to this constructor, for decrypting their name.
                            return new DbUserEntry(userId, new ApmSecureString(name, true), email, DecryptionPassword ?? _databasePassword, _connection, this);
                        }
                    }
                }
            }

            // Reached when the id matches no row, and reported as NO_DATA.
            throw new ApmException( "No user entry found.", ApmErrorType.NO_DATA );
        }

        public void Delete(DbUserEntry dbUserEntry) {
            // Removes the row by the entry's id; the entry object itself is left unchanged.
            _connection.DeleteEntry( "user", dbUserEntry.Id );
        }
        #endregion

    }
}
