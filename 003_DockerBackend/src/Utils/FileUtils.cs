/*
 * Moves the files and subfolders directly inside a source folder into a destination folder,
 * creating the destination if needed. Each entry is handled on its own: failures are logged as
 * warnings and the loop carries on with the next entry.
 */
using System;
using System.IO;
using Docker.Core;

namespace Docker.Backend.Utils
{
  public static class FileUtils
  {
    // Handle expected errors and log
    private static Logger _logger = new Logger(typeof(FileUtils));

    /// <summary>
    /// With replace true, an existing destination entry is deleted first, and the source entry is
    /// skipped if that delete fails. With replace false, a name that already exists at the
    /// destination stays in the source; for example, a.txt in both folders is left where it is.
    /// </summary>
    public static void MoveAll(string sourceFolder, string destFolder, bool replace = true)
    {
      if (!Directory.Exists(destFolder))
      {
        Directory.CreateDirectory(destFolder);
      }

      // Move all files
      foreach (var file in Directory.EnumerateFiles(sourceFolder))
      {
        var dest = Path.Combine(destFolder, Path.GetFileName(file));
        if (replace && File.Exists(dest))
        {
          try
          {
            File.Delete(dest);
          }
          catch (Exception e)
          {
            _logger.Warning("Error deleting file " + dest + ": " + e.Message);
            continue;
          }
        }

        // This check also covers replace being false, so an existing destination is never
        // overwritten by the move.
        if (!File.Exists(dest))
        {
          try
          {
            File.Move(file, dest);
          }
          catch (Exception e)
          {
            _logger.Warning("Error moving file " + file + " to " + dest + ": " + e.Message);
          }
        }
      }

      // Move all folders recursively
      foreach (var folder in Directory.EnumerateDirectories(sourceFolder))
      {
        var dest = Path.Combine(destFolder, Path.GetFileName(folder));
        if (replace && Directory.Exists(dest))
        {
          try
          {
            // Without the recursive flag, Directory.Delete removes only an empty folder; otherwise
            // it throws, and the source folder is skipped after the warning.
            Directory.Delete(dest);
          }
          catch (Exception e)
          {
            _logger.Warning("Error deleting folder " + dest + ": " + e.Message);
            continue;
          }
        }

        if (!Directory.Exists(dest))
        {
          try
          {
            // Each subfolder is moved as a whole with its contents in one Directory.Move call.
            Directory.Move(folder, dest);
          }
          catch (Exception e)
          {
            _logger.Warning("Error moving folder " + folder + " to " + dest + ": " + e.Message);
          }
        }
      }
    }
  }
}
