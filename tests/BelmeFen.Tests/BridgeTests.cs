using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace BelmeFen.Tests
{
    public class BridgeTests
    {
        [Fact]
        public void MalformedRequestsAreAnsweredWithErrors()
        {
            var replies = new List<Dictionary<string, object>>();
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
            PerformanceRuntime.Pause();
            try
            {
                var job = Bridge.Start("startup", "scan");
                job.Send(new Dictionary<string, object> { { "requestId", job.RequestId }, { "feature", "startup" } });
                var duplicate = job.Result(10000);
                Assert.False((bool)duplicate["ok"]);
                Assert.Contains("已在运行", (string)duplicate["msg"]);

                var cancel = new Bridge();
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
            foreach (string message in new[] { "{\"id\":7,\"action\":\"status\",\"origin\":\"https://a.example\"}", "not json" })
            {
                byte[] payload = Encoding.UTF8.GetBytes(message);
                input.Write(System.BitConverter.GetBytes(payload.Length), 0, 4);
                input.Write(payload, 0, payload.Length);
            }
            input.Position = 0;
            var output = new MemoryStream();
            NativeMessagingHost.ProcessMessages(input, output, VaultService.Default, false, CancellationToken.None);
            Assert.Equal(new[] { "unauthorized-extension", "invalid-message" }, ReadErrors(output));
        }

        private static string[] ReadErrors(MemoryStream output)
        {
            var errors = new List<string>();
            byte[] bytes = output.ToArray();
            for (int offset = 0; offset < bytes.Length;)
            {
                int length = System.BitConverter.ToInt32(bytes, offset);
                var reply = VaultJson.ParseObject(Encoding.UTF8.GetString(bytes, offset + 4, length));
                errors.Add(VaultJson.String(reply, "error", null));
                offset += 4 + length;
            }
            return errors.ToArray();
        }
    }
}
