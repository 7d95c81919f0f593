using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace BelmeFen
{
    /// <summary>
    /// 游戏模式：开启后其他优化任务在下一个检查点等待，直到游戏模式结束。
    /// </summary>
    internal static class PerformanceGameMode
    {
        internal static Task<FeatureResponse> ExecuteAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            string action = request.Action.ToLowerInvariant();
            if (action == "start" || action == "apply")
            {
                PerformanceRuntime.Pause();
                FeatureJournal.Write("gameMode", "start", request.RequestId, "", "success", "游戏模式已开启。");
                return Task.FromResult(FeatureResponse.Success("游戏模式已开启；其他任务会在下一个检查点等待，直到游戏模式结束。", State()));
            }
            if (action == "stop" || action == "restore")
            {
                PerformanceRuntime.Resume();
                FeatureJournal.Write("gameMode", "stop", request.RequestId, "", "success", "游戏模式已结束。");
                return Task.FromResult(FeatureResponse.Success("游戏模式已结束；等待中的任务继续执行。", State()));
            }
            if (action == "scan" || action == "status") return Task.FromResult(FeatureResponse.Success(PerformanceRuntime.IsPaused ? "游戏模式已开启。" : "游戏模式未开启。", State()));
            return Task.FromResult(FeatureResponse.Error("gameMode 支持 scan/status、start/apply 和 stop/restore。"));
        }

        private static Dictionary<string, object> State()
        {
            DateTime? since = PerformanceRuntime.PausedSinceUtc;
            return new Dictionary<string, object> { { "enabled", PerformanceRuntime.IsPaused }, { "sinceUtc", since.HasValue ? since.Value.ToString("o", CultureInfo.InvariantCulture) : null } };
        }
    }
}
