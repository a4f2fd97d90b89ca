/*
 * Creates a shared folder under the machine-wide application data directory if it is missing, then
 * grants the Everyone group full control over it, inherited by its files and subfolders. Main
 * waits for a key press, calls SetFullControl once and prints an overall result. SetFullControl
 * prints its own progress and turns any exception into a false return.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FolderPermissionsHelper
{
    class Program
    {
        static void Main(string[] args)
        {
            // Stays false unless a SetFullControl call reports failure, and picks the final
            // message.
            var errorsOccurred = false;

            Console.WriteLine("This tool will attempt to set the required permissions for Alnolix Gateway's shared data folder.\n");
            Console.WriteLine("Press any key to continue...");
            Console.ReadKey();
            Console.WriteLine("\n");

            //
            // Shared ProgramData root folder
            //

            var alnolixRootFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alnolix");

            // Passing true selects the world SID, so every user gets the grant, not only the
            // account running the tool.
            if (!SetFullControl(alnolixRootFolderPath, true))
                errorsOccurred = true;

            //
            // Finish
            //

            if (errorsOccurred)
                Console.WriteLine("Errors occurred while setting folder permissions. Some folders might need to be adjusted manually.");
            else
                Console.WriteLine("All permissions set successfully.");

            Console.WriteLine("Press any key to finish...");
            
            Console.ReadKey();
        }

        /// <summary>
        /// When everyone is false, the rule targets the SID of the user running the process
        /// instead.
        /// </summary>
        static bool SetFullControl(string path, bool everyone)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Console.WriteLine($"Creating folder:\n{path}");
                    Directory.CreateDirectory(path);
                }

                Console.WriteLine($"Setting permissions for folder:\n{path}");

                //
                // Create account
                //

                SecurityIdentifier account = WindowsIdentity.GetCurrent().User;

                if (everyone)
                {
                    account = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                }

                //
                // Set permissions
                //

                var directoryInfo = new DirectoryInfo(path);
                var security = directoryInfo.GetAccessControl();
                // Adds to the folder's existing rules rather than replacing them. The two inherit
                // flags extend the rule to files and subfolders, and PropagationFlags.None lets
                // those children pass it further down.
                security.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                // Nothing changes on disk until the modified descriptor is written back here.
                directoryInfo.SetAccessControl(security);

                Console.WriteLine("OK");

                return true;
            }
            catch (Exception e)
            {
                // Failures from creating the folder, reading the ACL or writing it all end here.
                Console.WriteLine($"ERROR: {e.GetType()}: {e.Message}");

                return false;
            }
            finally
            {
                // Runs on both the success and error paths, separating each folder's output.
                Console.WriteLine("\n");
            }
        }
    }
}
