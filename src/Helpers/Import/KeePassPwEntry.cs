/*
 * Holds the fields of one KeePass entry parsed from XML, either from the older pwlist/pwentry
 * layout or from the KeePassFile Group/Entry layout, for KeePassImportHelper to copy into a safe.
 * Only Id, Title, Name, UserName, Password, Comment, CategoryName and SyncStatus return values.
 * The remaining interface members throw NotSupportedException, so the object should only be read
 * for those fields.
 */
using System;
using System.Xml.Linq;
using Help;
using SafeLib.Database;
using SafeLib.Data;

namespace SafeLib.Helpers.Import
{
    class KeePassPwEntry : IPasswordInformation, IDeletableItem
    {
        #region object creation
        public KeePassPwEntry(XElement pwentry)
        {
            ParseXml(pwentry);
        }
        public KeePassPwEntry(XElement pwentry, String categoryName)
        {
            ParseXml(pwentry, categoryName);
        }
        #endregion

        #region object parsing
        /// <summary>
        /// Older layout: all seven children are required, and a missing one makes
        /// ParseStringProperty throw XmlException. The url text is stored as Name.
        /// </summary>
        private void ParseXml(XElement pwentry)
        {
            Id = ParseStringProperty("uuid", pwentry);
            Title = ParseStringProperty("title", pwentry);
            Name = new ApmSecureString(ParseStringProperty("url", pwentry),false);
            Comment = ParseStringProperty("notes", pwentry);
            Password = new Password(ParseStringProperty("password", pwentry));
            UserName = new ApmSecureString(ParseStringProperty("username", pwentry),false);
            CategoryName = ParseStringProperty("group", pwentry);
        }

        /// <summary>
        /// Newer layout: only the UUID child is required. Missing String fields become empty
        /// strings, and the category comes from the enclosing group.
        /// </summary>
        private void ParseXml(XElement pwentry, String categoryName)
        {
            Id = ParseStringProperty("UUID", pwentry);
            Title = ParseStringTagProperty("Title", pwentry);
            Name = new ApmSecureString(ParseStringTagProperty("URL", pwentry),false);
            Comment = ParseStringTagProperty("Notes", pwentry);
            Password = new Password(ParseStringTagProperty("Password", pwentry));
            UserName = new ApmSecureString(ParseStringTagProperty("UserName", pwentry), false);
            CategoryName = categoryName;
        }

        /// <summary>
        /// Scans the entry's String children for one whose Key text equals key, case-sensitively.
        /// The first match wins. Example: a String child with Key "Title" and Value "Mail" returns
        /// "Mail" for key "Title". A String child lacking Key, or the matching one lacking Value,
        /// throws XmlException.
        /// </summary>
        private static String ParseStringTagProperty(string key, XElement pwentry)
        {
            foreach(XElement node in pwentry.Elements("String"))
            {
                String nodeName = ParseStringProperty("Key", node);
                
                if(nodeName.Equals(key))
                { 
                    // found needed String node
                    String value = ParseStringProperty("Value", node);
                    return value;
                }
            }
            // An absent field yields an empty string rather than an error.
            return "";
        }
        /// <summary>
        /// Internal so that ParseGroups can read a group's Name. It returns the element's Value,
        /// the concatenated text of all its descendants, which is empty for an empty element.
        /// </summary>
        internal static String ParseStringProperty(string nodeName, XElement pwentry)
        {
            XElement node = pwentry.Element(nodeName);
            if (node == null)
            {
                throw new System.Xml.XmlException("Node '" + nodeName + "' not found.");
            }
            return node.Value;
        }
        #endregion

        #region properties
        public string Title { get; set; }
        public ApmSecureString Name { get; set; }
        public string Comment { get; set; }
        public Password Password { get; set; }
        public ApmSecureString UserName { get; set; }
        public String CategoryName { get; set; }
        #endregion

        #region IPasswordInformation Members
       

        /// <summary>
        /// Throws, because this entry is not yet stored in any safe.
        /// </summary>
        public Safe Safe
        {
            get { throw new NotSupportedException(); }
        }

        public string Id
        {
            get;
            private set;
        }

        public long SyncId
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Reports NEW on every read, as a new instance each time.
        /// </summary>
        public SyncStatus SyncStatus
        {
            get { return new SyncStatus(SyncStatusEnum.NEW); }
        }

        #endregion

        #region IPasswordInformation Members


        public IUserItem User
        {
            get { throw new NotSupportedException(); }
        }

        public IUriItem Uri
        {
            get { throw new NotSupportedException(); }
        }

        public ICategoryItem Category
        {
            get { throw new NotSupportedException(); }
        }

        #endregion

        #region IPasswordHandler Members


        public string EncryptedPassword
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public string EncryptedTitle
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public string EncryptedComment
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public string EncryptedUserName
        {
            get { throw new NotSupportedException(); }
        }

        public string EncryptedCategoryName
        {
            get { throw new NotSupportedException(); }
        }

        #endregion

        #region IPasswordInformation Members


        public void Merge(IPasswordInformation otherPassword)
        {
            throw new NotSupportedException();
        }

        public void SetStatusToSync()
        {
            throw new NotSupportedException();
        }

        public void SetStatusToNew()
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IDeletableItem Members

        /// <summary>
        /// Does nothing, since the entry exists only in memory.
        /// </summary>
        public void Delete()
        {
            // nothing to delete
        }

        public event EventHandler ObjectUpdated;

        public event EventHandler ObjectDeleted;

        #endregion
    }
}
