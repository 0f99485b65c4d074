/*
 * One row of the user table. The name is kept encrypted in memory, loaded on first use, and
 * decrypted with the safe password on every Name read. Name writes encrypt before storing, while
 * EncrypedName reads and writes the stored encrypted text as it is. The email is fixed at
 * construction.
 */
using Help;
using SafeLib.Helpers;

namespace SafeLib.Database {
    internal class DbUserEntry : IUserItem {
        private readonly string _id;
        private ApmSecureString _eName;
        private readonly string _eEmail;
        private readonly Data.Password _safePassword;
        private readonly System.Data.SQLite.SQLiteConnection _connection;
        private readonly DbUser _dbUser;

        #region Constructor

        public DbUserEntry( string id, ApmSecureString eName, string eEmail, Data.Password safePassword, System.Data.SQLite.SQLiteConnection connection, DbUser dbUser ) {
            _id = id;
            _eName = eName;
            _eEmail = eEmail;
            _safePassword = safePassword;
            _connection = connection;
            _dbUser = dbUser;
        }

        #endregion

        #region Properties

        public string Id
        {
            get
            {
                return _id;
            }
        }
        public ApmSecureString Name {
            get {
                
                // The encrypted form is cached, so only the first read queries; decryption runs
                // again on each read.
                ApmSecureString encryptedName = _eName ?? ( _eName = QueryName() );
                return Data.MasterPassword.Decrypt( encryptedName, _safePassword );
            }
            set {
                // The cache is replaced with the encrypted value that UpdateValue returns, not
                // with the plain value assigned.
                _eName = UpdateName( value );
            }
        }

        private ApmSecureString UpdateName( ApmSecureString value, bool encrypt = true ) {

            // With encrypt false the value is taken as already encrypted and written unchanged.
            string encryptedValue = encrypt ? Data.MasterPassword.Encrypt( value, _safePassword ) : value.ToString();

            return new ApmSecureString( _connection.UpdateValue( "user", "name", encryptedValue, _id ), true );
        }

        private ApmSecureString QueryName() {
            return new ApmSecureString( _connection.QueryString( "user", "name", _id ), true );
        }
        public void Delete() {
            // Delegates to the owning DbUser, which deletes the row by this entry's id.
            _dbUser.Delete( this );
        }

        #endregion

        #region IUserItem Members

        public string EncrypedName {
            get {
                ApmSecureString encryptedName = _eName ?? ( _eName = QueryName() );
                return encryptedName.ToString();
            }

            set {
                _eName = UpdateName( value: new ApmSecureString( value, true ), encrypt: false );
            }
        }

        public string Uuid {
            get {
                return _id;
            }
        }

        public string Email {
            get {
                // Never read again from the database, so later changes to the row are not seen
                // here.
                return _eEmail;
            }
        }

        #endregion

    }
}
