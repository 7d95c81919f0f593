/*
 * Runs the speedup, largeFiles and gameMode jobs through the bridge against real processes and
 * files. Each test checks that a plan from scan is applied item by item. An item whose target
 * changed or vanished after the scan must fail while the others go on, and destructive steps must
 * wait for confirmation. The game mode test checks that another job started while game mode is on
 * gets no reply until game mode stops.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace BelmeFen.Tests
{
    /// <summary>
    /// Runs the speedup, largeFiles and gameMode jobs on real processes and files rather than on a
    /// written-out state file.
    /// </summary>
    public class PerformanceJobTests
    {
        [Fact]
        public void SpeedupEndsASelectedProcessOnlyWithConfirmation()
        {
            // Two long sleeps give the scan two processes with known pids. One of them is later
            // killed so that its planned item points at a process that is gone.
            using (var sleeper = Process.Start("sleep", "300"))
            using (var exited = Process.Start("sleep", "300"))
            {
                // maxItems is set high so the scan is not cut short before it reaches the two
                // sleep processes.
                var scan = Bridge.Run("speedup", "scan", new Dictionary<string, object> { { "maxItems", 1000 } });
                var items = Bridge.Items(scan);
                var item = items.Single(x => (int)x["pid"] == sleeper.Id);
                var gone = items.Single(x => (int)x["pid"] == exited.Id);
                var options = new Dictionary<string, object> { { "planId", scan["planId"] }, { "items", new[] { item["id"], gone["id"] } } };
                // Without confirmed the whole apply is refused and the selected process keeps
                // running.
                Assert.False((bool)Bridge.Run("speedup", "apply", options)["ok"]);
                Assert.False(sleeper.HasExited);

                exited.Kill();
                exited.WaitForExit();
                options["confirmed"] = true;
                var apply = Bridge.Run("speedup", "apply", options);
                // Results come back in selection order: the live process is ended, and the one
                // killed after the scan reports failure.
                Assert.Equal(new[] { true, false }, Bridge.Items(apply).Select(x => (bool)x["ok"]));
                Assert.True(sleeper.WaitForExit(5000));
            }
        }

        [Fact]
        public void LargeFilesListsOnlyLargeFilesAndRecyclesUnchangedOnes()
        {
            string home = Bridge.TempFolder(), folder = Bridge.TempFolder();
            System.Environment.SetEnvironmentVariable("BELMEFEN_STUB_HOME", home);
            string large = Path.Combine(folder, "large.bin"), other = Path.Combine(folder, "other.bin");
            // Sizes of 2 MiB and 3 MiB are both over the 1 MB minimum given to the scan, while the
            // 1000-byte file stays under it.
            File.WriteAllBytes(large, new byte[2 * 1048576]);
            File.WriteAllBytes(other, new byte[3 * 1048576]);
            File.WriteAllBytes(Path.Combine(folder, "small.bin"), new byte[1000]);
            var scan = Bridge.Run("largeFiles", "scan", new Dictionary<string, object> { { "roots", new[] { folder } }, { "minSizeMb", 1 } });
            // The expected order puts the 3 MiB file before the 2 MiB one, so the scan lists
            // larger files first.
            Assert.Equal(new[] { other, large }, Bridge.Items(scan).Select(x => x["path"]));

            // Changing other.bin after the scan makes its planned item fail at apply. large.bin,
            // left unchanged, is moved into RecycleBin under the BELMEFEN_STUB_HOME folder.
            File.AppendAllText(other, "changed");
            var apply = Bridge.Run("largeFiles", "apply", new Dictionary<string, object> { { "planId", scan["planId"] }, { "items", Bridge.Items(scan).Select(x => x["id"]).ToArray() } });
            Assert.Equal(new[] { false, true }, Bridge.Items(apply).Select(x => (bool)x["ok"]));
            Assert.False(File.Exists(large));
            Assert.True(File.Exists(Path.Combine(home, "RecycleBin", "large.bin")));
            // A root that does not exist fails the whole scan.
            Assert.False((bool)Bridge.Run("largeFiles", "scan", new Dictionary<string, object> { { "roots", new[] { Path.Combine(folder, "missing") } } })["ok"]);
        }

        [Fact]
        public void GameModeHoldsOtherJobsUntilStopped()
        {
            Assert.True((bool)Bridge.Run("gameMode", "start")["ok"]);
            Bridge job;
            try
            {
                // The job is started without waiting, so it is already queued while game mode is
                // on.
                job = Bridge.Start("devicePrivacy", "list");
                var status = Bridge.Run("gameMode", "status");
                Assert.True((bool)VaultJson.Object(status["data"])["enabled"]);
                Dictionary<string, object> early;
                // No reply may arrive within 1.5 seconds while game mode is on.
                Assert.False(job.Replies.TryTake(out early, 1500));
            }
            finally { Bridge.Run("gameMode", "stop"); }
            // Once game mode stops, the held job must finish within 10 seconds.
            Assert.True((bool)job.Result(10000)["ok"]);
        }
    }
}
