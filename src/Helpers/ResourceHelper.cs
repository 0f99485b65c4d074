using System.Reflection;
using System.IO;

namespace SafeLib.Helpers
{
    /// <summary>
    /// Reads embedded resources that are stored in this assembly.
    /// </summary>
    static class ResourceHelper
    {
        internal static string ReadResource(string reference)
        {
            var assem = Assembly.GetExecutingAssembly();
            // Returns null if no resource has this name, and the StreamReader then throws
            // ArgumentNullException.
            Stream resStream = assem.GetManifestResourceStream(reference);

            string result = "";

            using (TextReader tr = new StreamReader(resStream))
            {
                result = tr.ReadToEnd();

                // close the stream
                tr.Close();
            }

            return result;
        }
    }
}
