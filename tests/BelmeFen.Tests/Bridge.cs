/*
 * Drives FeatureBridge as the window does. Each request is serialized to JSON and handed to
 * FeatureBridge.HandleAsync, and every reply is parsed and queued. Tests can then wait for a
 * result or send further messages under the same request id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelmeFen.Tests
{
    /// <summary>
    /// Sends requests to FeatureBridge as the window does and collects the replies.
    /// </summary>
    internal sealed class Bridge
    {
        /// <summary>
        /// Filled by the reply callback, possibly after Send returns; Result drains it.
        /// </summary>
        internal readonly BlockingCollection<Dictionary<string, object>> Replies = new BlockingCollection<Dictionary<string, object>>();
        internal string RequestId = "";

        internal static Dictionary<string, object> Run(string feature, string action, object options = null)
        {
            return Start(feature, action, options).Result();
        }

        internal static Bridge Start(string feature, string action, object options = null)
        {
            // Each bridge gets its own GUID request id; options default to an empty object.
            var bridge = new Bridge { RequestId = Guid.NewGuid().ToString() };
            bridge.Send(new Dictionary<string, object> { { "requestId", bridge.RequestId }, { "feature", feature }, { "action", action }, { "options", options ?? new Dictionary<string, object>() } });
            return bridge;
        }

        internal void Send(object request)
        {
            // Send blocks until HandleAsync completes, but later replies from a still running job
            // keep arriving through the same callback.
            FeatureBridge.HandleAsync(VaultJson.Serialize(request), reply => Replies.Add(VaultJson.ParseObject(reply))).Wait();
        }

        /// <summary>
        /// The next featureResult of this request, or null when none came within the time.
        /// </summary>
        internal Dictionary<string, object> Result(int milliseconds = 60000)
        {
            Dictionary<string, object> reply;
            // Replies other than featureResult are skipped; each wait gets the full timeout, so
            // skipped replies can stretch the total.
            while (Replies.TryTake(out reply, milliseconds))
                if ((string)reply["cmd"] == "featureResult") return reply;
            return null;
        }

        internal static List<Dictionary<string, object>> Items(Dictionary<string, object> result)
        {
            // Reads data.items of a result as a list of objects.
            return VaultJson.Array(VaultJson.Object(result["data"])["items"]).Select(VaultJson.Object).ToList();
        }

        internal static string TempFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "belmefen-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
