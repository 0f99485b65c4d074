/*
 * Runs the library end to end. It points the safes folder at the first argument, creates a safe
 * under a master password, opens it, stores two entries and prints them decrypted. It then prints
 * the hints PasswordChecker gives for a weak password. The safe gets its DecryptionPassword before
 * IsOpen is set, the same order the tests' Open helper uses.
 */
using System;
using System.Linq;
using Help;
using SafeLib.Data;
using SafeLib.SecurityCheck;

// Creates a safe in the folder given, keeps two entries in it and reads them back decrypted,
// then checks a weak password.
class Program
{
    static void Main(string[] args)
    {
        var manager = SafeManager.Instance;
        // args[0] has to be given; with no argument this line throws before any safe is created.
        manager.SetDefaultSafesPath(args[0]);
        var master = new Password("Correct-Horse-9");
        var id = manager.CreateNewSafe("Example", 0, master);

        var safe = manager.GetAllSafeItems().Single(s => s.Id == id);
        safe.DecryptionPassword = master;
        safe.IsOpen = true;
        safe.AddPassword("Mail", new ApmSecureString("mail.example.org"), new ApmSecureString("alice"), new Password("m4il-Secret"), "work mail", "Work");
        safe.AddPassword("Bank", new ApmSecureString("bank.example.org"), new ApmSecureString("alice.b"), new Password("b4nk-Secret"), "", null);

        Console.WriteLine("Safe '{0}' in {1}", safe.Name, safe.SafeFile.LocalPath);
        foreach (var entry in safe.Passwords)
            Console.WriteLine("  {0}: {1} / {2} / {3} [{4}]", entry.Title, entry.Name, entry.UserName, entry.Password.GetString(), entry.CategoryName ?? "no category");

        var weak = new Password("abc");
        foreach (var hint in new PasswordChecker().CheckPasswordSecurity(weak, weak, false))
            Console.WriteLine("Hint for 'abc': {0} ({1})", hint.HintType, hint.HintLevel);
        safe.Close();
    }
}
