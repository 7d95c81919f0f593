/*
 * Reads and turns off Windows recommendation and promotion switches in the current user's registry
 * hive. A fixed table groups one or more registry values under each entry id. Scan reports an
 * entry as on when any of its values is not at the off value. Apply writes the off value as a
 * DWORD for the chosen entries, and refresh restarts Explorer. All the work runs inside Task.Run,
 * and only HKCU is read or written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace BelmeFen
{
    internal static class PrivacyAds
    {
        private const string Cdm = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
        private const string Advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
        private const string Notifications = @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings";
        /// <summary>
        /// One registry value: a key path under HKCU, a value name, and the integer that means
        /// "off". Every rule in Items uses the default off value of 0.
        /// </summary>
        private sealed class AdRule
        {
            internal string Path;
            internal string Name;
            internal int OffValue;
            internal AdRule(string path, string name, int offValue = 0)
            {
                Path = path;
                Name = name;
                OffValue = offValue;
            }
        }
        /// <summary>
        /// One user-facing switch. Apply selects it by Id. It counts as off only when every one of
        /// its rules is at its off value.
        /// </summary>
        private sealed class AdItem
        {
            internal string Id;
            internal string Name;
            internal string Detail;
            internal AdRule[] Rules;
            internal AdItem(string id, string name, string detail, params AdRule[] rules)
            {
                Id = id;
                Name = name;
                Detail = detail;
                Rules = rules;
            }
        }
        /// <summary>
        /// The order of this table is the order of the scan rows and of the apply steps.
        /// </summary>
        private static readonly AdItem[] Items = new AdItem[]
        {
            new AdItem("start-recommend", "开始菜单推荐与推广", "开始菜单中的“为你推荐”、应用推广和订阅内容", new AdRule(Cdm, "SubscribedContent-338388Enabled")),
            new AdItem("start-iris", "开始菜单推荐区域（Windows 11）", "开始菜单中基于使用记录的推荐项和账户通知", new AdRule(Advanced, "Start_IrisRecommendations"), new AdRule(Advanced, "Start_AccountNotifications")),
            new AdItem("lock-screen", "锁屏趣闻、提示与推广浮层", "锁屏界面的“你知道吗”、提示和聚焦推广浮层", new AdRule(Cdm, "SubscribedContent-338387Enabled"), new AdRule(Cdm, "RotatingLockScreenOverlayEnabled")),
            new AdItem("tips", "Windows 提示与使用建议", "使用 Windows 时弹出的提示、技巧和建议通知", new AdRule(Cdm, "SoftLandingEnabled"), new AdRule(Cdm, "SubscribedContent-338389Enabled")),
            new AdItem("suggested-content", "建议内容总开关", "Windows 向当前用户推送的全部“建议内容”", new AdRule(Cdm, "SubscribedContentEnabled")),
            new AdItem("settings-suggestions", "设置页推荐内容", "设置应用中出现的推荐、建议与推广卡片", new AdRule(Cdm, "SubscribedContent-338393Enabled"), new AdRule(Cdm, "SubscribedContent-353694Enabled"), new AdRule(Cdm, "SubscribedContent-353696Enabled"), new AdRule(Cdm, "SubscribedContent-353698Enabled")),
            new AdItem("settings-pane", "设置首页建议卡片", "设置首页中的“建议”内容", new AdRule(Cdm, "SystemPaneSuggestionsEnabled")),
            new AdItem("silent-apps", "推广应用静默安装", "Windows 自动安装的推广应用和预装推荐应用", new AdRule(Cdm, "SilentInstalledAppsEnabled"), new AdRule(Cdm, "PreInstalledAppsEnabled"), new AdRule(Cdm, "PreInstalledAppsEverEnabled"), new AdRule(Cdm, "OemPreInstalledAppsEnabled")),
            new AdItem("explorer-sync", "资源管理器同步服务推广", "文件资源管理器中的 OneDrive / 同步服务推广横幅", new AdRule(Advanced, "ShowSyncProviderNotifications")),
            new AdItem("welcome", "完成设备设置与欢迎体验", "首次登录或更新后的“完成设备设置”建议和欢迎提示", new AdRule(@"Software\Microsoft\Windows\CurrentVersion\UserProfileEngagement", "ScoobeSystemSettingEnabled"), new AdRule(Cdm, "SubscribedContent-310093Enabled")),
            new AdItem("notification-ads", "通知中心里的 Windows 推广", "系统通知中由 Windows 推送的建议与推广", new AdRule(Notifications + @"\Windows.SystemToast.Suggested", "Enabled"), new AdRule(Notifications + @"\Windows.SystemToast.Suggestions", "Enabled")),
            new AdItem("search-highlights", "搜索框热点与推荐", "任务栏搜索框中的热点、节日和推广内容", new AdRule(@"Software\Microsoft\Windows\CurrentVersion\SearchSettings", "IsDynamicSearchBoxEnabled")),
            new AdItem("widgets", "任务栏小组件信息流", "任务栏小组件（信息流包含新闻与推广内容）", new AdRule(Advanced, "TaskbarDa"))
        };
        public static Task<FeatureResponse> ExecuteAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                // A null Action is treated as a scan, and "status" is another name for scan.
                string operation = (request.Action ?? "scan").Trim().ToLowerInvariant();
                if (operation == "status") operation = "scan";
                if (operation == "scan")
                {
                    if (progress != null) progress(new FeatureProgress { Percent = 20, Message = "正在读取 Windows 推荐与推广设置" });
                    cancellationToken.ThrowIfCancellationRequested();
                    List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                    int active = 0;
                    foreach (AdItem item in Items)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Any() marks an entry as active when at least one rule is still on. A
                        // partly disabled entry therefore still shows as on.
                        bool enabled = item.Rules.Any(IsEnabled);
                        if (enabled) active++;
                        rows.Add(new Dictionary<string, object> { ["id"] = item.Id, ["name"] = item.Name, ["detail"] = item.Detail + "｜当前：" + (enabled ? "广告开关仍开启" : "已关闭") });
                    }
                    if (progress != null) progress(new FeatureProgress { Percent = 100, Message = "扫描完成" });
                    // A new GUID is returned as the plan id on every scan. Apply does not read it.
                    return FeatureResponse.Success(active == 0 ? "所有检测到的 Windows 广告开关均已关闭。" : "检测到 " + active + " 项广告/推广开关仍开启。", new Dictionary<string, object> { ["items"] = rows, ["total"] = Items.Length, ["active"] = active, ["disabled"] = Items.Length - active, ["scope"] = "HKCU" }, Guid.NewGuid().ToString("N"));
                }
                if (operation == "apply")
                {
                    string[] ids = request.ItemsOption("items");
                    // An empty items list selects every entry. Otherwise ids are matched without
                    // case, and unknown ids are ignored. It is an error only when nothing matches
                    // at all.
                    AdItem[] selected = ids.Length == 0 ? Items : Items.Where(item => ids.Any(id => string.Equals(id, item.Id, StringComparison.OrdinalIgnoreCase))).ToArray();
                    if (selected.Length == 0) return FeatureResponse.Error("没有找到所选广告项目，请重新扫描。");
                    int changed = 0, skipped = 0;
                    for (int i = 0; i < selected.Length; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Progress runs 10 + round((i+1)·85/n). For 4 entries that gives 31, 52,
                        // 74 and 95, since Math.Round(42.5) rounds to the even 42.
                        if (progress != null) progress(new FeatureProgress { Percent = 10 + (int)Math.Round((i + 1) * 85.0 / selected.Length), Message = "正在关闭：" + selected[i].Name });
                        foreach (AdRule rule in selected[i].Rules)
                        {
                            // The counts are per registry value, not per entry. An entry with four
                            // rules can add four to changed.
                            if (Disable(rule)) changed++; else skipped++;
                        }
                    }
                    if (progress != null) progress(new FeatureProgress { Percent = 100, Message = "设置已写入" });
                    return FeatureResponse.Success("已关闭 " + changed + " 个广告开关" + (skipped > 0 ? "（" + skipped + " 个原本已关闭）" : "") + "；部分项目需重启资源管理器或注销后生效。", new Dictionary<string, object> { ["requested"] = selected.Length, ["changed"] = changed, ["alreadyOff"] = skipped, ["scope"] = "HKCU" }, "");
                }
                if (operation == "refresh")
                {
                    if (progress != null) progress(new FeatureProgress { Percent = 25, Message = "正在重启资源管理器" });
                    // Every explorer process this process can see is ended, and any failure to end
                    // one is ignored.
                    foreach (Process explorer in Process.GetProcessesByName("explorer"))
                    {
                        try { explorer.Kill(); } catch (Exception) { }
                    }
                    Thread.Sleep(900);
                    // After a 900 ms wait, Explorer is started only if no explorer process is
                    // running. This avoids starting a second one when one is already back.
                    if (Process.GetProcessesByName("explorer").Length == 0) Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true });
                    if (progress != null) progress(new FeatureProgress { Percent = 100, Message = "资源管理器已重启" });
                    return FeatureResponse.Success("资源管理器已重启，Windows 推荐与推广设置已立即生效。", new Dictionary<string, object> { ["explorerRestarted"] = true }, "");
                }
                return FeatureResponse.Error("未知广告拦截 operation：" + operation + "。支持 scan/apply/refresh。");
            }, cancellationToken);
        }

        /// <summary>
        /// A missing key, a missing value or a value that does not parse as an integer all count as
        /// enabled. Only a value equal to OffValue counts as off.
        /// </summary>
        private static bool IsEnabled(AdRule rule)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(rule.Path, false))
            {
                object value = key == null ? null : key.GetValue(rule.Name);
                if (value == null) return true;
                int current;
                return !int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out current) || current != rule.OffValue;
            }
        }

        /// <summary>
        /// Opens the key for writing and creates it when it is missing. It returns false without
        /// writing when the value is already at OffValue, and otherwise writes the DWORD and
        /// returns true. A null key throws, which ends the apply; values written before that stay
        /// written.
        /// </summary>
        private static bool Disable(AdRule rule)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(rule.Path, true))
            {
                if (key == null) throw new UnauthorizedAccessException("无法写入注册表：" + rule.Path);
                object value = key.GetValue(rule.Name);
                int current;
                if (value != null && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out current) && current == rule.OffValue) return false;
                key.SetValue(rule.Name, rule.OffValue, RegistryValueKind.DWord);
                return true;
            }
        }
    }
}
