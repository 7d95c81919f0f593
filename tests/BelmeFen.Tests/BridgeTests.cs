/*
 * Checks the request bridge and the program's start-up paths end to end. Two tests call
 * FeatureBridge in process and inspect the replies. The other two start the built assembly under
 * mono, with XDG_DATA_HOME pointed at a fresh temporary folder. One of them feeds native-messaging
 * frames on standard input; the other passes a protocol URL.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace BelmeFen.Tests
{
    public class BridgeTests
    {
        [Fact]
        public void MalformedRequestsAreAnsweredWithErrors()
        {
            var replies = new List<Dictionary<string, object>>();
            // Three bad requests follow: an empty body, one without requestId, and one naming an
            // unknown feature. Each must get exactly one reply with ok false.
            FeatureBridge.HandleAsync("", reply => replies.Add(VaultJson.ParseObject(reply))).Wait();
            FeatureBridge.HandleAsync("{\"feature\":\"startup\"}", reply => replies.Add(VaultJson.ParseObject(reply))).Wait();
            FeatureBridge.HandleAsync("{\"requestId\":\"x\",\"feature\":\"nosuch\"}", reply => replies.Add(VaultJson.ParseObject(reply))).Wait();
            Assert.Equal(3, replies.Count);
            Assert.All(replies, reply => Assert.False((bool)reply["ok"]));
            Assert.Contains("nosuch", (string)replies[2]["msg"]);
        }

        [Fact]
        public void RunningRequestIdIsRefusedAndCancelEndsTheJob()
        {
            // Pause and Resume bracket the test, with Resume in finally so a failed assertion
            // still resumes.
            PerformanceRuntime.Pause();
            try
            {
                var job = Bridge.Start("startup", "scan");
                // A second request with the running job's id sends its reply to job's queue, and
                // that reply must be a refusal.
                job.Send(new Dictionary<string, object> { { "requestId", job.RequestId }, { "feature", "startup" } });
                var duplicate = job.Result(10000);
                Assert.False((bool)duplicate["ok"]);
                Assert.Contains("已在运行", (string)duplicate["msg"]);

                var cancel = new Bridge();
                // The cancel names its target through options.targetRequestId; it answers ok
                // itself, and the job then reports cancelled.
                cancel.Send(new Dictionary<string, object> { { "requestId", "cancel-1" }, { "action", "cancel" }, { "options", new Dictionary<string, object> { { "targetRequestId", job.RequestId } } } });
                Assert.True((bool)cancel.Result(10000)["ok"]);
                var ended = job.Result(10000);
                Assert.True((bool)ended["cancelled"]);
            }
            finally { PerformanceRuntime.Resume(); }
        }

        [Fact]
        public void NativeHostRefusesUnauthorizedCallersAndMalformedFrames()
        {
            var input = new MemoryStream();
            // Two frames go in: a well-formed status request and text that is not JSON.
            foreach (string message in new[] { "{\"id\":7,\"action\":\"status\",\"origin\":\"https://a.example\"}", "not json" })
            {
                byte[] payload = Encoding.UTF8.GetBytes(message);
                // Each frame is a 4-byte length in machine byte order followed by UTF-8 JSON, the
                // same layout ReadErrors parses back.
                input.Write(System.BitConverter.GetBytes(payload.Length), 0, 4);
                input.Write(payload, 0, payload.Length);
            }
            // The extension origin made of 32 b characters is expected to be refused, so the first
            // frame gets unauthorized-extension instead of a status reply.
            var host = Launch(Bridge.TempFolder(), "chrome-extension://" + new string('b', 32) + "/");
            host.StandardInput.BaseStream.Write(input.ToArray(), 0, (int)input.Length);
            // Closing standard input ends the stream, so the host can read to the end and exit.
            host.StandardInput.Close();
            var output = new MemoryStream();
            // Output is read to the end before waiting, so a full pipe cannot keep the host from
            // exiting.
            host.StandardOutput.BaseStream.CopyTo(output);
            Assert.True(host.WaitForExit(30000));
            Assert.Equal(new[] { "unauthorized-extension", "invalid-message" }, ReadErrors(output));
        }

        [Fact]
        public void ProtocolStartSignalsTheRunningWindowAndOpensNone()
        {
            // A fresh data folder keeps signal files and logs from other runs out of the
            // assertions.
            string data = Bridge.TempFolder(), url = "belmefen://open?page=clean";
            Assert.True(Launch(data, url).WaitForExit(30000));
            string folder = Path.Combine(data, "BelmeFenPCManager"), log = File.ReadAllText(Path.Combine(folder, "debug.log"));
            // The test expects the URL in activate.signal, a PROTOCOL log line, and no
            // APPLICATION_RUN_BEGIN.
            Assert.Equal(url, File.ReadAllText(Path.Combine(folder, "activate.signal")));
            Assert.Contains(" PROTOCOL " + url, log);
            Assert.DoesNotContain("APPLICATION_RUN_BEGIN", log);
        }

        /// <summary>
        /// Starts the built program as the browser does, with its data in dataHome.
        /// </summary>
        private static Process Launch(string dataHome, string argument)
        {
            // The assembly path and the argument are each quoted, so a URL reaches the program as
            // one argument.
            var info = new ProcessStartInfo("mono", "\"" + typeof(FeatureBridge).Assembly.Location + "\" \"" + argument + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // The test expects the program to put its BelmeFenPCManager folder under this
            // directory.
            info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            return Process.Start(info);
        }

        private static string[] ReadErrors(MemoryStream output)
        {
            var errors = new List<string>();
            byte[] bytes = output.ToArray();
            for (int offset = 0; offset < bytes.Length;)
            {
                // Frames are read back as a 4-byte length plus UTF-8 JSON; a reply without an
                // error field adds null.
                int length = System.BitConverter.ToInt32(bytes, offset);
                var reply = VaultJson.ParseObject(Encoding.UTF8.GetString(bytes, offset + 4, length));
                errors.Add(VaultJson.String(reply, "error", null));
                offset += 4 + length;
            }
            return errors.ToArray();
        }
    }
}
