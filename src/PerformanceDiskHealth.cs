/*
 * Reads disk health from Windows storage WMI and SMART data, either once or as repeated samples
 * over a period, and returns one result per physical disk plus counts of good, risk and unknown
 * disks. ExecuteAsync picks the mode from the request action. It calls QueryAsync one or more
 * times, and QueryAsync runs a single PowerShell script that gathers four CIM sources into JSON.
 * QueryAsync then merges those sources per disk and grades each one, using MatchSmart and
 * Normalize to pair SMART records with disks. Complete registers a plan and a journal entry for
 * the final snapshot and sends the closing progress report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelmeFen
{
    internal static class PerformanceDiskHealth
    {
        /// <summary>
        /// Actions are compared in lower case, so "Scan" and "SCAN" both select the single-query
        /// path. Any other action gets an error response instead of a result.
        /// </summary>
        internal static async Task<FeatureResponse> ExecuteAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            string action = request.Action.ToLowerInvariant();
            if (action == "scan" || action == "status")
            {
                Dictionary<string, object> data = await QueryAsync(cancellationToken).ConfigureAwait(false);
                return Complete(request, "scan", data, null, progress);
            }
            if (action == "monitor" || action == "start")
            {
                // The duration and interval come from request options. The arguments here are a
                // default followed by two bounds.
                int duration = PerformanceData.IntOption(request, "durationSeconds", 300, 30, 86400);
                int interval = PerformanceData.IntOption(request, "intervalSeconds", 60, 5, 3600);
                List<Dictionary<string, object>> samples = new List<Dictionary<string, object>>();
                Stopwatch watch = Stopwatch.StartNew();
                Dictionary<string, object> latest = null;
                // The loop stops on elapsed wall time rather than on a sample count, so a slow
                // query reduces how many samples fit into the duration.
                while (watch.Elapsed.TotalSeconds < duration)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Pausing is checked before each query, so a paused run takes no new samples
                    // until it resumes.
                    await PerformanceRuntime.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
                    latest = await QueryAsync(cancellationToken).ConfigureAwait(false);
                    // Each sample keeps only the timestamp and the three counts. The full per-disk
                    // detail exists only in the last snapshot, which becomes the response data.
                    samples.Add(new Dictionary<string, object>
                    {
                        { "timeUtc", latest["timeUtc"] },
                        { "healthy", latest["healthy"] },
                        { "warning", latest["warning"] },
                        { "unknown", latest["unknown"] }
                    });
                    // The percent is capped at 99 so that only Complete reports 100.
                    progress(new FeatureProgress
                    {
                        Percent = Math.Min(99, (int)(watch.Elapsed.TotalSeconds * 100.0 / duration)),
                        Message = "已采集 " + samples.Count + " 个硬盘健康样本；可取消监测。"
                    });
                    // The wait is the shorter of one interval and the time left. For example, with
                    // duration 300 s, interval 60 s and 280.5 s elapsed, this gives min(60000,
                    // 19500) = 19500 ms, so the loop ends close to the requested duration.
                    int remaining = (int)Math.Min(interval * 1000.0, Math.Max(0, duration * 1000.0 - watch.ElapsedMilliseconds));
                    if (remaining > 0) await Task.Delay(remaining, cancellationToken).ConfigureAwait(false);
                }
                // If the loop body never ran, this makes one final query so that Complete always
                // receives data.
                if (latest == null) latest = await QueryAsync(cancellationToken).ConfigureAwait(false);
                return Complete(request, "monitor", latest, samples, progress);
            }
            return FeatureResponse.Error("diskHealth 支持 scan/status 和可取消的 monitor/start；不会把查询失败或 SMART 缺失标记为健康。", null);
        }

        /// <summary>
        /// Throws if the process fails, prints nothing, or prints something that is not a JSON
        /// object. Otherwise it returns a snapshot dictionary with per-disk items, counts and the
        /// raw record lists.
        /// </summary>
        private static async Task<Dictionary<string, object>> QueryAsync(CancellationToken cancellationToken)
        {
            // Each CIM query has its own try block, so one failing source only adds a message to
            // Errors and the other sources still report. Wrapping results in @() keeps every field
            // a JSON array, even when there are zero or one records.
            PerformanceProcessResult result = await PerformanceProcesses.RunPowerShellAsync(@"
$result = [ordered]@{ Physical = @(); Smart = @(); Drives = @(); Reliability = @(); Errors = @() }
try {
    $result.Physical = @(Get-CimInstance -Namespace root/Microsoft/Windows/Storage -ClassName MSFT_PhysicalDisk -ErrorAction Stop | ForEach-Object {
        [PSCustomObject]@{
            DeviceId = [string]$_.DeviceId; FriendlyName = [string]$_.FriendlyName; SerialNumber = [string]$_.SerialNumber
            MediaType = [string]$_.MediaType; BusType = [string]$_.BusType; Size = [uint64]$_.Size
            HealthStatus = [string]$_.HealthStatus; OperationalStatus = [string](@($_.OperationalStatus) -join ',')
        }
    })
} catch { $result.Errors += ('Storage MSFT_PhysicalDisk: ' + $_.Exception.Message) }
try {
    $result.Smart = @(Get-CimInstance -Namespace root/wmi -ClassName MSStorageDriver_FailurePredictStatus -ErrorAction Stop | ForEach-Object {
        [PSCustomObject]@{ InstanceName = [string]$_.InstanceName; PredictFailure = [bool]$_.PredictFailure; Reason = [uint32]$_.Reason }
    })
} catch { $result.Errors += ('SMART MSStorageDriver_FailurePredictStatus: ' + $_.Exception.Message) }
try {
    $result.Drives = @(Get-CimInstance -ClassName Win32_DiskDrive -ErrorAction Stop | ForEach-Object {
        [PSCustomObject]@{ DeviceId = [string]$_.DeviceID; Model = [string]$_.Model; SerialNumber = [string]$_.SerialNumber; Size = [uint64]$_.Size; Status = [string]$_.Status; InterfaceType = [string]$_.InterfaceType }
    })
} catch { $result.Errors += ('Win32_DiskDrive: ' + $_.Exception.Message) }
try {
    $result.Reliability = @(Get-CimInstance -Namespace root/Microsoft/Windows/Storage -ClassName MSFT_StorageReliabilityCounter -ErrorAction Stop | ForEach-Object {
        [PSCustomObject]@{ DeviceId = [string]$_.DeviceId; Temperature = [int]$_.Temperature; Wear = [int]$_.Wear; PowerOnHours = [uint64]$_.PowerOnHours; ReadErrorsTotal = [uint64]$_.ReadErrorsTotal; WriteErrorsTotal = [uint64]$_.WriteErrorsTotal }
    })
} catch { $result.Errors += ('Storage reliability counters: ' + $_.Exception.Message) }
ConvertTo-Json -InputObject ([PSCustomObject]$result) -Depth 6 -Compress", "", 120000, cancellationToken).ConfigureAwait(false);
            PerformanceProcesses.EnsureSuccess(result, "Storage WMI/SMART 查询");
            if (string.IsNullOrWhiteSpace(result.StandardOutput)) throw new InvalidOperationException("Storage WMI/SMART 查询没有返回数据。");
            Dictionary<string, object> root = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                .DeserializeObject(result.StandardOutput) as Dictionary<string, object>;
            if (root == null) throw new InvalidOperationException("Storage WMI/SMART 返回格式无法解析。");
            // A missing key is passed as null, which is what lets a partly failed script still be
            // parsed.
            List<Dictionary<string, object>> physical = PerformanceData.ObjectList(root.TryGetValue("Physical", out object physicalObject) ? physicalObject : null);
            List<Dictionary<string, object>> smart = PerformanceData.ObjectList(root.TryGetValue("Smart", out object smartObject) ? smartObject : null);
            List<Dictionary<string, object>> drives = PerformanceData.ObjectList(root.TryGetValue("Drives", out object driveObject) ? driveObject : null);
            List<Dictionary<string, object>> reliability = PerformanceData.ObjectList(root.TryGetValue("Reliability", out object reliabilityObject) ? reliabilityObject : null);
            // These are the per-source failure messages from the script. They are returned as-is
            // rather than thrown.
            List<string> errors = StringList(root.TryGetValue("Errors", out object errorObject) ? errorObject : null);
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> disk in physical)
            {
                string deviceId = PerformanceData.String(disk, "DeviceId");
                string name = PerformanceData.String(disk, "FriendlyName", "物理磁盘 " + deviceId);
                string serial = PerformanceData.String(disk, "SerialNumber").Trim();
                string storageHealth = StorageHealthName(PerformanceData.String(disk, "HealthStatus", "Unknown"));
                // The total disk count is passed because a single disk paired with a single SMART
                // record is matched without comparing names.
                Dictionary<string, object> smartMatch = MatchSmart(disk, smart, physical.Count);
                bool? predict = null;
                int reason = 0;
                // When TryParse fails, reason becomes 0, so an unreadable Reason does not by
                // itself block a good grade.
                if (smartMatch != null) int.TryParse(PerformanceData.String(smartMatch, "Reason", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out reason);
                // A PredictFailure value that cannot be converted is ignored, which leaves predict
                // null and the disk graded unknown.
                if (smartMatch != null && smartMatch.TryGetValue("PredictFailure", out object predictObject) && predictObject != null)
                {
                    try
                    {
                        predict = Convert.ToBoolean(predictObject, CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                    }
                }
                // Any warning sign grades the disk as risk. A good grade needs all three of these:
                // storage status Healthy, SMART matched with no predicted failure, and Reason 0.
                // For example, HealthStatus "0" with no matching SMART record maps to Healthy, but
                // predict is still null, so the disk is graded unknown rather than good.
                string health = predict == true || storageHealth.Equals("Unhealthy", StringComparison.OrdinalIgnoreCase) || storageHealth.Equals("Error", StringComparison.OrdinalIgnoreCase) || storageHealth.Equals("Warning", StringComparison.OrdinalIgnoreCase) ? "风险" : (storageHealth.Equals("Healthy", StringComparison.OrdinalIgnoreCase) && predict == false && reason == 0 ? "良好" : "未知");
                // The evidence text records the inputs to the grade so a reader can see why a disk
                // was not graded good.
                string evidence = "Storage=" + (string.IsNullOrWhiteSpace(storageHealth) ? "Unknown" : storageHealth) + "；SMART="
                    + (predict == null ? "未知或无法匹配" : (predict.Value ? "预测故障" : "未预测故障"))
                    + (reason != 0 ? "；Reason=" + reason : "") + "。";
                // The item id is built from device id, serial and name joined together, so disks
                // that differ in any of these get different ids.
                Dictionary<string, object> item = PerformanceData.Item(PerformanceData.Id("physicalDisk", deviceId + serial + name), name, deviceId, evidence, PerformanceData.Long(disk, "Size"));
                item["kind"] = "physicalDisk";
                item["health"] = health;
                item["storageHealth"] = storageHealth;
                item["smartPredictFailure"] = predict;
                item["smartAvailable"] = predict != null;
                item["serialNumber"] = serial;
                item["mediaType"] = PerformanceData.String(disk, "MediaType");
                item["busType"] = PerformanceData.String(disk, "BusType");
                item["operationalStatus"] = PerformanceData.String(disk, "OperationalStatus");
                // Reliability counters are joined on DeviceId ignoring case. Only the first
                // matching record is attached, and none is attached when nothing matches.
                Dictionary<string, object> counter = reliability.FirstOrDefault(x => PerformanceData.String(x, "DeviceId").Equals(deviceId, StringComparison.OrdinalIgnoreCase));
                if (counter != null) item["reliability"] = counter;
                items.Add(item);
            }
            // The Win32_DiskDrive records are used only when the storage namespace produced no
            // disks. Those disks are always graded unknown, because this source has no SMART
            // pairing.
            if (items.Count == 0)
            {
                foreach (Dictionary<string, object> drive in drives)
                {
                    // Both spellings of the device id key are tried as a fallback.
                    string deviceId = PerformanceData.String(drive, "DeviceID", PerformanceData.String(drive, "DeviceId"));
                    string name = PerformanceData.String(drive, "Model", deviceId);
                    Dictionary<string, object> item = PerformanceData.Item(PerformanceData.Id("diskDrive", deviceId + name), name, deviceId,
                        "Storage 物理磁盘数据不可用；Win32 状态=" + PerformanceData.String(drive, "Status", "Unknown") + "；SMART 健康结论未知。", PerformanceData.Long(drive, "Size"));
                    item["kind"] = "physicalDisk";
                    item["health"] = "未知";
                    item["storageHealth"] = "Unknown";
                    item["smartPredictFailure"] = null;
                    item["smartAvailable"] = false;
                    items.Add(item);
                }
            }
            int healthy = items.Count(x => PerformanceData.String(x, "health") == "良好");
            int risk = items.Count(x => PerformanceData.String(x, "health") == "风险");
            // Unknown is computed as whatever remains, so any grade other than good or risk is
            // counted here.
            int unknown = items.Count - healthy - risk;
            return new Dictionary<string, object>
            {
                { "timeUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }, { "items", items }, { "errors", errors },
                { "healthy", healthy }, { "warning", risk }, { "unknown", unknown }, { "smartRecordCount", smart.Count }, { "storageRecordCount", physical.Count },
                { "rawPhysical", physical }, { "rawSmart", smart }, { "rawReliability", reliability }
            };
        }

        /// <summary>
        /// Expects data to come from QueryAsync, because it casts the "items" entry directly.
        /// Samples are attached only on the monitor path, where they are not null.
        /// </summary>
        private static FeatureResponse Complete(FeatureRequest request, string action, Dictionary<string, object> data, List<Dictionary<string, object>> samples, Action<FeatureProgress> progress)
        {
            List<Dictionary<string, object>> items = (List<Dictionary<string, object>>)data["items"];
            string planId = FeaturePlans.Create("diskHealth", items, 30);
            if (samples != null) data["samples"] = samples;
            FeatureJournal.Write("diskHealth", action, request.RequestId, planId, "success", "硬盘健康查询完成。", new { healthy = data["healthy"], warning = data["warning"], unknown = data["unknown"] });
            // This closing report sets CanCancel to false because the work is already finished.
            progress(new FeatureProgress { Percent = 100, Message = "硬盘健康查询完成。", CanCancel = false });
            return FeatureResponse.Success(items.Count == 0 ? "未查询到物理磁盘；健康状态未知。" : "查询完成：良好 " + data["healthy"] + "，风险 " + data["warning"] + "，未知 " + data["unknown"] + "。未知项未被标记为良好。", data, planId);
        }

        /// <summary>
        /// Numeric status codes 0, 1 and 2 become names. Any other non-blank text passes through
        /// unchanged, and null or blank text becomes "Unknown".
        /// </summary>
        private static string StorageHealthName(string value)
        {
            switch ((value ?? "").Trim())
            {
                case "0": return "Healthy";
                case "1": return "Warning";
                case "2": return "Unhealthy";
                default: return string.IsNullOrWhiteSpace(value) ? "Unknown" : value;
            }
        }

        private static List<string> StringList(object value)
        {
            // The string check must come before the IEnumerable check. A string is itself
            // enumerable and would otherwise be split into single characters.
            if (value is string text) return string.IsNullOrWhiteSpace(text) ? new List<string>() : new List<string> { text };
            if (value is System.Collections.IEnumerable enumerable) return enumerable.Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            return new List<string>();
        }

        /// <summary>
        /// Returns the first SMART record whose normalized InstanceName contains the disk's serial
        /// (at least 4 characters) or friendly name (at least 6 characters). It returns null when
        /// nothing matches. Both tests run on each record in turn, so an earlier name match wins
        /// over a later serial match.
        /// </summary>
        private static Dictionary<string, object> MatchSmart(Dictionary<string, object> disk, List<Dictionary<string, object>> smart, int diskCount)
        {
            if (smart.Count == 0) return null;
            if (diskCount == 1 && smart.Count == 1) return smart[0];
            string serial = Normalize(PerformanceData.String(disk, "SerialNumber"));
            string name = Normalize(PerformanceData.String(disk, "FriendlyName"));
            foreach (Dictionary<string, object> item in smart)
            {
                string instance = Normalize(PerformanceData.String(item, "InstanceName"));
                // The minimum lengths keep very short or empty serials from matching every
                // instance name, since an empty string is contained in any string.
                if (serial.Length >= 4 && instance.Contains(serial)) return item;
                if (name.Length >= 6 && instance.Contains(name)) return item;
            }
            return null;
        }

        /// <summary>
        /// Keeps only letters and digits and upper-cases them. For example, "WD-12 ab" becomes
        /// "WD12AB", so punctuation and case differences between sources do not prevent a match.
        /// </summary>
        private static string Normalize(string value)
        {
            StringBuilder builder = new StringBuilder();
            string text = value ?? "";
            for (int index = 0; index < text.Length; index++)
            {
                char ch = text[index];
                if (char.IsLetterOrDigit(ch)) builder.Append(char.ToUpperInvariant(ch));
            }
            return builder.ToString();
        }
    }
}
