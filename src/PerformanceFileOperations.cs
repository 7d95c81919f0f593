/*
 * Finds files with identical content and moves chosen copies to the recycle bin after checking
 * them again. FindDuplicates buckets files by length, hashes only lengths shared by two or more
 * files, and returns groups that each name one keeper. DuplicateItems turns a group's non-keeper
 * paths into item dictionaries that carry the hash, a shared groupId, every path in the group and
 * a last-write stamp. RecycleFilesAsync takes those items back, first checks that an unselected
 * copy in each group still matches the hash, then re-checks size, stamp and hash per file before
 * recycling it. Scan and recycle both use LastWriteUtc, so the stamps compare in the same format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace BelmeFen
{
    internal static class PerformanceFileOperations
    {
/// <summary>
/// Runs two passes so that files with a length no other file shares are never hashed. Unreadable
/// paths are skipped, and at most 100 messages are added to errors.
/// </summary>
internal static List<DuplicateFileGroup> FindDuplicates(IEnumerable<string> paths, CancellationToken cancellationToken, Action<int, int> progress, List<string> errors)
        {
            var bySize = new Dictionary<long, List<string>>();
            // Paths are compared on their full form and ignore case, so one file listed twice (for
            // example once relative and once absolute) is kept only once and cannot match itself.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in paths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var full = Path.GetFullPath(item);
                    if (!seen.Add(full) || SafeFileSystem.IsReparsePoint(full)) continue;
                    var length = new FileInfo(full).Length;
                    // Zero-length files are dropped, so empty files never form a group.
                    if (length == 0) continue;
                    List<string> bucket;
                    if (!bySize.TryGetValue(length, out bucket)) bySize[length] = bucket = new List<string>();
                    bucket.Add(full);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    if (errors != null && errors.Count < 100) errors.Add(item + ": " + ex.Message);
                }
            }
            // With lengths {10: [a, b], 20: [c]}, only a and b go on to hashing, and total is 2.
            var candidates = bySize.Where(x => x.Value.Count > 1).ToList();
            int total = candidates.Sum(x => x.Value.Count), done = 0;
            // The key pairs length with hash, so files count as duplicates only when both values
            // are equal.
            var byHash = new Dictionary<Tuple<long, string>, List<string>>();
            foreach (var group in candidates)
            {
                foreach (var file in group.Value)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Blocks this synchronous loop while the runtime is paused.
                    PerformanceRuntime.WaitIfPausedAsync(cancellationToken).GetAwaiter().GetResult();
                    try
                    {
                        var hash = SafeFileSystem.HashFile(file, cancellationToken);
                        var key = Tuple.Create(group.Key, hash);
                        List<string> bucket;
                        if (!byHash.TryGetValue(key, out bucket)) byHash[key] = bucket = new List<string>();
                        bucket.Add(file);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        if (errors != null && errors.Count < 100) errors.Add(file + ": " + ex.Message);
                    }
                    // Counts failed files too, so progress still reaches total.
                    done++;
                    if (progress != null) progress(done, total);
                }
            }
            var result = new List<DuplicateFileGroup>();
            foreach (var group in byHash.Where(x => x.Value.Count > 1))
            {
                // The keeper is the file with the oldest last-write time. A file whose time cannot
                // be read gets long.MaxValue and sorts last, and ties fall back to path order.
                var keeper = group.Value.OrderBy(x => LastWriteTicks(x)).ThenBy(x => x, StringComparer.OrdinalIgnoreCase).First();
                result.Add(new DuplicateFileGroup { Hash = group.Key.Item2, Size = group.Key.Item1, KeeperPath = keeper, Paths = group.Value.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList() });
            }
            // Groups are sorted by the bytes that deleting the extra copies would free. Three
            // copies of 1000 bytes rank as 2000.
            return result.OrderByDescending(x => x.Size * (x.Paths.Count - 1)).ToList();
        }

        /// <summary>
        /// Yields one item for each path except the keeper, so the keeper is never offered for
        /// deletion. groupId is built from hash and size, so every item from one group shares it;
        /// RecycleFilesAsync groups by that value.
        /// </summary>
        internal static IEnumerable<Dictionary<string,object>> DuplicateItems(DuplicateFileGroup group, string category)
        {
            var groupId = PerformanceData.Id("duplicateGroup", group.Hash + ":" + group.Size.ToString(CultureInfo.InvariantCulture));
            foreach (var path in group.Paths.Where(x => !x.Equals(group.KeeperPath, StringComparison.OrdinalIgnoreCase)))
            {
                var item = PerformanceData.Item(PerformanceData.Id(category + "-duplicate", path + ":" + group.Hash), Path.GetFileName(path), path, "SHA256=" + group.Hash + "；保留副本=" + group.KeeperPath, group.Size);
                item["kind"] = category + "Duplicate"; item["duplicate"] = true; item["hash"] = group.Hash; item["groupId"] = groupId; item["keeperPath"] = group.KeeperPath;
                // groupPaths includes the keeper, and RecycleFilesAsync uses it to find a copy to
                // keep. lastWriteUtc is recorded now and compared again before recycling.
                item["groupPaths"] = group.Paths.ToArray(); item["canDelete"] = true; item["lastWriteUtc"] = LastWriteUtc(path);
                yield return item;
            }
        }

internal static Dictionary<string, object> GroupSummary(DuplicateFileGroup group)
        {
            return new Dictionary<string, object>
            {
                {@"hash", group.Hash},
                {@"size", group.Size},
                {@"keeperPath", group.KeeperPath},
                {@"paths", group.Paths.ToArray()},
                {@"reclaimableBytes", group.Size * (group.Paths.Count - 1)}
            };
        }

/// <summary>
/// Works on case-insensitive copies of the selected dictionaries, so writing ok, error or detail
/// does not change the caller's items. Results keep the order of selected.
/// </summary>
internal static async Task<List<Dictionary<string, object>>> RecycleFilesAsync(string feature, FeatureRequest request, string planId, List<Dictionary<string, object>> selected, Func<Dictionary<string,object>,string,bool> validateRoot, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            var results = selected.Select(x => new Dictionary<string, object>(x, StringComparer.OrdinalIgnoreCase)).ToList();
            var selectedDuplicatePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in selected)
            {
                var path = PerformanceData.String(item, "path", "");
                // A path selected twice aborts the whole call before anything is deleted. Items
                // with no path all map to the empty string, so two of them also trigger this.
                if (!selectedDuplicatePaths.Add(path))
                    throw new InvalidOperationException("同一文件在多个计划项目中被重复选择，请重新扫描后只选择一项：" + path);
            }
            foreach (var group in selected.Where(x => PerformanceData.Bool(x, "duplicate", false)).GroupBy(x => PerformanceData.String(x, "groupId", ""), StringComparer.OrdinalIgnoreCase).ToList())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var selectedPaths = new HashSet<string>(group.Select(x => PerformanceData.String(x, "path", "")), StringComparer.OrdinalIgnoreCase);
                // groupPaths may be a string sequence, as DuplicateItems stores it, or an object
                // array whose elements are converted to strings.
                var paths = ((group.First()["groupPaths"] as IEnumerable<string>) ?? ((object[])group.First()["groupPaths"]).Select(x => Convert.ToString(x, CultureInfo.InvariantCulture))).ToArray();
                var hash = PerformanceData.String(group.First(), "hash", "");
                var retained = false;
                // Only paths outside the selection can count as the copy that stays. If every path
                // in the group is selected, none is checked and the group fails.
                foreach (var path in paths.Where(x => !selectedPaths.Contains(x)))
                {
                    try
                    {
                        if (!File.Exists(path) || SafeFileSystem.IsReparsePoint(path)) continue;
                        // Stops at the first existing, non-reparse copy whose hash still matches.
                        // Copies that cannot be read are ignored.
                        if (SafeFileSystem.HashFile(path, cancellationToken).Equals(hash, StringComparison.OrdinalIgnoreCase)) { retained = true; break; }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
                }
                if (retained) continue;
                // Without a verified copy to keep, every result in this group is marked failed, so
                // none of its files is recycled.
                foreach (var result in results.Where(x => PerformanceData.String(x, "groupId", "").Equals(group.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    result["ok"] = false;
                    result["error"] = "无法验证组内保留副本的 SHA256，已拒绝删除，避免删除最后副本。";
                }
            }
            int completed = 0;
            foreach (var result in results)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await PerformanceRuntime.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
                // Results already marked failed are counted for progress but not journaled again.
                if (result.ContainsKey(@"ok") && !PerformanceData.Bool(result, @"ok", false)) { completed++; continue; }
                var path = PerformanceData.String(result, "path", "");
                // A started entry is journaled before any check, and the outcome entry follows
                // after the try block.
                FeatureJournal.Write(feature, "recycle", request.RequestId, planId, "started", "准备将文件移入回收站。", result);
                // Any failure other than cancellation is stored on this result, and the loop
                // continues with the next file. Cancellation stops the whole call.
                try
                {
                    if (!validateRoot(result, path)) throw new UnauthorizedAccessException("文件已不在扫描允许范围内，已拒绝处理：" + path);
                    if (!File.Exists(path) || SafeFileSystem.IsReparsePoint(path)) throw new IOException("文件不存在或为重解析点，请重新扫描：" + path);
                    var info = new FileInfo(path); var size = PerformanceData.Long(result, "size", 0L);
                    // A missing size defaults to 0, which never equals a non-empty file's length,
                    // so such items fail here.
                    if (info.Length != size) throw new IOException("文件大小已在扫描后改变，请重新扫描：" + path);
                    var stamp = PerformanceData.String(result, "lastWriteUtc", "");
                    // The stamp is checked only when one was recorded.
                    if (stamp.Length > 0 && !LastWriteUtc(path).Equals(stamp, StringComparison.Ordinal)) throw new IOException("文件已在扫描后修改，请重新扫描：" + path);
                    // Only duplicate items have their hash checked again.
                    if (PerformanceData.Bool(result, "duplicate", false) && !SafeFileSystem.HashFile(path, cancellationToken).Equals(PerformanceData.String(result, "hash", ""), StringComparison.OrdinalIgnoreCase)) throw new IOException("文件 SHA256 已在扫描后改变，请重新扫描：" + path);
                    string err;
                    if (!SafeFileSystem.Recycle(path, out err)) throw new IOException(err);
                    result["ok"] = true; result["recycled"] = true; result["detail"] = "已移入回收站。";
                }
                catch (Exception ex) when (!(ex is OperationCanceledException)) { result["ok"] = false; result["recycled"] = false; result["error"] = ex.Message; }
                FeatureJournal.Write(feature, "recycle", request.RequestId, planId, PerformanceData.Bool(result, "ok", false) ? "success" : "error", PerformanceData.String(result, "error", PerformanceData.String(result, "detail", "")), result);
                completed++;
                // Progress is scaled to 90 percent. After 3 of 4 files it reports 3 * 90 / 4 = 67.
                progress(new FeatureProgress { Percent = selected.Count == 0 ? 90 : (completed * 90 / selected.Count), Message = "已处理 " + completed + "/" + selected.Count + " 个文件。" });
            }
            return results;
        }

/// <summary>
/// Uses the round-trip "o" format so stamps compare exactly as strings. It returns an empty string
/// on failure, which makes a recorded stamp fail to match at recycle time.
/// </summary>
internal static string LastWriteUtc(string path)
        {
            try { return File.GetLastWriteTimeUtc(path).ToString(@"o", CultureInfo.InvariantCulture); }
            catch { return ""; }
        }

        /// <summary>
        /// Failure gives long.MaxValue, so such files are the last choice for keeper.
        /// </summary>
        private static long LastWriteTicks(string path)
        {
            try { return File.GetLastWriteTimeUtc(path).Ticks; }
            catch { return long.MaxValue; }
        }
    }
}
