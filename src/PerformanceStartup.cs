/*
 * Lists and toggles the commands Windows starts at logon from three sources: the Run and RunOnce
 * registry keys, the per-user and all-users Startup folders, and scheduled tasks. ExecuteAsync
 * dispatches by action. A scan gathers every source into item dictionaries, stores them as a plan
 * and returns its id. A later apply, disable or restore call selects items from that plan and
 * changes each one. Disabling never deletes anything: a registry value is rewritten with a marker
 * prefix and the encoded command, a folder file gets a suffix, and a task is switched off through
 * schtasks. The next scan recognizes both markers, so disabled items reappear as restorable, and
 * each change is backed up and journaled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace BelmeFen
{
    /// <summary>
    /// 优化自启：扫描注册表开机自启项、启动文件夹快捷方式和计划任务，
    /// 支持备份、恢复和禁用。该模块仅影响开机自启命令而不动正在运行的进程。
    /// </summary>
    internal static class PerformanceStartup
    {
        /// <summary>
        /// Marker written in front of a disabled Run value. Scan and apply both test for it with an
        /// ordinal, case-sensitive comparison.
        /// </summary>
        private const string DisabledPrefix = "BelmeFenDisabled:";
        /// <summary>
        /// Appended to a Startup folder file name to disable it. Unlike the registry prefix, it is
        /// matched case-insensitively.
        /// </summary>
        private const string DisabledSuffix = ".belmefen-disabled";

        /// <summary>
        /// The action is lowercased with the invariant culture, so "Scan" and "SCAN" behave like
        /// "scan". Any other action returns an error response instead of throwing.
        /// </summary>
        internal static async Task<FeatureResponse> ExecuteAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            string action = request.Action.ToLowerInvariant();
            if (action == "scan")
            {
                return await ScanAsync(request, progress, cancellationToken).ConfigureAwait(false);
            }

            if (action == "apply" || action == "disable" || action == "restore")
            {
                return await ApplyAsync(request, action, progress, cancellationToken).ConfigureAwait(false);
            }

            return FeatureResponse.Error(
                "startup 支持 scan、apply（禁用/恢复）、disable 和 restore；所有变更均需 scan 返回的 planId。", null);
        }

        /// <summary>
        /// Reads the three sources in a fixed order, all appending to the same item and error
        /// lists. Cancellation is checked after the registry pass and passed into the task scan,
        /// but not during the folder pass. A failure in one source is recorded in errors and does
        /// not stop the others.
        /// </summary>
        private static async Task<FeatureResponse> ScanAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
            List<string> errors = new List<string>();
            progress(new FeatureProgress { Percent = 5, Message = "正在读取启动注册表项…" });
            ScanRegistry(items, errors);
            cancellationToken.ThrowIfCancellationRequested();
            progress(new FeatureProgress { Percent = 35, Message = "正在读取启动文件夹…" });
            ScanFolders(items, errors);
            progress(new FeatureProgress { Percent = 55, Message = "正在读取计划任务…" });
            bool tasksAvailable = await ScanScheduledTasks(items, errors, cancellationToken).ConfigureAwait(false);
            // The plan is built from everything found, including protected tasks and items that
            // cannot be changed. The returned id is what later change calls must pass back.
            string planId = FeaturePlans.Create("startup", items, 30);
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "items", items }, { "errors", errors }, { "scheduledTasksAvailable", tasksAvailable },
                { "protectedTaskPolicy", "Microsoft 系统计划任务仅预览，不允许通过此模块禁用或恢复。" }
            };
            FeatureJournal.Write("startup", "scan", request.RequestId, planId, "success", "启动项扫描完成。",
                new
                {
                    count = items.Count,
                    errors = errors.Count
                });
            progress(new FeatureProgress { Percent = 100, Message = "启动项扫描完成。", CanCancel = false });
            return FeatureResponse.Success("发现 " + items.Count.ToString(CultureInfo.InvariantCulture) + " 个启动项。预览不会更改系统。", data, planId);
        }

        /// <summary>
        /// Each selected item is handled independently: a failure is stored on that item's result,
        /// and the loop moves on to the next one. Only cancellation stops the loop, and it then
        /// propagates to the caller.
        /// </summary>
        private static async Task<FeatureResponse> ApplyAsync(FeatureRequest request, string action, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            string planId = request.Option("planId", "").Trim();
            // Items come from the stored plan, not from the request, so the values checked later
            // are the ones the scan recorded.
            List<Dictionary<string, object>> selected = FeaturePlans.Select("startup", planId, request.ItemsOption("items"));
            List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
            int completed = 0;
            foreach (Dictionary<string, object> sourceItem in selected)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await PerformanceRuntime.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
                // The result starts as a case-insensitive copy of the plan item, so every scanned
                // field is echoed back alongside operation, ok, enabled and detail or error.
                Dictionary<string, object> result = new Dictionary<string, object>(sourceItem, StringComparer.OrdinalIgnoreCase);
                bool currentlyEnabled = PerformanceData.Bool(sourceItem, "enabled", true);
                // "restore" always restores. "disable" always disables. "apply" flips the scanned
                // state: an item scanned with enabled=false is restored, and any other item,
                // including one with no enabled key, is disabled.
                string operation = action == "restore" || (action == "apply" && !currentlyEnabled) ? "restore" : "disable";
                result["operation"] = operation;
                FeatureJournal.Write("startup", operation, request.RequestId, planId, "started",
                    "准备处理启动项。", result);
                try
                {
                    string kind = PerformanceData.String(sourceItem, "kind", "");
                    // This check runs before kind dispatch, so a protected scheduled task is
                    // rejected even if the client asks for it explicitly.
                    if (PerformanceData.Bool(sourceItem, "protected", false))
                    {
                        throw new InvalidOperationException("受保护的系统计划任务不允许修改。");
                    }

                    if (kind == "registry")
                    {
                        ApplyRegistry(sourceItem, operation);
                    }
                    else if (kind == "startupFolder")
                    {
                        ApplyFolder(sourceItem, operation);
                    }
                    else if (kind == "scheduledTask")
                    {
                        await ApplyScheduledTask(sourceItem, operation, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        throw new InvalidOperationException("未知启动项类型：" + kind);
                    }

                    result["ok"] = true;
                    result["enabled"] = operation == "restore";
                    result["detail"] = operation == "restore" ? "已从备份恢复启动项。" : "已备份并禁用启动项。";
                }
                catch (Exception error) when (!(error is OperationCanceledException))
                {
                    result["ok"] = false;
                    result["error"] = error.Message;
                }

                results.Add(result);
                FeatureJournal.Write("startup", operation, request.RequestId, planId,
                    PerformanceData.Bool(result, "ok", false) ? "success" : "error",
                    PerformanceData.String(result, "error", PerformanceData.String(result, "detail", "")), result);
                completed++;
                progress(new FeatureProgress
                {
                    Percent = 10 + completed * 85 / selected.Count,
                    Message = "已处理 " + completed + "/" + selected.Count + " 个启动项。"
                });
            }

            // Reached only when the loop finishes. A cancellation exception leaves the method
            // before this line.
            FeaturePlans.Remove(planId);
            // An empty selection gives an empty results list, and All returns true for it, so the
            // response reports success.
            bool allOk = results.All(x => PerformanceData.Bool(x, "ok", false));
            progress(new FeatureProgress { Percent = 100, Message = allOk ? "启动项变更完成。" : "部分启动项处理失败。", CanCancel = false });
            return new FeatureResponse
            {
                Ok = allOk,
                Message = allOk ? "所选启动项已处理；操作结果已写入事务日志。" : "部分启动项未处理，请查看每项错误并重新扫描。",
                PlanId = planId,
                Data = new Dictionary<string, object> { { "items", results } }
            };
        }

        /// <summary>
        /// Each of the six locations from RegistryLocations is opened read-only, and a missing key
        /// is simply skipped.
        /// </summary>
        private static void ScanRegistry(List<Dictionary<string, object>> items, List<string> errors)
        {
            foreach (RegistryLocation location in RegistryLocations())
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(location.Hive, location.View))
                    using (RegistryKey key = baseKey.OpenSubKey(location.Path, false))
                    {
                        if (key == null)
                        {
                            continue;
                        }

                        // Any hive other than CurrentUser is labelled HKLM; RegistryLocations
                        // yields only those two hives.
                        string hiveName = location.Hive == RegistryHive.CurrentUser ? "HKCU" : "HKLM";
                        foreach (string valueName in key.GetValueNames())
                        {
                            RegistryValueKind kind = key.GetValueKind(valueName);
                            // DoNotExpandEnvironmentNames keeps %VAR% references as stored. The
                            // later comparison and rewrite then use the literal text rather than
                            // an expanded path.
                            string storedCommand = Convert.ToString(
                                key.GetValue(valueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames),
                                CultureInfo.InvariantCulture) ?? "";
                            bool enabled = !storedCommand.StartsWith(DisabledPrefix, StringComparison.Ordinal);
                            string originalCommand = enabled ? storedCommand : DecodeDisabled(storedCommand);
                            // The display path includes the hive and value name, so a value of
                            // the same name under both HKLM views gets the same display path; the
                            // Id adds the view, so each of the two keeps an id of its own.
                            string displayPath = hiveName + "\\" + location.Path + "\\" + valueName;
                            Dictionary<string, object> item = PerformanceData.Item(
                                PerformanceData.Id("registry", location.View + ":" + displayPath), valueName, displayPath, originalCommand, 0);
                            item["kind"] = "registry";
                            item["enabled"] = enabled;
                            item["hive"] = location.Hive.ToString();
                            item["view"] = (int)location.View;
                            item["registryPath"] = location.Path;
                            item["valueName"] = valueName;
                            item["valueKind"] = kind.ToString();
                            item["originalCommand"] = originalCommand;
                            // Only String and ExpandString values can be disabled, because
                            // ApplyRegistry rewrites the value as text of the same kind. Other
                            // kinds are listed but offered for neither action while enabled.
                            item["canDisable"] = enabled && (kind == RegistryValueKind.String || kind == RegistryValueKind.ExpandString);
                            item["canRestore"] = !enabled;
                            items.Add(item);
                        }
                    }
                }
                catch (Exception error) when (error is UnauthorizedAccessException || error is IOException || error is System.Security.SecurityException || error is InvalidOperationException)
                {
                    // Access and I/O failures and a corrupt disabled value are collected per
                    // location. Other exceptions are not caught here.
                    errors.Add(location.Hive + "\\" + location.Path + ": " + error.Message);
                }
            }
        }

        /// <summary>
        /// Scans the current user's Startup folder and the all-users one. Empty results and
        /// duplicate paths (compared case-insensitively) are dropped first, so a folder shared by
        /// both lookups is read once.
        /// </summary>
        private static void ScanFolders(List<Dictionary<string, object>> items, List<string> errors)
        {
            foreach (string directory in new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)
                }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Directory.Exists(directory))
                {
                    continue;
                }

                string[] files;
                try
                {
                    // If a folder cannot be listed, an error is recorded and the scan continues
                    // with the next folder.
                    files = Directory.GetFiles(directory);
                }
                catch (Exception error)
                {
                    errors.Add(directory + ": " + error.Message);
                    continue;
                }

                foreach (string path in files)
                {
                    // Reparse points are skipped, so only ordinary files in the folder itself are
                    // listed; subfolders are not searched.
                    if (SafeFileSystem.IsReparsePoint(path))
                    {
                        continue;
                    }

                    string name = Path.GetFileName(path);
                    if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A file ending in the suffix is reported as disabled, and its original path
                    // is the same path with the suffix removed.
                    bool enabled = !name.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase);
                    string originalPath = enabled ? path : path.Substring(0, path.Length - DisabledSuffix.Length);
                    Dictionary<string, object> item = PerformanceData.Item(
                        PerformanceData.Id("startupFolder", path), Path.GetFileName(originalPath), path, originalPath, 0);
                    item["kind"] = "startupFolder";
                    item["enabled"] = enabled;
                    item["originalPath"] = originalPath;
                    item["canDisable"] = enabled;
                    item["canRestore"] = !enabled;
                    items.Add(item);
                }
            }
        }

        /// <summary>
        /// Runs a PowerShell query and parses its JSON output. Returns false, with a message in
        /// errors, when the command times out, exits non-zero or its output cannot be parsed;
        /// otherwise returns true.
        /// </summary>
        private static async Task<bool> ScanScheduledTasks(List<Dictionary<string, object>> items, List<string> errors, CancellationToken cancellationToken)
        {
            // Only the first action of each task is reported. Wrapping the results in @() and
            // passing them through -InputObject keeps the JSON an array even when there is a
            // single task.
            PerformanceProcessResult result = await PerformanceProcesses.RunPowerShellAsync(@"
$tasks = @(Get-ScheduledTask -ErrorAction Stop | ForEach-Object {
    $task = $_
    $action = @($task.Actions | Select-Object -First 1)[0]
    [PSCustomObject]@{
        TaskName = [string]$task.TaskName
        TaskPath = [string]$task.TaskPath
        State = [string]$task.State
        Execute = if ($null -eq $action) { '' } else { [string]$action.Execute }
        Arguments = if ($null -eq $action) { '' } else { [string]$action.Arguments }
    }
})
ConvertTo-Json -InputObject $tasks -Depth 4 -Compress", "", 120000, cancellationToken).ConfigureAwait(false);
            if (result.TimedOut || result.ExitCode != 0)
            {
                errors.Add("计划任务读取失败：" + (result.TimedOut ? "命令超时。" : "退出码 " + result.ExitCode + " " + result.Summary));
                return false;
            }

            try
            {
                // Empty output is treated as an empty task list rather than as a parse error.
                object document = string.IsNullOrWhiteSpace(result.StandardOutput)
                    ? new object[0]
                    : new JavaScriptSerializer().DeserializeObject(result.StandardOutput);
                foreach (Dictionary<string, object> task in PerformanceData.ObjectList(document))
                {
                    string name = PerformanceData.String(task, "TaskName", "");
                    string taskPath = PerformanceData.String(task, "TaskPath", "\\");
                    // TaskPath normally ends with a backslash, but one is added if missing. For
                    // example, "\Tools" and "Backup" give "\Tools\Backup".
                    string fullPath = (taskPath.EndsWith("\\") ? taskPath : taskPath + "\\") + name;
                    string state = PerformanceData.String(task, "State", "Unknown");
                    // Only the state "Disabled" counts as disabled; Ready, Running, Unknown and
                    // any other state count as enabled.
                    bool enabled = !state.Equals("Disabled", StringComparison.OrdinalIgnoreCase);
                    // Tasks under the \Microsoft\ folder are marked protected, which turns off
                    // canDisable and canRestore and makes ApplyAsync reject them.
                    bool protectedTask = taskPath.StartsWith("\\Microsoft\\", StringComparison.OrdinalIgnoreCase);
                    string command = PerformanceData.String(task, "Execute", "");
                    string arguments = PerformanceData.String(task, "Arguments", "");
                    Dictionary<string, object> item = PerformanceData.Item(
                        PerformanceData.Id("scheduledTask", fullPath), name, fullPath,
                        (command + " " + arguments).Trim() + "；状态=" + state, 0);
                    item["kind"] = "scheduledTask";
                    item["enabled"] = enabled;
                    item["state"] = state;
                    item["taskName"] = name;
                    item["taskPath"] = taskPath;
                    item["protected"] = protectedTask;
                    item["canDisable"] = enabled && !protectedTask;
                    item["canRestore"] = !enabled && !protectedTask;
                    items.Add(item);
                }

                return true;
            }
            catch (Exception error)
            {
                errors.Add("计划任务输出解析失败：" + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Re-reads the live value, decodes it if it carries the disabled marker, and requires it
        /// to equal the command recorded by the scan before writing anything. A value edited or
        /// removed since the scan fails this check, so the scanned data never overwrites it.
        /// </summary>
        private static void ApplyRegistry(Dictionary<string, object> item, string operation)
        {
            // The hive and value kind are parsed back from their enum names, and the view from the
            // integer the scan stored.
            RegistryHive hive = (RegistryHive)Enum.Parse(typeof(RegistryHive), PerformanceData.String(item, "hive", ""), true);
            RegistryView view = (RegistryView)PerformanceData.Long(item, "view", 0);
            string path = PerformanceData.String(item, "registryPath", "");
            string valueName = PerformanceData.String(item, "valueName", "");
            string expectedSource = PerformanceData.String(item, "originalCommand", "");
            RegistryValueKind kind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), PerformanceData.String(item, "valueKind", ""), true);
            // Checked again here because ApplyAsync does not consult canDisable or canRestore.
            if (kind != RegistryValueKind.String && kind != RegistryValueKind.ExpandString)
            {
                throw new InvalidOperationException("仅支持备份字符串类型的 Run 值。");
            }

            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey key = baseKey.OpenSubKey(path, true))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("注册表启动项已不存在，请重新扫描。");
                }

                string current = Convert.ToString(key.GetValue(valueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames), CultureInfo.InvariantCulture) ?? "";
                bool enabled = !current.StartsWith(DisabledPrefix, StringComparison.Ordinal);
                string original = enabled ? current : DecodeDisabled(current);
                if (!original.Equals(expectedSource, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("注册表值已在扫描后改变，请重新扫描。");
                }

                if (operation == "disable")
                {
                    if (!enabled)
                    {
                        throw new InvalidOperationException("该启动项已经禁用。");
                    }

                    // The backup is saved before the value is overwritten, so a failure while
                    // saving leaves the registry unchanged.
                    FeatureJournal.SaveBackup("startup", PerformanceData.String(item, "id", ""), item);
                    // The disabled value keeps the original value kind and stores the prefix plus
                    // the Base64 of the UTF-8 command. For example, "ab" becomes
                    // "BelmeFenDisabled:YWI=". Scan and restore decode it back exactly, so the
                    // command text is never lost.
                    key.SetValue(valueName, DisabledPrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(original)), kind);
                }
                else
                {
                    if (enabled)
                    {
                        throw new InvalidOperationException("该启动项已经启用。");
                    }

                    // The decoded command is written back under the same value name and kind,
                    // which undoes the disabled form exactly.
                    key.SetValue(valueName, original, kind);
                }
            }
        }

        /// <summary>
        /// Disabling renames the file by adding the suffix, and restoring renames it back. Before
        /// each rename, the file is copied to a payload file named after the item id in the backup
        /// folder. Both operations use the same payload name, so the later copy overwrites the
        /// earlier one.
        /// </summary>
        private static void ApplyFolder(Dictionary<string, object> item, string operation)
        {
            string path = PerformanceData.String(item, "path", "");
            string originalPath = PerformanceData.String(item, "originalPath", "");
            // For a restore, the path is the disabled file, and the suffix is stripped to get the
            // expected original. For example, "x.lnk.belmefen-disabled" becomes "x.lnk".
            string expectedCurrent = operation == "restore" ? path.Substring(0, path.Length - DisabledSuffix.Length) : path;
            // The path from the plan must match the original path the scan derived from it,
            // compared case-insensitively.
            if (!originalPath.Equals(expectedCurrent, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("启动文件路径不一致。");
            }

            string itemId = PerformanceData.String(item, "id", "");
            string backupDirectory = Path.Combine(FeatureJournal.BackupDirectory, "startup");
            Directory.CreateDirectory(backupDirectory);
            string payload = Path.Combine(backupDirectory, itemId + ".payload");
            if (operation == "disable")
            {
                // The file must still exist under its scanned name before it is copied and
                // renamed.
                if (!File.Exists(path) || !Path.GetFileName(path).Equals(Path.GetFileName(originalPath), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("启动文件已改变，请重新扫描。");
                }

                // The copy and its manifest are written before the move, so an interrupted move
                // still leaves a copy of the file.
                File.Copy(path, payload, true);
                FeatureJournal.SaveBackup("startup", itemId + ".manifest", new { source = item, file = payload });
                File.Move(path, path + DisabledSuffix);
                item["backupPath"] = payload;
                return;
            }

            if (!File.Exists(path) || !path.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("禁用的启动文件不存在，请重新扫描。");
            }

            // The restore refuses to overwrite a file that now occupies the original name. The
            // disabled copy is left in place and the item is reported as failed.
            if (File.Exists(originalPath))
            {
                throw new IOException("原启动位置已有同名文件，已避免覆盖：" + originalPath);
            }

            File.Copy(path, payload, true);
            FeatureJournal.SaveBackup("startup", itemId + ".restore", new { source = item, file = payload });
            File.Move(path, originalPath);
            item["backupPath"] = payload;
        }

        /// <summary>
        /// Saves the plan item as a backup keyed by id and operation, then runs schtasks /Change
        /// with /DISABLE or /ENABLE on the full task path. If EnsureSuccess throws, ApplyAsync
        /// records that message as the item's error.
        /// </summary>
        private static async Task ApplyScheduledTask(Dictionary<string, object> item, string operation, CancellationToken cancellationToken)
        {
            string path = PerformanceData.String(item, "path", "");
            string command = operation == "disable" ? "/DISABLE" : "/ENABLE";
            FeatureJournal.SaveBackup("startup", PerformanceData.String(item, "id", "") + "." + operation, item);
            PerformanceProcessResult result = await PerformanceProcesses.RunAsync(
                "schtasks.exe", "/Change /TN " + PerformanceProcesses.Quote(path) + " " + command,
                60000, cancellationToken, null, false).ConfigureAwait(false);
            PerformanceProcesses.EnsureSuccess(result, operation == "disable" ? "禁用计划任务" : "恢复计划任务");
        }

        /// <summary>
        /// Removes the marker prefix and decodes the rest as Base64, then as UTF-8. Any decoding
        /// failure is rethrown as InvalidOperationException, which both the registry scan and
        /// ApplyAsync catch.
        /// </summary>
        private static string DecodeDisabled(string value)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value.Substring(DisabledPrefix.Length)));
            }
            catch (Exception error)
            {
                throw new InvalidOperationException("启卫禁用的注册表备份值已损坏。", error);
            }
        }

        /// <summary>
        /// Yields six locations: for each of Run and RunOnce, HKCU in the 64-bit view, then HKLM in
        /// both the 64-bit and 32-bit views. The two HKLM views can hold different values, so each
        /// is read separately.
        /// </summary>
        private static IEnumerable<RegistryLocation> RegistryLocations()
        {
            string[] paths = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce" };
            foreach (string path in paths)
            {
                yield return new RegistryLocation { Hive = RegistryHive.CurrentUser, View = RegistryView.Registry64, Path = path };
                yield return new RegistryLocation { Hive = RegistryHive.LocalMachine, View = RegistryView.Registry64, Path = path };
                yield return new RegistryLocation { Hive = RegistryHive.LocalMachine, View = RegistryView.Registry32, Path = path };
            }
        }

        /// <summary>
        /// Plain holder for one registry location; the scan reads its fields and records them on
        /// each item so ApplyRegistry can reopen the same key.
        /// </summary>
        private sealed class RegistryLocation
        {
            internal RegistryHive Hive;
            internal RegistryView View;
            internal string Path;
        }
    }
}
