using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BelmeFen
{
    /// <summary>
    /// 大文件清理：找出用户目录中最大的文件，所选文件只移入回收站。
    /// </summary>
    internal static class PerformanceLargeFiles
    {
        internal static async Task<FeatureResponse> ExecuteAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            string action = request.Action.ToLowerInvariant();
            if (action == "scan") return Scan(request, progress, cancellationToken);
            if (action == "apply" || action == "recycle") return await ApplyAsync(request, progress, cancellationToken).ConfigureAwait(false);
            return FeatureResponse.Error("largeFiles 支持 scan 和 apply/recycle；文件仅移入回收站。");
        }

        private static FeatureResponse Scan(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            string[] roots = request.ItemsOption("roots");
            if (roots.Length == 0) roots = new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) };
            int maximumFiles = PerformanceData.IntOption(request, "maxFiles", 50000, 100, 500000);
            long minimumBytes = PerformanceData.IntOption(request, "minSizeMb", 100, 1, 1048576) * 1048576L;
            int maximumResults = PerformanceData.IntOption(request, "maxResults", 200, 1, 10000);
            foreach (string root in roots)
                if (!Directory.Exists(root) || SafeFileSystem.IsReparsePoint(root)) return FeatureResponse.Error("扫描目录不存在或为重解析点：" + root);
            var items = new List<Dictionary<string, object>>();
            var errors = new List<string>();
            for (int index = 0; index < roots.Length; index++)
            {
                string root = SafeFileSystem.FullPath(roots[index]);
                progress(new FeatureProgress { Percent = 5 + index * 85 / roots.Length, Message = "正在扫描大文件：" + root });
                var scan = SafeFileSystem.EnumerateFiles(root, maximumFiles, cancellationToken);
                errors.AddRange(scan.Errors);
                if (scan.Truncated) errors.Add("目录达到 maxFiles 上限，结果已明确标记为不完整：" + root);
                foreach (string file in scan.Files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        var info = new FileInfo(file);
                        if (info.Length < minimumBytes) continue;
                        var entry = PerformanceData.Item(PerformanceData.Id("largeFile", file), info.Name, file, "大文件；" + root, info.Length);
                        entry["kind"] = "largeFile";
                        entry["scanRoot"] = root;
                        entry["lastWriteUtc"] = PerformanceFileOperations.LastWriteUtc(file);
                        items.Add(entry);
                    }
                    catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                    {
                        if (errors.Count < 100) errors.Add(file + ": " + exception.Message);
                    }
                }
            }
            items = items.OrderByDescending(x => PerformanceData.Long(x, "size")).Take(maximumResults).ToList();
            string planId = FeaturePlans.Create("largeFiles", items);
            FeatureJournal.Write("largeFiles", "scan", request.RequestId, planId, "success", "大文件扫描完成。", new { count = items.Count, errors = errors.Count });
            progress(new FeatureProgress { Percent = 100, Message = "大文件扫描完成。", CanCancel = false });
            return FeatureResponse.Success("发现 " + items.Count + " 个大文件；扫描仅生成预览，未执行删除。", new Dictionary<string, object> { { "items", items }, { "errors", errors.Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList() }, { "roots", roots }, { "permanentDelete", false } }, planId);
        }

        private static async Task<FeatureResponse> ApplyAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            string planId = request.Option("planId", "").Trim();
            var selected = FeaturePlans.Select("largeFiles", planId, request.ItemsOption("items"));
            var results = await PerformanceFileOperations.RecycleFilesAsync("largeFiles", request, planId, selected, PerformanceClean.ValidateRoot, progress, cancellationToken).ConfigureAwait(false);
            FeaturePlans.Remove(planId);
            bool ok = results.All(x => PerformanceData.Bool(x, "ok"));
            progress(new FeatureProgress { Percent = 100, Message = ok ? "大文件清理完成。" : "部分大文件未处理。", CanCancel = false });
            return new FeatureResponse { Ok = ok, Message = ok ? "所选大文件均已移入回收站。" : "部分大文件未能移入回收站；未成功的项目不会记为已清理。", PlanId = planId, Data = new Dictionary<string, object> { { "items", results }, { "permanentDeleteUsedForFiles", false } } };
        }
    }
}
