/*
 * Routes performance feature requests to one static handler per feature name, matching names
 * without regard to case. CanHandle reports whether a name is in the set of nine. ExecuteAsync
 * rejects a null request or progress callback, yields, checks for cancellation, and then passes
 * the request, callback and token to the matching handler's ExecuteAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BelmeFen
{
    internal sealed class PerformanceFeatureModule : IFeatureModule
    {
        /// <summary>
        /// OrdinalIgnoreCase lets "DiskScan" or "diskscan" match. Each entry here needs a lowercase
        /// case label in ExecuteAsync, or it falls to the error branch.
        /// </summary>
        private static readonly HashSet<string> Features = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "startup", "speedup", "updates", "clean", "largeFiles", "unusedApps", "diskHealth", "diskScan", "gameMode"
        };

        public bool CanHandle(string feature)
        {
            return feature != null && Features.Contains(feature);
        }

        public async Task<FeatureResponse> ExecuteAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (progress == null) throw new ArgumentNullException("progress");
            // Yielding returns the Task to the caller before any handler work starts.
            await Task.Yield();
            cancellationToken.ThrowIfCancellationRequested();
            // The name is lowercased to match the case labels; unknown names get an error response
            // instead of an exception.
            switch (request.Feature.ToLowerInvariant())
            {
                case "startup": return await PerformanceStartup.ExecuteAsync(request, progress, cancellationToken).ConfigureAwait(false);
                case "speedup": return await PerformanceSpeedup.ExecuteAsync(request, progress, cancellationToken).ConfigureAwait(false);
                case "updates": return await PerformanceUpdates.ExecuteAsync(request, progress, cancellationToken).ConfigureAwait(false);
                case "clean": return await PerformanceClean.ExecuteAsync(request, progress, cancellationToken).ConfigureAwait(false);
                case "largefiles": return await PerformanceLargeFiles.ExecuteAsync(request, progress, cancellationToken).ConfigureAwait(false);
                case "unusedapps": return await PerformanceUnusedApps.ExecuteAsync(request, progress, cancellationToken).ConfigureAwait(false);
                case "diskhealth": return await PerformanceDiskHealth.ExecuteAsync(request, progress, cancellationToken).ConfigureAwait(false);
                case "diskscan": return await PerformanceDiskScan.ExecuteAsync(request, progress, cancellationToken).ConfigureAwait(false);
                case "gamemode": return await PerformanceGameMode.ExecuteAsync(request, progress, cancellationToken).ConfigureAwait(false);
                default: return FeatureResponse.Error("不支持的性能功能：" + request.Feature);
            }
        }
    }
}
