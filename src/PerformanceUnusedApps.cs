/*
 * Finds installed Windows applications from the Uninstall registry keys, matches each to last-use
 * times gathered from UserAssist registry values and Prefetch files, and can run their registered
 * uninstall commands. A scan builds one dictionary per app, adds the newest usage record found for
 * any of its executable file names, stores the sorted list through FeaturePlans.Create and returns
 * the plan id. An apply call passes that plan id and the selected items to FeaturePlans.Select and
 * requires confirmed=true. It then rereads each uninstall command from the registry, refuses to
 * run it if it changed since the scan, and reports success only when the process exits with 0 and
 * the registry entry is gone. Apps with no matching usage record are never marked unused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BelmeFen
{
    internal static class PerformanceUnusedApps
    {
        /// <summary>
        /// One observed launch time for an executable file name, tagged with the source that
        /// produced it; several records can share a name, and Scan keeps the newest.
        /// </summary>
        private sealed class UsageRecord
        {
            internal DateTime LastUsedUtc;
            internal string ExecutableName = "";
            internal string Source = "";
        }

        /// <summary>
        /// The action is lowercased with the invariant culture, so "Scan" and "SCAN" both reach
        /// Scan; any other action returns an error response instead of throwing.
        /// </summary>
        internal static async System.Threading.Tasks.Task<FeatureResponse> ExecuteAsync(FeatureRequest request, Action<FeatureProgress> progress, System.Threading.CancellationToken cancellationToken)
        {
            string action = request.Action.ToLowerInvariant();
            if (action == "scan" || action == "list") return Scan(request, progress, cancellationToken);
            if (action == "apply" || action == "uninstall") return await ApplyAsync(request, progress, cancellationToken).ConfigureAwait(false);
            return FeatureResponse.Error("unusedApps 支持 scan/list 和 apply/uninstall；卸载必须提供 planId、items 和 confirmed=true。");
        }

        private static FeatureResponse Scan(FeatureRequest request, Action<FeatureProgress> progress, System.Threading.CancellationToken cancellationToken)
        {
            var apps = new List<Dictionary<string, object>>();
            var errors = new List<string>();
            progress(new FeatureProgress { Percent = 10, Message = "正在读取卸载注册表…" });
            ReadInstalledApps(apps, errors);

            progress(new FeatureProgress { Percent = 45, Message = "正在读取可用的 UserAssist 使用记录…" });
            var usage = new List<UsageRecord>();
            ReadUserAssist(usage, errors);
            cancellationToken.ThrowIfCancellationRequested();

            progress(new FeatureProgress { Percent = 65, Message = "正在读取可用的 Prefetch 使用记录…" });
            ReadPrefetch(usage, errors);

            // The cutoff is that many days before now; with the default of 90, an app whose newest
            // record is 91 days old is unused and one 89 days old is not.
            int unusedDays = PerformanceData.IntOption(request, "unusedDays", 90, 30, 3650);
            DateTime cutoffUtc = DateTime.UtcNow.AddDays(-unusedDays);
            foreach (var app in apps)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var exeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // DisplayIcon often has the form "path,index"; the regex drops a trailing ",0" or
                // ",-3", so "C:\App\app.exe,0" becomes "C:\App\app.exe" before it is parsed.
                AddExecutableName(exeNames, ExecutableFromCommand(Regex.Replace(PerformanceData.String(app, "displayIcon"), @",\s*-?\d+\s*$", "")));
                string uninstallExe = ExecutableFromCommand(PerformanceData.String(app, "uninstallString"));
                // Commands hosted by msiexec, rundll32 or cmd name a generic program, not the app;
                // adding that name would tie every such app to any launch of the host.
                if (!IsSystemInstaller(uninstallExe)) AddExecutableName(exeNames, uninstallExe);
                // Matching uses the bare file name, case-insensitively, so two apps with the same
                // exe name share records; the descending sort makes First the newest.
                var matches = usage.Where(x => exeNames.Contains(x.ExecutableName)).OrderByDescending(x => x.LastUsedUtc).ToList();
                if (matches.Count > 0)
                {
                    var newest = matches.First();
                    app["usageKnown"] = true;
                    app["lastUsedUtc"] = newest.LastUsedUtc.ToString("o", CultureInfo.InvariantCulture);
                    app["usageSource"] = newest.Source;
                    app["usageRecordCount"] = matches.Count;
                    // The comparison is strict, so a record exactly at the cutoff still counts as
                    // used.
                    app["unused"] = newest.LastUsedUtc < cutoffUtc;
                    app["detail"] = "最近使用记录：" + newest.LastUsedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "（" + newest.Source + "）；" + (PerformanceData.Bool(app, "unused") ? "超过设定未使用天数。" : "未达到设定未使用天数。");
                }
                else
                {
                    app["usageKnown"] = false;
                    app["lastUsedUtc"] = null;
                    app["usageSource"] = "unknown";
                    app["usageRecordCount"] = 0;
                    app["unused"] = false;
                    app["detail"] = "未找到可关联的 UserAssist/Prefetch 使用记录；未将其臆测为不常用应用。";
                }
            }

            // Descending on a bool puts unused apps (true) first, and within each group apps are
            // ordered by name in the current culture, ignoring case.
            apps = apps.OrderByDescending(x => PerformanceData.Bool(x, "unused")).ThenBy(x => PerformanceData.String(x, "name"), StringComparer.CurrentCultureIgnoreCase).ToList();
            // The returned plan id goes into the journal and the response, and ApplyAsync needs it
            // to select items.
            string planId = FeaturePlans.Create("unusedApps", apps, 20);
            var data = new Dictionary<string, object>
            {
                { "items", apps },
                { "errors", errors.Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList() },
                { "usageSources", new[] { "UserAssist", "Prefetch" } },
                { "unusedCutoffUtc", cutoffUtc.ToString("o", CultureInfo.InvariantCulture) },
                { "unknownUsagePolicy", "usageKnown=false 时不声称应用超过三个月未使用。" }
            };
            FeatureJournal.Write("unusedApps", "scan", request.RequestId, planId, "success", "应用与使用记录扫描完成。", new { count = apps.Count, usage = usage.Count });
            progress(new FeatureProgress { Percent = 100, Message = "应用扫描完成。", CanCancel = false });
            return FeatureResponse.Success("发现 " + apps.Count + " 个卸载注册项；使用记录未知的项目已明确标记。", data, planId);
        }

        private static async System.Threading.Tasks.Task<FeatureResponse> ApplyAsync(FeatureRequest request, Action<FeatureProgress> progress, System.Threading.CancellationToken cancellationToken)
        {
            // The plan lookup runs before the confirmation check, so if Select throws, that
            // surfaces ahead of the confirmation error.
            string planId = request.Option("planId", "").Trim();
            var selected = FeaturePlans.Select("unusedApps", planId, request.ItemsOption("items"));
            // Without confirmed=true no command runs and the plan is kept; the plan id is echoed
            // so the caller can retry with the same plan.
            if (!request.BoolOption("confirmed", false)) return FeatureResponse.Error("卸载应用属于高风险操作，默认拒绝。请明确设置 options.confirmed=true。", new Dictionary<string, object> { { "planId", planId } });
            bool quiet = request.BoolOption("quiet", false);
            var results = new List<Dictionary<string, object>>();
            int completed = 0;
            foreach (var item in selected)
            {
                // Cancellation and pause are checked between items; an uninstaller that has
                // already started gets the token only through RunAsync.
                cancellationToken.ThrowIfCancellationRequested();
                await PerformanceRuntime.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
                // The result copies the scanned fields with case-insensitive keys, so each outcome
                // entry still carries the app's name, id and paths.
                var result = new Dictionary<string, object>(item, StringComparer.OrdinalIgnoreCase);
                try
                {
                    string command = ReadCurrentUninstallCommand(item, quiet);
                    string executable, arguments;
                    SplitExecutableCommand(command, out executable, out arguments);
                    FeatureJournal.Write("unusedApps", "uninstall", request.RequestId, planId, "started", "正在运行注册表中的官方卸载命令。", new { app = PerformanceData.String(item, "id"), quiet, executable });
                    // The timeout of 1800000 ms is 30 minutes per uninstaller.
                    var processResult = await PerformanceProcesses.RunAsync(executable, arguments, 1800000, cancellationToken).ConfigureAwait(false);
                    // The entry is checked after the process ends, because an exit code of 0 alone
                    // is not taken as proof of removal.
                    bool registryPresent = RegistryEntryExists(item);
                    bool processOk = !processResult.TimedOut && processResult.ExitCode == 0;
                    result["processSucceeded"] = processOk;
                    result["registryPresent"] = registryPresent;
                    result["exitCode"] = processResult.ExitCode;
                    result["timedOut"] = processResult.TimedOut;
                    result["output"] = processResult.Summary;
                    // Both conditions are needed: exit code 0 with the key still present, or the
                    // key gone after a non-zero exit, both give ok=false.
                    result["ok"] = processOk && !registryPresent;
                    result["detail"] = processResult.TimedOut ? "官方卸载程序超时，已终止等待的进程。" : processResult.ExitCode == 0 ? (registryPresent ? "卸载程序返回 0，但卸载注册项仍存在；未将其记为卸载成功。" : "卸载程序返回 0，且卸载注册项已移除。") : "官方卸载程序返回非零退出码 " + processResult.ExitCode + "。";
                    if (!PerformanceData.Bool(result, "ok")) result["error"] = result["detail"];
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // OperationCanceledException is not caught here, so cancelling leaves the
                    // loop, skips the remaining items and never reaches the plan removal below.
                    result["ok"] = false;
                    result["error"] = ex.Message;
                }
                results.Add(result);
                // The journal message prefers the error text and falls back to the detail when
                // there is no error.
                FeatureJournal.Write("unusedApps", "uninstall", request.RequestId, planId, PerformanceData.Bool(result, "ok") ? "success" : "error", PerformanceData.String(result, "error", PerformanceData.String(result, "detail")), result);
                completed++;
                // Item progress is scaled to 90 so that 100 is left for the final report; 2 of 3
                // done gives 2*90/3 = 60. An empty selection never enters the loop, so Count is
                // never a zero divisor here.
                progress(new FeatureProgress { Percent = completed * 90 / selected.Count, Message = "已处理 " + completed + "/" + selected.Count + " 个卸载命令。" });
            }
            // The plan is removed after a full pass even if some items failed, so a retry needs a
            // new scan.
            FeaturePlans.Remove(planId);
            // All returns true on an empty list, so a selection with no items reports success.
            bool allOk = results.All(x => PerformanceData.Bool(x, "ok"));
            progress(new FeatureProgress { Percent = 100, Message = allOk ? "卸载流程完成。" : "部分应用未确认卸载。", CanCancel = false });
            return new FeatureResponse { Ok = allOk, Message = allOk ? "所选卸载程序均返回 0，且对应卸载注册项已移除。" : "部分应用未确认卸载；退出码和注册表状态已保留在结果中。", PlanId = planId, Data = new Dictionary<string, object> { { "items", results } } };
        }

        private static void ReadInstalledApps(List<Dictionary<string, object>> items, List<string> errors)
        {
            // Three roots are read: HKCU in the 64-bit view and HKLM in both the 64-bit and 32-bit
            // views, so 32-bit installs on a 64-bit system are included.
            foreach (var root in new[] { Tuple.Create(RegistryHive.CurrentUser, RegistryView.Registry64), Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry64), Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry32) })
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(root.Item1, root.Item2))
                    using (RegistryKey uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false))
                    {
                        // A missing Uninstall key skips this root; the continue still disposes the
                        // using blocks.
                        if (uninstall == null) continue;
                        foreach (string name in uninstall.GetSubKeyNames())
                        {
                            try
                            {
                                using (RegistryKey key = uninstall.OpenSubKey(name, false))
                                {
                                    string displayName = Convert.ToString(key == null ? null : key.GetValue("DisplayName"), CultureInfo.InvariantCulture) ?? "";
                                    if (key == null || string.IsNullOrWhiteSpace(displayName)) continue;
                                    // Entries are skipped if marked SystemComponent=1, if they
                                    // name a ParentKeyName, or if ReleaseType contains "Update". A
                                    // non-numeric SystemComponent makes Convert throw
                                    // FormatException, which the catch below logs before skipping
                                    // the entry.
                                    if (Convert.ToInt32(key.GetValue("SystemComponent", 0), CultureInfo.InvariantCulture) == 1) continue;
                                    if (!string.IsNullOrWhiteSpace(Convert.ToString(key.GetValue("ParentKeyName"), CultureInfo.InvariantCulture))) continue;
                                    if ((Convert.ToString(key.GetValue("ReleaseType"), CultureInfo.InvariantCulture) ?? "").IndexOf("Update", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                    string hive = root.Item1 == RegistryHive.CurrentUser ? "HKCU" : "HKLM";
                                    string relative = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name;
                                    // The source reads like "HKLM\SOFTWARE\...\Uninstall\Name";
                                    // the id also contains the view ("Registry32:" or
                                    // "Registry64:"), so the same key name seen in both views
                                    // yields two distinct ids.
                                    string stableSource = hive + "\\" + relative;
                                    // EstimatedSize is stored in kilobytes; 2048 becomes 2,097,152
                                    // bytes.
                                    long estimatedBytes = Convert.ToInt64(key.GetValue("EstimatedSize", 0), CultureInfo.InvariantCulture) * 1024L;
                                    string version = Convert.ToString(key.GetValue("DisplayVersion"), CultureInfo.InvariantCulture) ?? "";
                                    string publisher = Convert.ToString(key.GetValue("Publisher"), CultureInfo.InvariantCulture) ?? "";
                                    var item = PerformanceData.Item(PerformanceData.Id("installedApp", root.Item2 + ":" + stableSource), displayName, stableSource, (publisher + " " + version).Trim(), estimatedBytes);
                                    item["kind"] = "installedApp";
                                    item["hive"] = root.Item1.ToString();
                                    // The view is stored as an int and the hive as its enum name
                                    // so that View and Hive can rebuild them when ApplyAsync
                                    // reopens the key.
                                    item["view"] = (int)root.Item2;
                                    item["registryPath"] = relative;
                                    item["publisher"] = publisher;
                                    item["version"] = version;
                                    item["installDate"] = Convert.ToString(key.GetValue("InstallDate"), CultureInfo.InvariantCulture) ?? "";
                                    item["installLocation"] = Convert.ToString(key.GetValue("InstallLocation"), CultureInfo.InvariantCulture) ?? "";
                                    item["displayIcon"] = Convert.ToString(key.GetValue("DisplayIcon"), CultureInfo.InvariantCulture) ?? "";
                                    item["uninstallString"] = Convert.ToString(key.GetValue("UninstallString"), CultureInfo.InvariantCulture) ?? "";
                                    item["quietUninstallString"] = Convert.ToString(key.GetValue("QuietUninstallString"), CultureInfo.InvariantCulture) ?? "";
                                    item["officialUninstallAvailable"] = PerformanceData.String(item, "uninstallString").Length > 0 || PerformanceData.String(item, "quietUninstallString").Length > 0;
                                    items.Add(item);
                                }
                            }
                            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException || ex is FormatException || ex is OverflowException)
                            {
                                // Per-entry failures are recorded only while fewer than 100 errors
                                // exist; the failing entry is skipped and the others are still
                                // read.
                                if (errors.Count < 100) errors.Add(name + ": " + ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException || ex is System.Security.SecurityException)
                {
                    errors.Add(root.Item1 + "\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall: " + ex.Message);
                }
            }
        }

        private static void ReadUserAssist(List<UsageRecord> usage, List<string> errors)
        {
            try
            {
                // Only the current user's UserAssist data is read; each GUID subkey holds a Count
                // key whose value names are ROT13-encoded.
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist", false))
                {
                    if (root == null) return;
                    foreach (string guid in root.GetSubKeyNames())
                    using (RegistryKey count = root.OpenSubKey(guid + @"\Count", false))
                    {
                        if (count == null) continue;
                        foreach (string valueName in count.GetValueNames())
                        {
                            try
                            {
                                byte[] value = count.GetValue(valueName) as byte[];
                                // Values shorter than 68 bytes are skipped because the timestamp
                                // is read as the 8 bytes at offsets 60–67, as a FILETIME.
                                if (value == null || value.Length < 68) continue;
                                long fileTime = BitConverter.ToInt64(value, 60);
                                if (fileTime <= 0) continue;
                                DateTime lastUsed = DateTime.FromFileTimeUtc(fileTime);
                                // Times before 2000 or more than a day in the future are
                                // discarded. FromFileTimeUtc throws ArgumentOutOfRangeException
                                // for values out of range, which the ArgumentException catch below
                                // swallows.
                                if (lastUsed < new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc) || lastUsed > DateTime.UtcNow.AddDays(1)) continue;
                                // The decoded name goes through the command parser, so names that
                                // do not end in .exe come back empty and are dropped.
                                string executable = FileNameWithoutArguments(ExecutableFromCommand(Rot13(valueName)));
                                if (executable.Length == 0) continue;
                                usage.Add(new UsageRecord { ExecutableName = executable, LastUsedUtc = lastUsed, Source = "UserAssist" });
                            }
                            catch (ArgumentException) { }
                            catch (OverflowException) { }
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException || ex is System.Security.SecurityException)
            {
                errors.Add("UserAssist: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefetch file names look like "APP.EXE-1A2B3C4D.pf"; the text before the last dash is
        /// taken as the executable and the file's last write time as its last use. A missing folder
        /// adds no records and no error.
        /// </summary>
        private static void ReadPrefetch(List<UsageRecord> usage, List<string> errors)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
            if (!Directory.Exists(dir)) return;
            try
            {
                foreach (string file in Directory.GetFiles(dir, "*.pf", SearchOption.TopDirectoryOnly))
                {
                    string baseName = Path.GetFileNameWithoutExtension(file);
                    int dash = baseName.LastIndexOf('-');
                    // A name with no dash, or with a dash only in the first position, gives no
                    // executable and is skipped.
                    if (dash <= 0) continue;
                    string executable = baseName.Substring(0, dash);
                    if (!executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                    usage.Add(new UsageRecord { ExecutableName = executable, LastUsedUtc = File.GetLastWriteTimeUtc(file), Source = "Prefetch" });
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                errors.Add("Prefetch: " + ex.Message);
            }
        }

        /// <summary>
        /// Both commands are reread and compared ordinally with the scanned values; a change in
        /// either one aborts, so only the command captured by the scan can run.
        /// </summary>
        private static string ReadCurrentUninstallCommand(Dictionary<string, object> item, bool quiet)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(Hive(item), View(item)))
            using (RegistryKey key = baseKey.OpenSubKey(PerformanceData.String(item, "registryPath"), false))
            {
                if (key == null) throw new InvalidOperationException("应用卸载注册项已不存在，请重新扫描。");
                string standard = Convert.ToString(key.GetValue("UninstallString"), CultureInfo.InvariantCulture) ?? "";
                string quietCommand = Convert.ToString(key.GetValue("QuietUninstallString"), CultureInfo.InvariantCulture) ?? "";
                if (!standard.Equals(PerformanceData.String(item, "uninstallString"), StringComparison.Ordinal) || !quietCommand.Equals(PerformanceData.String(item, "quietUninstallString"), StringComparison.Ordinal)) throw new InvalidOperationException("官方卸载命令已在扫描后改变，已拒绝执行，请重新扫描。");
                // With quiet set but no QuietUninstallString, the standard command is used; the
                // quiet error message below appears only when both are empty.
                string command = quiet && quietCommand.Length > 0 ? quietCommand : standard;
                if (command.Length == 0) throw new InvalidOperationException(quiet ? "该应用没有 QuietUninstallString；不会猜测静默参数。" : "该应用没有 UninstallString，无法运行官方卸载程序。");
                return command;
            }
        }

        /// <summary>
        /// Any failure to open the key returns true, so removal is never confirmed by an error and
        /// the item stays not ok.
        /// </summary>
        private static bool RegistryEntryExists(Dictionary<string, object> item)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(Hive(item), View(item)))
                using (RegistryKey key = baseKey.OpenSubKey(PerformanceData.String(item, "registryPath"), false))
                {
                    return key != null;
                }
            }
            catch { return true; }
        }

        internal static void SplitExecutableCommand(string command, out string executable, out string arguments)
        {
            command = (command ?? "").Trim();
            if (command.Length == 0) throw new InvalidOperationException("卸载命令为空。");
            if (command[0] == '"')
            {
                int end = command.IndexOf('"', 1);
                // end of -1 means no closing quote, and end of 1 means the quotes are empty; both
                // are rejected.
                if (end <= 1) throw new InvalidOperationException("卸载命令引号不完整。");
                executable = command.Substring(1, end - 1);
                arguments = command.Substring(end + 1).Trim();
            }
            else
            {
                var match = Regex.Match(command, @"^(?<exe>.+?\.exe)(?:\s+|$)", RegexOptions.IgnoreCase);
                if (!match.Success) throw new InvalidOperationException("官方卸载命令未指向可执行文件，已拒绝猜测解析。");
                executable = match.Groups["exe"].Value;
                arguments = command.Substring(match.Length).Trim();
            }
            // Variables are expanded only after the split, so spaces inside an expanded
            // %ProgramFiles% cannot move the boundary between executable and arguments.
            executable = Environment.ExpandEnvironmentVariables(executable.Trim());
            if (!executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || executable.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) throw new InvalidOperationException("卸载程序路径无效。");
        }

        /// <summary>
        /// Any parse failure gives an empty string, which callers treat as "no executable name".
        /// </summary>
        private static string ExecutableFromCommand(string command)
        {
            try { string exe, args; SplitExecutableCommand(command, out exe, out args); return exe; }
            catch { return ""; }
        }

        /// <summary>
        /// An empty string replaces any exception from GetFileName, so a bad path simply
        /// contributes no name.
        /// </summary>
        private static string FileNameWithoutArguments(string executable)
        {
            try { return Path.GetFileName(executable); }
            catch { return ""; }
        }

        private static bool IsSystemInstaller(string executable)
        {
            string name = FileNameWithoutArguments(executable);
            return name.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)
                || name.Equals("rundll32.exe", StringComparison.OrdinalIgnoreCase)
                || name.Equals("cmd.exe", StringComparison.OrdinalIgnoreCase);
        }

        private static void AddExecutableName(HashSet<string> names, string executable)
        {
            string name = FileNameWithoutArguments(executable);
            if (name.Length > 0) names.Add(name);
        }

        /// <summary>
        /// Hive parses the stored enum name case-insensitively; View casts the stored int back,
        /// falling back to 0 (RegistryView.Default) when the value is missing.
        /// </summary>
        private static RegistryHive Hive(Dictionary<string, object> item) { return (RegistryHive)Enum.Parse(typeof(RegistryHive), PerformanceData.String(item, "hive"), true); }
        private static RegistryView View(Dictionary<string, object> item) { return (RegistryView)PerformanceData.Long(item, "view", 0); }

        /// <summary>
        /// Only ASCII letters rotate by 13 places and everything else passes through unchanged, so
        /// applying it twice restores the input; "Abc.rkr" becomes "Nop.exe", and null gives an
        /// empty string.
        /// </summary>
        internal static string Rot13(string value)
        {
            var result = new StringBuilder(value == null ? 0 : value.Length);
            foreach (char ch in value ?? "")
            {
                if (ch >= 'a' && ch <= 'z') result.Append((char)('a' + (ch - 'a' + 13) % 26));
                else if (ch >= 'A' && ch <= 'Z') result.Append((char)('A' + (ch - 'A' + 13) % 26));
                else result.Append(ch);
            }
            return result.ToString();
        }
    }
}
