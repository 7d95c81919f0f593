/*
 * Reads and changes the current user's Windows privacy consent settings in the registry, and
 * enables, disables or inspects camera and microphone devices through SetupAPI. Execute picks a
 * path from the "operation" option. ScanAll gathers global, physical-device and packaged-app
 * entries and registers them with FeaturePlans; the returned token comes back as planId in
 * setglobal, setapps and planned device requests. Those requests select items from that plan, act
 * on them, remove the plan and rescan. Device changes are logged to a per-user JSON recovery file,
 * and DeviceGate serialises access to that file within the process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security;
using System.Text;
using Microsoft.Win32;

namespace BelmeFen
{
    internal static class PrivacyDevice
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER. The trailing backslash lets callers append either a bare
        /// consent ID or "consentId\packageFamily" directly, for example ConsentRoot +
        /// "{E532...}\SomeApp_abc".
        /// </summary>
        private const string ConsentRoot = @"Software\Microsoft\Windows\CurrentVersion\DeviceAccess\Global\";
        /// <summary>
        /// Held only around reads and read-modify-write of the recovery file; the SetupAPI device
        /// change itself runs outside it.
        /// </summary>
        private static readonly object DeviceGate = new object();

        /// <summary>
        /// Keys match case-insensitively, so "Camera" and "camera" both resolve. "camera" and
        /// "webcam" share one ID and so reach the same registry key. ScanAll, SetGlobal and SetApps
        /// index this map directly with "camera" and "microphone", so those two keys must stay
        /// present.
        /// </summary>
        private static readonly Dictionary<string, string> Permissions =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "microphone", "{2EEF81BE-33FA-4800-9670-1CD474972C3F}" },
                { "camera", "{E5323777-F976-4F5B-9B55-B94699C46E44}" },
                { "webcam", "{E5323777-F976-4F5B-9B55-B94699C46E44}" },
                { "location", "{BFA794E4-F964-4FDB-90F6-51056BFE4B44}" },
                { "notifications", "{52079E78-A92B-413F-B213-E8FE35712E72}" },
                { "accountInfo", "{C1D23ACC-752B-43E5-B13B-8C88E01E2E5F}" },
                { "contacts", "{7D7E8402-7C54-4821-A34E-AEEFD62DED93}" },
                { "calendar", "{D89823BA-7180-4B81-B50C-7E471E6121A3}" },
                { "callHistory", "{8FC668D4-32E9-49EB-8F7B-D2C2E894E1C4}" },
                { "email", "{9231CB4C-BF57-4AF3-8C55-FDA7BFCC04C5}" },
                { "tasks", "{E390AD20-7ADD-4A2A-AE0D-42B6A2F5A9D1}" },
                { "messaging", "{992AFA70-6F47-4148-B3E9-3003349C1548}" },
                { "radios", "{A8804298-2D5F-42E3-9531-9C8C39EB29CE}" },
            };

        /// <summary>
        /// Returns a device information set handle; ChangeDevice treats -1 as failure and must
        /// release any other handle with SetupDiDestroyDeviceInfoList.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr classGuid, string enumerator, IntPtr hwndParent, int flags);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiOpenDeviceInfo(IntPtr deviceInfoSet, string deviceInstanceId, IntPtr hwndParent, int openFlags, ref DeviceInfoData deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData, ref PropertyChangeParams classInstallParams, int classInstallParamsSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(int installFunction, IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData, int property, out int propertyRegDataType, byte[] propertyBuffer, int propertyBufferSize, out int requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <summary>
        /// Returns a Configuration Manager result code instead of setting last-error; ChangeDevice
        /// passes that code through without checking it.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_DevNode_Status(out int status, out int problemNumber, int devInst, int flags);

        /// <summary>
        /// Sequential layout keeps field order identical to the native structure; cbSize is filled
        /// from Marshal.SizeOf before each call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ClassInstallHeader
        {
            public int cbSize;
            public int InstallFunction;
        }

        /// <summary>
        /// Filled by SetupDiOpenDeviceInfo. DevInst is the handle that CM_Get_DevNode_Status later
        /// reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DeviceInfoData
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// The header must be the first field, because SetupDiSetClassInstallParams reads it from
        /// the start of the buffer to identify the request.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PropertyChangeParams
        {
            public ClassInstallHeader ClassInstallHeader;
            public int StateChange;
            public int Scope;
            public int HwProfile;
        }

        /// <summary>
        /// Dispatches on the operation option, and the checks run in order. For example,
        /// "disabledevice" with a planId is caught by the planned path before the generic device
        /// path. Status and scan without a permission run a full scan, while status, scan, get and
        /// set with a permission handle a single ConsentStore entry.
        /// </summary>
        public static FeatureResponse Execute(FeatureRequest request)
        {
            // Falls back to the request's Action and then to "status". Trimming and lowercasing
            // mean " DisableDevice " becomes "disabledevice".
            string operation = request.Option("operation", request.Action ?? "status").Trim().ToLowerInvariant();
            // A permission option turns status or scan into a single-permission read handled
            // further below, instead of the full scan.
            if ((operation == "status" || operation == "scan") && string.IsNullOrWhiteSpace(request.Option("permission", ""))) return ScanAll(request);
            if (operation == "setglobal") return SetGlobal(request);
            if (operation == "setapps") return SetApps(request);
            // With a planId, the device instance ID comes from the scanned plan item; without one,
            // ExecuteDevice takes it straight from the request options.
            if ((operation == "disabledevice" || operation == "enabledevice") && !string.IsNullOrWhiteSpace(request.Option("planId", ""))) return ExecutePlannedDevice(request, operation);
            if (operation == "disabledevice" || operation == "enabledevice" || operation == "devicestatus" || operation == "recoverystatus") return ExecuteDevice(request, operation);
            if (operation == "list" || operation == "permissions") {
                return FeatureResponse.Success("已列出 Windows ConsentStore 支持的权限。", new Dictionary<string, object>
                {
                    {"permissions", Permissions.Select(pair => new Dictionary<string, object>{{"name", pair.Key}, {"consentStoreId", pair.Value}}).ToList()},
                    {"desktopScope", "global-only"}
                });
            }
            // Only status, scan, get and set reach this point; get and status behave the same
            // here.
            if (operation != "status" && operation != "scan" && operation != "get" && operation != "set") {
                return FeatureResponse.Error("未知 devicePrivacy 操作：" + operation);
            }
            string permission = request.Option("permission", "");
            if (string.IsNullOrWhiteSpace(permission)) return FeatureResponse.Error("必须指定 permission；可先使用 operation=list 查看支持的权限。", SupportedData());
            string consentId;
            // An unknown name returns before any registry key is opened.
            if (!Permissions.TryGetValue(permission, out consentId)) return FeatureResponse.Error("未知权限：" + permission + "。未读取或修改任何注册表项。", SupportedData());
            // The target is lowercased but not trimmed, so " global" is rejected as unknown.
            string target = request.Option("target", "global").ToLowerInvariant();
            if (target != "global" && target != "packaged" && target != "desktop" && target != "all") {
                return FeatureResponse.Error("未知 target：" + target + "；仅支持 global、packaged、desktop、all。", SupportedData());
            }
            try {
                if (operation == "set") {
                    // Writes need both confirmed=true and a concrete target; "all" is refused for
                    // writes even though reads accept it.
                    if (!request.BoolOption("confirmed", false)) return FeatureResponse.Error("修改 ConsentStore 权限需要 confirmed=true。");
                    if (target == "all") return FeatureResponse.Error("为避免批量误授权，不支持 target=all 写入；请分别设置 global 或 packaged。");
                    // Falls back from value to state. ParseAllow throws InvalidOperationException
                    // on anything unrecognised, including an empty string, and the catch below
                    // turns that into an error response.
                    bool allow = ParseAllow(request.Option("value", request.Option("state", "")));
                    if (target == "packaged") {
                        string packageName = request.Option("package", request.Option("packageFamilyName", ""));
                        // Validated before the subkey is built, so the name stays a single
                        // registry level under the consent key.
                        ValidatePackageName(packageName);
                        SetConsent(consentId + "\\" + packageName, allow);
                        return FeatureResponse.Success("已更新打包应用的 ConsentStore 权限。", new Dictionary<string, object>
                        {
                            {"permission", permission},
                            {"target", target},
                            {"packageFamilyName", packageName},
                            {"value", allow ? "Allow" : "Deny"},
                            {"changed", true}
                        });
                    }
                    // Both "global" and "desktop" write the same global key; "desktop" only
                    // changes the message and the scope label in the response.
                    SetConsent(consentId, allow);
                    return FeatureResponse.Success(target == "desktop" ? "已更新 Windows 全局权限；桌面应用仅使用此真实支持的全局控制。" : "已更新 Windows 全局 ConsentStore 权限。", new Dictionary<string, object>
                    {
                        {"permission", permission},
                        {"target", target},
                        {"scope", target == "desktop" ? "global-affects-desktop" : "global"},
                        {"value", allow ? "Allow" : "Deny"},
                        {"changed", true}
                    });
                }
                Dictionary<string, object> data = new Dictionary<string, object>
                {
                    {"permission", permission},
                    {"consentStoreId", consentId}
                };
                // Read results combine by target: "all" yields global plus packagedApps, and
                // "desktop" yields global plus the scope note.
                if (target == "global" || target == "all" || target == "desktop") data["global"] = ReadConsent(consentId);
                if (target == "packaged" || target == "all") data["packagedApps"] = ReadPackagedApps(consentId);
                if (target == "desktop") { data["scope"] = "global-affects-desktop"; data["perDesktopApplicationControl"] = false; data["note"] = "Windows 不为所有桌面应用提供独立 ConsentStore 开关，因此这里不伪造逐应用控制。"; }
                // A named package adds that one package's value beside the full packaged list.
                if (target == "packaged" && request.Option("package", request.Option("packageFamilyName", "")) != "") {
                    string packageName = request.Option("package", request.Option("packageFamilyName", ""));
                    ValidatePackageName(packageName);
                    data["packageFamilyName"] = packageName;
                    data["packaged"] = ReadConsent(consentId + "\\" + packageName);
                }
                return FeatureResponse.Success("已读取 ConsentStore 权限状态。", data);
            } catch (Exception ex) when (ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is ArgumentException || ex is SecurityException) {
                return FeatureResponse.Error("ConsentStore 操作失败：" + ex.Message, SupportedData());
            }
        }

        /// <summary>
        /// Builds the scan plan: two global entries (camera, microphone), the physical devices
        /// found, and every packaged-app entry under both consent keys. All of them go into one
        /// plan, whose token is attached to the response.
        /// </summary>
        private static FeatureResponse ScanAll(FeatureRequest request)
        {
            List<Dictionary<string, object>> all = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> globals = new List<Dictionary<string, object>>();
            foreach (var definition in new[] { new { Key = "camera", Label = "摄像头" }, new { Key = "microphone", Label = "麦克风" } })
            {
                Dictionary<string, object> value = ReadConsent(Permissions[definition.Key]);
                string text = PerformanceData.String(value, "value", "NotConfigured");
                // Only an explicit Deny counts as disabled, so NotConfigured and Unknown report
                // enabled=true.
                bool enabled = !text.Equals("Deny", StringComparison.OrdinalIgnoreCase);
                var item = PerformanceData.Item("global:" + definition.Key, definition.Label + "访问（Windows 全局）", "consent://" + definition.Key, "当前值：" + text + (text == "NotConfigured" ? "（使用 Windows 默认设置）" : ""));
                item["kind"] = "globalPermission"; item["permission"] = definition.Key; item["enabled"] = enabled; item["configured"] = PerformanceData.Bool(value, "configured", false); item["value"] = text;
                globals.Add(item); all.Add(item);
            }
            string physicalError;
            // An enumeration failure does not abort the scan; the list comes back empty and the
            // message lands in physicalDeviceError, which stays "" on success.
            List<Dictionary<string, object>> physical = ReadPhysicalDevices(out physicalError);
            all.AddRange(physical);
            List<Dictionary<string, object>> packages = new List<Dictionary<string, object>>();
            foreach (var definition in new[] { new { Key = "camera", Label = "摄像头" }, new { Key = "microphone", Label = "麦克风" } })
            {
                foreach (object rawPackage in ReadPackagedApps(Permissions[definition.Key]))
                {
                    // Entries that are not dictionaries or that lack a family name are skipped, so
                    // they never enter the plan.
                    Dictionary<string, object> package = rawPackage as Dictionary<string, object>; if (package == null) continue;
                    string family = PerformanceData.String(package, "packageFamilyName", ""); if (string.IsNullOrWhiteSpace(family)) continue;
                    string value = PerformanceData.String(package, "value", "NotConfigured");
                    // The item ID is "package:" plus the permission plus PerformanceData.Id over
                    // the family, so one family holding both camera and microphone entries yields
                    // two distinct IDs.
                    var item = PerformanceData.Item("package:" + definition.Key + ":" + PerformanceData.Id("packaged-" + definition.Key, family), family + " · " + definition.Label, "consent://" + definition.Key + "/" + family, "当前值：" + value);
                    item["kind"] = "packagedPermission"; item["permission"] = definition.Key; item["packageFamilyName"] = family; item["enabled"] = !value.Equals("Deny", StringComparison.OrdinalIgnoreCase); item["configured"] = PerformanceData.Bool(package, "configured", false); item["value"] = value;
                    packages.Add(item); all.Add(item);
                }
            }
            // Every item, including global and physical entries, is registered, so later
            // selections by planId can reach any of them; 30 is passed unchanged to
            // FeaturePlans.Create.
            string token = FeaturePlans.Create("devicePrivacy", all, 30);
            // "items" carries only the packaged entries; global and physical entries are returned
            // under their own keys.
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "items", packages },
                { "globalDevices", globals },
                { "physicalDevices", physical },
                { "deviceCount", physical.Count },
                { "packagedItemCount", packages.Count },
                { "desktopScope", "global-only" },
                { "scopeNote", "Windows 桌面应用使用全局权限；不会伪造不支持的逐桌面进程开关。" },
                { "physicalDeviceError", physicalError }
            };
            return FeatureResponse.Success("已读取 Windows 摄像头/麦克风权限与真实设备状态。", data, token);
        }

        /// <summary>
        /// Changes one global camera or microphone setting chosen from a scan plan, then returns a
        /// fresh scan.
        /// </summary>
        private static FeatureResponse SetGlobal(FeatureRequest request)
        {
            if (!request.BoolOption("confirmed", false)) return FeatureResponse.Error("修改全局设备权限需要 confirmed=true；未更改设置。");
            List<Dictionary<string, object>> selected = FeaturePlans.Select("devicePrivacy", request.Option("planId", ""), request.ItemsOption("items"));
            // Exactly one selected item is allowed, and it must be a globalPermission entry.
            if (selected.Count != 1 || PerformanceData.String(selected[0], "kind", "") != "globalPermission") return FeatureResponse.Error("全局权限操作只能选择一个扫描计划中的全局权限项。");
            string permission = PerformanceData.String(selected[0], "permission", "");
            if (permission != "camera" && permission != "microphone") return FeatureResponse.Error("此处仅允许修改摄像头或麦克风全局权限。");
            // With no value, state or enabled option this defaults to "true", which means Allow;
            // SetApps defaults to Deny instead.
            bool allow = ParseAllow(request.Option("value", request.Option("state", request.Option("enabled", "true"))));
            // The old plan is removed after the write, so the caller must use the new token from
            // the rescan.
            SetConsent(Permissions[permission], allow); FeaturePlans.Remove(request.Option("planId", "")); return ScanAll(request);
        }

        /// <summary>
        /// Applies one Allow or Deny value to every selected packaged-app entry in a scan plan,
        /// then rescans.
        /// </summary>
        private static FeatureResponse SetApps(FeatureRequest request)
        {
            if (!request.BoolOption("confirmed", false)) return FeatureResponse.Error("修改打包应用设备权限需要 confirmed=true；未更改设置。");
            List<Dictionary<string, object>> selected = FeaturePlans.Select("devicePrivacy", request.Option("planId", ""), request.ItemsOption("items"));
            // An empty selection passes this check, writes nothing, then removes the plan and
            // rescans.
            if (selected.Any(item => PerformanceData.String(item, "kind", "") != "packagedPermission")) return FeatureResponse.Error("应用权限操作只能包含扫描计划中的打包应用权限项。");
            bool allow = ParseAllow(request.Option("value", request.Option("state", "Deny")));
            // Validates every item before any write, so one bad item stops the whole batch and no
            // keys are left half-changed.
            foreach (Dictionary<string, object> item in selected)
            {
                string permission = PerformanceData.String(item, "permission", ""), family = PerformanceData.String(item, "packageFamilyName", "");
                if (permission != "camera" && permission != "microphone") return FeatureResponse.Error("应用权限项包含不支持的设备类型，未执行更改。");
                ValidatePackageName(family);
            }
            // Subkeys are built the same way as in Execute's packaged path: consent ID, a
            // backslash, then the family name.
            foreach (Dictionary<string, object> item in selected) SetConsent(Permissions[PerformanceData.String(item, "permission", "")] + "\\" + PerformanceData.String(item, "packageFamilyName", ""), allow);
            FeaturePlans.Remove(request.Option("planId", "")); return ScanAll(request);
        }

        /// <summary>
        /// Resolves the single physicalDevice item chosen from a scan plan into an instance ID,
        /// runs the device change, and on success replaces the result with a rescan.
        /// </summary>
        private static FeatureResponse ExecutePlannedDevice(FeatureRequest request, string operation)
        {
            if (!request.BoolOption("confirmed", false)) return FeatureResponse.Error("SetupAPI 禁用或恢复设备需要 confirmed=true；未更改设备。");
            List<Dictionary<string, object>> selected = FeaturePlans.Select("devicePrivacy", request.Option("planId", ""), request.ItemsOption("items"));
            if (selected.Count != 1 || PerformanceData.String(selected[0], "kind", "") != "physicalDevice") return FeatureResponse.Error("硬件状态操作只能选择一个扫描计划中的物理设备。");
            string instanceId = PerformanceData.String(selected[0], "deviceInstanceId", "");
            if (string.IsNullOrWhiteSpace(instanceId)) return FeatureResponse.Error("扫描计划缺少设备实例 ID。");
            // Writes the planned instance ID into the caller's request options, replacing any
            // deviceInstanceId already there, because ExecuteDevice reads the ID only from the
            // options.
            if (request.Options == null) request.Options = new Dictionary<string, object>();
            request.Options["deviceInstanceId"] = instanceId;
            FeatureResponse result = ExecuteDevice(request, operation);
            // On failure the plan is kept, so the same planId can be retried.
            if (!result.Ok) return result;
            FeaturePlans.Remove(request.Option("planId", ""));
            FeatureResponse refreshed = ScanAll(request);
            // The rescan supplies the data and the new token, while the message keeps the device
            // result text.
            refreshed.Message = result.Message + " 已重新读取设备状态。";
            return refreshed;
        }

        /// <summary>
        /// Lists camera and microphone devices known to WMI as plan items; problem code 22 marks a
        /// device as disabled.
        /// </summary>
        private static List<Dictionary<string, object>> ReadPhysicalDevices(out string error)
        {
            List<Dictionary<string, object>> devices = new List<Dictionary<string, object>>(); error = "";
            try
            {
                // Queries all PnP entities and filters in the loop, since the classification
                // depends on both class and name.
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT DeviceID, Name, PNPClass, Status, ConfigManagerErrorCode FROM Win32_PnPEntity"))
                using (System.Management.ManagementObjectCollection found = searcher.Get())
                    foreach (System.Management.ManagementObject mo in found)
                        using (mo)
                        {
                            string name = Convert.ToString(mo["Name"], CultureInfo.InvariantCulture) ?? "";
                            string pnpClass = Convert.ToString(mo["PNPClass"], CultureInfo.InvariantCulture) ?? "";
                            // A device is a camera if its class is Camera, or its class is Image
                            // and its name mentions a camera, or its name contains "webcam" or
                            // "摄像头" whatever the class. Example: class "USB" with name "HD Webcam"
                            // is classified as a camera.
                            bool isCamera = pnpClass.Equals("Camera", StringComparison.OrdinalIgnoreCase) || (pnpClass.Equals("Image", StringComparison.OrdinalIgnoreCase) && ContainsAny(name, "camera", "webcam", "摄像")) || ContainsAny(name, "webcam", "摄像头");
                            // Microphones must be AudioEndpoint entries with a matching name. The
                            // term "mic " needs the space, so a name such as "Microsoft Audio"
                            // does not match through it.
                            bool isMic = pnpClass.Equals("AudioEndpoint", StringComparison.OrdinalIgnoreCase) && ContainsAny(name, "microphone", "mic ", "麦克风");
                            if (!isCamera && !isMic) continue;
                            string instanceId = Convert.ToString(mo["DeviceID"], CultureInfo.InvariantCulture) ?? "";
                            if (string.IsNullOrWhiteSpace(instanceId)) continue;
                            // A missing or non-numeric code stays 0 and counts as enabled.
                            int code = 0; try { code = Convert.ToInt32(mo["ConfigManagerErrorCode"], CultureInfo.InvariantCulture); } catch { }
                            // If both tests match, the device is labelled a microphone.
                            string deviceType = isMic ? "microphone" : "camera";
                            string deviceStatus = Convert.ToString(mo["Status"], CultureInfo.InvariantCulture) ?? "Unknown";
                            Dictionary<string, object> item = PerformanceData.Item("physical:" + PerformanceData.Id("device", instanceId), name, instanceId, (isMic ? "麦克风" : "摄像头") + " · " + pnpClass + " · Windows 状态 " + deviceStatus + (code == 22 ? "（已由 Windows 禁用）" : ""));
                            item["kind"] = "physicalDevice"; item["deviceType"] = deviceType; item["deviceInstanceId"] = instanceId; item["problemCode"] = code; item["enabled"] = code != 22;
                            devices.Add(item);
                        }
                // Sorting by deviceType puts "camera" entries before "microphone" entries, then
                // orders by name ignoring case.
                devices = devices.OrderBy(item => PerformanceData.String(item, "deviceType", "")).ThenBy(item => PerformanceData.String(item, "name", ""), StringComparer.CurrentCultureIgnoreCase).ToList();
            }
            catch (Exception ex) { error = "物理设备枚举失败：" + ex.Message; devices.Clear(); }
            return devices;
        }
        /// <summary>
        /// Case-insensitive substring match; returns false when no terms are given.
        /// </summary>
        private static bool ContainsAny(string value, params string[] terms) { return terms.Any(term => value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0); }

        /// <summary>
        /// Returns one of three shapes. A missing key gives configured=false with NotConfigured. A
        /// value that is not exactly "Allow" or "Deny" gives configured=false with NotConfigured
        /// when empty or Unknown otherwise. An exact match gives configured=true plus allowed.
        /// </summary>
        private static Dictionary<string, object> ReadConsent(string subkey)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConsentRoot + subkey, false))
            {
                if (key == null) return new Dictionary<string, object> { { "configured", false }, { "value", "NotConfigured" } };
                string value = key.GetValue("Value", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                // The match is case-sensitive, so a stored "allow" reports Unknown with
                // rawValuePresent=true.
                if (value != "Allow" && value != "Deny") return new Dictionary<string, object> { { "configured", false }, { "value", string.IsNullOrEmpty(value) ? "NotConfigured" : "Unknown" }, { "rawValuePresent", !string.IsNullOrEmpty(value) } };
                return new Dictionary<string, object> { { "configured", true }, { "value", value }, { "allowed", value == "Allow" } };
            }
        }

        /// <summary>
        /// Lists every subkey except NonPackaged as a packaged-app entry; a missing consent key
        /// yields an empty list, not an error.
        /// </summary>
        private static List<object> ReadPackagedApps(string consentId)
        {
            var result = new List<object>();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConsentRoot + consentId, false))
            {
                if (key == null) return result;
                foreach (string name in key.GetSubKeyNames())
                {
                    if (string.Equals(name, "NonPackaged", StringComparison.OrdinalIgnoreCase)) continue;
                    using (RegistryKey child = key.OpenSubKey(name, false))
                    {
                        string value = child == null ? null : child.GetValue("Value", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                        // Anything other than an exact "Allow" or "Deny", including an unreadable
                        // child key, reports NotConfigured.
                        result.Add(new Dictionary<string, object> { { "packageFamilyName", name }, { "configured", value == "Allow" || value == "Deny" }, { "value", value == "Allow" || value == "Deny" ? value : "NotConfigured" } });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// CreateSubKey creates missing intermediate keys, so writing a package entry also creates
        /// the consent key when it is absent.
        /// </summary>
        private static void SetConsent(string subkey, bool allow)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConsentRoot + subkey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key == null) throw new UnauthorizedAccessException("无法打开 ConsentStore 注册表项。");
                key.SetValue("Value", allow ? "Allow" : "Deny", RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Accepts allow, allowed, true, on and 1 as Allow, and deny, denied, false, off and 0 as
        /// Deny, case-insensitively. A null, empty or any other value throws.
        /// </summary>
        private static bool ParseAllow(string value)
        {
            if (string.Equals(value, "allow", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "allowed", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1" || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(value, "deny", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "denied", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "false", StringComparison.OrdinalIgnoreCase) || value == "0" || string.Equals(value, "off", StringComparison.OrdinalIgnoreCase)) return false;
            throw new InvalidOperationException("权限 value/state 仅支持 Allow 或 Deny。");
        }

        /// <summary>
        /// Rejects empty names, names longer than 256 characters, and names containing a backslash,
        /// a forward slash or NUL.
        /// </summary>
        private static void ValidatePackageName(string package)
        {
            if (string.IsNullOrWhiteSpace(package) || package.Length > 256 || package.IndexOfAny(new[] { '\\', '/', '\0' }) >= 0) throw new InvalidOperationException("打包应用必须提供有效的 packageFamilyName，且不能包含路径分隔符。");
        }

        /// <summary>
        /// Both "camera" and "webcam" appear in the list, sorted case-insensitively.
        /// </summary>
        private static Dictionary<string, object> SupportedData()
        {
            return new Dictionary<string, object> { { "supportedPermissions", Permissions.Keys.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToList() }, { "desktopScope", "global-only" } };
        }

        /// <summary>
        /// Handles recoverystatus, devicestatus, disabledevice and enabledevice for an instance ID
        /// given in the options. Changes need confirmed=true and an administrator token;
        /// devicestatus needs neither.
        /// </summary>
        private static FeatureResponse ExecuteDevice(FeatureRequest request, string operation)
        {
            if (operation == "recoverystatus")
            {
                // Reading the recovery file needs no instance ID and touches no device.
                lock (DeviceGate) return FeatureResponse.Success("已读取由本工具记录的设备恢复状态。", new Dictionary<string, object>{{"devices", ReadRecoveryRecords().Select(item=>item.ToDictionary()).ToList()}});
            }
            string instanceId = request.Option("deviceInstanceId", request.Option("deviceId", ""));
            // Up to 512 characters with no NUL are accepted; the ID is not otherwise parsed before
            // SetupAPI sees it.
            if (string.IsNullOrWhiteSpace(instanceId) || instanceId.Length > 512 || instanceId.IndexOf('\0') >= 0) return FeatureResponse.Error("必须提供有效的 deviceInstanceId。");
            if ((operation == "disabledevice" || operation == "enabledevice") && !request.BoolOption("confirmed", false)) return FeatureResponse.Error("SetupAPI 禁用或恢复设备需要 confirmed=true；未更改设备。");
            if ((operation == "disabledevice" || operation == "enabledevice") && !IsAdministrator()) return FeatureResponse.Error("SetupAPI 更改设备状态需要管理员权限；未更改设备。");
            try
            {
                // Runs before the lock is taken, so two concurrent changes can both reach
                // SetupAPI; only the recovery file update is serialised.
                DeviceChangeResult result = ChangeDevice(instanceId, operation);
                lock (DeviceGate)
                {
                    // disabledevice records "disabled" and enabledevice records "restored"; a
                    // status query leaves the file untouched.
                    if (operation != "devicestatus") UpsertRecovery(instanceId, result.Description, operation == "disabledevice" ? "disabled" : "restored");
                    Dictionary<string, object> data = result.ToDictionary();
                    // Only this device's records are returned, matched case-insensitively.
                    data["recovery"] = ReadRecoveryRecords().Where(item => string.Equals(item.DeviceInstanceId, instanceId, StringComparison.OrdinalIgnoreCase)).Select(item => item.ToDictionary()).ToList();
                    return FeatureResponse.Success(operation == "disabledevice" ? "已通过 SetupAPI 禁用设备，并记录恢复状态。" : operation == "enabledevice" ? "已通过 SetupAPI 请求恢复设备，并更新恢复状态。" : "已读取设备状态。", data);
                }
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is UnauthorizedAccessException)
            {
                return FeatureResponse.Error("SetupAPI 操作失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Opens the device by instance ID inside a device information set. For disable or enable
        /// it sends a property-change request to the class installer, then reads the devnode status
        /// and problem code.
        /// </summary>
        private static DeviceChangeResult ChangeDevice(string instanceId, string operation)
        {
            // The flags value combines two bit flags; failure is signalled by the -1 handle
            // checked on the next line.
            IntPtr set = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, 0x00000004 | 0x00000002);
            if (set == new IntPtr(-1)) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // SetupAPI rejects the structure unless cbSize matches its marshalled size.
                DeviceInfoData data = new DeviceInfoData { cbSize = Marshal.SizeOf(typeof(DeviceInfoData)) };
                if (!SetupDiOpenDeviceInfo(set, instanceId, IntPtr.Zero, 0, ref data)) throw new Win32Exception(Marshal.GetLastWin32Error(), "找不到当前已连接的设备实例，或无权访问。");
                string description = GetDeviceDescription(set, ref data);
                // devicestatus skips the change and only opens the device and reads its status.
                if (operation != "devicestatus")
                {
                    PropertyChangeParams parameters = new PropertyChangeParams
                    {
                        ClassInstallHeader = new ClassInstallHeader { cbSize = Marshal.SizeOf(typeof(ClassInstallHeader)), InstallFunction = 0x00000012 },
                        StateChange = operation == "disabledevice" ? 0x00000002 : 0x00000001,
                        Scope = 0x00000001,
                        HwProfile = 0
                    };
                    // The parameters must be registered on the device before the class installer
                    // is called with the same function code as the header.
                    if (!SetupDiSetClassInstallParams(set, ref data, ref parameters, Marshal.SizeOf(typeof(PropertyChangeParams)))) throw new Win32Exception(Marshal.GetLastWin32Error());
                    if (!SetupDiCallClassInstaller(0x12, set, ref data)) throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // The Configuration Manager result is returned unchecked, so status and problem
                // may be meaningless when it is nonzero.
                int status, problem, result = CM_Get_DevNode_Status(out status, out problem, data.DevInst, 0);
                return new DeviceChangeResult { DeviceInstanceId = instanceId, Description = description, Operation = operation, ConfigurationManagerResult = result, DeviceStatus = status, ProblemCode = problem, RequestCompleted = true };
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
        }

        /// <summary>
        /// Two-call pattern: the first call with no buffer only reports the size and its return
        /// value is ignored. Sizes outside 1 to 8192 bytes give "". The bytes are decoded as UTF-16
        /// and trailing NULs are trimmed.
        /// </summary>
        private static string GetDeviceDescription(IntPtr set, ref DeviceInfoData info)
        {
            const int SPDRP_DEVICEDESC = 0;
            int requiredSize = 0;
            int propertyType;
            SetupDiGetDeviceRegistryProperty(set, ref info, SPDRP_DEVICEDESC, out propertyType, null, 0, out requiredSize);
            if (requiredSize <= 0 || requiredSize > 8192) return "";
            byte[] buffer = new byte[requiredSize];
            if (!SetupDiGetDeviceRegistryProperty(set, ref info, SPDRP_DEVICEDESC, out propertyType, buffer, buffer.Length, out requiredSize)) return "";
            return Encoding.Unicode.GetString(buffer).TrimEnd('\0');
        }

        /// <summary>
        /// Checks the role on the current process token.
        /// </summary>
        private static bool IsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Snapshot of one SetupAPI request. RequestCompleted is true whenever ChangeDevice
        /// returns, since failures throw instead.
        /// </summary>
        private sealed class DeviceChangeResult
        {
            public string DeviceInstanceId, Description, Operation;
            public int ConfigurationManagerResult, DeviceStatus, ProblemCode;
            public bool RequestCompleted;
            public Dictionary<string, object> ToDictionary()
            {
                return new Dictionary<string, object>
                {
                    { "deviceInstanceId", DeviceInstanceId }, { "description", Description }, { "operation", Operation },
                    { "requestCompleted", RequestCompleted }, { "configurationManagerResult", ConfigurationManagerResult },
                    { "deviceStatus", DeviceStatus }, { "problemCode", ProblemCode }
                };
            }
        }

        private sealed class DeviceRecoveryRecord
        {
            public string DeviceInstanceId = "", Description = "", Status = "", UpdatedUtc = "";
            /// <summary>
            /// recoveryOperation is "enableDevice" only for records whose status is "disabled", and
            /// empty otherwise.
            /// </summary>
            public Dictionary<string, object> ToDictionary() { return new Dictionary<string, object> { { "deviceInstanceId", DeviceInstanceId }, { "description", Description }, { "status", Status }, { "updatedUtc", UpdatedUtc }, { "recoveryOperation", Status == "disabled" ? "enableDevice" : "" } }; }
        }

        private static string RecoveryPath
        {
            // Per-user path under local application data.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelmeFenPCManager", "Privacy", "device-recovery.json"); }
        }

        /// <summary>
        /// A missing file, unreadable JSON or a missing "devices" key all yield an empty list
        /// instead of an error.
        /// </summary>
        private static List<DeviceRecoveryRecord> ReadRecoveryRecords()
        {
            if (!File.Exists(RecoveryPath)) return new List<DeviceRecoveryRecord>();
            try
            {
                Dictionary<string, object> root = VaultJson.ParseObject(File.ReadAllText(RecoveryPath, Encoding.UTF8));
                List<DeviceRecoveryRecord> result = new List<DeviceRecoveryRecord>();
                foreach (object value in (VaultJson.Array(root["devices"]) ?? new System.Collections.Generic.List<object>()))
                {
                    Dictionary<string, object> item = VaultJson.Object(value);
                    if (item != null) result.Add(new DeviceRecoveryRecord { DeviceInstanceId = VaultJson.String(item, "deviceInstanceId", ""), Description = VaultJson.String(item, "description", ""), Status = VaultJson.String(item, "status", ""), UpdatedUtc = VaultJson.String(item, "updatedUtc", "") });
                }
                return result;
            }
            catch { return new List<DeviceRecoveryRecord>(); }
        }

        /// <summary>
        /// Read-modify-write of the whole recovery file; callers hold DeviceGate. A record is
        /// matched by instance ID, ignoring case, or appended if absent. Its timestamp is stored as
        /// a round-trip "O" UTC string, for example "…T10:15:00.0000000Z".
        /// </summary>
        private static void UpsertRecovery(string instanceId, string description, string status)
        {
            List<DeviceRecoveryRecord> records = ReadRecoveryRecords();
            DeviceRecoveryRecord existing = records.FirstOrDefault(item => string.Equals(item.DeviceInstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
            if (existing == null) { existing = new DeviceRecoveryRecord { DeviceInstanceId = instanceId }; records.Add(existing); }
            existing.Description = description; existing.Status = status; existing.UpdatedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            VaultFile.WriteJsonAtomic(RecoveryPath, new Dictionary<string, object> { { "devices", records.Select(item => item.ToDictionary()).ToList() } });
        }
    }
}
