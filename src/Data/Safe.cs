/*
 * Represents one password safe stored in a SQLite database file. Most properties pass straight
 * through to that database, and many return defaults when no database is held. Changes raise
 * SafeDataUpdated on the WPF UI thread and set the dirty flag. A safe is either created or loaded
 * through its constructors, opened and closed through IsOpen and Close, and finally released by
 * Dispose, which drops the database reference. Cloud sync state is kept on the safe and its
 * passwords. When an open safe is new to sync, its passwords are reset to new as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Apm;
using Help;
using SafeLib.Database;

namespace SafeLib.Data
{
    public class Safe : ViewModelBase, IDisposable
    {
        public event EventHandler<SafeDataUpdatedEventArgs> SafeDataUpdated;
        internal void InvokeSafeDataUpdated(SafeDataUpdatedEventArgs e)
        {
            // A cloud status change marks the safe dirty only while a database is held.
            if (e.EventType == SafeDataEventType.CLOUD_STATUS_UPDATED && !IsDatabaseNull())
                IsDirty = true;
            // Copies the delegate first, so a handler that unsubscribes concurrently cannot make
            // the null check stale.
            var handler = SafeDataUpdated;
            if (handler != null)
            {
                // Handlers run synchronously on the UI dispatcher. Without a current WPF
                // application, no handler is called at all.
                if (System.Windows.Application.Current != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke((System.Threading.ThreadStart) (() =>
                        {
                            handler(this, e);
                        }));
                }
            }
        }
        
        private SqliteDatabase _database;
        private bool _isOpen;
        

        #region Metadata
        public string Name
        {
            get { return _database == null ? null : _database.SafeName; }
            set { _database.SafeName = value; }
        }

        public int ImageIndex
        {
            get { return _database == null ? 0 : _database.ImageIndex; }
            set
            {
                // With no database the new index is dropped and no event is raised.
                if (_database == null)
                    return;
                _database.ImageIndex = value; 
                InvokeSafeDataUpdated(new SafeDataUpdatedEventArgs(SafeDataEventType.IMAGE_INDEX_UPDATED, this));
            }
        }

        public System.Uri SafeFile { get { return _database == null ? null : _database.SafeFile; } }

        public string PasswordHash
        {
            get
            {
                return _database.PasswordHash;
            }
        }

        public Password DecryptionPassword
        {
            set { _database.DecryptionPassword = value;}
        }
        #endregion
        #region Password Info
        public IEnumerable<IPasswordInformation> Passwords
        {
            get
            {
                return _database.Passwords;
            }
        }

        public IEnumerable<IPasswordCategory> PasswordCategories
        {
            get
            {
                return _database.PasswordCategories;
            }
        }
        #endregion

        #region Cloud Information

        public bool IsAddedToCloud
        {
            get { return _database == null ? false : _database.SafeIsAddedToCloud; }
            private set { if (_database != null) _database.SafeIsAddedToCloud = value; }
        }

        public string CloudUserAccountName
        {
            get { return _database == null ? null : _database.CloudUserAccountName; }
            set
            {
                if (_database == null)
                    return;
                _database.CloudUserAccountName = value; 
            }
        }

        public SyncStatus SyncStatus
        {
            get { return _database.SyncStatus; }
            set { _database.SyncStatus = value; }
        }

        public string Id
        {
            get { return _database.Id; }
        }

        public long SyncId
        {
            get { return _database.SyncId; }
        }

        #endregion Cloud Information

        public bool IsOpen
        {
            get
            {
                return _isOpen;
            }
            set
            {
                _isOpen = value;
                // Only opening a safe whose own status is NEW resets its passwords. Closing skips
                // the SyncStatus check because of the short-circuit.
                if (_isOpen && SyncStatus.Status == SyncStatusEnum.NEW)
                    SetPasswordsSyncStatusToNewIfNeeded();
                InvokePropertyChanged("IsOpen");
            }
        }

        private void SetPasswordsSyncStatusToNewIfNeeded()
        {
            var passwords = Passwords;
            foreach (var password in passwords)
            {
                // Passwords that are already NEW are left untouched.
                if (password.SyncStatus.Status != SyncStatusEnum.NEW)
                    password.SetStatusToNew(); 
            }
        }

        public bool IsPasswordSet
        {
            get { return _database == null ? false : _database.IsPasswordSet; }      
        }

        public bool IsSyncing { get; set; }

        /// <summary>
        /// Returns true if a safe file is found.
        /// </summary>
        public bool IsSafeFileAvailable
        {
            get
            {
                // Needs a database, a file URI, and an existing file at its local path; any
                // missing piece gives false.
                if (_database == null)
                    return false;
                if (_database.SafeFile == null)
                    return false;

                var info = new FileInfo(_database.SafeFile.LocalPath);
                return info.Exists;
            }
        }

        /// <summary>
        /// Cached dirty flag as a boxed bool. Null means "not read yet", so the first get reads it
        /// from the database.
        /// </summary>
        private object _isDirty;
        public bool IsDirty
        {
            get { return (bool)(_isDirty ?? (_isDirty = _database.IsDirty)); }
            set
            {
                // Clears the cache before writing through, so the next get reads the database
                // value again.
                _isDirty = null;
                _database.IsDirty = value;
            }
        }

        public void Close()
        {
            // Disposes the database but keeps the reference, so IsDatabaseNull stays false.
            // Setting IsOpen to false raises PropertyChanged.
            if (_database == null)
                return;
            _database.Dispose();
            IsOpen = false;
        }

        public void Dispose()
        {
            // Locking, then nulling the field, means two concurrent calls dispose the database
            // only once. Null-guarded members then return their defaults.
            lock (this)
            {
                if (_database == null)
                    return;
                _database.Dispose();
                _database = null;
            }
        }

        /// <summary>
        /// Creates a new safe to work with.
        /// </summary>
        public Safe(string safeName, int safeImageIndex, Password password, System.Uri safeFile, string cloudUserAccountName, string safeUuid=null, long syncId=0)
        {
            // The new database is given a fixed general passphrase and this safe. The safe's
            // content is created with the user's password.
            var database = new SqliteDatabase(safeFile, GetGeneralPassphrase(), this);
            database.CreateDbSafe(password, safeName, safeImageIndex, cloudUserAccountName, safeUuid, syncId);
            // The field is assigned only after creation or loading succeeds.
            _database = database;
        }

        /// <summary>
        /// Loads an existing safe to work with.
        /// </summary>
        public Safe(System.Uri safeFile)
        {
            var database = new SqliteDatabase(safeFile, GetGeneralPassphrase(), this);
            database.LoadDbSafe();
            _database = database;
        }

        private Password GetGeneralPassphrase()
        {
            // Builds a Password linked to this safe from a fixed literal, so every safe gets the
            // same general passphrase.
            var password = new Password(this);
            var s = new SecureString();
            foreach (var c in "011010100100100101100101101011101010101010101010101010101010101010101")
                s.AppendChar(c);
            
            password.SetSecureText(s);
            return password;
        }

        public void AddPassword(string title, ApmSecureString name, ApmSecureString userName, Password password, string comment, string categoryName)
        {
            // A missing user name is stored as an empty secure string rather than null.
            if (userName == null)
                userName = new ApmSecureString("", true);
            _database.AddPassword(title, name, userName, password, comment, categoryName);
            // Listeners are notified before the dirty flag is set.
            InvokeSafeDataUpdated(new SafeDataUpdatedEventArgs(SafeDataEventType.PASSWORD_LIST_UPDATED, this));
            IsDirty = true;
        }

        /// <summary>
        /// Notifies other consumers that this safe has been deleted.
        /// </summary>
        public void Delete()
        {
            // Only raises SAFE_DELETED; this method itself neither closes nor removes anything.
            InvokeSafeDataUpdated(new SafeDataUpdatedEventArgs(SafeDataEventType.SAFE_DELETED, this));
        }

        public IEnumerable<string> GetPasswordEntriesWithDeleteSyncState()
        {
            return _database.GetPasswordEntriesWithDeleteSyncState();
        }

        public void SetPasswordSyncStatusToDeleted(string passwordUuid)
        {
            _database.SetPasswordSyncStatusToDeleted(passwordUuid);
        }

        public void AddPassword(IPasswordInformation newLocalPassword)
        {
            _database.AddPassword(newLocalPassword);
            InvokeSafeDataUpdated(new SafeDataUpdatedEventArgs(SafeDataEventType.PASSWORD_LIST_UPDATED, this));
            IsDirty = true; 
        }

        public bool IsDatabaseNull()
        {
            return _database == null;
        }

        public void GenerateNewId()
        {
            _database.GenerateNewId();
        }

        //Removes the cloud association of this safe and marks it as new.
        public void RemoveCloudAssociation()
        {
            // The IsAddedToCloud setter does nothing when no database is held.
            IsAddedToCloud = false;
            SyncStatus = new SyncStatus(SyncStatusEnum.NEW);
        }
    }

    /// <summary>
    /// Carries the kind of change and the safe it happened to, for SafeDataUpdated handlers.
    /// </summary>
    public class SafeDataUpdatedEventArgs : EventArgs
    {
        public SafeDataEventType EventType { get; private set; }
        public Safe Safe { get; private set; }

        public SafeDataUpdatedEventArgs(SafeDataEventType type, Safe safe)
        {
            EventType = type;
            Safe = safe;
        }
    }
}
