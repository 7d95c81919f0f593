/*
 * Declares a contract for feature modules that report which named features they handle and run
 * requests asynchronously with progress and cancellation.
 */
using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BelmeFen
{
    internal interface IFeatureModule
    {
        bool CanHandle(string feature);
        /// <summary>
        /// Progress updates arrive through the callback while the returned task is pending.
        /// </summary>
        Task<FeatureResponse> ExecuteAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken);
    }
}
