/*
 * Reads and writes the user's settings as indented JSON in the roaming application data, stamped
 * with this assembly's path and last write time. Each change reloads the file, applies the
 * caller's edit and saves, all under one static lock, so edits within this process don't overwrite
 * each other. A missing file reads as defaults.
 */
using System;
using System.IO;
using Docker.Core;
using Docker.WPF.Tracking;
using Newtonsoft.Json;

namespace Docker.WPF
{
    /// <summary>
    /// Keeps the settings as JSON in the user's application data, with the executable that last
    /// saved them.
    /// </summary>
    public class SettingsLoader : ISettingsLoader
    {
        /// <summary>
        /// The stamp lives only in this subclass, so Get hands out plain Settings while SavedBy
        /// still round-trips through the file.
        /// </summary>
        private class StoredSettings : Settings
        {
            public string SavedBy { get; set; }
        }

        private static readonly object Lock = new object();

        public static string SettingsFile =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Docker", "settings.json");

        private static string Executable
        {
            get
            {
                var location = typeof(SettingsLoader).Assembly.Location;
                // Example: a rebuilt assembly at the same path has a new round-trip write time, so
                // the stamp no longer matches.
                return $"{location} {File.GetLastWriteTimeUtc(location):o}";
            }
        }

        public Settings Get()
        {
            return Load();
        }

        public string GetAsJson()
        {
            return JsonConvert.SerializeObject(Get(), Formatting.Indented);
        }

        public void SaveChanges(Action<Settings> changes, IAnalytics analytics)
        {
            lock (Lock)
            {
                // Loading inside the lock applies the edit to the file's latest content.
                var settings = Load();
                changes(settings);
                Save(settings);
            }
            // Tracking runs after the lock is released, and a null analytics skips it.
            analytics?.Track(AnalyticEvents.ActionSettingsChanged);
        }

        /// <summary>
        /// Back to the defaults; with keepCurrentEngineInfo, the engine in use stays.
        /// </summary>
        public void Delete(bool keepCurrentEngineInfo = false)
        {
            lock (Lock)
            {
                // The engine choice is read before the file is deleted, because it can't be
                // recovered afterwards.
                var useWindowsContainers = Load().UseWindowsContainers;
                File.Delete(SettingsFile);
                if (keepCurrentEngineInfo)
                {
                    Save(new StoredSettings { UseWindowsContainers = useWindowsContainers });
                }
            }
        }

        public bool IsFirstLaunchOrHasExecutableChanged()
        {
            // A file without SavedBy, or one saved by another build, counts as changed.
            return !File.Exists(SettingsFile) || Load().SavedBy != Executable;
        }

        private static StoredSettings Load()
        {
            return File.Exists(SettingsFile)
                ? JsonConvert.DeserializeObject<StoredSettings>(File.ReadAllText(SettingsFile))
                : new StoredSettings();
        }

        private static void Save(StoredSettings settings)
        {
            // Every save, Delete's included, marks the file as written by this executable.
            settings.SavedBy = Executable;
            // Creates the Docker folder on first save. CreateDirectory does nothing if the folder
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
    }
}
