/*
 * Gathers recent Windows Error Reporting and Application Error events, plus the last day's
 * critical and error System events, through one PowerShell script. It then runs a read-only chkdsk
 * /scan on the chosen fixed drives and stores all rows as a plan. A later apply call picks rows
 * from that plan by planId and runs chkdsk /f on each one. This happens only when fix and
 * confirmed are both true and every picked row is a disk row. ExecuteAsync routes by action,
 * ScanAsync produces the planId that ApplyAsync needs, and ValidateDrive checks drive strings both
 * when drives are chosen and again before each fix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BelmeFen
{
    internal static class PerformanceDiskScan
    {
        /// <summary>
        /// The action is lowercased before matching, so "Scan" and "APPLY" both work. A scan with
        /// fix=true is refused instead of ignored, so /f can only come from apply or fix. Any other
        /// action returns an error response rather than throwing.
        /// </summary>
        internal static async Task<FeatureResponse> ExecuteAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            string action = request.Action.ToLowerInvariant();
            if (action == "scan")
            {
                if (request.BoolOption("fix", false))
                    return FeatureResponse.Error("scan 永远只预览。需要修复请使用 action=apply，并提供 planId、items、fix=true、confirmed=true。");
                return await ScanAsync(request, progress, cancellationToken).ConfigureAwait(false);
            }
            if (action == "apply" || action == "fix")
                return await ApplyAsync(request, progress, cancellationToken).ConfigureAwait(false);
            return FeatureResponse.Error("diskScan 支持 scan 和 apply/fix；/f 修复必须显式设置 fix=true 且 confirmed=true。");
        }

        /// <summary>
        /// Event rows are built first and one row is added per drive after them. A drive failure is
        /// recorded in errors and the loop moves on to the next drive. Progress starts at 5, moves
        /// through the 20–85 band while drives run, and ends at 100.
        /// </summary>
        private static async Task<FeatureResponse> ScanAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            var items = new List<Dictionary<string, object>>();
            var errors = new List<string>();
            progress(new FeatureProgress { Percent = 5, Message = "正在读取 WER 与系统事件状态…" });
            var events = await ReadEventsAsync(cancellationToken).ConfigureAwait(false);
            // These casts depend on the exact dictionary shape that ReadEventsAsync returns.
            // Changing the key names or list types on either side causes an InvalidCastException
            // or a missing-key error here.
            errors.AddRange((List<string>)events["errors"]);
            var systemEvents = (List<Dictionary<string, object>>)events["systemEvents"];
            foreach (var ev in (List<Dictionary<string, object>>)events["werEvents"])
            {
                string recordId = PerformanceData.String(ev, "RecordId");
                string provider = PerformanceData.String(ev, "ProviderName", "Windows Error Reporting");
                string eventId = PerformanceData.String(ev, "EventId");
                string message = PerformanceData.String(ev, "Message");
                // The id is built from recordId, provider and eventId joined together, and the
                // size is 0 because an event has no byte size.
                var item = PerformanceData.Item(PerformanceData.Id("wer", recordId + provider + eventId), provider + " 事件 " + eventId, "eventlog://Application/" + recordId, message, 0);
                item["kind"] = "wer";
                item["eventId"] = eventId;
                item["recordId"] = recordId;
                item["provider"] = provider;
                item["timeCreatedUtc"] = PerformanceData.String(ev, "TimeCreatedUtc");
                item["level"] = PerformanceData.String(ev, "Level");
                // Event rows are evidence only; ApplyAsync also separately rejects any row whose
                // kind is not disk.
                item["canFix"] = false;
                items.Add(item);
            }
            var drives = SelectedDrives(request);
            int completed = 0;
            // The timeout is read in seconds, with default 600 and bounds of 30 and 3600, then
            // multiplied by 1000 for RunAsync. For example, 600 becomes 600000 ms.
            int timeoutMs = PerformanceData.IntOption(request, "scanTimeoutSeconds", 600, 30, 3600) * 1000;
            foreach (var drive in drives)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await PerformanceRuntime.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
                string root = drive.Name;
                // Integer division spreads the drives over the 20–85 band. With 4 drives the
                // values are 20, 36, 52 and 68. Math.Max keeps a zero drive count from dividing by
                // zero.
                progress(new FeatureProgress { Percent = 20 + (completed * 65 / Math.Max(1, drives.Count)), Message = "正在执行 chkdsk " + root + " /scan…" });
                // TrimEnd turns a root such as "C:\" into "C:", which is the volume argument
                // passed to chkdsk.
                var result = await PerformanceProcesses.RunAsync("chkdsk.exe", PerformanceProcesses.Quote(root.TrimEnd('\\')) + " /scan", timeoutMs, cancellationToken).ConfigureAwait(false);
                // A row counts as successful only when chkdsk finished inside the timeout with
                // exit code 0. Any non-zero exit code counts as not ok.
                bool ok = !result.TimedOut && result.ExitCode == 0;
                var item = PerformanceData.Item(PerformanceData.Id("diskScan", root), "磁盘 " + root, root, "chkdsk /scan " + (result.TimedOut ? "超时" : "退出码 " + result.ExitCode.ToString(CultureInfo.InvariantCulture)) + "；" + FirstLine(result.Summary), drive.TotalSize);
                item["kind"] = "disk";
                item["drive"] = root;
                item["fileSystem"] = drive.DriveFormat;
                item["freeBytes"] = drive.AvailableFreeSpace;
                item["command"] = "/scan";
                item["exitCode"] = result.ExitCode;
                item["timedOut"] = result.TimedOut;
                item["ok"] = ok;
                item["output"] = result.Summary;
                item["canFix"] = true;
                items.Add(item);
                if (!ok) errors.Add(root + " chkdsk /scan 未成功：" + (result.TimedOut ? "超时" : "退出码 " + result.ExitCode));
                FeatureJournal.Write("diskScan", "scan", request.RequestId, "", ok ? "success" : "error", PerformanceData.String(item, "detail"), item);
                completed++;
            }
            // OrderByDescending on a bool puts true first, so disk rows come before wer rows. LINQ
            // ordering is stable, so each group keeps its original order.
            items = items.OrderByDescending(x => PerformanceData.String(x, "kind") == "disk").ThenByDescending(x => PerformanceData.String(x, "kind") == "wer").ToList();
            // The returned planId must be sent back with the apply request so its items can be
            // selected.
            string planId = FeaturePlans.Create("diskScan", items, 20);
            var data = new Dictionary<string, object> { { "items", items }, { "systemEvents", systemEvents }, { "errors", errors }, { "scanMode", "chkdsk /scan（只读在线扫描）" }, { "fixCommand", "chkdsk /f" }, { "confirmationRequired", true } };
            FeatureJournal.Write("diskScan", "scan", request.RequestId, planId, "success", "磁盘扫描预览完成。", new { drives = drives.Count, evidence = items.Count(x => PerformanceData.String(x, "kind") == "wer"), errors = errors.Count });
            progress(new FeatureProgress { Percent = 100, Message = "磁盘扫描完成。", CanCancel = false });
            // The response is a success even when some drives failed or an event query reported
            // errors; those failures are returned in the errors list in data.
            return FeatureResponse.Success("扫描完成；非零退出码与查询错误已保留，未执行 /f 修复。", data, planId);
        }

        /// <summary>
        /// Items are selected from the plan before the fix and confirmed checks run. Refusals
        /// return error responses that echo the planId, while a non-disk selection throws.
        /// </summary>
        private static async Task<FeatureResponse> ApplyAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            string planId = request.Option("planId", "").Trim();
            var selected = FeaturePlans.Select("diskScan", planId, request.ItemsOption("items"));
            if (!request.BoolOption("fix", false))
                return FeatureResponse.Error("默认拒绝修复。必须显式设置 options.fix=true；实际命令为 chkdsk <驱动器> /f。", new Dictionary<string, object> { { "planId", planId } });
            if (!request.BoolOption("confirmed", false))
                return FeatureResponse.Error("chkdsk /f 属于高风险操作，默认拒绝。必须同时设置 options.confirmed=true。", new Dictionary<string, object> { { "planId", planId } });
            // The whole batch is rejected before any chkdsk /f runs if even one selected row is
            // not a disk row.
            if (selected.Any(x => PerformanceData.String(x, "kind") != "disk"))
                throw new InvalidOperationException("只能选择 kind=disk 的扫描项目；WER 事件不能通过 chkdsk 修复。");
            int timeoutMs = PerformanceData.IntOption(request, "fixTimeoutSeconds", 1800, 60, 7200) * 1000;
            var results = new List<Dictionary<string, object>>();
            int completed = 0;
            foreach (var item in selected)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await PerformanceRuntime.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
                string drive = PerformanceData.String(item, "drive");
                // The stored drive string is checked again just before running. A drive can stop
                // being ready or fixed between the scan and the fix.
                ValidateDrive(drive);
                // The result is a case-insensitive copy, so the stored plan item itself is never
                // changed.
                var result = new Dictionary<string, object>(item, StringComparer.OrdinalIgnoreCase);
                // A "started" entry is written before the run, so the journal shows the attempt
                // even if chkdsk hangs or the process is cancelled.
                FeatureJournal.Write("diskScan", "fix", request.RequestId, planId, "started", "开始 chkdsk /f。", new { drive });
                var run = await PerformanceProcesses.RunAsync("chkdsk.exe", PerformanceProcesses.Quote(drive.TrimEnd('\\')) + " /f", timeoutMs, cancellationToken).ConfigureAwait(false);
                result["command"] = "/f";
                result["exitCode"] = run.ExitCode;
                result["timedOut"] = run.TimedOut;
                result["output"] = run.Summary;
                result["ok"] = !run.TimedOut && run.ExitCode == 0;
                // The detail only reports the exit code and points to the raw output. It does not
                // claim that anything was repaired.
                result["detail"] = run.TimedOut ? "chkdsk /f 超时，等待的进程已终止。" : "chkdsk /f 已退出，退出码 " + run.ExitCode.ToString() + "。请依据原始输出判断是否完成或安排下次重启检查；未直接声称已修复。";
                if (!(bool)result["ok"]) result["error"] = result["detail"];
                results.Add(result);
                FeatureJournal.Write("diskScan", "fix", request.RequestId, planId, (bool)result["ok"] ? "success" : "error", PerformanceData.String(result, "detail"), result);
                completed++;
                // Progress is capped at 90 inside the loop. With 3 drives it reports 30, 60 and
                // 90, and the final 100 comes after the loop.
                progress(new FeatureProgress { Percent = completed * 90 / selected.Count, Message = "已处理 " + completed + "/" + selected.Count + " 个磁盘修复命令。" });
            }
            // The plan is removed only after every item has run. A cancellation or an exception
            // partway through leaves the plan in place.
            FeaturePlans.Remove(planId);
            // All() returns true for an empty list, so an empty selection gives an Ok response.
            bool allOk = results.All(x => PerformanceData.Bool(x, "ok"));
            progress(new FeatureProgress { Percent = 100, Message = allOk ? "chkdsk 命令已完成。" : "部分 chkdsk 命令失败。", CanCancel = false });
            return new FeatureResponse
            {
                Ok = allOk,
                Message = allOk ? "所选 chkdsk /f 命令均以退出码 0 结束；具体修复或重启安排以原始输出为准。" : "部分 chkdsk /f 命令未成功，未将其记为修复成功。",
                PlanId = planId,
                Data = new Dictionary<string, object> { { "items", results } }
            };
        }

        /// <summary>
        /// Runs the script with a 90-second limit and parses its JSON output. It returns lists
        /// under the werEvents, systemEvents and errors keys, with each message trimmed to 4000
        /// characters.
        /// </summary>
        private static async Task<Dictionary<string, object>> ReadEventsAsync(CancellationToken cancellationToken)
        {
            // Each query sits in its own try block, so a failure in one still keeps the other's
            // results. "No events found" errors are not recorded. Wer looks back 7 days and System
            // looks back 1 day at levels 1 and 2, with at most 50 events each.
            const string command = @"
$out = [ordered]@{ Wer = @(); System = @(); Errors = @() }
$start = (Get-Date).AddDays(-7)
try {
    $out.Wer = @(Get-WinEvent -FilterHashtable @{ LogName='Application'; ProviderName=@('Windows Error Reporting','Application Error'); StartTime=$start } -MaxEvents 50 -ErrorAction Stop | ForEach-Object {
        [PSCustomObject]@{ RecordId=[string]$_.RecordId; EventId=[string]$_.Id; ProviderName=[string]$_.ProviderName; Level=[string]$_.LevelDisplayName; TimeCreatedUtc=[string]$_.TimeCreated.ToUniversalTime().ToString('o'); Message=[string]$_.Message }
    })
} catch { if ($_.FullyQualifiedErrorId -notmatch 'NoEventsFound|NoMatchingEventsFound') { $out.Errors += ('WER: ' + $_.Exception.Message) } }
try {
    $out.System = @(Get-WinEvent -FilterHashtable @{ LogName='System'; Level=@(1,2); StartTime=(Get-Date).AddDays(-1) } -MaxEvents 50 -ErrorAction Stop | ForEach-Object {
        [PSCustomObject]@{ RecordId=[string]$_.RecordId; EventId=[string]$_.Id; ProviderName=[string]$_.ProviderName; Level=[string]$_.LevelDisplayName; TimeCreatedUtc=[string]$_.TimeCreated.ToUniversalTime().ToString('o'); Message=[string]$_.Message }
    })
} catch { if ($_.FullyQualifiedErrorId -notmatch 'NoEventsFound|NoMatchingEventsFound') { $out.Errors += ('System events: ' + $_.Exception.Message) } }
ConvertTo-Json -InputObject ([PSCustomObject]$out) -Depth 5 -Compress";
            var result = await PerformanceProcesses.RunPowerShellAsync(command, "", 90000, cancellationToken).ConfigureAwait(false);
            PerformanceProcesses.EnsureSuccess(result, "读取 WER 与系统事件");
            // MaxJsonLength is raised because up to 100 full event messages can exceed the
            // serializer's default limit. Output that is not a JSON object throws.
            var root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(result.StandardOutput) as Dictionary<string, object>;
            if (root == null) throw new InvalidOperationException("事件日志查询输出无法解析。");
            // StringList accepts either a single string or a sequence, so the Errors value is read
            // the same way whichever form it deserializes to.
            var errors = StringList(root.TryGetValue("Errors", out object errorObject) ? errorObject : null);
            var wer = PerformanceData.ObjectList(root.TryGetValue("Wer", out object werObject) ? werObject : null);
            var system = PerformanceData.ObjectList(root.TryGetValue("System", out object systemObject) ? systemObject : null);
            foreach (var item in wer.Concat(system)) item["Message"] = PerformanceData.TrimOutput(PerformanceData.String(item, "Message"), 4000);
            return new Dictionary<string, object> { { "werEvents", wer }, { "systemEvents", system }, { "errors", errors } };
        }

        /// <summary>
        /// Precedence is an explicit drive first, then allDrives, then the drive holding the system
        /// directory. Only ready fixed drives are ever returned. A requested "d:" becomes "d:\" and
        /// matches "D:\" without regard to case. If the requested drive is not in the list, the
        /// result is empty and the scan reports events only.
        /// </summary>
        private static List<DriveInfo> SelectedDrives(FeatureRequest request)
        {
            string requested = request.Option("drive", "").Trim();
            var fixedDrives = DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Fixed).ToList();
            if (requested.Length > 0)
            {
                ValidateDrive(requested);
                string root = requested.Length == 2 ? requested + "\\" : requested;
                return fixedDrives.Where(x => x.Name.Equals(root, StringComparison.OrdinalIgnoreCase)).Take(1).ToList();
            }
            if (request.BoolOption("allDrives", false)) return fixedDrives;
            // For a system directory such as C:\Windows\System32 this gives "C:\", which matches
            // DriveInfo.Name.
            string systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
            return fixedDrives.Where(x => x.Name.Equals(systemRoot, StringComparison.OrdinalIgnoreCase)).Take(1).ToList();
        }

        /// <summary>
        /// The pattern accepts one letter, a colon and an optional backslash. "C:" and "c:\" pass,
        /// while "C:\Windows" and "CC:" throw. The drive must also be ready and fixed.
        /// </summary>
        private static void ValidateDrive(string drive)
        {
            if (!Regex.IsMatch(drive ?? "", @"^[A-Za-z]:\\?$")) throw new InvalidOperationException("驱动器必须是固定盘符，例如 C: 或 C:\\。");
            string root = drive.Length == 2 ? drive + "\\" : drive;
            var info = new DriveInfo(root);
            if (!info.IsReady || info.DriveType != DriveType.Fixed) throw new InvalidOperationException("驱动器不是已就绪的固定磁盘：" + root);
        }

        /// <summary>
        /// A string is checked before IEnumerable because a string is itself a sequence of chars.
        /// Null or blank input, and blank entries, yield nothing.
        /// </summary>
        private static List<string> StringList(object value)
        {
            if (value is string text) return string.IsNullOrWhiteSpace(text) ? new List<string>() : new List<string> { text };
            if (value is IEnumerable enumerable) return enumerable.Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            return new List<string>();
        }

        /// <summary>
        /// Returns the first non-blank line, or "无输出" when there is none. A 450-character line is
        /// cut to its first 300 characters with "…" added.
        /// </summary>
        private static string FirstLine(string value)
        {
            string line = (value ?? "").Replace("\r", "").Split('\n').FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "无输出";
            return line.Length > 300 ? line.Substring(0, 300).Trim() + "…" : line.Trim();
        }
    }
}
