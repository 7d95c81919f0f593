/*
 * Checks for and installs application upgrades through the winget command line. ExecuteAsync sends
 * a request either to a scan or to an apply. The scan runs `winget upgrade`, turns its table into
 * item dictionaries with ParseUpgrades, and stores them under a plan id. The apply reads back the
 * chosen items of that plan and runs one exact winget upgrade per item. A scan must therefore come
 * before an apply, and the plan id that scan returns is what links the two calls. Each step is
 * reported through the progress callback and written to the feature journal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BelmeFen
{
    internal static class PerformanceUpdates
    {
        internal static async Task<FeatureResponse> ExecuteAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            // Action is lowered with the invariant culture, so "Scan" or "UPGRADE" also match. Any
            // other value gets an error response, not an exception.
            string operation = request.Action.ToLowerInvariant();
            if (operation == "scan" || operation == "list") return await ScanAsync(request, progress, cancellationToken).ConfigureAwait(false);
            if (operation == "apply" || operation == "upgrade") return await ApplyAsync(request, progress, cancellationToken).ConfigureAwait(false);
            return FeatureResponse.Error("updates 支持 scan/list 和 apply/upgrade；升级需要 planId、items 和 confirmed=true。");
        }

        private static async Task<FeatureResponse> ScanAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            progress(new FeatureProgress { Percent = 10, Message = "正在调用 winget 检查可用更新…" });
            // The listing may run for up to 240000 ms, which is four minutes. The result goes
            // through EnsureSuccess before any output is parsed.
            PerformanceProcessResult result = await PerformanceProcesses.RunAsync("winget.exe", "upgrade --accept-source-agreements --disable-interactivity", 240000, cancellationToken).ConfigureAwait(false);
            PerformanceProcesses.EnsureSuccess(result, "winget 检查更新");
            List<Dictionary<string, object>> updates = ParseUpgrades(result.StandardOutput);
            // The parsed rows are stored under the "updates" feature. The id returned here is the
            // planId that an apply request must send back.
            string planId = FeaturePlans.Create("updates", updates, 20);
            // Only the raw output copy in the response is cut to 12000 characters. The items were
            // parsed from the full output before this.
            Dictionary<string, object> data = new Dictionary<string, object> { ["items"] = updates, ["exitCode"] = result.ExitCode, ["wingetOutput"] = PerformanceData.TrimOutput(result.StandardOutput, 12000), ["exactMatch"] = true };
            FeatureJournal.Write("updates", "scan", request.RequestId, planId, "success", "winget 更新检查完成。", new { updates.Count, result.ExitCode });
            progress(new FeatureProgress { Percent = 100, Message = "更新检查完成。", CanCancel = false });
            return FeatureResponse.Success("winget 返回 " + updates.Count.ToString(CultureInfo.InvariantCulture) + " 个可解析更新；尚未执行升级。", data, planId);
        }

        private static async Task<FeatureResponse> ApplyAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            string planId = request.Option("planId", "").Trim();
            List<Dictionary<string, object>> selected = FeaturePlans.Select("updates", planId, request.ItemsOption("items"));
            // Items are selected from the plan before confirmation is checked. Without
            // confirmed=true nothing is run, and the error carries planId so the caller can resend
            // the same plan with confirmation.
            if (!request.BoolOption("confirmed")) return FeatureResponse.Error("应用升级会运行安装程序，默认拒绝。确认升级请显式设置 options.confirmed=true。", new Dictionary<string, object> { ["planId"] = planId });
            List<Dictionary<string, object>> results = new List<Dictionary<string, object>>(); int completed = 0;
            foreach (Dictionary<string, object> item in selected)
            {
                // Cancellation and pause are checked only between packages. A winget process that
                // is already running gets the token only through RunAsync.
                cancellationToken.ThrowIfCancellationRequested(); await PerformanceRuntime.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
                string id = PerformanceData.String(item, "packageId"), version = PerformanceData.String(item, "availableVersion"), source = PerformanceData.String(item, "source");
                // The outcome fields go on a copy with case-insensitive keys, so the plan's own
                // dictionary is not changed here.
                Dictionary<string, object> resultItem = new Dictionary<string, object>(item, StringComparer.OrdinalIgnoreCase);
                // The quoted id together with --exact limits winget to that one package id.
                string arguments = "upgrade --id " + PerformanceProcesses.Quote(id) + " --exact --accept-source-agreements --accept-package-agreements --disable-interactivity";
                // A version is pinned only when IsUsableVersion accepts it. Otherwise winget runs
                // without --version.
                if (IsUsableVersion(version)) arguments += " --version " + PerformanceProcesses.Quote(version);
                // --source is added only for the two known source names, lowered. Any other source
                // text is dropped.
                if (source.Equals("winget", StringComparison.OrdinalIgnoreCase) || source.Equals("msstore", StringComparison.OrdinalIgnoreCase)) arguments += " --source " + source.ToLowerInvariant();
                // Progress covers 0–90 across the packages with integer division. With 4 items the
                // steps are 0, 22, 45 and 67, and the last update after the loop body is 90.
                progress(new FeatureProgress { Percent = completed * 90 / selected.Count, Message = "正在通过 winget 精确升级 " + id + "…" });
                FeatureJournal.Write("updates", "upgrade", request.RequestId, planId, "started", "开始精确升级 " + id, new { packageId = id, version });
                // Each package gets up to 1200000 ms, which is twenty minutes.
                PerformanceProcessResult process = await PerformanceProcesses.RunAsync("winget.exe", arguments, 1200000, cancellationToken).ConfigureAwait(false);
                // An item counts as successful only when winget did not time out and exited with
                // code 0.
                resultItem["ok"] = !process.TimedOut && process.ExitCode == 0;
                resultItem["exitCode"] = process.ExitCode;
                resultItem["timedOut"] = process.TimedOut;
                resultItem["output"] = process.Summary;
                resultItem["detail"] = process.TimedOut ? "winget 升级超时，进程已终止。" : "winget 已退出，退出码 " + process.ExitCode.ToString(CultureInfo.InvariantCulture) + "。";
                // "error" is set only on failed items, and it repeats the detail text.
                if (!PerformanceData.Bool(resultItem, "ok")) resultItem["error"] = resultItem["detail"];
                results.Add(resultItem);
                FeatureJournal.Write("updates", "upgrade", request.RequestId, planId, PerformanceData.Bool(resultItem, "ok") ? "success" : "error", PerformanceData.String(resultItem, "detail"), resultItem);
                completed++; progress(new FeatureProgress { Percent = completed * 90 / selected.Count, Message = "已处理 " + completed + "/" + selected.Count + " 个更新。" });
            }
            // FeaturePlans.Remove is called only after every selected item has run. All() over an
            // empty result list is true, so an empty selection reports Ok.
            FeaturePlans.Remove(planId); bool all = results.All(x => PerformanceData.Bool(x, "ok"));
            progress(new FeatureProgress { Percent = 100, Message = all ? "winget 升级命令已完成。" : "部分升级失败。", CanCancel = false });
            // Ok is false as soon as any single package failed. Each package's own outcome is in
            // its entry under "items".
            return new FeatureResponse { Ok = all, Message = all ? "所选 winget 命令均以退出码 0 完成；请查看各项原始输出确认安装器结果。" : "部分 winget 升级未成功，未将非零退出码或超时记为成功。", PlanId = planId, Data = new Dictionary<string, object> { ["items"] = results } };
        }

        /// <summary>
        /// Parses winget's column table in two ways. A header line that contains Name, Id and
        /// Version gives the start offset of each column, and later rows are cut at those offsets.
        /// A row that cannot be cut this way is tried against a regular expression instead. Package
        /// ids that repeat, compared without case, keep only their first row.
        /// </summary>
        internal static List<Dictionary<string, object>> ParseUpgrades(string output)
        {
            // Terminal escape sequences are removed before splitting, so that the character
            // offsets in the header and the data rows line up.
            string[] lines = Regex.Replace(output ?? "", "\\x1B\\[[0-9;?]*[ -/]*[@-~]", "").Replace("\r", "").Split('\n');
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>(); HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int idColumn = -1, versionColumn = -1, availableColumn = -1, sourceColumn = -1;
            foreach (string rawLine in lines)
            {
                string line = rawLine.TrimEnd();
                if (line.IndexOf("Name", StringComparison.OrdinalIgnoreCase) >= 0 && line.IndexOf("Id", StringComparison.OrdinalIgnoreCase) >= 0 && line.IndexOf("Version", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Each header word is searched for after the previous one. For the header
                    // "Name   Id      Version  Available Source" this gives Id 7, Version 15,
                    // Available 24 and Source 34. Source is searched for after Version when there
                    // is no Available column.
                    idColumn = line.IndexOf("Id", StringComparison.OrdinalIgnoreCase); versionColumn = line.IndexOf("Version", idColumn + 2, StringComparison.OrdinalIgnoreCase); availableColumn = line.IndexOf("Available", versionColumn + 7, StringComparison.OrdinalIgnoreCase); sourceColumn = line.IndexOf("Source", availableColumn >= 0 ? availableColumn + 9 : versionColumn + 7, StringComparison.OrdinalIgnoreCase); continue;
                }
                Dictionary<string, object> item = null;
                // Column cutting needs a header seen earlier with Id after column 0, and a row
                // that reaches the Version column. Separator lines made of hyphens or box-drawing
                // dashes are skipped.
                if (idColumn > 0 && versionColumn > idColumn && line.Length > versionColumn && !line.TrimStart().StartsWith("-") && !line.TrimStart().StartsWith("─"))
                {
                    // A row shorter than the offsets expect makes Substring throw
                    // ArgumentOutOfRangeException, which is an ArgumentException. Such a row then
                    // falls through to the regex.
                    try
                    {
                        string id = line.Substring(idColumn, Math.Min(versionColumn, line.Length) - idColumn).Trim();
                        // Each field runs from its own column to the next column or to the end of
                        // the line. Available and Source come out empty when their column is
                        // missing.
                        string current = line.Substring(versionColumn, Math.Min(availableColumn > versionColumn ? availableColumn : line.Length, line.Length) - versionColumn).Trim();
                        string available = availableColumn > versionColumn && line.Length > availableColumn ? line.Substring(availableColumn, Math.Min(sourceColumn > availableColumn ? sourceColumn : line.Length, line.Length) - availableColumn).Trim() : "";
                        string source = sourceColumn > availableColumn && line.Length > sourceColumn ? line.Substring(sourceColumn).Trim() : "";
                        string name = line.Substring(0, Math.Min(idColumn, line.Length)).Trim();
                        // A row is built only when it has a package id without spaces and both
                        // versions are non-empty. Otherwise the regex gets a try.
                        if (IsPackageId(id) && current.Length > 0 && available.Length > 0) item = CreateItem(name, id, current, available, source);
                    }
                    catch (ArgumentException) { }
                }
                if (item == null)
                {
                    // The name is matched lazily and the id must contain a dot. For example, "Foo
                    // App  Foo.App 1.0 1.2 winget" gives name "Foo App", id "Foo.App", versions
                    // 1.0 and 1.2, and source winget.
                    Match match = Regex.Match(line, "^(?<name>.+?)\\s+(?<id>[A-Za-z0-9][A-Za-z0-9._-]*\\.[A-Za-z0-9._-]+)\\s+(?<current>\\S+)\\s+(?<available>\\S+)(?:\\s+(?<source>winget|msstore))?\\s*$", RegexOptions.IgnoreCase);
                    if (match.Success) item = CreateItem(match.Groups["name"].Value.Trim(), match.Groups["id"].Value, match.Groups["current"].Value, match.Groups["available"].Value, match.Groups["source"].Value);
                }
                // HashSet.Add returns false for an id already seen, so a duplicate row is dropped.
                if (item != null && ids.Add(PerformanceData.String(item, "packageId"))) rows.Add(item);
            }
            return rows;
        }

        private static Dictionary<string, object> CreateItem(string name, string id, string current, string available, string source)
        {
            // When the name is blank, the id is used as the display name. The version text is
            // shown as "current → available".
            Dictionary<string, object> item = PerformanceData.Item(PerformanceData.Id("winget", id), string.IsNullOrWhiteSpace(name) ? id : name, "winget://upgrade/" + id, current + " → " + available, 0);
            item["kind"] = "applicationUpdate"; item["packageId"] = id; item["currentVersion"] = current; item["availableVersion"] = available; item["source"] = source ?? ""; item["exactMatch"] = true; return item;
        }
        /// <summary>
        /// An id is rejected when it is blank, longer than 256 characters, or contains whitespace
        /// or NUL.
        /// </summary>
        private static bool IsPackageId(string id) { return !string.IsNullOrWhiteSpace(id) && id.Length <= 256 && !id.Any(char.IsWhiteSpace) && id.IndexOfAny(new[] { '\r', '\n', '\0' }) < 0; }
        /// <summary>
        /// "Unknown", "&gt;", strings with whitespace and versions longer than 128 characters are
        /// not passed to --version.
        /// </summary>
        private static bool IsUsableVersion(string version) { return !string.IsNullOrWhiteSpace(version) && !version.Equals("Unknown", StringComparison.OrdinalIgnoreCase) && version != ">" && version.Length <= 128 && !version.Any(char.IsWhiteSpace); }
    }
}
