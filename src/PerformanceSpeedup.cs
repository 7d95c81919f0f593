using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BelmeFen
{
    /// <summary>
    /// 一键加速：列出占用内存最多的进程，结束用户选中的进程以释放内存。
    /// </summary>
    internal static class PerformanceSpeedup
    {
        /// <summary>
        /// Ending any of these stops the Windows session, so they are never ended.
        /// </summary>
        private static readonly HashSet<string> ProtectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "System", "Idle", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "svchost", "dwm", "explorer"
        };

        internal static async Task<FeatureResponse> ExecuteAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            string action = request.Action.ToLowerInvariant();
            if (action == "scan") return Scan(request, progress, cancellationToken);
            if (action == "apply" || action == "end") return await ApplyAsync(request, progress, cancellationToken).ConfigureAwait(false);
            return FeatureResponse.Error("speedup 支持 scan 和 apply/end；结束进程需要 planId、items 和 confirmed=true。");
        }

        private static FeatureResponse Scan(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            progress(new FeatureProgress { Percent = 10, Message = "正在读取运行中的进程…" });
            int maximumItems = PerformanceData.IntOption(request, "maxItems", 30, 1, 1000);
            int ownId = Process.GetCurrentProcess().Id;
            var items = new List<Dictionary<string, object>>();
            foreach (Process process in Process.GetProcesses())
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (process)
                {
                    try
                    {
                        string startTime = StartTimeUtc(process);
                        bool isProtected = process.Id == ownId || ProtectedNames.Contains(process.ProcessName);
                        string path = "";
                        try { path = process.MainModule.FileName; } catch (Exception) { }
                        var item = PerformanceData.Item(PerformanceData.Id("process", process.Id.ToString(CultureInfo.InvariantCulture) + ":" + startTime), process.ProcessName, path, "PID " + process.Id + "；工作集 " + (process.WorkingSet64 / 1048576) + " MB" + (isProtected ? "；受保护，不可结束" : ""), process.WorkingSet64);
                        item["kind"] = "process"; item["pid"] = process.Id; item["startTimeUtc"] = startTime; item["protected"] = isProtected; item["canEnd"] = !isProtected;
                        items.Add(item);
                    }
                    // A process that exits or denies access while it is read is left out.
                    catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception || ex is NotSupportedException) { }
                }
            }
            items = items.OrderByDescending(x => PerformanceData.Long(x, "size")).Take(maximumItems).ToList();
            string planId = FeaturePlans.Create("speedup", items, 10);
            FeatureJournal.Write("speedup", "scan", request.RequestId, planId, "success", "进程扫描完成。", new { count = items.Count });
            progress(new FeatureProgress { Percent = 100, Message = "进程扫描完成。", CanCancel = false });
            return FeatureResponse.Success("列出内存占用最高的 " + items.Count + " 个进程；预览不会结束任何进程。", new Dictionary<string, object> { { "items", items } }, planId);
        }

        private static async Task<FeatureResponse> ApplyAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            string planId = request.Option("planId", "").Trim();
            var selected = FeaturePlans.Select("speedup", planId, request.ItemsOption("items"));
            if (!request.BoolOption("confirmed")) return FeatureResponse.Error("结束进程可能丢失未保存的工作，默认拒绝。确认请显式设置 options.confirmed=true。", new Dictionary<string, object> { { "planId", planId } });
            var results = new List<Dictionary<string, object>>();
            long freed = 0;
            int completed = 0;
            foreach (var item in selected)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await PerformanceRuntime.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
                var result = new Dictionary<string, object>(item, StringComparer.OrdinalIgnoreCase);
                FeatureJournal.Write("speedup", "end", request.RequestId, planId, "started", "准备结束进程。", result);
                try
                {
                    if (PerformanceData.Bool(item, "protected")) throw new InvalidOperationException("受保护的进程不允许结束。");
                    Process process;
                    try { process = Process.GetProcessById((int)PerformanceData.Long(item, "pid")); }
                    catch (ArgumentException) { throw new InvalidOperationException("进程已退出。"); }
                    using (process)
                    {
                        // A pid whose start time differs from the scan belongs to another process.
                        if (process.HasExited || StartTimeUtc(process) != PerformanceData.String(item, "startTimeUtc")) throw new InvalidOperationException("进程已退出或 PID 已被其他进程复用，请重新扫描。");
                        process.Kill();
                        // Polled rather than waited for: Mono cannot wait on a process it did not start.
                        for (int wait = 0; wait < 50 && !process.HasExited; wait++) await Task.Delay(100).ConfigureAwait(false);
                        if (!process.HasExited) throw new InvalidOperationException("进程未在 5 秒内退出。");
                    }
                    result["ok"] = true; result["detail"] = "进程已结束。";
                    freed += PerformanceData.Long(item, "size");
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception) { result["ok"] = false; result["error"] = ex.Message; }
                results.Add(result);
                FeatureJournal.Write("speedup", "end", request.RequestId, planId, PerformanceData.Bool(result, "ok") ? "success" : "error", PerformanceData.String(result, "error", PerformanceData.String(result, "detail")), result);
                completed++;
                progress(new FeatureProgress { Percent = completed * 90 / selected.Count, Message = "已处理 " + completed + "/" + selected.Count + " 个进程。" });
            }
            FeaturePlans.Remove(planId);
            bool allOk = results.All(x => PerformanceData.Bool(x, "ok"));
            progress(new FeatureProgress { Percent = 100, Message = allOk ? "加速完成。" : "部分进程未结束。", CanCancel = false });
            return new FeatureResponse { Ok = allOk, Message = allOk ? "所选进程均已结束，约释放 " + (freed / 1048576) + " MB 工作集。" : "部分进程未结束；结果已逐项记录。", PlanId = planId, Data = new Dictionary<string, object> { { "items", results }, { "freedBytes", freed } } };
        }

        private static string StartTimeUtc(Process process) { return process.StartTime.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture); }
    }
}
