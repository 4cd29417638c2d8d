/*
 * Moves a file given on the command line to a destination, but only if that destination lies under
 * one of two allowed subfolder names inside the machine-wide, local or roaming application-data
 * folders. After the move it grants read access to authenticated users. The exit code is 0 on
 * success, 1 for a wrong argument count or a disallowed destination, and 2 if any step throws.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;

namespace SaveLicense
{
    class Program
    {
        private const string oldcompanyDirectory = "Northwind Labs";
        private const string companyDirectory = "{08439167-4CA5-48E9-A810-A3A7C0B80B06}";
        static int Main(string[] args)
        {
            // Stays 1 when the argument count isn't two or the destination is outside every
            // allowed folder.
            int ret = 1;
            try
            {
                if (args.Length == 2)
                {
                    string tempPath = args[0];
                    string movePath = args[1];
                    if (ValidPath(movePath, companyDirectory) || ValidPath(movePath, oldcompanyDirectory))
                    {
                        if (File.Exists(movePath))
                        {
                            // File.Move throws if the destination already exists, so an existing
                            // file is removed first.
                            File.Delete(movePath);
                        }
                        File.Move(tempPath, movePath);
                        // If this throws, the file has already been moved, yet the exit code
                        // becomes 2.
                        setFileAccessSecurity(movePath);
                        ret = 0;
                    }
                }
            }
            catch (Exception)
            {
                ret = 2;
            }

            return ret;
        }

        private static bool ValidPath(string movePath, string companyPath)
        {
            string programData = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), companyPath);
            string localData = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), companyPath);
            string appData = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), companyPath);
            // Resolving ".." segments first means a path like "root\..\other" fails the prefix
            // test.
            string fullMovePath = System.IO.Path.GetFullPath(movePath);
            return IsInsideFolder(fullMovePath, programData) || IsInsideFolder(fullMovePath, appData) || IsInsideFolder(fullMovePath, localData);
        }

        private static bool IsInsideFolder(string fullPath, string folder)
        {
            // The separator is trimmed and then re-added, so "...\Foo" matches "...\Foo\x" but not
            // "...\FooBar\x".
            string root = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static void setFileAccessSecurity(string location)
        {
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            FileSecurity fileSecurity = File.GetAccessControl(location);
            // Adds an allow rule next to the rules the file already has.
            fileSecurity.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.Read, AccessControlType.Allow));
            File.SetAccessControl(location, fileSecurity);
        }
    }
}
