/*
 * Console entry point that tries to enable the restore and backup privileges, gathers the user
 * profiles, deletes the settings key from each one and prints one message per outcome. A failed
 * privilege call is only reported, so the run continues and later hive loads may fail.
 */
using System;

namespace OBVOTIX
{
    internal sealed class Program
    {
        [STAThread]
        public static void Main()
        {
            Console.WriteLine("Setting privileges...");
            if (!RegistryCleanup.SetPrivilegeEnabled(NativeMethods.SE_RESTORE_NAME, true))
                Console.WriteLine($"Failed to enable {NativeMethods.SE_RESTORE_NAME}.");

            if (!RegistryCleanup.SetPrivilegeEnabled(NativeMethods.SE_BACKUP_NAME, true))
                Console.WriteLine($"Failed to enable {NativeMethods.SE_BACKUP_NAME}.");

            Console.WriteLine("Loading user profiles...");
            var Profiles = RegistryCleanup.GetUserProfiles();

            var results = RegistryCleanup.DeleteKeyForProfiles(Profiles);
            foreach (var Message in results)
                Console.WriteLine(Message);
            // Waits for Enter only when run interactively, so scripted or redirected runs exit at
            // once.
            if(!Console.IsInputRedirected)
                Console.ReadLine();
        }
    }
}
