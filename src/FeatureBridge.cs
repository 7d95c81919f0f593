/*
 * Routes JSON feature requests from a host to feature modules and streams progress and results
 * back as JSON through a reply callback. HandleAsync parses and normalizes a request. It then
 * either cancels a running job, or picks the first module that accepts the feature, registers the
 * job under its requestId in a shared table and starts it on the thread pool. ExecuteAsync runs
 * the module, turns each progress report into a featureProgress message, and finishes by removing
 * the job from the table, disposing its token source and sending one featureResult. FeatureRequest
 * carries the parsed fields and option readers, and FeatureResponse is what modules return.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BelmeFen
{
    internal static class FeatureBridge
    {
        /// <summary>
        /// One serializer both parses requests and writes replies. MaxJsonLength is raised to
        /// int.MaxValue so large data payloads are not rejected for length, and RecursionLimit caps
        /// nesting at 128 levels.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer
        {
            MaxJsonLength = int.MaxValue,
            RecursionLimit = 128
        };
        /// <summary>
        /// Jobs in flight, keyed by requestId with ordinal case-insensitive comparison. "Job1" and
        /// "job1" count as the same id, both for duplicate rejection and for cancel lookup.
        /// </summary>
        private static readonly ConcurrentDictionary<string, RunningFeature> Running = new ConcurrentDictionary<string, RunningFeature>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Modules are built once, on first use, with thread-safe initialization. Order matters
        /// because the first module whose CanHandle accepts the feature wins, so the performance
        /// module is asked before the privacy module.
        /// </summary>
        private static readonly Lazy<IFeatureModule[]> Modules = new Lazy<IFeatureModule[]>(delegate()
        {
            return new IFeatureModule[]
            {
                new PerformanceFeatureModule(),
                new PrivacyFeatureModule()
            };
        }, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// The returned task completes once the job is queued or the request is rejected, not when
        /// the feature finishes; the outcome arrives later through reply. Example:
        /// {"requestId":"r1","feature":"x"} with no action gets action "scan", is registered as r1
        /// and runs in the background.
        /// </summary>
        public static async Task HandleAsync(string raw, Action<string> reply)
        {
            // Declared outside the try so the catch can echo whatever id, feature and action were
            // parsed. If parsing itself failed it stays null, and the error result carries empty
            // ids and action "scan".
            FeatureRequest request = null;
            try
            {
                // The exception is caught below, but Send drops messages when reply is null, so
                // such a call produces no output at all.
                if (reply == null) throw new ArgumentNullException("reply");
                if (string.IsNullOrWhiteSpace(raw)) throw new ArgumentException("请求 JSON 不能为空。", "raw");

                request = Serializer.Deserialize<FeatureRequest>(raw);
                if (request == null) throw new InvalidOperationException("请求 JSON 不是有效对象。");
                // Explicit JSON nulls overwrite the property defaults, so each field is normalized
                // here: null becomes empty, spaces are trimmed, and a missing or blank action
                // becomes "scan".
                request.RequestId = request.RequestId == null ? "" : request.RequestId.Trim();
                request.Feature = request.Feature == null ? "" : request.Feature.Trim();
                request.Action = string.IsNullOrWhiteSpace(request.Action) ? "scan" : request.Action.Trim();
                if (request.RequestId.Length == 0) throw new InvalidOperationException("requestId 不能为空。");

                string cancelTarget = request.Option("targetRequestId", "").Trim();
                // A request counts as a cancel by action "cancel" in any case, or implicitly when
                // it names options.targetRequestId without a feature. Example:
                // {"requestId":"c1","options":{"targetRequestId":"r1"}} cancels r1.
                bool isCancelRequest = string.Equals(request.Action, "cancel", StringComparison.OrdinalIgnoreCase) || (cancelTarget.Length > 0 && request.Feature.Length == 0);
                if (isCancelRequest)
                {
                    HandleCancel(request, cancelTarget, reply);
                    return;
                }

                if (request.Feature.Length == 0) throw new InvalidOperationException("feature 不能为空。");
                // Outside a cancel, a targetRequestId is rejected rather than ignored.
                if (cancelTarget.Length > 0) throw new InvalidOperationException("targetRequestId 仅可用于 cancel 请求。");

                IFeatureModule module = Modules.Value.FirstOrDefault(delegate(IFeatureModule x)
                {
                    return x.CanHandle(request.Feature);
                });
                if (module == null) throw new NotSupportedException("不支持的功能：" + request.Feature);

                RunningFeature running = new RunningFeature
                {
                    Request = request,
                    Cancellation = new CancellationTokenSource()
                };
                // TryAdd is the atomic duplicate check: a second request whose id is already
                // running gets an error result and never starts a job.
                if (!Running.TryAdd(request.RequestId, running))
                {
                    throw new InvalidOperationException("requestId 已在运行：" + request.RequestId);
                }

                // Not awaited. The job reports through reply itself, and ExecuteAsync catches its
                // own failures.
                Task.Run(delegate()
                {
                    return ExecuteAsync(module, running, reply);
                });
            }
            catch (Exception ex)
            {
                SendResult(reply, request, FeatureResponse.Error(ex.Message));
            }
            await Task.CompletedTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Answers under the cancel request's own id, not the target's; the target job later sends
        /// its own result. A blank target id throws, and HandleAsync turns that into an error
        /// result.
        /// </summary>
        private static void HandleCancel(FeatureRequest request, string targetRequestId, Action<string> reply)
        {
            if (string.IsNullOrWhiteSpace(targetRequestId))
                throw new InvalidOperationException("cancel 必须提供 options.targetRequestId。");

            RunningFeature running;
            bool found = Running.TryGetValue(targetRequestId, out running);
            // Cancel only signals the token; the job stops at its next check, in the module or in
            // the progress callback, and its own featureResult later reports cancelled. A job that
            // ended between the lookup and the cancel has disposed its token source, and is not
            // found, like one that ended before.
            try { if (found) running.Cancellation.Cancel(); }
            catch (ObjectDisposedException) { found = false; }
            if (!found)
            {
                SendResult(reply, request, FeatureResponse.Error(
                    "未找到正在运行的任务：" + targetRequestId,
                    new Dictionary<string, object> { { "targetRequestId", targetRequestId } }));
                return;
            }

            // The journal entry uses the target's feature and id, with the cancelling request's id
            // in its data.
            FeatureJournal.Write(
                running.Request.Feature,
                "cancel",
                targetRequestId,
                "",
                "requested",
                "已请求取消任务。",
                new Dictionary<string, object> { { "cancelRequestId", request.RequestId } });
            SendResult(reply, request, FeatureResponse.Success(
                "已发送取消请求。",
                new Dictionary<string, object>
                {
                    { "targetRequestId", targetRequestId },
                    { "targetFeature", running.Request.Feature }
                }));
        }

        /// <summary>
        /// Any outcome of the module, whether a result, null, cancellation or an exception, is
        /// turned into exactly one response before the result is sent. Because the table entry is
        /// freed first, the requestId can be reused by the time the client sees the result.
        /// </summary>
        private static async Task ExecuteAsync(IFeatureModule module, RunningFeature running, Action<string> reply)
        {
            FeatureRequest request = running.Request;
            FeatureResponse response;
            try
            {
                // Every feature except "gameMode" first waits while PerformanceRuntime is paused,
                // and the wait is given the job's token.
                if (!string.Equals(request.Feature, "gameMode", StringComparison.OrdinalIgnoreCase))
                {
                    await PerformanceRuntime.WaitIfPausedAsync(running.Cancellation.Token).ConfigureAwait(false);
                }

                // Each progress report doubles as a checkpoint. It blocks synchronously on the
                // module's thread during a pause, then throws OperationCanceledException if cancel
                // was requested, so a module that reports progress stops at its next report even
                // without checking the token itself.
                Action<FeatureProgress> progress = delegate(FeatureProgress value)
                {
                    if (value == null) return;
                    if (!string.Equals(request.Feature, "gameMode", StringComparison.OrdinalIgnoreCase))
                    {
                        PerformanceRuntime.WaitIfPausedAsync(running.Cancellation.Token).GetAwaiter().GetResult();
                    }
                    running.Cancellation.Token.ThrowIfCancellationRequested();
                    // Percent is clamped to 0..100 before sending, so 130 becomes 100 and -5
                    // becomes 0; a null message goes out as empty.
                    Send(reply, new Dictionary<string, object>
                    {
                        { "cmd", "featureProgress" },
                        { "requestId", request.RequestId },
                        { "feature", request.Feature },
                        { "percent", Math.Max(0, Math.Min(100, value.Percent)) },
                        { "message", value.Message ?? "" },
                        { "canCancel", value.CanCancel }
                    });
                };

                response = await module.ExecuteAsync(request, progress, running.Cancellation.Token).ConfigureAwait(false);
                if (response == null) response = FeatureResponse.Error("模块未返回结果。");
            }
            catch (OperationCanceledException)
            {
                // Cancellation raised by the token, the progress callback or the module is
                // reported as Ok false with Cancelled true, and is not journaled as an error.
                response = new FeatureResponse { Ok = false, Cancelled = true, Message = "操作已取消。" };
            }
            catch (Exception ex)
            {
                // Any other failure gives an error result carrying the exception message, plus a
                // journal entry.
                response = FeatureResponse.Error(ex.Message);
                TryJournalError(request, ex);
            }
            finally
            {
                RunningFeature removed;
                // Removing before disposing narrows the window in which a cancel can reach a
                // disposed source; HandleCancel covers what remains.
                Running.TryRemove(request.RequestId, out removed);
                running.Cancellation.Dispose();
            }

            // Failures while sending are swallowed, since nothing observes this task.
            try
            {
                SendResult(reply, request, response);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null request gives empty requestId and feature and action "scan"; a null message or
        /// planId goes out as an empty string, and data is sent as given.
        /// </summary>
        private static void SendResult(Action<string> reply, FeatureRequest request, FeatureResponse response)
        {
            Send(reply, new Dictionary<string, object>
            {
                { "cmd", "featureResult" },
                { "requestId", request?.RequestId ?? "" },
                { "feature", request?.Feature ?? "" },
                { "action", request?.Action ?? "scan" },
                { "ok", response.Ok },
                { "msg", response.Message ?? "" },
                { "planId", response.PlanId ?? "" },
                { "data", response.Data },
                { "cancelled", response.Cancelled }
            });
        }

        /// <summary>
        /// Serialization runs before the try, so only a throwing reply delegate is caught, and a
        /// serialization error reaches the caller. A reply failure is journaled under feature
        /// "bridge" with the requestId taken from a dictionary payload; a failing journal write is
        /// ignored.
        /// </summary>
        private static void Send(Action<string> reply, object payload)
        {
            if (reply == null) return;
            string json = Serializer.Serialize(payload);
            try
            {
                reply(json);
            }
            catch (Exception ex)
            {
                try
                {
                    string requestId = "";
                    Dictionary<string, object> dict = payload as Dictionary<string, object>;
                    object rid;
                    if (dict != null && dict.TryGetValue("requestId", out rid))
                    {
                        requestId = System.Convert.ToString(rid, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    FeatureJournal.Write("bridge", "reply", requestId, "", "error", ex.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Records the exception's full type name with its message. Journal errors are ignored so
        /// they cannot replace the job's result.
        /// </summary>
        private static void TryJournalError(FeatureRequest request, Exception ex)
        {
            try
            {
                FeatureJournal.Write(
                    request.Feature,
                    request.Action,
                    request.RequestId,
                    "",
                    "error",
                    ex.Message,
                    new Dictionary<string, object> { { "errorType", ex.GetType().FullName } });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pairs a running request with its token source: HandleCancel signals the source and
        /// ExecuteAsync disposes it.
        /// </summary>
        private sealed class RunningFeature
        {
            internal FeatureRequest Request { get; set; }
            internal CancellationTokenSource Cancellation { get; set; }
        }
    }

    /// <summary>
    /// Property defaults apply only when the JSON omits a field. Options holds raw deserialized
    /// values, read through the helpers below.
    /// </summary>
    internal sealed class FeatureRequest
    {
        public string RequestId { get; set; } = "";
        public string Action { get; set; } = "scan";
        public string Feature { get; set; } = "";
        public Dictionary<string, object> Options { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// A present, non-null option is converted to text with invariant culture, so 1.5 becomes
        /// "1.5" and true becomes "True". A missing option, a null value or a null Options map
        /// gives fallback.
        /// </summary>
        public string Option(string name, string fallback = "")
        {
            object value;
            if (Options == null || !Options.TryGetValue(name, out value) || value == null) return fallback;
            return System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? fallback;
        }

        public bool BoolOption(string name, bool fallback = false)
        {
            // The fallback passes through as "true" or "false" so a missing option keeps it. A
            // present value is true only for "1", "true" or "yes" in any case; "on", "0" or ""
            // give false even when fallback is true.
            string value = Option(name, fallback ? "true" : "false");
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        public string[] ItemsOption(string name = "items")
        {
            object value;
            if (Options == null || !Options.TryGetValue(name, out value) || value == null) return new string[0];

            string text = value as string;
            // The string check must come before the IEnumerable one, because a string is
            // enumerable and would split into characters. Example: "a||b| c" yields "a", "b", "
            // c", since entries are not trimmed.
            if (text != null)
            {
                return string.IsNullOrWhiteSpace(text) ? new string[0] : text.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            }

            System.Collections.IEnumerable enumerable = value as System.Collections.IEnumerable;
            // A JSON array yields each non-null element as invariant text, so [1,null,"x"] gives
            // "1" and "x". Any other value type gives an empty array.
            if (enumerable != null)
            {
                List<string> values = new List<string>();
                foreach (object item in enumerable)
                {
                    if (item != null) values.Add(System.Convert.ToString(item, System.Globalization.CultureInfo.InvariantCulture));
                }
                return values.ToArray();
            }
            return new string[0];
        }
    }

    /// <summary>
    /// Percent is clamped only when the bridge sends it, and CanCancel defaults to true.
    /// </summary>
    internal sealed class FeatureProgress
    {
        public int Percent { get; set; }
        public string Message { get; set; } = "";
        public bool CanCancel { get; set; } = true;
    }

    internal sealed class FeatureResponse
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";
        public string PlanId { get; set; } = "";
        public object Data { get; set; }
        public bool Cancelled { get; set; }

        public static FeatureResponse Success(string message, object data = null, string planId = "")
        {
            return new FeatureResponse { Ok = true, Message = message ?? "", Data = data, PlanId = planId ?? "" };
        }

        /// <summary>
        /// A null message is replaced by a fixed default text, whereas Success turns it into an
        /// empty string.
        /// </summary>
        public static FeatureResponse Error(string message, object data = null)
        {
            return new FeatureResponse { Ok = false, Message = message ?? "操作失败", Data = data };
        }
    }
}
