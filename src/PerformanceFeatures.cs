/*
 * Runs a two-phase cleanup. A scan lists temp-directory files, identical photo/video copies and
 * the recycle bin's current contents as items, stores them as a plan under a random id, and
 * returns a preview without deleting anything. Apply takes that plan id plus explicitly chosen
 * item ids, empties the bin only when confirmed and unchanged since the scan, then sends chosen
 * files to the recycle bin through a shared helper. Plans live in a process-wide concurrent
 * dictionary with an expiry, and scans and bin-emptying steps append JSON lines to a journal under
 * local app data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace BelmeFen
{
    internal static class PerformanceClean
    {
        /// <summary>
        /// Dispatches on the lower-cased action, treating "apply" and "clean" as the same step; any
        /// other action returns an error response rather than throwing.
        /// </summary>
        internal static async Task<FeatureResponse> ExecuteAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            string action = request.Action.ToLowerInvariant();
            if (action == "scan") return await ScanAsync(request, progress, cancellationToken).ConfigureAwait(false);
            if (action == "apply" || action == "clean") return await ApplyAsync(request, progress, cancellationToken).ConfigureAwait(false);
            return FeatureResponse.Error("clean 支持 scan 和 apply/clean；文件仅移入回收站，清空回收站需 confirmed=true。");
        }

        private static async Task<FeatureResponse> ScanAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            // Each flag is read under its short name, and the nested call supplies the fallback
            // from the alternative name, so either spelling works; temp and recycle bin default to
            // on, copies to off.
            bool cleanTemp = request.BoolOption("temp", request.BoolOption("perfCleanTemp", true));
            bool includeCopies = request.BoolOption("copies", request.BoolOption("perfCleanCopy", false));
            bool includeRecycle = request.BoolOption("includeRecycle", request.BoolOption("recycleBin", true));
            // maxFiles defaults to 50000 and is clamped to 100..500000, so "10" becomes 100 and
            // "900000" becomes 500000; the cap is applied per enumerated root, not to the scan as
            // a whole.
            int maximumFiles = PerformanceData.IntOption(request, "maxFiles", 50000, 100, 500000);
            var items = new List<Dictionary<string, object>>();
            var errors = new List<string>();
            var duplicateGroups = new List<Dictionary<string, object>>();
            var tempRoots = TempRoots();
            if (cleanTemp)
            {
                for (int index = 0; index < tempRoots.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string root = tempRoots[index];
                    // Temp roots share the 5..19 percent band by integer division; with two roots,
                    // index 0 reports 5 and index 1 reports 5 + 15/2 = 12.
                    progress(new FeatureProgress { Percent = 5 + (index * 15 / tempRoots.Count), Message = "正在扫描限定临时目录：" + root });
                    var scan = SafeFileSystem.EnumerateFiles(root, maximumFiles, cancellationToken);
                    errors.AddRange(scan.Errors);
                    // A truncated enumeration is reported as an error so the preview is visibly
                    // incomplete rather than silently partial.
                    if (scan.Truncated) errors.Add("临时目录达到 maxFiles 上限，结果已明确标记为不完整：" + root);
                    foreach (string file in scan.Files)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        try
                        {
                            FileInfo info = new FileInfo(file);
                            // The id hashes kind and path, so the same file gets the same id on
                            // every scan; scanRoot is kept so ValidateRoot can check the path
                            // again at apply time.
                            var entry = PerformanceData.Item(PerformanceData.Id("temp", file), info.Name, file, "限定临时目录中的文件；" + root, info.Length);
                            entry["kind"] = "temp";
                            entry["scanRoot"] = root;
                            entry["lastWriteUtc"] = PerformanceFileOperations.LastWriteUtc(file);
                            items.Add(entry);
                        }
                        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                        {
                            // Per-file messages stop once 100 errors are collected; errors added
                            // in bulk from scan results are not capped here, but the response
                            // keeps only the first 100 distinct ones.
                            if (errors.Count < 100) errors.Add(file + ": " + exception.Message);
                        }
                    }
                }
            }
            var mediaRoots = MediaRoots();
            if (includeCopies && mediaRoots.Count > 0)
            {
                progress(new FeatureProgress { Percent = 30, Message = "正在照片和视频目录中查找同大小文件…" });
                var mediaFiles = new List<string>();
                foreach (string root in mediaRoots)
                {
                    var scan = SafeFileSystem.EnumerateFiles(root, maximumFiles, cancellationToken);
                    errors.AddRange(scan.Errors);
                    if (scan.Truncated) errors.Add("照片/视频扫描达到 maxFiles 上限：" + root);
                    // Only files whose extension is in PhotoVideoExtensions, compared
                    // case-insensitively, go into the duplicate search.
                    mediaFiles.AddRange(scan.Files.Where(f => PhotoVideoExtensions.Contains(Path.GetExtension(f))));
                }
                // Hashing progress maps onto 35..55 percent; when total is zero the callback
                // reports 55 directly and avoids dividing by zero.
                var groups = PerformanceFileOperations.FindDuplicates(mediaFiles, cancellationToken, (done, total) =>
                    progress(new FeatureProgress { Percent = 35 + (total == 0 ? 20 : done * 20 / total), Message = "正在计算照片/视频 SHA256：" + done + "/" + total }), errors);
                foreach (var group in groups)
                {
                    duplicateGroups.Add(PerformanceFileOperations.GroupSummary(group));
                    foreach (var entry in PerformanceFileOperations.DuplicateItems(group, "photoVideo"))
                    {
                        // Duplicate entries carry every media root, so ValidateRoot accepts a path
                        // under any of them rather than under one fixed root.
                        entry["scanRoots"] = mediaRoots.ToArray();
                        items.Add(entry);
                    }
                }
            }
            bool recycleAvailable = false;
            int recycleCount = 0;
            long recycleSize = 0;
            // These defaults describe an unavailable, empty bin and are returned as-is when
            // includeRecycle is off or reading the bin fails.
            string[] recyclePaths = new string[0];
            if (includeRecycle)
            {
                progress(new FeatureProgress { Percent = 65, Message = "正在读取回收站实际内容…" });
                try
                {
                    // Paths are sorted case-insensitively so ApplyAsync can compare this snapshot
                    // with a fresh read element by element.
                    recyclePaths = (await SafeFileSystem.RecycleBinItems(cancellationToken).ConfigureAwait(false))
                        .Select(x => PerformanceData.String(x, "Path"))
                        .Where(x => x.Length > 0)
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                    recycleCount = recyclePaths.Length;
                    foreach (string path in recyclePaths)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Reparse points are listed but their size is not counted; a failure
                        // measuring one path is logged and the loop continues with the next.
                        try { if (!SafeFileSystem.IsReparsePoint(path)) recycleSize += SafeFileSystem.DirectorySize(path, cancellationToken); }
                        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { if (errors.Count < 100) errors.Add(path + ": " + exception.Message); }
                    }
                    // The bin is marked available only after listing and sizing finish without a
                    // non-cancellation exception.
                    recycleAvailable = true;
                    if (recycleCount > 0)
                    {
                        // The whole bin becomes one item with the fixed id "recycle-bin", added
                        // only when it has entries; currentPaths is the snapshot that apply
                        // compares against before emptying.
                        var entry = PerformanceData.Item("recycle-bin", "回收站", "shell:RecycleBinFolder", "回收站中 " + recycleCount + " 个顶层项目；清空为永久删除，需要明确确认。", recycleSize);
                        entry["kind"] = "recycleBin"; entry["recycleCount"] = recycleCount;
                        entry["currentPaths"] = recyclePaths; entry["highRisk"] = true; items.Add(entry);
                    }
                }
                catch (Exception exception) when (!(exception is OperationCanceledException)) { errors.Add("回收站不可用：" + exception.Message); }
            }
            // The plan keeps its own copies of the item dictionaries, so later changes to the
            // returned items do not alter what apply will accept.
            string planId = FeaturePlans.Create("clean", items);
            // Errors are deduplicated case-insensitively and capped at 100; media roots are
            // reported only when copy detection was requested.
            var responseData = new Dictionary<string, object> { { "items", items }, { "errors", errors.Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList() }, { "tempRoots", tempRoots }, { "mediaRoots", includeCopies ? mediaRoots : new List<string>() }, { "duplicateGroups", duplicateGroups }, { "recycleBinAvailable", recycleAvailable }, { "recycleBinCount", recycleCount }, { "recycleBinSize", recycleSize }, { "permanentDelete", false }, { "recycleBinRequiresConfirmation", true } };
            FeatureJournal.Write("clean", "scan", request.RequestId, planId, "success", "清理预览完成。", new { 扫描项目 = items.Count, 重复组 = duplicateGroups.Count, 回收站项目 = recycleCount });
            progress(new FeatureProgress { Percent = 100, Message = "清理预览完成。", CanCancel = false });
            return FeatureResponse.Success("清理扫描仅生成预览；文件清理优先使用回收站，未执行删除。", responseData, planId);
        }

        private static async Task<FeatureResponse> ApplyAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            // Select throws for a blank, unknown or expired plan, a plan of another feature, an
            // empty selection or an id not in the plan; none of these are caught here, so they
            // reach the caller.
            string planId = request.Option("planId", "").Trim();
            var selected = FeaturePlans.Select("clean", planId, request.ItemsOption("items"));
            var recycleSelection = selected.Where(x => PerformanceData.String(x, "kind") == "recycleBin").ToList();
            // The confirmation check runs before anything is touched, and the plan is not removed,
            // so the caller can resend the same planId with confirmed=true until it expires.
            if (recycleSelection.Count > 0 && !request.BoolOption("confirmed", false))
                return FeatureResponse.Error("清空回收站属于永久删除，默认拒绝。请显式设置 options.confirmed=true；普通文件移入回收站不需要该选项。", new Dictionary<string, object> { { "planId", planId } });
            if (recycleSelection.Count > 1) throw new InvalidOperationException("回收站项目只能选择一次。");
            var fileItems = selected.Where(x => PerformanceData.String(x, "kind") != "recycleBin").ToList();
            // The bin is checked and emptied first and ordinary files are recycled afterwards, so
            // the files moved into the bin by this apply neither fail the current-contents check
            // nor are emptied with it.
            var results = new List<Dictionary<string, object>>();
            foreach (var item in recycleSelection)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Results are built on a copy so ok, error and detail fields do not change the
                // selected item.
                var result = new Dictionary<string, object>(item, StringComparer.OrdinalIgnoreCase);
                FeatureJournal.Write("clean", "emptyRecycleBin", request.RequestId, planId, "started", "准备校验并清空回收站。", result);
                try
                {
                    var current = (await SafeFileSystem.RecycleBinItems(cancellationToken).ConfigureAwait(false)).Select(x => PerformanceData.String(x, "Path")).Where(x => x.Length > 0).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
                    // The cast relies on the scan storing currentPaths as a string[]; plan copies
                    // are shallow, so the same array instance reaches this point.
                    var expected = ((string[])item["currentPaths"]).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
                    // Any addition, removal or rename since the scan refuses the empty; for
                    // example a snapshot of [a, b] against a current [a, b, c] throws.
                    if (!current.SequenceEqual(expected, StringComparer.OrdinalIgnoreCase))
                        throw new InvalidOperationException("回收站内容已在扫描后改变，已拒绝清空，请重新扫描。");
                    string detail;
                    // A false return turns the detail text into an IOException, which the catch
                    // below records as this item's failure.
                    if (!SafeFileSystem.EmptyRecycleBin(out detail)) throw new IOException(detail);
                    result["ok"] = true; result["detail"] = "回收站已清空；此操作不可撤销。";
                }
                catch (Exception exception) when (!(exception is OperationCanceledException))
                { result["ok"] = false; result["error"] = exception.Message; }
                results.Add(result);
                // The journal message is the error text when present, otherwise the success
                // detail.
                FeatureJournal.Write("clean", "emptyRecycleBin", request.RequestId, planId, PerformanceData.Bool(result, "ok") ? "success" : "error", PerformanceData.String(result, "error", PerformanceData.String(result, "detail")), result);
            }
            // ValidateRoot is passed as the check that each file still lies under the root
            // recorded for it at scan time.
            results.AddRange(await PerformanceFileOperations.RecycleFilesAsync("clean", request, planId, fileItems, ValidateRoot, progress, cancellationToken).ConfigureAwait(false));
            // The plan is removed after every apply that reaches here, including partial failures,
            // so a retry needs a new scan.
            FeaturePlans.Remove(planId);
            // Overall success needs every result ok; Select never returns an empty selection, so
            // this is not vacuously true.
            bool ok = results.All(x => PerformanceData.Bool(x, "ok"));
            progress(new FeatureProgress { Percent = 100, Message = ok ? "清理完成。" : "部分清理项目失败。", CanCancel = false });
            return new FeatureResponse { Ok = ok, Message = ok ? "所选清理操作已完成；普通文件均通过回收站处理。" : "部分清理操作失败；未成功的项目不会记为已清理。", PlanId = planId, Data = new Dictionary<string, object> { { "items", results }, { "permanentDeleteUsedForFiles", false } } };
        }

        /// <summary>
        /// A single scanRoot takes precedence over a scanRoots array; items with neither, such as
        /// the recycle-bin entry, always fail this check.
        /// </summary>
        internal static bool ValidateRoot(Dictionary<string, object> item, string path)
        {
            string root = PerformanceData.String(item, "scanRoot");
            if (root.Length > 0) return SafeFileSystem.IsUnderRoot(path, root);
            object roots;
            if (item.TryGetValue("scanRoots", out roots))
            {
                var rootList = roots as string[];
                if (rootList != null) return rootList.Any(x => SafeFileSystem.IsUnderRoot(path, x));
            }
            return false;
        }

        /// <summary>
        /// Collects the user temp path and the Windows Temp folder, keeping each only if it exists,
        /// is not a reparse point and is not already present after full-path normalisation; an
        /// exception skips that root silently.
        /// </summary>
        private static List<string> TempRoots()
        {
            var roots = new List<string>();
            string temp = System.IO.Path.GetTempPath();
            string windowsTemp = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
            foreach (string root in new[] { temp, windowsTemp })
                try { if (Directory.Exists(root) && !SafeFileSystem.IsReparsePoint(root) && !roots.Contains(SafeFileSystem.FullPath(root), StringComparer.OrdinalIgnoreCase)) roots.Add(SafeFileSystem.FullPath(root)); }
                catch { }
            return roots;
        }
        /// <summary>
        /// Applies the same filtering to the Pictures and Videos folders, so the two roots collapse
        /// to one when they resolve to the same full path.
        /// </summary>
        private static List<string> MediaRoots()
        {
            var roots = new List<string>();
            foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) })
                try { if (Directory.Exists(root) && !SafeFileSystem.IsReparsePoint(root) && !roots.Contains(SafeFileSystem.FullPath(root), StringComparer.OrdinalIgnoreCase)) roots.Add(SafeFileSystem.FullPath(root)); }
                catch { }
            return roots;
        }
        /// <summary>
        /// Entries include the leading dot because Path.GetExtension returns the extension with it.
        /// </summary>
        private static readonly HashSet<string> PhotoVideoExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic", ".heif", ".raw", ".dng", ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".mpeg", ".mpg", ".3gp" };
    }

    /// <summary>
    /// Helpers over loosely typed dictionaries and request options that return fallbacks instead of
    /// throwing for missing or unconvertible values.
    /// </summary>
    internal static class PerformanceData
    {
        /// <summary>
        /// Keys are case-insensitive and null strings become empty, so readers like String never
        /// see null for these fields.
        /// </summary>
        internal static Dictionary<string, object> Item(string id, string name, string path, string detail, long size = 0)
        { return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "id", id ?? "" }, { "name", name ?? "" }, { "path", path ?? "" }, { "detail", detail ?? "" }, { "size", size } }; }
        /// <summary>
        /// Invariant culture keeps numbers and dates formatted the same regardless of machine
        /// locale; a missing key or null value yields the fallback.
        /// </summary>
        internal static string String(IDictionary<string, object> item, string name, string fallback = "")
        { object value; return item != null && item.TryGetValue(name, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? fallback : fallback; }
        /// <summary>
        /// Values that Convert.ToInt64 rejects, such as non-numeric text, fall back instead of
        /// throwing.
        /// </summary>
        internal static long Long(IDictionary<string, object> item, string name, long fallback = 0)
        { object value; if (item == null || !item.TryGetValue(name, out value) || value == null) return fallback; try { return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture); } catch { return fallback; } }
        /// <summary>
        /// Only "1", "true" and "yes" (any case) count as true; a stored bool true converts to
        /// "True" and matches, while "0", "no" or unknown text read as false. A missing key uses
        /// the fallback via its string form.
        /// </summary>
        internal static bool Bool(IDictionary<string, object> item, string name, bool fallback = false)
        { string value = String(item, name, fallback ? "true" : "false"); return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// SHA-256 of kind, a NUL separator and the upper-cased path, truncated to 12 bytes and
        /// written as 24 lowercase hex characters; upper-casing gives paths differing only by case
        /// the same id, and the separator keeps kind and path from running together.
        /// </summary>
        internal static string Id(string kind, string path)
        { using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(kind + "\0" + (path ?? "").ToUpperInvariant())), 0, 12).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Unparseable text falls back before clamping, and the fallback itself is clamped too.
        /// </summary>
        internal static int IntOption(FeatureRequest request, string name, int fallback, int minimum, int maximum)
        { int value; if (!int.TryParse(request.Option(name, fallback.ToString(System.Globalization.CultureInfo.InvariantCulture)), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value)) value = fallback; return Math.Max(minimum, Math.Min(maximum, value)); }
        /// <summary>
        /// NaN and infinities are treated as unparseable and replaced by the fallback before
        /// clamping.
        /// </summary>
        internal static double DoubleOption(FeatureRequest request, string name, double fallback, double minimum, double maximum)
        { double value; if (!double.TryParse(request.Option(name, fallback.ToString(System.Globalization.CultureInfo.InvariantCulture)), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value)) value = fallback; return Math.Max(minimum, Math.Min(maximum, value)); }
        /// <summary>
        /// A single dictionary becomes a one-element list; other enumerables contribute only their
        /// dictionary elements; strings are excluded because they enumerate as characters; anything
        /// else yields an empty list.
        /// </summary>
        internal static List<Dictionary<string, object>> ObjectList(object value)
        { var result = new List<Dictionary<string, object>>(); var single = value as Dictionary<string, object>; if (single != null) { result.Add(single); return result; } var enumerable = value as System.Collections.IEnumerable; if (enumerable != null && !(value is string)) foreach (var item in enumerable) { var dict = item as Dictionary<string, object>; if (dict != null) result.Add(dict); } return result; }
        /// <summary>
        /// Null becomes empty; longer text is cut to maximum characters and gets a newline plus a
        /// marker, so the result slightly exceeds maximum.
        /// </summary>
        internal static string TrimOutput(string text, int maximum = 12000)
        { if (string.IsNullOrEmpty(text) || text.Length <= maximum) return text ?? ""; return text.Substring(0, maximum) + Environment.NewLine + "[输出已截断]"; }
    }

    /// <summary>
    /// Holds the items of one scan for one feature together with its creation and expiry times.
    /// </summary>
    internal sealed class FeaturePlan { internal string Feature { get; set; } = ""; internal DateTime CreatedUtc { get; set; } internal DateTime ExpiresUtc { get; set; } internal List<Dictionary<string, object>> Items { get; set; } = new List<Dictionary<string, object>>(); }
    internal static class FeaturePlans
    {
        /// <summary>
        /// Shared by all requests in the process; plan ids are looked up case-insensitively.
        /// </summary>
        private static readonly ConcurrentDictionary<string, FeaturePlan> Plans = new ConcurrentDictionary<string, FeaturePlan>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Expired plans are swept only here and in Select, so memory is reclaimed on the next
        /// scan; lifetimes below one minute become one minute, and each item is shallow-copied.
        /// </summary>
        internal static string Create(string feature, IEnumerable<Dictionary<string, object>> items, int lifetimeMinutes = 30)
        { DateTime now = DateTime.UtcNow; foreach (var pair in Plans.ToArray()) if (pair.Value.ExpiresUtc < now) { FeaturePlan removed; Plans.TryRemove(pair.Key, out removed); } string id = Guid.NewGuid().ToString("N"); Plans[id] = new FeaturePlan { Feature = feature ?? "", CreatedUtc = now, ExpiresUtc = now.AddMinutes(Math.Max(1, lifetimeMinutes)), Items = items == null ? new List<Dictionary<string, object>>() : items.Select(Copy).ToList() }; return id; }
        /// <summary>
        /// Checks run in order: existence, feature, expiry, non-empty selection. Blank and repeated
        /// ids are skipped, but a single unknown id rejects the whole selection; returned items are
        /// copies.
        /// </summary>
        internal static List<Dictionary<string, object>> Select(string feature, string planId, string[] requestedIds)
        { FeaturePlan plan; if (string.IsNullOrWhiteSpace(planId) || !Plans.TryGetValue(planId, out plan)) throw new InvalidOperationException("planId 无效或已过期，请重新扫描。"); if (!plan.Feature.Equals(feature ?? "", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("planId 不属于当前功能，请重新扫描。"); if (plan.ExpiresUtc < DateTime.UtcNow) { FeaturePlan removed; Plans.TryRemove(planId, out removed); throw new InvalidOperationException("扫描计划已过期，请重新扫描。"); } if (requestedIds == null || requestedIds.Length == 0) throw new InvalidOperationException("apply 必须通过 options.items 明确选择扫描结果中的项目。"); var result = new List<Dictionary<string, object>>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (var raw in requestedIds) { string id = raw == null ? "" : raw.Trim(); if (id.Length == 0 || !seen.Add(id)) continue; var found = plan.Items.FirstOrDefault(x => PerformanceData.String(x, "id").Equals(id, StringComparison.OrdinalIgnoreCase)); if (found == null) throw new InvalidOperationException("选择的项目不在扫描计划中，已拒绝执行：" + id); result.Add(Copy(found)); } if (result.Count == 0) throw new InvalidOperationException("options.items 没有有效项目。"); return result; }
        /// <summary>
        /// Blank ids and plans already gone are ignored, so removing twice is harmless.
        /// </summary>
        internal static void Remove(string planId) { if (!string.IsNullOrWhiteSpace(planId)) { FeaturePlan plan; Plans.TryRemove(planId, out plan); } }
        /// <summary>
        /// The copy is shallow: nested values such as the currentPaths array stay shared with the
        /// source.
        /// </summary>
        private static Dictionary<string, object> Copy(Dictionary<string, object> source) { return new Dictionary<string, object>(source, StringComparer.OrdinalIgnoreCase); }
    }

    internal static class FeatureJournal
    {
        /// <summary>
        /// Serialises appends within this process so lines from concurrent writes do not
        /// interleave.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// The maximum length avoids serialization failures on large data payloads; nesting deeper
        /// than 64 levels still throws.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
        internal static string AppDataDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelmeFenPCManager"); } }
        internal static string JournalPath { get { return Path.Combine(AppDataDirectory, "feature-journal.jsonl"); } }
        internal static string BackupDirectory { get { return Path.Combine(AppDataDirectory, "feature-backups"); } }

        internal static void Write(string feature, string action, string requestId, string planId, string status, string message, object data = null)
        {
            var record = new Dictionary<string, object>
            {
                { "timeUtc", DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture) },
                { "feature", feature ?? "" }, { "action", action ?? "" }, { "requestId", requestId ?? "" }, { "planId", planId ?? "" },
                { "status", status ?? "" }, { "message", message ?? "" }, { "data", data }
            };
            // Serializing before taking the lock keeps the lock held only for file I/O.
            string line = Serializer.Serialize(record) + Environment.NewLine;
            lock (Sync)
            {
                Directory.CreateDirectory(AppDataDirectory);
                // Each record is one JSON line appended in UTF-8 without a BOM; FileShare.Read
                // lets readers open the journal while it is written.
                using (var stream = new FileStream(JournalPath, FileMode.Append, FileAccess.Write, FileShare.Read))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(line);
            }
        }
        /// <summary>
        /// Characters other than letters, digits, '-' and '_' become '_', so "a/b.c" saves as
        /// "a_b_c.json"; a null id gets a new GUID, a null category uses "misc", and an existing
        /// file is overwritten.
        /// </summary>
        internal static string SaveBackup(string category, string id, object backup)
        { string safeId = new string((id ?? Guid.NewGuid().ToString("N")).Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray()); string directory = Path.Combine(BackupDirectory, category ?? "misc"); Directory.CreateDirectory(directory); string path = Path.Combine(directory, safeId + ".json"); File.WriteAllText(path, Serializer.Serialize(backup), new UTF8Encoding(false)); return path; }
    }
}
