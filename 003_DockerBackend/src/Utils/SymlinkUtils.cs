/*
 * Wraps the Kernel32 link calls used to place executables in a shared folder. The create methods
 * make the link's parent folder when it is missing and remove global write access from a folder
 * they create. They also honour an overwrite flag, clear any old target, and turn a failed native
 * call into a Win32Exception. UninstallHardLinks removes files from a link folder that appear to
 * link to files in the given source folders, judged by name and, optionally, by creation time and
 * size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Docker.Core;

namespace Docker.Backend.Utils
{
    public class SymlinkUtils
    {
        /// <summary>
        /// The native call takes the new link first and the existing file second. The public
        /// overload with a bool third argument wraps it.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, UInt32 dwFlags);

        /// <summary>
        /// Returns at once for a missing or empty folder. Otherwise each file ending in lower-case
        /// .exe is linked under the same name in hardLinksFolder, and a failure is logged without
        /// stopping the rest.
        /// </summary>
        public static void CreateHardLinksForExecutables(string executablesFolder, string hardLinksFolder, bool overwrite)
        {
            if (!Directory.Exists(executablesFolder) || Directory.GetFiles(executablesFolder).Length == 0)
            {
                return;
            }

            foreach (var file in Directory.GetFiles(executablesFolder))
            {
                if (file.EndsWith(".exe"))
                {
                    var filename = Path.GetFileName(file);
                    var linkFile = Path.Combine(hardLinksFolder, filename);
                    try
                    {
                        CreateHardLink(file, linkFile, overwrite);
                    }
                    catch (Exception ex)
                    {
                        var logger = new Logger("SymlinkUtils");
                        logger.Warning(string.Format("Error creating hard link for {0} from {1} to {2}: {3}",
                            filename,
                            file,
                            linkFile,
                            ex));
                    }
                }
            }
        }

        public static void CreateHardLink(string sourceFile, string targetFile, bool overwrite)
        {
            // Create the parent directories for the hardlink if they do not exist (e.g for executables folder in program data)
            string parentDir = Path.GetDirectoryName(targetFile);
            // Only a folder created here has global write removed; an existing parent keeps its
            // permissions.
            if (!Directory.Exists(parentDir))
            {
                Directory.CreateDirectory(parentDir);
                PermissionUtils.RemoveGlobalWrite(parentDir);
            }

            // Without overwrite, an existing target is left as it is and no link is made.
            if (!overwrite && File.Exists(targetFile))
            {
                return;
            }

            // Delete the target file if it exists. If overwrite is false, the CreateHardLink function does not do it.
            try
            {
                // Delete errors are ignored; if the target still exists, the native call fails and
                // this method throws.
                File.Delete(targetFile);
            }
            catch
            {
            }

            // targetFile becomes the new link to the existing sourceFile; no security attributes
            // are passed.
            bool result = CreateHardLink(
                targetFile,
                sourceFile,
                IntPtr.Zero);

            if (!result)
            {
                // The parameterless Win32Exception reads the last Win32 error, which SetLastError
                // on the import preserves.
                throw new Win32Exception();
            }
        }

        /// <summary>
        /// A missing link folder is skipped. Each file judged to be a link is deleted, and a failed
        /// delete is only logged.
        /// </summary>
        public static void UninstallHardLinks(string hardLinksFolder, List<string> fromSourceFolders,
            bool checkCreationDate, bool checkFileSize)
        {
            if (!Directory.Exists(hardLinksFolder))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(hardLinksFolder))
            {
                if (HardLinkMustBeDeleted(fromSourceFolders, file, checkCreationDate, checkFileSize))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception e)
                    {
                        var logger = new Logger("SymlinkUtils");
                        logger.Warning("Failed to delete hard link " + file + ". Error was: " + e.Message);
                    }
                }
            }
        }

        private static bool HardLinkMustBeDeleted(List<string> fromSourceFolders, string file, bool checkCreationDate, bool checkFileSize)
        {
            // A null source list marks every file in the link folder for deletion; an empty list
            // marks none.
            if (fromSourceFolders == null)
            {
                return true;
            }

            // Missing source folders are skipped, and one match among the files of any source
            // folder is enough.
            foreach (var fromSourceFolder in fromSourceFolders)
            {
                if (!Directory.Exists(fromSourceFolder))
                {
                    continue;
                }

                foreach (var sourceFile in Directory.GetFiles(fromSourceFolder))
                {
                    if (IsHardLinkTo(file, sourceFile, checkCreationDate, checkFileSize))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Names must match exactly and case-sensitively; with both checks off, any file with the
        /// same name counts as a link. Example: two files named docker.exe with equal size but
        /// different creation times match only when checkCreationDate is false.
        /// </summary>
        private static bool IsHardLinkTo(string file1, string file2, bool checkCreationDate, bool checkFileSize)
        {
            var info1 = new FileInfo(file1);
            var info2 = new FileInfo(file2);

            if (info1.Name != info2.Name)
            {
                return false;
            }

            // A hard link does not change file creation date
            if (checkCreationDate && info1.CreationTimeUtc != info2.CreationTimeUtc)
            {
                return false;
            }

            // A hard link does not change file size
            if (checkFileSize && info1.Length != info2.Length)
            {
                return false;
            }

            return true;
        }

        public static void CreateSymbolicLink(string sourceFile, string targetFile, bool overwrite)
        {
            // Create the parent directories for the symlink if they do not exist
            string parentDir = Path.GetDirectoryName(targetFile);
            if (!Directory.Exists(parentDir))
            {
                Directory.CreateDirectory(parentDir);
                PermissionUtils.RemoveGlobalWrite(parentDir);
            }

            if (!overwrite && File.Exists(targetFile))
            {
                return;
            }

            // Delete the target file if it exists. If overwrite is false, the CreateSymbolicLink function does not do it.
            try
            {
                File.Delete(targetFile);
            }
            catch
            {
            }

            // Flags of 0 create a file link, not a directory link. The same parent, overwrite and
            // delete steps as in CreateHardLink run first.
            bool result = CreateSymbolicLink(
                targetFile,
                sourceFile,
                0);

            if (!result)
            {
                throw new Win32Exception();
            }
        }
    }
}
