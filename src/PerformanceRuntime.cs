using System;
using System.Threading;
using System.Threading.Tasks;

namespace BelmeFen
{
    /// <summary>
    /// 游戏模式的暂停开关：暂停期间，各功能在下一个检查点等待，直到恢复或取消。
    /// </summary>
    internal static class PerformanceRuntime
    {
        private static readonly object Sync = new object();
        private static TaskCompletionSource<bool> resumed;

        internal static bool IsPaused { get { lock (Sync) return resumed != null; } }
        internal static DateTime? PausedSinceUtc { get; private set; }

        internal static void Pause()
        {
            lock (Sync)
            {
                if (resumed != null) return;
                resumed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                PausedSinceUtc = DateTime.UtcNow;
            }
        }

        internal static void Resume()
        {
            TaskCompletionSource<bool> waiting;
            lock (Sync)
            {
                waiting = resumed;
                resumed = null;
                PausedSinceUtc = null;
            }
            if (waiting != null) waiting.TrySetResult(true);
        }

        internal static Task WaitIfPausedAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (Sync)
            {
                if (resumed == null) return Task.CompletedTask;
                return WaitAsync(resumed.Task, cancellationToken);
            }
        }

        private static async Task WaitAsync(Task resume, CancellationToken cancellationToken)
        {
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(() => cancelled.TrySetCanceled()))
            {
                await (await Task.WhenAny(resume, cancelled.Task).ConfigureAwait(false)).ConfigureAwait(false);
            }
        }
    }
}
