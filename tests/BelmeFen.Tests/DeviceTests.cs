/*
 * Runs the devicePrivacy device operations against a one-line device list written into the folder
 * named by BELMEFEN_STUB_HOME. The test checks that a camera is disabled and re-enabled only with
 * confirmation, and that its problem code follows each step. Disabling must leave a recovery
 * record, and enabling must mark that record restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BelmeFen.Tests
{
    /// <summary>
    /// devicePrivacy's SetupAPI device jobs, run through the bridge on the SetupAPI and
    /// Configuration Manager stand-ins with a device list the test writes.
    /// </summary>
    public class DeviceTests
    {
        /// <summary>
        /// Device instance id written into devices.txt, and the one that every Device call uses
        /// unless another is passed.
        /// </summary>
        private const string Camera = "USB\\VID_0001&PID_0002\\TESTCAM";

        /// <summary>
        /// Every device operation goes through here with its deviceInstanceId and confirmed flag,
        /// so a call that leaves confirmed at false shows what the bridge does with an unconfirmed
        /// request.
        /// </summary>
        private static Dictionary<string, object> Device(string operation, bool confirmed = false, string instanceId = Camera)
        {
            return Bridge.Run("devicePrivacy", operation, new Dictionary<string, object> { { "deviceInstanceId", instanceId }, { "confirmed", confirmed } });
        }

        private static Dictionary<string, object> Data(Dictionary<string, object> result) { return VaultJson.Object(result["data"]); }

        [Fact]
        public void CameraIsDisabledAndEnabledWithRecoveryRecords()
        {
            string home = Bridge.TempFolder();
            Environment.SetEnvironmentVariable("BELMEFEN_STUB_HOME", home);
            // devices.txt takes one tab-separated line per device: instance id, state, and the
            // description that deviceStatus reports.
            File.WriteAllText(Path.Combine(home, "devices.txt"), Camera + "\tenabled\tTest Camera\n");

            var status = Device("deviceStatus");
            Assert.Equal("Test Camera", Data(status)["description"]);
            Assert.Equal(0, Data(status)["problemCode"]);
            // Without confirmation the disable is refused, and the next status still shows problem
            // code 0.
            Assert.False((bool)Device("disableDevice")["ok"]);
            Assert.Equal(0, Data(Device("deviceStatus"))["problemCode"]);

            var disabled = Device("disableDevice", true);
            Assert.True((bool)disabled["ok"], (string)disabled["msg"]);
            // After the confirmed disable the problem code reads 22 instead of 0.
            Assert.Equal(22, Data(Device("deviceStatus"))["problemCode"]);
            // recoveryStatus lists every device with a record, and Single fails unless exactly one
            // of them is this camera.
            var record = VaultJson.Array(Data(Bridge.Run("devicePrivacy", "recoveryStatus"))["devices"]).Select(VaultJson.Object).Single(item => (string)item["deviceInstanceId"] == Camera);
            Assert.Equal("disabled", record["status"]);
            Assert.Equal("enableDevice", record["recoveryOperation"]);

            Assert.True((bool)Device("enableDevice", true)["ok"]);
            Assert.Equal(0, Data(Device("deviceStatus"))["problemCode"]);
            // The restored state shows in deviceStatus's own recovery list, which must still hold
            // exactly one record.
            Assert.Equal("restored", VaultJson.Object(VaultJson.Array(Data(Device("deviceStatus"))["recovery"]).Single())["status"]);
            // An instance id that is not in devices.txt makes deviceStatus fail.
            Assert.False((bool)Device("deviceStatus", false, "USB\\NO\\SUCH")["ok"]);
        }
    }
}
