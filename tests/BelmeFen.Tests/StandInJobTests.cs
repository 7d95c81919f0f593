/*
 * Covers the jobs that reach system programs and settings: startup entries, package updates,
 * cleaning, uninstalling, disk health and scans, ad switches, browser launching, payment checks
 * and device privacy. Each test writes the state those programs read into the BELMEFEN_STUB_HOME
 * folder or the registry, runs scan then apply or another operation through the bridge, and checks
 * both the reply and the changed state. Most applies use the planId from a fresh scan, and many
 * are first tried without confirmed to show that they are refused. Helpers build option
 * dictionaries, find items by field, and wait for the browser launch log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace BelmeFen.Tests
{
    /// <summary>
    /// The jobs that reach Windows programs, run through the bridge against the stand-ins in
    /// stubs/, each on stand-in state the test writes.
    /// </summary>
    public class StandInJobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty folder, and
        /// the constructor points BELMEFEN_STUB_HOME at it.
        /// </summary>
        private readonly string home = Bridge.TempFolder();

        public StandInJobTests() { Environment.SetEnvironmentVariable("BELMEFEN_STUB_HOME", home); }

        private static Dictionary<string, object> Options(params object[] pairs)
        {
            var options = new Dictionary<string, object>();
            // Arguments are read as name, value pairs. An odd count throws
            // IndexOutOfRangeException on the last name.
            for (int index = 0; index < pairs.Length; index += 2) options[(string)pairs[index]] = pairs[index + 1];
            return options;
        }

        private static Dictionary<string, object> Find(Dictionary<string, object> result, string key, string value)
        {
            // An item without the key counts as "", and null comes back when nothing matches.
            return Bridge.Items(result).FirstOrDefault(item => VaultJson.String(item, key, "") == value);
        }

        private static string Id(Dictionary<string, object> item) { return (string)item["id"]; }

        [Fact]
        public void StartupDisablesAndRestoresRunValuesAndTasksButNotMicrosoftTasks()
        {
            // Two scheduled tasks: Mine at the root path and Sys under \Microsoft\Windows\. The
            // second one must be reported protected.
            File.WriteAllText(Path.Combine(home, "tasks.json"), "[{\"TaskName\":\"Mine\",\"TaskPath\":\"\\\\\",\"State\":\"Ready\",\"Execute\":\"a.exe\",\"Arguments\":\"\"},{\"TaskName\":\"Sys\",\"TaskPath\":\"\\\\Microsoft\\\\Windows\\\\\",\"State\":\"Ready\",\"Execute\":\"b.exe\",\"Arguments\":\"\"}]");
            // A random value name keeps this test's Run entries apart from any already present.
            string valueName = "BelmeFenTest" + Guid.NewGuid().ToString("N");
            using (var run = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run")) run.SetValue(valueName, "/usr/bin/true --tray");
            // A machine value of the same name under both HKLM views is two items, each with its own id.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                using (var run = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run")) run.SetValue(valueName, "/usr/bin/true --machine");
            try
            {
                var scan = Bridge.Run("startup", "scan");
                // Both HKLM views must give their own id, so two distinct ids are counted for this
                // name.
                Assert.Equal(2, Bridge.Items(scan).Where(item => VaultJson.String(item, "valueName", "") == valueName && (string)item["hive"] == "LocalMachine").Select(Id).Distinct().Count());
                var value = Find(scan, "valueName", valueName);
                var task = Find(scan, "path", "\\Mine");
                var system = Find(scan, "path", "\\Microsoft\\Windows\\Sys");
                Assert.True((bool)system["protected"]);
                var disable = Bridge.Run("startup", "disable", Options("planId", scan["planId"], "items", new[] { Id(value), Id(task), Id(system) }));
                // Per-item results in selection order: the Run value and the user task are
                // disabled, and the protected system task is refused.
                Assert.Equal(new[] { true, true, false }, Bridge.Items(disable).Select(item => (bool)item["ok"]));
                // Disabling keeps the Run value but rewrites its data with a BelmeFenDisabled:
                // prefix.
                using (var run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run")) Assert.StartsWith("BelmeFenDisabled:", (string)run.GetValue(valueName));
                Assert.Contains("\"Disabled\"", File.ReadAllText(Path.Combine(home, "tasks.json")));

                // Restoring takes a fresh scan, because the earlier plan describes the entries as
                // they were before disabling.
                scan = Bridge.Run("startup", "scan");
                var restore = Bridge.Run("startup", "apply", Options("planId", scan["planId"], "items", new[] { Id(Find(scan, "valueName", valueName)), Id(Find(scan, "path", "\\Mine")) }));
                Assert.True((bool)restore["ok"]);
                // The original command line comes back exactly, and the task no longer reads
                // Disabled.
                using (var run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run")) Assert.Equal("/usr/bin/true --tray", run.GetValue(valueName));
                Assert.DoesNotContain("\"Disabled\"", File.ReadAllText(Path.Combine(home, "tasks.json")));
            }
            finally
            {
                // Cleanup passes throwOnMissingValue as false, so it works even when setup failed
                // partway.
                using (var run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true)) run.DeleteValue(valueName, false);
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                    using (var run = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true)) run.DeleteValue(valueName, false);
            }
        }

        [Fact]
        public void UpdatesUpgradesOnlyWithConfirmation()
        {
            // Git's available version equals its installed one, so only the first package is
            // expected in the scan.
            File.WriteAllText(Path.Combine(home, "winget.json"), "[{\"Name\":\"Seven Zip\",\"Id\":\"7zip.7zip\",\"Version\":\"23.01\",\"Available\":\"24.08\",\"Source\":\"winget\"},{\"Name\":\"Git\",\"Id\":\"Git.Git\",\"Version\":\"2.47.0\",\"Available\":\"2.47.0\",\"Source\":\"winget\"}]");
            var scan = Bridge.Run("updates", "scan");
            var item = Bridge.Items(scan).Single();
            Assert.Equal("7zip.7zip", item["packageId"]);
            Assert.Equal("24.08", item["availableVersion"]);
            var options = Options("planId", scan["planId"], "items", new[] { Id(item) });
            // Without confirmation the upgrade is refused. With it, the upgrade goes through, and
            // the next scan lists nothing.
            Assert.False((bool)Bridge.Run("updates", "apply", options)["ok"]);
            options["confirmed"] = true;
            Assert.True((bool)Bridge.Run("updates", "apply", options)["ok"]);
            Assert.Empty(Bridge.Items(Bridge.Run("updates", "scan")));
        }

        [Fact]
        public void CleanRecyclesTempFilesAndCopiesAndEmptiesTheBinOnlyAsScanned()
        {
            string temp = Bridge.TempFolder(), pictures = Bridge.TempFolder(), bin = Path.Combine(home, "RecycleBin");
            // Pictures and videos point at the same folder, so the duplicate search sees both
            // photos there.
            Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", pictures);
            Environment.SetEnvironmentVariable("XDG_VIDEOS_DIR", pictures);
            string tempFile = Path.Combine(temp, "old.tmp"), keeper = Path.Combine(pictures, "a.jpg"), copy = Path.Combine(pictures, "b.jpg");
            File.WriteAllText(tempFile, "temporary");
            File.WriteAllText(keeper, "same photo");
            File.WriteAllText(copy, "same photo");
            // a.jpg and b.jpg have equal content. a.jpg is made a day older, and only the newer
            // b.jpg is expected as the copy.
            File.SetLastWriteTimeUtc(keeper, DateTime.UtcNow.AddDays(-1));
            Directory.CreateDirectory(bin);

            // includeRecycle is false so this first plan holds only temp files and copies, which
            // apply accepts without confirmed.
            var scan = Bridge.Run("clean", "scan", Options("copies", true, "includeRecycle", false));
            var duplicates = Bridge.Items(scan).Where(item => (string)item["kind"] == "photoVideoDuplicate").ToList();
            Assert.Equal(new[] { copy }, duplicates.Select(item => item["path"]));
            var selected = new[] { Id(Find(scan, "path", tempFile)), Id(duplicates[0]) };
            Assert.True((bool)Bridge.Run("clean", "apply", Options("planId", scan["planId"], "items", selected))["ok"]);
            Assert.True(File.Exists(keeper));
            Assert.False(File.Exists(tempFile) || File.Exists(copy));
            // Recycled files land in the RecycleBin folder under the same names.
            Assert.Equal(new[] { "b.jpg", "old.tmp" }, Directory.GetFiles(bin).Select(Path.GetFileName).OrderBy(x => x));

            scan = Bridge.Run("clean", "scan", Options("temp", false));
            var empty = Options("planId", scan["planId"], "items", new[] { "recycle-bin" });
            // Emptying the bin is refused without confirmation.
            Assert.False((bool)Bridge.Run("clean", "apply", empty)["ok"]);
            // A file added after the scan makes even the confirmed emptying fail, and all three
            // files stay in the bin.
            File.WriteAllText(Path.Combine(bin, "late.txt"), "added after the scan");
            empty["confirmed"] = true;
            Assert.False((bool)Bridge.Run("clean", "apply", empty)["ok"]);
            Assert.Equal(3, Directory.GetFiles(bin).Length);

            // A fresh scan sees late.txt and a recreated temp file. Applying both items confirmed
            // leaves the bin holding just old.tmp.
            File.WriteAllText(tempFile, "temporary again");
            scan = Bridge.Run("clean", "scan");
            var both = Options("planId", scan["planId"], "items", new[] { Id(Find(scan, "path", tempFile)), "recycle-bin" }, "confirmed", true);
            Assert.True((bool)Bridge.Run("clean", "apply", both)["ok"]);
            Assert.Equal(new[] { "old.tmp" }, Directory.GetFiles(bin).Select(Path.GetFileName));
        }

        [Fact]
        public void UnusedAppsRunsTheOfficialUninstallerOnlyWithConfirmation()
        {
            string name = "BelmeFenTest" + Guid.NewGuid().ToString("N"), folder = Bridge.TempFolder(), uninstaller = Path.Combine(folder, "uninstall.exe");
            // The folder where the CurrentUser uninstall key is kept on disk. The uninstaller
            // script deletes it, so its disappearance proves the uninstaller ran.
            string keyFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", name.ToLowerInvariant());
            File.WriteAllText(uninstaller, "#!/bin/sh\nrm -rf '" + keyFolder + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + uninstaller).WaitForExit();
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name))
            {
                key.SetValue("DisplayName", name);
                key.SetValue("UninstallString", "\"" + uninstaller + "\"");
                // DisplayIcon ties the uninstall entry to app.exe, the same path used in the usage
                // record below.
                key.SetValue("DisplayIcon", Path.Combine(folder, "app.exe") + ",0");
            }
            var record = new byte[72];
            // The 72-byte binary record carries a last-use time from five days ago, written at
            // byte offset 60.
            BitConverter.GetBytes(DateTime.UtcNow.AddDays(-5).ToFileTimeUtc()).CopyTo(record, 60);
            using (var count = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist\{Test}\Count"))
                count.SetValue(PerformanceUnusedApps.Rot13(Path.Combine(folder, "app.exe")), record, RegistryValueKind.Binary);
            var scan = Bridge.Run("unusedApps", "scan");
            Assert.Equal("UserAssist", Find(scan, "name", name)["usageSource"]);
            var options = Options("planId", scan["planId"], "items", new[] { Id(Find(scan, "name", name)) });
            // An unconfirmed apply is refused and the key folder stays in place. The confirmed
            // apply removes it.
            Assert.False((bool)Bridge.Run("unusedApps", "apply", options)["ok"]);
            Assert.True(Directory.Exists(keyFolder));
            options["confirmed"] = true;
            var result = Bridge.Run("unusedApps", "apply", options);
            Assert.True((bool)result["ok"], (string)result["msg"]);
            Assert.False(Directory.Exists(keyFolder));
            // The usage key tree is deleted afterwards, and false stops a missing key from
            // throwing.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist\{Test}", false);
        }

        [Fact]
        public void DiskHealthRatesGoodRiskAndUnknown()
        {
            // Three disks, each reported Healthy. Each SMART row's InstanceName contains one
            // disk's serial: the first row predicts no failure, the second predicts failure, and
            // the third disk has no row.
            File.WriteAllText(Path.Combine(home, "disks.json"), @"{""Physical"":[
{""DeviceId"":""0"",""FriendlyName"":""Good Disk"",""SerialNumber"":""GOOD0001"",""Size"":100,""HealthStatus"":""Healthy""},
{""DeviceId"":""1"",""FriendlyName"":""Failing Disk"",""SerialNumber"":""FAIL0002"",""Size"":100,""HealthStatus"":""Healthy""},
{""DeviceId"":""2"",""FriendlyName"":""Plain Disk"",""SerialNumber"":""NONE0003"",""Size"":100,""HealthStatus"":""Healthy""}],
""Smart"":[{""InstanceName"":""X_GOOD0001_0"",""PredictFailure"":false,""Reason"":0},{""InstanceName"":""X_FAIL0002_0"",""PredictFailure"":true,""Reason"":0}]}");
            var scan = Bridge.Run("diskHealth", "scan");
            // In disk order, the expected ratings are the good, risk and unknown labels.
            Assert.Equal(new[] { "良好", "风险", "未知" }, Bridge.Items(scan).Select(item => (string)item["health"]));
        }

        [Fact]
        public void DiskScanListsEventsAndChkdskResultsAndRefusesFixesOutsideApply()
        {
            // allDrives makes the scan list the two wer event items along with a disk-check result
            // for drive / that has exit code 3.
            var scan = Bridge.Run("diskScan", "scan", Options("allDrives", true));
            Assert.True((bool)scan["ok"], (string)scan["msg"]);
            Assert.Equal(2, Bridge.Items(scan).Count(item => (string)item["kind"] == "wer"));
            Assert.Equal(3, Find(scan, "drive", "/")["exitCode"]);
            // Asking for repairs with the fix option is refused in scan. It is also refused in a
            // confirmed apply whose selected item is an event.
            Assert.False((bool)Bridge.Run("diskScan", "scan", Options("fix", true))["ok"]);
            var wer = Bridge.Items(scan).First(item => (string)item["kind"] == "wer");
            Assert.False((bool)Bridge.Run("diskScan", "apply", Options("planId", scan["planId"], "items", new[] { Id(wer) }, "fix", true, "confirmed", true))["ok"]);
        }

        [Fact]
        public void AdBlockTurnsSelectedSwitchesOffAndRestartsExplorer()
        {
            const string cdm = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
            using (var key = Registry.CurrentUser.CreateSubKey(cdm))
            {
                // Two switches turned on, so the tips item has something to turn off.
                key.SetValue("SoftLandingEnabled", 1, RegistryValueKind.DWord);
                key.SetValue("SubscribedContent-338389Enabled", 1, RegistryValueKind.DWord);
            }
            // The active count is read first so the test can check that it falls by exactly one
            // after tips is applied.
            int active = Convert.ToInt32(VaultJson.Object(Bridge.Run("adBlock", "scan")["data"])["active"]);
            Assert.True((bool)Bridge.Run("adBlock", "apply", Options("items", new[] { "tips" }))["ok"]);
            using (var key = Registry.CurrentUser.OpenSubKey(cdm)) Assert.Equal(0, key.GetValue("SoftLandingEnabled"));
            Assert.Equal(active - 1, Convert.ToInt32(VaultJson.Object(Bridge.Run("adBlock", "scan")["data"])["active"]));
            // refresh restarts the shell. The log file shows up asynchronously, so the test waits
            // up to 50 × 100 ms = 5 s for it.
            Assert.True((bool)Bridge.Run("adBlock", "refresh")["ok"]);
            for (int wait = 0; wait < 50 && !File.Exists(Path.Combine(home, "explorer.log")); wait++) Thread.Sleep(100);
            Assert.Contains("started", File.ReadAllText(Path.Combine(home, "explorer.log")));
        }

        [Fact]
        public void PrivateBrowsingFindsEdgeAndOpensAnInPrivateWindow()
        {
            var status = Bridge.Run("privateBrowsing", "status");
            // The first browser found must be of kind edge, and opening a URL logs a launch
            // carrying --inprivate and that URL.
            Assert.Equal("edge", VaultJson.String(VaultJson.Object(VaultJson.Array(VaultJson.Object(status["data"])["browsers"])[0]), "kind", ""));
            Assert.True((bool)Bridge.Run("privateBrowsing", "open", Options("url", "https://example.com/a"))["ok"]);
            string launch = LaunchLog(home);
            Assert.Contains("--inprivate", launch);
            Assert.Contains("https://example.com/a", launch);
        }

        [Fact]
        public void SafePaymentFindsCrossOriginAndDowngradeRedirectsAndOpensAnIsolatedProfile()
        {
            using (var landing = new LocalServer(request => LocalServer.Response("200 OK", "pay here")))
            using (var pay = new LocalServer(request => LocalServer.Response("302 Found", "", "Location: http://localhost:" + landing.Port + "/landing\r\n"), true))
            {
                // The check must accept the pay server's self-signed certificate. The callback is
                // cleared in finally so later HTTPS calls go back to normal validation.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
                try
                {
                    var check = Bridge.Run("safePayment", "check", Options("url", "https://127.0.0.1:" + pay.Port + "/pay"));
                    var codes = VaultJson.Array(VaultJson.Object(check["data"])["findings"]).Select(finding => VaultJson.String(VaultJson.Object(finding), "code", "")).ToList();
                    Assert.Contains("https-downgrade", codes);
                    Assert.Contains("cross-origin-redirect", codes);
                }
                finally { System.Net.ServicePointManager.ServerCertificateValidationCallback = null; }
                var open = Bridge.Run("safePayment", "open", Options("url", "http://localhost:" + landing.Port + "/landing", "confirmed", true));
                Assert.True((bool)open["ok"], (string)open["msg"]);
                // A --user-data-dir argument in the launch shows the page opened with its own
                // profile folder.
                Assert.Contains("--user-data-dir=", LaunchLog(home));
            }
        }

        internal static string LaunchLog(string home)
        {
            string log = Path.Combine(home, "browser-launches.log");
            // Waits up to 5 s for the log. If it never appears, ReadAllText throws
            // FileNotFoundException.
            for (int wait = 0; wait < 50 && !File.Exists(log); wait++) Thread.Sleep(100);
            return File.ReadAllText(log);
        }

        [Fact]
        public void DevicePrivacySetsAndReadsGlobalConsentAndSetsGlobalFromAPlan()
        {
            // Setting the global camera consent needs confirmed, and get then reads the same value
            // back under global.
            var set = Bridge.Run("devicePrivacy", "set", Options("permission", "camera", "value", "Deny", "confirmed", true));
            Assert.True((bool)set["ok"]);
            var get = Bridge.Run("devicePrivacy", "get", Options("permission", "camera"));
            Assert.Equal("Deny", VaultJson.String(VaultJson.Object(VaultJson.Object(get["data"])["global"]), "value", ""));

            var scan = Bridge.Run("devicePrivacy", "scan");
            // setGlobal takes items from a scan plan in the form global:permission, and its reply
            // lists the new global values.
            var changed = Bridge.Run("devicePrivacy", "setGlobal", Options("planId", scan["planId"], "items", new[] { "global:microphone" }, "value", "Deny", "confirmed", true));
            var microphone = VaultJson.Array(VaultJson.Object(changed["data"])["globalDevices"]).Select(VaultJson.Object).Single(item => (string)item["permission"] == "microphone");
            Assert.Equal("Deny", microphone["value"]);
            // Both permissions are set back to Allow afterwards.
            Bridge.Run("devicePrivacy", "set", Options("permission", "microphone", "value", "Allow", "confirmed", true));
            Bridge.Run("devicePrivacy", "set", Options("permission", "camera", "value", "Allow", "confirmed", true));
        }
    }
}
