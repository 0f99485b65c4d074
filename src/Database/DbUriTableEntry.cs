/*
 * Represents one row of the uri table whose address is stored encrypted, loading the encrypted
 * address and the row id lazily from the SQLite connection and caching them. An entry built from
 * an address has no id until Flush has inserted its row, since Id is found by looking up the
 * stored cipher text. An entry built from an id reads its address on first use. Address decrypts
 * through MasterPassword with the given Password on every read, while EncryptedAddress exposes the
 * stored cipher text unchanged.
 */
using Help;
using Log.Exceptions;
using Log.Logger;
using SafeLib.Data;
using SafeLib.Helpers;
using System;
using System.Data.SQLite;

namespace SafeLib.Database
{
    class DbUriTableEntry : IDeletableItem, IUriItem
    {
        private string _eAddress;
        private readonly Password _safePassword;
        private readonly SQLiteConnection _connection;
        private string _id;

        public event EventHandler ObjectDeleted;
        /// <summary>
        /// The handler is copied to a local first so an unsubscribe between the null check and the
        /// call can't leave it null.
        /// </summary>
        public void InvokeObjectDeleted(EventArgs e)
        {
            var handler = this.ObjectDeleted;
            handler?.Invoke(this, e);
        }

        public bool Exists
        {
            get
            {
                try
                {
                    return !string.IsNullOrEmpty(Id);
                }
                catch (ApmException e)
                {
                    // Only an ApmException of type SQL, which QueryId throws when no row matches,
                    // counts as missing; any other error propagates.
                    if (e.ErrorType == ApmErrorType.SQL)
                    {
                        return false;
                    }
                    throw;
                }
            }
        }

        internal string Id
        {
            get
            {
                // Only a non-empty id is cached, so an unflushed entry queries again on each
                // access and throws until its row exists.
                if (string.IsNullOrEmpty(_id))
                {
                    return _id = QueryId();
                }
                return _id;
            }
        }

        public string Uuid { get { return Id; } }

        public int DocumentType { get { return 0; } }

        public ApmSecureString Address
        {
            get
            {
                string eaddress = _eAddress ?? (_eAddress = QueryAddress());
                var e = new ApmSecureString(eaddress, true);
                // Decryption runs on every read, so each call returns a new ApmSecureString while
                // the cipher text itself is fetched only once.
                return MasterPassword.Decrypt(e, _safePassword);
            }
            set
            {
                // The value is encrypted before writing; the row is located through Id using the
                // previous cipher text, and whatever UpdateValue returns becomes the new cached
                // value.
                _eAddress = UpdateAddress(value);
            }
        }

        public IIconItem Icon
        {
            get { return null; }
            set { }
        }

        public string EncryptedAddress
        {
            get { return _eAddress ?? (_eAddress = QueryAddress()); }
        }

        #region (Password) Private Members

        public DbUriTableEntry(ApmSecureString eAddress, Password safePassword, SQLiteConnection connection)
        {
            // eAddress must not be null, since ToString is called on it here.
            _eAddress = eAddress.ToString();
            _connection = connection;
            _safePassword = safePassword;
        }

        public DbUriTableEntry(Password safePassword, SQLiteConnection connection, string id)
        {
            _id = id;
            _connection = connection;
            _safePassword = safePassword;
        }

        private string QueryAddress()
        {
            return _connection.QueryString("uri", "address", Id);
        }

        /// <summary>
        /// Assure cipher text is set first
        /// </summary>
        private string QueryId()
        {
            _connection.EnsureConnected();

            var sqlSelect = "SELECT id FROM uri WHERE address=@address;";
            using (var cmd = new SQLiteCommand(sqlSelect, _connection))
            {
                cmd.Parameters.Add(new SQLiteParameter("@address", _eAddress));
                // With duplicate addresses ExecuteScalar returns the id of the first row the query
                // yields.
                object result = cmd.ExecuteScalar();

                if (result == null)
                {
                    throw new ApmException($"Can't find id: '{sqlSelect}'", ApmErrorType.SQL);
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// Pass encrypt as false only for a value that already holds cipher text; it is then stored
        /// unchanged.
        /// </summary>
        internal string UpdateAddress(ApmSecureString value, bool encrypt = true)
        {
            string cypherText = encrypt ? MasterPassword.Encrypt(value, _safePassword) : value.ToString();
            return _connection.UpdateValue("uri", "address", cypherText, Id);
        }

        /// <summary>
        /// Inserts a new row with the current cipher text, type UNDEFINED and no icon, under
        /// uriEntryUuid or a generated id; the id is not kept in _id, so Id later finds the row
        /// again by its address.
        /// </summary>
        internal void Flush(string uriEntryUuid = null)
        {
            using (var transaction = _connection.BeginTransaction())
            {
                using (var cmd = new SQLiteCommand("INSERT INTO uri (id, type, address, iconid) VALUES (@id, @uritype, @address, @iconid);", _connection))
                {
                    string id = uriEntryUuid ?? UniqueIdGenerator.Instance.GetBase32UniqueId();
                    cmd.Parameters.Add(new SQLiteParameter("@id", id));
                    cmd.Parameters.Add(new SQLiteParameter("@uritype", UriType.UNDEFINED));
                    cmd.Parameters.Add(new SQLiteParameter("@address", _eAddress));
                    cmd.Parameters.Add(new SQLiteParameter("@iconid", null));
                    cmd.ExecuteNonQuery();
                }
                try
                {
                    // A failed commit is logged, rolled back and rethrown; an error from
                    // ExecuteNonQuery leaves before this try is reached.
                    SqLiteConnectionExtension.Commit(transaction);
                }
                catch (SQLiteException e)
                {
                    e.LogException();
                    ErrorHandler.LogErrorMessage("Error on 'INSERT INTO uri'. Rollback.");
                    transaction.Rollback();
                    throw;
                }
            }
        }
        #endregion

        #region IDeletableItem Members
        public void Delete()
        {
            // This is empty only when the stored id itself is empty; a missing row makes reading
            // Id throw ApmException instead.
            if (string.IsNullOrEmpty(Id))
            {
                return;
            }
            _connection.DeleteEntry("uri", Id);
        }
        #endregion
    }
}
