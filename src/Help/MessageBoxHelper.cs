/*
 * Shows the import jobs' messages in WinForms message boxes. Each public method passes one message
 * key to Show, which translates that key for the text and "ImportTitle" for the caption. Only
 * ShowMoveImportedSafe offers Yes and No and returns the answer; the others show OK and discard
 * the result.
 */
using System.Windows;
using System.Windows.Forms;
using MessageBox = System.Windows.Forms.MessageBox;

namespace Help
{
    /// <summary>
    /// The messages of the import jobs, shown with WinForms' MessageBox. The texts come from the
    /// caller's translator by key; DialogResult's values equal MessageBoxResult's.
    /// </summary>
    public static class MessageBoxHelper
    {
        private static MessageBoxResult Show(ITranslator translator, string key, MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            // The message key is translated before the title, so a translator that throws reports
            // the message key rather than "ImportTitle".
            return (MessageBoxResult)MessageBox.Show(translator.Translate(key), translator.Translate("ImportTitle"), buttons);
        }

        public static void ShowCannotImportFromStandardSafeFileLocation(ITranslator translator)
        {
            Show(translator, "CannotImportFromStandardSafeFileLocation");
        }

        public static void ShowImprotingSuccessful(ITranslator translator)
        {
            Show(translator, "ImportingSuccessful");
        }

        public static void ShowImprotingSuccessful2(ITranslator translator)
        {
            Show(translator, "ImportingSuccessful2");
        }

        public static MessageBoxResult ShowMoveImportedSafe(ITranslator translator)
        {
            return Show(translator, "MoveImportedSafe", MessageBoxButtons.YesNo);
        }

        public static void ShowNotAllEntriesImported(ITranslator translator)
        {
            Show(translator, "NotAllEntriesImported");
        }

        public static void ShowKeePassFileEmpty(ITranslator translator)
        {
            Show(translator, "KeePassFileEmpty");
        }
    }
}
