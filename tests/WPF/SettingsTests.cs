/*
 * Checks that changes to shared drives are written to SettingsLoader.SettingsFile, and that
 * Mutex.Run releases the mutex even when its action throws.
 */
using System;
using System.IO;
using System.Threading;
using Docker.WPF;
using Docker.WPF.Tracking;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Docker.Tests.WPF
{
    [Collection("cloud")]
    public class SettingsTests
    {
        [Fact]
        public void SharedDrivesAreListedSetAndUnsharedInTheSavedSettings()
        {
            var drives = new SettingsBasedSharedDrives(new SettingsLoader(), new SegmentApi());

            drives.SetShared("C", true);
            drives.SetShared("D", true);
            // UnShare keeps the key and sets it to false, both in List and in the saved JSON.
            drives.UnShare(new[] { "C" });

            Assert.False(drives.List()["C"]);
            Assert.True(drives.List()["D"]);
            var saved = JObject.Parse(File.ReadAllText(SettingsLoader.SettingsFile))["SharedDrives"];
            Assert.False(saved["C"].Value<bool>());
        }

        [Fact]
        public void MutexRunReleasesTheMutexWhenTheActionThrows()
        {
            var mutex = new Mutex();

            Assert.Throws<InvalidOperationException>(() => mutex.Run(() => throw new InvalidOperationException()));

            var acquired = false;
            // A mutex belongs to the thread that owns it, so the check must run on another thread.
            // WaitOne(0) succeeds there only if Run released it.
            var other = new Thread(() => acquired = mutex.WaitOne(0));
            other.Start();
            other.Join();
            Assert.True(acquired);
        }
    }
}
