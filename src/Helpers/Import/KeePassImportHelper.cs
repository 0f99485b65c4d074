/*
 * Reads a KeePass XML export and writes its entries into a safe. Each entry element becomes a
 * KeePassPwEntry. The entries then go either into a new safe created through SafeManager.Instance
 * with the given password, or into the already open safe passed to the constructor. Parsing runs
 * first and fully, and nothing is written unless at least one entry parsed. An entry that fails to
 * parse is logged and skipped, and a flag passed by ref lets the caller tell the user afterwards
 * that the import was partial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Help;
using Log;
using SafeLib.Data;

namespace SafeLib.Helpers.Import
{
    class KeePassImportHelper
    {
        private string _file;
        private Safe _safe;

        public KeePassImportHelper(string fileName)
        {
            _file = fileName;
        }

        public KeePassImportHelper(Safe safe)
        {
            _safe = safe;
        }

        /// <summary>
        /// Imported selected KeePass backup file to a newly created safe
        /// </summary>
        /// <param name="fileName">Filename of the KeePass backup</param>
        /// <param name="password">Password for the new safe</param>
        /// <param name="translator">Needed to translate messages</param>
        public void Import(string fileName, Password password, ITranslator translator)
        {
            // Set to true by LoadKeePassBackupFile as soon as any single entry fails to parse.
            bool errorOccured = false;
            List<IPasswordInformation> importList = LoadKeePassBackupFile(fileName, ref errorOccured);
            // If every entry failed, the list is empty and the user sees the "file empty" message
            // rather than the partial-import one; no safe is created.
            if (importList.Count > 0)
            {
                CreateSafeAndImportData(importList, password);
                if (errorOccured)
                {
                    MessageBoxHelper.ShowNotAllEntriesImported(translator);
                }
            }
            else
            {
                MessageBoxHelper.ShowKeePassFileEmpty(translator);
            }
        }

        /// <summary>
        /// Imported selected KeePass backup file to the given safe
        /// </summary>
        /// <param name="fileName">Filename of the KeePass backup</param>
        public void Import(string fileName, ITranslator translator)
        {
            // The target safe must be open, have its database loaded and have a password.
            // Otherwise the method returns without reading the file and without any message.
            if (_safe != null && _safe.IsOpen && !_safe.IsDatabaseNull() && _safe.IsPasswordSet)
            {
                bool errorOccured = false;
                List<IPasswordInformation> importList = LoadKeePassBackupFile(fileName, ref errorOccured);
                if (importList.Count > 0)
                {
                    ImportDataToSafe(importList, _safe);
                    if (errorOccured)
                    {
                        MessageBoxHelper.ShowNotAllEntriesImported(translator);
                    }
                }
                else
                {
                    MessageBoxHelper.ShowKeePassFileEmpty(translator);
                }
            }
        }

        /// <summary>
        /// Loads a backup file from KeePass and returns its content as IPasswordInformation list 
        /// </summary>
        /// <param name="fileName">Filename of the KeePass backup</param>
        /// <param name="errorOccuredWithImportElement">This is true as soon a errors occurs during parsing the individual xml elements</param>
        private static List<IPasswordInformation> LoadKeePassBackupFile(string fileName, ref bool errorOccuredWithImportElement)
        {
            List<IPasswordInformation> returnList = new List<IPasswordInformation>();

            // DTDs are ignored and there is no resolver, so no external DTD or entity is fetched;
            // whitespace-only text nodes are dropped.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreWhitespace = true
            };
            XDocument doc;
            // The whole document is loaded into memory. A missing file or malformed XML throws out
            // of this method, since only per-entry errors are caught.
            using (XmlReader reader = XmlReader.Create(fileName, settings))
            {
                doc = XDocument.Load(reader);
            }

            // .xml format from the SafeManager and KeePass Version below 2.0
            foreach (XElement pwlist in doc.Elements("pwlist"))
            {
                // Both known layouts are tried. Elements() on the document matches only the root
                // element, so at most one of the two loops finds anything for a given file.
                foreach (XElement pwentry in pwlist.Elements("pwentry"))
                {
                    try
                    {
                        // The constructor throws XmlException if any required child is missing;
                        // only that entry is skipped.
                        var info = new KeePassPwEntry(pwentry);
                        returnList.Add(info);
                    }
                    catch (Exception e)
                    {
                        errorOccuredWithImportElement = true;
                        Logger.ErrorHandler.LogErrorMessage("Cannot parse 'pwentry' of KeePass xml file");
                        Logger.ErrorHandler.LogException(e);
                    }
                }
            }
            // .xml format from KeePass version 2.0
            foreach (XElement pwfile in doc.Elements("KeePassFile"))
            {
                // Each Root element is passed to ParseGroups, which walks its Group tree.
                foreach (XElement group in pwfile.Elements("Root"))
                {
                    ParseGroups(group, returnList, ref errorOccuredWithImportElement);
                }
            }

            return returnList;
        }

        /// <summary>
        /// Recursive depth-first walk. Each entry gets the Name of its direct parent group, not a
        /// path. Example: Root &gt; Group "A" &gt; Group "B" &gt; Entry gives category "B".
        /// </summary>
        private static void ParseGroups(XElement baseNode, List<IPasswordInformation> returnList, ref bool errorOccuredWithImportElement)
        {
            foreach (XElement group in baseNode.Elements("Group"))
            {
                // This call is outside the try. A group without a Name child therefore throws
                // XmlException and aborts the whole load, not just that group.
                String categoryName = KeePassPwEntry.ParseStringProperty("Name", group);

                foreach (XElement pwentry in group.Elements("Entry"))
                {
                    try
                    {
                        var info = new KeePassPwEntry(pwentry, categoryName);
                        returnList.Add(info);
                    }
                    catch (Exception e)
                    {
                        errorOccuredWithImportElement = true;
                        Logger.ErrorHandler.LogErrorMessage("Cannot parse 'pwentry' of KeePass xml file");
                        Logger.ErrorHandler.LogException(e);
                    }
                }
                ParseGroups(group, returnList, ref errorOccuredWithImportElement);
            }
        }

        private static void CreateSafeAndImportData(IEnumerable<IPasswordInformation> importList, Password password)
        {
            string safeName = "KeePassSafe " + DateTime.Now.ToString("dd.MM.yyyy");
            // CreateNewSafe closes the new safe and reloads the list, so the safe is found again
            // by its returned id in the reloaded list.
            string id = SafeManager.Instance.CreateNewSafe(safeName, 0, password);
            Safe safe = SafeManager.Instance.GetAllSafeItems().Find(e => e.Id == id);

            if (safe == null)
            {
                throw new NullReferenceException("Safe is null after creating it.");
            }
            // If the password does not open the safe, IsPasswordSet stays false and the import
            // throws before anything is added.
            safe.DecryptionPassword = password; // we need to check if password is ok
            if (!safe.IsPasswordSet)
            {
                throw new Exception("Safe password is not set.");
            }

            ImportDataToSafe(importList, safe);
        }

        /// <summary>
        /// Entries are added in file order, and this method does no duplicate check against what
        /// the safe already holds.
        /// </summary>
        private static void ImportDataToSafe(IEnumerable<IPasswordInformation> importList, Safe safe)
        {
            foreach (IPasswordInformation pwInfo in importList)
            {
                string title = pwInfo.Title;
                ApmSecureString name = pwInfo.Name;
                ApmSecureString userName = pwInfo.UserName;
                Password pw = pwInfo.Password;
                string comment = pwInfo.Comment;
                string categoryName = pwInfo.CategoryName;
                safe.AddPassword(title, name, userName, pw, comment, categoryName);
            }
        }
    }
}
