/*
 * Moves the pki subfolder from a Docker folder under the machine-wide application data directory
 * to the folder given by Paths.CommonApplicationData when Migrate is called. Errors from the move
 * are caught and logged as warnings, so a failed move does not make Migrate throw.
 */
using System;
using System.IO;
using Docker.Core;

namespace Docker.Backend.Migration
{
    public class AppMigrator : IAppMigrator
    {
        public static string OldCommonApplicationData
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Docker"); }
        }

        private Logger _logger;

        public AppMigrator()
        {
            _logger = new Logger(GetType());
        }

        public void Migrate()
        {
            MigrateApplicationData();
        }

        private void MigrateApplicationData()
        {
            string[] dirsToMove = { "pki" };

            foreach (string subdir in dirsToMove)
            {
                var oldDir = Path.Combine(OldCommonApplicationData, subdir);
                var newDir = Path.Combine(Paths.CommonApplicationData, subdir);

                // Skipping when the target already exists leaves data in the new place untouched,
                // and a second call does nothing once the move has worked.
                if (Directory.Exists(oldDir) && !Directory.Exists(newDir))
                {
                    try
                    {
                        Directory.Move(oldDir, newDir);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning("Could not migrate folder " + subdir + ": " + ex.Message);
                    }
                }
            }
        }
    }
}
