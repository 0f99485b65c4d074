using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AbSettingsKeeper;
using AbSecurePassword;
using Help;
using SafeLib.Helpers.Import;
using Log;
using SafeLib.Database;
using MessageBoxResult = System.Windows.MessageBoxResult;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;

namespace SafeLib.Data
{
	/// <summary>
	/// Keeps the list of safes found in the default safe folder plus safes imported from elsewhere,
	/// and handles their files. Safe files that cannot be deleted because they are still in use get
	/// a sibling ".delete" marker and are removed on a later reload.
	/// </summary>
	public class SafeManager
	{
		private const string DO_DELETE_POSTFIX = ".delete";

		#region static
		/// <summary>
		/// Built with a null path so no reload runs here. The folder and settings keeper must be
		/// set before the list holds anything.
		/// </summary>
		private static readonly SafeManager s_Instance = new SafeManager(null);
		#endregion

		#region events and event methods

		public event EventHandler<SafeInformationUpdatedEventArgs> SafesReloaded;

		private void InvokeSafeInformationUpdated(SafeInformationUpdatedEventArgs e)
		{
			if (SafesReloaded != null)
			{
				SafesReloaded(this, e);
			}
		}
		#endregion

		#region properties

		public static SafeManager Instance
		{
			get { return s_Instance; }
		}

		public int SafesCount
		{
			get { return _safes.Count; }
		}
		#endregion

		#region members

		private string _defaultSafePath;
		private SettingsKeeper _sk;
		private readonly List<Safe> _safes = new List<Safe>();
		private ImportedSafesManager _importedSafesManager;

		#endregion

		#region constructor
		/// <summary>
		/// a path which specifies the standard path for opening/safeing new/existing safe(s), i.e C:\users\username\safes\
		/// after submitting path is a file located, i.e C:\users\username\safes\return_list.aps
		/// also a list of safes located in given path will be build
		/// </summary>
		/// <param name="defaultSafePath"></param>
		private SafeManager(string defaultSafePath)
		{
			_defaultSafePath = defaultSafePath;
			if (defaultSafePath != null)
			{
				ReloadAllSafes();
			}
		}
		#endregion

		#region public methods

		/// <summary>
		/// Every call rescans the folder and raises SafesReloaded.
		/// </summary>
		public void SetDefaultSafesPath(string defaultSafePath)
		{
			_defaultSafePath = defaultSafePath;
			ReloadAllSafes();
		}

		/// <summary>
		/// Creating the imported-safes manager here is what makes ReloadAllSafes include imported
		/// safes. Before this call, only safes from the folder are listed.
		/// </summary>
		public void SetSettingsKeeper(SettingsKeeper sk)
		{
			_sk = sk;
			_importedSafesManager = new ImportedSafesManager(_sk);
			ReloadAllSafes();
		}

		/// <summary>
		/// Keeps existing Safe objects for files that are still present, so no new object is made
		/// for them. Adds objects for new files and drops objects whose file is gone or marked for
		/// deletion.
		/// </summary>
		public void ReloadAllSafes()
		{
			// The returned list is extended in place with the imported safes.
			IList<Uri> safeFiles = PathHelper.GetAllSafeFileNames(_defaultSafePath);

			if (_importedSafesManager != null)
			{
				IList<Uri> importedSafes = _importedSafesManager.GetSafes();
				foreach (Uri importedSafe in importedSafes)
				{
					safeFiles.Add(importedSafe);
				}
			}

			// remove all empty safes, they have no safefile
			List<Safe> emptySafes = _safes.Where(safe => safe.SafeFile == null).ToList();
			foreach (Safe safe in emptySafes)
			{
				_safes.Remove(safe);
			}

			// collect the safe files of all loaded safes which are still present
			List<Uri> safeFilesOfLoadedSafes = _safes.Where(
				safe => safe.SafeFile != null && safeFiles.Contains(safe.SafeFile)).Select(safe => safe.SafeFile).ToList();

			// remove all safes which have to be deleted
			List<Safe> safesToDelete = _safes.Where(safe => !safeFiles.Contains(safe.SafeFile) || DoDeleteFileExists(safe.SafeFile)).ToList();

			// add all safes which have not been loaded
			foreach (Uri safeFile in safeFiles)
			{
				// A marked file is never loaded again, even if deleting it fails once more.
				if (!safeFilesOfLoadedSafes.Contains(safeFile) && !DoDeleteFileExists(safeFile))
				{
					_safes.Add(new Safe(safeFile));
				}
			}

			// delete safes at last, otherwise SafeFileChanged events are thrown
			foreach (Safe safe in safesToDelete)
			{
				_safes.Remove(safe);
			}

			InvokeSafeInformationUpdated(new SafeInformationUpdatedEventArgs());
		}

		// get all existing SafeItem objects
		public List<Safe> GetAllSafeItems()
		{
			return _safes;
		}

		// create a new Safe object
		public string CreateNewSafe(string safeName, int safeImageIndex, Password password, string cloudUserAccountName = null, string safeUuid = null, long syncId = 0)
		{
			if (password == null)
			{
				return null;
			}
			if (string.IsNullOrEmpty(safeName))
			{
				return null;
			}
			if (safeImageIndex < 0)
			{
				return null;
			}

			var safeFile = PathHelper.GetPathToFile(_defaultSafePath, safeName);

			var safe = new Safe(safeName, safeImageIndex, password, safeFile, cloudUserAccountName, safeUuid, syncId);

			// The new safe is closed before the reload, which creates a separate Safe object for
			// the same file.
			safe.Close();
			ReloadAllSafes();
			return safe.Id;
		}

		/// <summary>
		/// delete SafeItem object
		/// </summary>
		/// <param name="safe">SafeItem to be deleted</param>
		public void DeleteSafe(Safe safe)
		{
		    // Waits for a running sync for up to five tries one second apart, blocking the calling
		    // thread. If the safe is still syncing or has no file after that, nothing is deleted.
		    for (int i = 1; i <= 5; i++)
		    {
                // check if safe is syncing, if so retry after waiting
                if (null != safe.SafeFile && !safe.IsSyncing)
                {
                    // The path is read before Delete and Dispose, which may clear the Safe's
                    // state.
                    string path = safe.SafeFile.LocalPath;
                    safe.Delete();
                    safe.Close();
                    safe.Dispose();
                    TryDeleteSafeFile(path);
                    return;
                }
                // wait one second and retry
                Thread.Sleep(1000);
		    }
		}

		/// <summary>
		/// Try to delete safe file. The deleted safe still exists in memory. If it is deleted lateron, 
		/// the GC may not be able to delete the password file, because it is still used by an object in memory.
		/// </summary>
		/// <param name="path">path to the safe file</param>
		private void TryDeleteSafeFile(string path)
		{
			try
			{
				CloseAllSafesWithFilePath(path); // first close every safe, the garbage collector is not fast enough
				File.Delete(path); // then delete file
				File.Delete(path + DO_DELETE_POSTFIX); // as well as the do delete file, this may not be called in all cases, but this supports the below methods weak implementation
			}
			catch (Exception e)
			{
				if (Logger.ErrorHandler != null)
				{
					Logger.ErrorHandler.LogInfo(e);
				}

				// If deletion failed, usually because the file is still open, the marker makes the
				// next reload try again. The marker may itself throw out of this catch block.
				CreateDoDeleteFile(path);
			}
		}

		internal void CloseAllSafesWithFilePath(string path)
		{
			foreach (Safe s in _safes)
			{
				// Windows paths are case-insensitive, so comparing while ignoring case matches
				// every object that holds the same file.
				if (s.SafeFile != null && s.SafeFile.LocalPath.Equals(path, StringComparison.CurrentCultureIgnoreCase))
				{
					s.Close();
				}
			}
		}

		/// <summary>
		/// Create an empty file with the same name as safe file and the ".delete" postfix. This approuch has been taken, because the GC may wait a long time until it destroys every safe object.
		/// So this method is kind of a workaround. The safe file is deleted the next time the safes are reloaded.
		/// </summary>
		/// <param name="path">path to the safe file</param>
		private static void CreateDoDeleteFile(string path)
		{
			string doDeleteFilePath = path + DO_DELETE_POSTFIX;
			if (!File.Exists(doDeleteFilePath))
			{
				File.Create(doDeleteFilePath).Dispose();
			}
		}

		private bool DoDeleteFileExists(Uri safeFile)
		{
			string safeFilePath = safeFile.LocalPath;
			string doDeleteFilePath = safeFilePath + DO_DELETE_POSTFIX;
			// Marker found: retry deleting now. The safe counts as deleted whether or not this
			// attempt succeeds.
			if (File.Exists(doDeleteFilePath)) // try delete safefile at this point
			{
				TryDeleteSafeFile(safeFilePath);
				return true;
			}
			return false;
		}

		public void MoveSafeFiles(List<Safe> currentSafes, string newLocation)
		{
			foreach (Safe currentSafe in currentSafes)
			{
				MoveToNewLocation(currentSafe, newLocation);
			}
		}

		private void MoveToNewLocation(Safe currentSafe, string newLocation)
		{
			currentSafe.Close();
			FileInfo foundFile = new FileInfo(currentSafe.SafeFile.LocalPath);
			MoveToNewLocation(foundFile, newLocation);
		}

		/// <summary>
		/// Avoids overwriting a file of the same name at the target by trying name_2.aps,
		/// name_3.aps and so on. Example: "a.aps" becomes "a_2.aps". Assumes a four-character
		/// extension such as ".aps". After 9999 tries the last name is used even if it exists, and
		/// CopyTo then fails. Returns whether the move succeeded.
		/// </summary>
		private bool MoveToNewLocation(FileInfo sourceFile, string newLocation)
		{
			string sourceFileName = sourceFile.Name;
			var sourceFileNameWithoutExtension = sourceFileName.Substring(0, sourceFileName.Length - 4);
			var templateName = Path.Combine(newLocation, sourceFileName);
			int number = 2;
			while (File.Exists(templateName) && number <= 9999)
			{
				templateName = Path.Combine(newLocation, sourceFileNameWithoutExtension + "_" + (number++) + ".aps");
			}

			return MoveFile(sourceFile, new FileInfo(templateName));
		}

		/// <summary>
		/// Copies first and removes the source only after the copy matches, so a failed copy never
		/// loses the original. With copy set, the source is always kept.
		/// </summary>
		private bool MoveFile(FileInfo source, FileInfo destination, bool copy = false)
		{
			try
			{
				// CopyTo without overwrite throws if the destination exists, which makes this
				// return false.
				source.CopyTo(destination.FullName);
				CloseAllSafesWithFilePath(source.FullName);
				if (!copy && destination.Exists && PathHelper.FilesDoEqual(source, destination))
				{
					TryDeleteSafeFile(source.FullName);
				}
				return true;
			}
			catch (Exception e)
			{
				Logger.ErrorHandler?.LogException(e);
				return false;
			}
		}

		public void ImportPasswordSafe(ITranslator translator)
		{
			using (OpenFileDialog dlgBackup = new OpenFileDialog())
			{
				dlgBackup.Filter = "Passwort-Safes|*.aps"; // aps = abundant password safe
				dlgBackup.CheckPathExists = true;
				dlgBackup.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
				dlgBackup.Title = "Passwortspeicher-Datei importieren";
				dlgBackup.ShowDialog();
				if (File.Exists(dlgBackup.FileName))
				{
					FileOpened(dlgBackup.FileName, translator);
				}
			}
		}

		public void ImportKeePassPasswordSafe(IPasswordProviderWindow pww, ITranslator translator)
		{
			using (OpenFileDialog dlgBackup = new OpenFileDialog())
			{
				dlgBackup.Filter = "KeePass-XML-Backups|*.xml";
				dlgBackup.CheckPathExists = true;
				dlgBackup.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
				dlgBackup.Title = "Passwortspeicher-Datei importieren";
				dlgBackup.ShowDialog();
				if (File.Exists(dlgBackup.FileName))
				{
					ImportKeePassSafe(dlgBackup.FileName, pww, translator);
				}
			}
		}

		public void ImportKeePassPasswordSafe(Safe safe, ITranslator translator)
		{
			using (OpenFileDialog dlgBackup = new OpenFileDialog())
			{
				dlgBackup.Filter = "KeePass-XML-Backups|*.xml";
				dlgBackup.CheckPathExists = true;
				dlgBackup.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
				dlgBackup.Title = "Passwortspeicher-Datei importieren";
				dlgBackup.ShowDialog();
				if (File.Exists(dlgBackup.FileName))
				{
					ImportKeePassSafe(dlgBackup.FileName, safe, translator);
				}
			}
		}

		/// <summary>
		/// Any file not ending in ".aps" (the check is case-sensitive) is ignored, but the safes
		/// are still reloaded.
		/// </summary>
		private void FileOpened(string fileName, ITranslator translator)
		{
			if (fileName.EndsWith(".aps"))
			{
				ImportApsFile(fileName, translator);
			}
			ReloadAllSafes();
		}

		private static void ImportKeePassSafe(string fileName, IPasswordProviderWindow pww, ITranslator translator)
		{
			pww.ShowDialog();
			if (pww.IsPasswordOk && pww.Password != null)
			{
				var importHelper = new KeePassImportHelper(fileName);
			    importHelper.Import(fileName, pww.Password, translator);
			}
		}

		private static void ImportKeePassSafe(string fileName, Safe safe, ITranslator translator)
		{
            var importHelper = new KeePassImportHelper(safe);
            importHelper.Import(fileName, translator);
		}

		/// <summary>
		/// A file that is already in the default folder is refused, because it is listed anyway.
		/// Otherwise the user chooses between moving the file into the folder and registering it in
		/// place as an imported safe.
		/// </summary>
		private void ImportApsFile(string fileName, ITranslator translator)
		{
			var fileInfo = new FileInfo(fileName);
			if (fileInfo.Directory != null)
			{
				var directoryOfExternalSafe = new Uri(fileInfo.Directory.FullName);
				// Taken from a file in the default folder, so a trailing separator makes no difference.
				var defaultDirectory = new Uri(new FileInfo(Path.Combine(_defaultSafePath, fileInfo.Name)).Directory.FullName);

				if (directoryOfExternalSafe.Equals(defaultDirectory))
				{
					MessageBoxHelper.ShowCannotImportFromStandardSafeFileLocation(translator);
					return;
				}
				else
				{
					bool doMove = AskForImportedMovingFile(translator);
					if (doMove)
					{
						if (MoveToNewLocation(new FileInfo(fileName), _defaultSafePath))
						{
							MessageBoxHelper.ShowImprotingSuccessful(translator);
						}
						return;
					}
				}
                // import the file without moving it
                _importedSafesManager.Add(fileName);
                MessageBoxHelper.ShowImprotingSuccessful2(translator);
			}
		}

		public void ImportSafeBackup(string fileName)
		{
			MoveToNewLocation(new FileInfo(fileName), _defaultSafePath);
			ReloadAllSafes();
		}

		private static bool AskForImportedMovingFile(ITranslator translator)
		{
			MessageBoxResult result = MessageBoxHelper.ShowMoveImportedSafe(translator);
			return result == MessageBoxResult.Yes;
		}

		/// <summary>
		/// The safe is disposed first so its file is not held open during the copy, and the
		/// reload then lists a new, usable Safe for a file that stays.
		/// </summary>
		public bool ExportSafe(Safe safe, string destinationFile, bool copy)
		{
			string sourceFile = safe.SafeFile.LocalPath;
			safe.Dispose();
			var success = MoveFile(new FileInfo(sourceFile), new FileInfo(destinationFile), copy);
			ReloadAllSafes();
			return success;
		}

		public void ChangeIdOfSafe(string safePath)
		{
			if (!File.Exists(safePath))
			{
				throw new FileNotFoundException(safePath);
			}
			// Opens a separate Safe on the file to rewrite its id, and disposes it again. It does
			// not change the loaded list.
			Safe safe = new Safe(new Uri(safePath));
			safe.GenerateNewId();
			safe.Dispose();
		}

		public bool IsExistingSafeWithSameId(string safePath)
		{
			if (!File.Exists(safePath))
			{
				throw new FileNotFoundException(safePath);
			}
			Safe safe = new Safe(new Uri(safePath));
			string id = safe.Id;
			safe.Dispose();

			// Reloads before comparing so the check also covers files added since the last scan.
			ReloadAllSafes();
			return _safes.Any(existingSafe => existingSafe.Id == id);
		}

		public void DeleteSafeWithSameId(string safePath)
		{
			if (!File.Exists(safePath))
			{
				throw new FileNotFoundException(safePath);
			}
			Safe safe = new Safe(new Uri(safePath));
			string id = safe.Id;
			safe.Dispose();

			Safe oldSafe = _safes.Find(e => e.Id == id);
			if (oldSafe == null)
			{
				return;
			}
			DeleteSafe(oldSafe);
		}

	    public void RemoveAllCloudAccountAssociations(string cloudAccountName)
	    {
            var allSafeItems = GetAllSafeItems();
            foreach (Safe s in allSafeItems)
            {
                // CloudUserAccountName is only read for safes added to the cloud. Matching is an
                // exact, case-sensitive comparison.
                if (s.IsAddedToCloud)
                {
                    var name = s.CloudUserAccountName;
                    if (name.Equals(cloudAccountName))
                    {
                        s.RemoveCloudAssociation();
                    }
                }
            }
        }

		#endregion
	}

	public class SafeInformationUpdatedEventArgs : EventArgs
	{
		public SafeInformationUpdatedEventArgs()
		{
		}
	}
}
