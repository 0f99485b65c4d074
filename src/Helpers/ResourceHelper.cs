/*
 * Reads an embedded resource of the executing assembly, looked up by its manifest name, fully into
 * a string.
 */
using System.Reflection;
using System.IO;

namespace SafeLib.Helpers
{
    static class ResourceHelper
    {
        internal static string ReadResource(string reference)
        {
            Stream resStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(reference);

            using (TextReader tr = new StreamReader(resStream))
            {
                return tr.ReadToEnd();
            }
        }
    }
}
