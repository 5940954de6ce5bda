/*
 * Adds and removes the Windows file association for the version-pack extension under
 * HKEY_CLASSES_ROOT. Registration builds the description, content type, icon path and open command
 * from the executable path. It then writes the extension key with its DefaultIcon and
 * Shell\Open\command subkeys, and tells the shell that associations changed. Unregistration
 * deletes the extension's whole key tree and sends the same notice. Both paths catch any
 * exception, log it and return false. A no-op implementation reports success without touching the
 * registry.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Docker.Core;
using Microsoft.Win32;

namespace Docker.Backend.VersionPacks
{

    public interface IFileTypeRegistrar
    {
        /// <summary>
        /// Registers a custom file extension and icon
        /// </summary>
        /// <param name="executablePath">Executable to launch on open file</param>
        /// <returns>Success</returns>
        bool RegisterVersionPackFileFormat(String executablePath);

        /// <summary>
        /// Unregisters a custom file extension and icon
        /// </summary>
        /// <returns>Success</returns>
        bool UnregisterVersionPackFileFormat();
    }

    public class NopFileTypeRegistrar : IFileTypeRegistrar
    {
        /// <summary>
        /// Registers a custom file extension and icon
        /// </summary>
        /// <param name="executablePath">Executable to launch on open file</param>
        /// <returns>Success</returns>
        public bool RegisterVersionPackFileFormat(String executablePath)
        {
            // Returns the same result as a successful real registration, so callers need no
            // special case.
            return true;
        }

        /// <summary>
        /// Unregisters a custom file extension and icon
        /// </summary>
        /// <returns>Success</returns>
        public bool UnregisterVersionPackFileFormat()
        {
            return true;
        }
    }

    public class FileTypeRegistrar: IFileTypeRegistrar
    {
        /// <summary>
        /// Register and unregister share this so both target the same key.
        /// </summary>
        private const String _versionPackExtension = ".ddvp";

        private readonly Logger _logger;

        public FileTypeRegistrar()
        {
            _logger = new Logger(GetType());
        }

        /// <summary>
        /// Both paths call this with event 0x08000000 (SHCNE_ASSOCCHANGED) and no items, so the
        /// shell refreshes icons and handlers.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1,
            nint dwItem2);

        /// <summary>
        /// Registers a custom file extension and icon
        /// </summary>
        /// <param name="executablePath">Executable to launch on open file</param>
        /// <returns>Success</returns>
        public bool RegisterVersionPackFileFormat(String executablePath)
        {
            var fileType = new FileTypeAssociation
            {
                Extension = _versionPackExtension,
                FormatDescription = "Docker Desktop version pack",
                ContentType = "application/x-docker-ddvp",
                DefaultIcon = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(executablePath), "resources", "ddvp.ico"),
                OpenCommand = $"\"{executablePath}\" \"-InstallVersionPack=%1\"",

            };
            return RegisterFileTypeAssociation(fileType);
        }

        /// <summary>
        /// Unregisters a custom file extension and icon
        /// </summary>
        /// <returns>Success</returns>
        public bool UnregisterVersionPackFileFormat()
        {
            return UnregisterFileTypeAssociation(_versionPackExtension);
        }

        private bool UnregisterFileTypeAssociation(String extension)
        {
            try
            {
                // Throws if the key is absent, so unregistering twice logs an error and returns
                // false.
                Registry.ClassesRoot.DeleteSubKeyTree(extension);
                SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error unregistering file association for ext {extension}: {ex.Message}");
                return false;
            }
        }

        private bool RegisterFileTypeAssociation(FileTypeAssociation association)
        {
            _logger.Info($"Registering file association for extension {association.Extension}");
            try
            {
                // add Extension
                using (RegistryKey registryKey = Registry.ClassesRoot.CreateSubKey(association.Extension))
                {
                    // A null name writes the key's default value, which holds the description.
                    registryKey.SetValue(null, association.FormatDescription);
                    registryKey.SetValue("Content Type", association.ContentType);
                }

                // add DefaultIcon
                using (RegistryKey registryKey =
                    Registry.ClassesRoot.CreateSubKey(
                        association.Extension + "\\" + "DefaultIcon"))
                {
                    registryKey.SetValue(null, association.DefaultIcon);
                }

                // add Command that opens the app
                using (RegistryKey registryKey =
                    Registry.ClassesRoot.CreateSubKey(
                        association.Extension + "\\" + "Shell\\Open\\command"))
                {
                    // The default value of the command key is the command line the shell runs when
                    // a file is opened.
                    registryKey.SetValue(null, association.OpenCommand);
                }

                // The notice is sent only after all three keys are written. An exception partway
                // through leaves the earlier keys in place and sends no notice.
                SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error registering file association for ext {association.Extension}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A plain holder that carries the association values from the public method to the
        /// registry writer.
        /// </summary>
        private class FileTypeAssociation
        {
            public String Extension;
            public String FormatDescription;
            public String ContentType;
            public String DefaultIcon;
            public String OpenCommand;
        }
    }
}
