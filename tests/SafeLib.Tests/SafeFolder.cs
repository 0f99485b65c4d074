/*
 * Base class of the safe tests. Each test object makes a fresh temp folder and points the shared
 * SafeManager.Instance at it. Dispose closes every listed safe, clears the path and deletes the
 * folder with its content. Open sets the password before IsOpen, and CountRows reads a table
 * straight from the safe's SQLite file.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using SafeLib.Data;

namespace SafeLib.Tests
{
    /// <summary>
    /// A fresh safes folder for each test, set on SafeManager.Instance, and a look into a safe's rows.
    /// </summary>
    public abstract class SafeFolder : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "safelib-" + Guid.NewGuid().ToString("N"));
        protected static SafeManager Manager => SafeManager.Instance;

        protected SafeFolder()
        {
            Directory.CreateDirectory(Folder);
            Manager.SetDefaultSafesPath(Folder);
        }

        public virtual void Dispose()
        {
            Manager.GetAllSafeItems().ForEach(s => s.Close());
            Manager.SetDefaultSafesPath(null);
            Directory.Delete(Folder, true);
        }

        protected Safe CreateSafe(string name, string password = "master-1", string account = null, string serverUuid = null, long syncId = 0)
        {
            // The id returned by CreateNewSafe is looked up in the manager's list; Single throws
            // if no item, or more than one, matches.
            var id = Manager.CreateNewSafe(name, 0, new Password(password), account, serverUuid, syncId);
            return Manager.GetAllSafeItems().Single(s => s.Id == id);
        }

        protected static Safe Open(Safe safe, string password = "master-1")
        {
            safe.DecryptionPassword = new Password(password);
            safe.IsOpen = true;
            return safe;
        }

        /// <summary>
        /// The table name is pasted into the SQL text, so it has to be a plain table name; COUNT(*)
        /// comes back as a long.
        /// </summary>
        protected static long CountRows(Safe safe, string table)
        {
            using (var connection = new SQLiteConnection("Data Source=" + safe.SafeFile.LocalPath))
            {
                connection.Open();
                using (var command = new SQLiteCommand("SELECT COUNT(*) FROM " + table, connection))
                    return (long)command.ExecuteScalar();
            }
        }
    }
}
