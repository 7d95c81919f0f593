/*
 * Routes privacy feature requests to a handler chosen by feature name and, for the password
 * manager, by operation name. ExecuteAsync checks the feature against a fixed set, lowercases it
 * to pick a branch, and reports progress in most branches. Cancellation and a fixed list of
 * exception types become failed responses. Every password manager operation uses the one vault
 * passed in at construction, so unlock, lock and entry edits share its state. Operation names come
 * from the "operation" option, then from the request action, then default to "status".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BelmeFen
{
    internal sealed class PrivacyFeatureModule : IFeatureModule
    {
        /// <summary>
        /// Case-insensitive, so CanHandle accepts "AdBlock" as well as "adBlock"; ExecuteAsync then
        /// matches the lowercased form of these same names.
        /// </summary>
        private static readonly HashSet<string> Features = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "privateBrowsing",
            "adBlock",
            "safePayment",
            "passwordSecurity",
            "passwordManager",
            "devicePrivacy"
        };
        private readonly VaultService vault;
        public PrivacyFeatureModule() : this(VaultService.Default) { }
        /// <summary>
        /// Lets a caller supply its own vault; the public constructor passes the shared default
        /// instance instead.
        /// </summary>
        internal PrivacyFeatureModule(VaultService service) { vault = service ?? throw new ArgumentNullException("service"); }
        public bool CanHandle(string feature) { return feature != null && Features.Contains(feature); }
        public async Task<FeatureResponse> ExecuteAsync(FeatureRequest request, Action<FeatureProgress> progress, CancellationToken cancellationToken)
        {
            // A null request or an unlisted feature gets an error response rather than an
            // exception.
            if (request == null || !CanHandle(request.Feature)) return FeatureResponse.Error("不支持的隐私功能。");
            cancellationToken.ThrowIfCancellationRequested();
            // Cancellation becomes a response with Cancelled set, and only the listed exception
            // types become error messages carrying ex.Message; any other exception propagates to
            // the caller.
            try
            {
                // Lowercasing lets names accepted case-insensitively reach the lowercase labels,
                // e.g. "PrivateBrowsing" becomes "privatebrowsing".
                switch (request.Feature.ToLowerInvariant())
                {
                    case "privatebrowsing":
                    {
                        string op = Operation(request);
                        // Only "status" and "scan" report state; every other operation, including
                        // the default "status" fallback's neighbours like "open", launches a
                        // private window.
                        if (op == "status" || op == "scan") return PrivacyBrowser.Status("privateBrowsing", request);
                        Report(progress, 35, "正在启动浏览器隐私窗口");
                        return PrivacyBrowser.OpenPrivate(request);
                    }
                    case "adblock":
                    {
                        Report(progress, 10, "正在读取 Windows 推荐与推广设置");
                        return await PrivacyAds.ExecuteAsync(request, progress, cancellationToken).ConfigureAwait(false);
                    }
                    case "safepayment":
                    {
                        string op = Operation(request);
                        // check, scan and status set checkOnly; any other operation runs the check
                        // with checkOnly false.
                        bool checkOnly = op == "check" || op == "scan" || op == "status";
                        Report(progress, 25, "正在检查 URL、IDN 和跳转链");
                        var response = await PrivacyBrowser.SafePaymentAsync(request, checkOnly, cancellationToken).ConfigureAwait(false);
                        // Progress reaches 100 whether the check passed or failed; only the
                        // message follows response.Ok.
                        Report(progress, 100, response.Ok ? "支付安全检查完成" : "支付安全检查未通过");
                        return response;
                    }
                    case "deviceprivacy":
                    {
                        Report(progress, 50, "正在读取或更新 Windows 隐私设置");
                        return PrivacyDevice.Execute(request);
                    }
                    case "passwordsecurity":
                    {
                        Report(progress, 40, "正在进行弱码、复用和泄露检查");
                        return await CheckPassword(request, cancellationToken).ConfigureAwait(false);
                    }
                    // No progress is reported for this branch because the handler does not receive
                    // the callback.
                    case "passwordmanager":
                        return await PasswordManager(request, cancellationToken).ConfigureAwait(false);
                    default:
                        return FeatureResponse.Error("不支持的隐私功能。");
                }
            }
            catch (OperationCanceledException) { return new FeatureResponse { Ok = false, Cancelled = true, Message = "操作已取消。" }; }
            catch (Exception ex) when (ex is InvalidOperationException || ex is InvalidDataException || ex is ArgumentException || ex is KeyNotFoundException || ex is UnauthorizedAccessException || ex is CryptographicException || ex is IOException)
            {
                return FeatureResponse.Error(ex.Message);
            }
        }
        private async Task<FeatureResponse> PasswordManager(FeatureRequest request, CancellationToken cancellationToken)
        {
            string operation = Operation(request);
            // "scan" is treated as an alias for "status".
            if (operation == "scan") operation = "status";
            switch (operation)
            {
                case "status":
                    return FeatureResponse.Success("已读取保管库状态。", vault.Status());
                case "create":
                    vault.Create(MasterPassword(request), request.BoolOption("confirmed", false));
                    return FeatureResponse.Success("已创建使用 Argon2id 与 AES-256-GCM 的本地加密保管库。", vault.Status());
                case "unlock":
                {
                    // autoLockMinutes is optional; when present it must parse as an
                    // invariant-culture integer ("10.5" or "ten" is refused before the vault is
                    // touched), and when absent null is passed.
                    int? minutes = null; if (request.Options.ContainsKey("autoLockMinutes")) { int parsed; if (!int.TryParse(request.Option("autoLockMinutes", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return FeatureResponse.Error("autoLockMinutes 必须是整数分钟。"); minutes = parsed; }
                    // Runs on a thread-pool task; the token can stop the task from starting but
                    // does not interrupt an unlock already in progress.
                    await Task.Run(() => vault.Unlock(MasterPassword(request), minutes), cancellationToken).ConfigureAwait(false);
                    return FeatureResponse.Success("保管库已解锁。", vault.Status());
                }
                case "lock":
                    vault.Lock();
                    NativeMessagingHost.CloseVaultIpcClients();
                    return FeatureResponse.Success("保管库已锁定，内存密钥和条目已清除。", vault.Status());
                case "list":
                    // The filter comes from "origin", then "site"; a blank value is passed as
                    // null.
                    return FeatureResponse.Success("已列出保管库条目（不含密码）。", new Dictionary<string, object> { { "entries", vault.ListEntries(EmptyToNull(request.Option("origin", request.Option("site", "")))) } });
                case "save":
                {
                    // Granting extension access (nativeAllowed=true) also needs confirmed=true;
                    // saving with nativeAllowed false or absent needs no confirmation.
                    if (request.BoolOption("nativeAllowed", false) && !request.BoolOption("confirmed", false)) return FeatureResponse.Error("允许扩展读取此条目的凭据需要用户明确设置 confirmed=true。");
                    // True only when an existing id is edited and the request omits nativeAllowed,
                    // e.g. {id:"a1", title:"x"} gives true while {title:"x"} gives false.
                    bool keepNativeAllowed = !request.Options.ContainsKey("nativeAllowed") && !string.IsNullOrEmpty(request.Option("id", ""));
                    // A blank id becomes null, site falls back to origin, and password is null
                    // when the option is absent, which is distinct from an empty string.
                    var entry = vault.SaveEntry(EmptyToNull(request.Option("id", "")), request.Option("title", ""), request.Option("site", request.Option("origin", "")), request.Option("username", ""), request.Options.ContainsKey("password") ? request.Option("password", "") : null, request.Option("notes", ""), request.BoolOption("nativeAllowed", false), keepNativeAllowed);
                    return FeatureResponse.Success("条目已加密保存。", new Dictionary<string, object> { { "entry", entry } });
                }
                case "delete":
                    vault.DeleteEntry(request.Option("id", ""), request.BoolOption("confirmed", false));
                    return FeatureResponse.Success("条目已删除，变更已加密保存。");
                case "generate":
                {
                    int length = 20;
                    // Defaults to 20 when the option is absent; a non-integer, "8" or "200" is
                    // rejected, while anything from 12 to 128 passes.
                    if (request.Options.ContainsKey("length") && (!int.TryParse(request.Option("length", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out length) || length < 12 || length > 128)) return FeatureResponse.Error("密码长度须为 12 到 128。");
                    string generated = vault.GeneratePassword(length, request.BoolOption("upper", true), request.BoolOption("lower", true), request.BoolOption("digits", true), request.BoolOption("symbols", true));
                    // The reported length is read from the generated string itself.
                    return FeatureResponse.Success("已使用加密随机数生成密码。", new Dictionary<string, object> { { "password", generated }, { "length", generated.Length } });
                }
                case "check":
                    return await CheckPassword(request, cancellationToken).ConfigureAwait(false);
                case "import":
                {
                    var result = vault.Import(request.Option("path", ""), request.Option("sourcePassword", ""), request.Option("mode", "merge"), request.Option("resolve", ""), request.BoolOption("confirmed", false));
                    // A conflict is returned as an error that still carries the import result.
                    if (VaultJson.Boolean(result, "conflict", false)) return FeatureResponse.Error("导入存在同 ID 条目冲突，未覆盖本地数据；可用 resolve=local 或 resolve=incoming 明确处理。", result);
                    return FeatureResponse.Success("加密保管库导入完成，已重新加密保存。", result);
                }
                case "export":
                    vault.Export(request.Option("path", ""), request.BoolOption("confirmed", false));
                    return FeatureResponse.Success("已导出加密保管库；未导出明文。", new Dictionary<string, object> { { "path", request.Option("path", "") }, { "encrypted", true } });
                case "sync":
                {
                    // The folder comes from "folder", falling back to "path"; a result whose
                    // action is "conflict" becomes an error below.
                    var result = await Task.Run(() => vault.Sync(request.Option("folder", request.Option("path", "")), request.Option("sourcePassword", ""), request.Option("resolve", ""), request.BoolOption("confirmed", false)), cancellationToken).ConfigureAwait(false);
                    if (VaultJson.String(result, "action", "") == "conflict") return FeatureResponse.Error("检测到双向同步冲突，未覆盖任何一方；请用 resolve=local 或 resolve=incoming 明确处理。", result);
                    return FeatureResponse.Success("已通过用户选择的文件夹交换加密保管库；备份文件同样保持加密。", result);
                }
                case "nativeregister":
                {
                    // Writing registry manifests always requires an explicit confirmed=true.
                    if (!request.BoolOption("confirmed", false)) return FeatureResponse.Error("写入 HKCU Native Messaging manifest 需要 confirmed=true。");
                    var ids = request.ItemsOption("extensionIds").ToList();
                    // The single extensionId option is used only when the extensionIds list is
                    // empty; the browser defaults to "edge".
                    if (ids.Count == 0 && !string.IsNullOrWhiteSpace(request.Option("extensionId", ""))) ids.Add(request.Option("extensionId", ""));
                    var result = NativeMessagingHost.RegisterManifests(request.Option("browser", "edge"), ids);
                    return FeatureResponse.Success("已仅向 HKCU 写入 Native Messaging manifest；未列入的扩展 ID 默认拒绝。", new Dictionary<string, object> { { "manifests", result }, { "allowedExtensionIds", ids } });
                }
                default:
                    return FeatureResponse.Error("未知 passwordManager operation：" + operation + "。支持 status/create/unlock/lock/list/save/delete/generate/check/import/export/sync。");
            }
        }
        private async Task<FeatureResponse> CheckPassword(FeatureRequest request, CancellationToken cancellationToken)
        {
            // Presence of the key decides: an empty password string still counts as supplied,
            // while an absent key gives null.
            string supplied = request.Options.ContainsKey("password") ? request.Option("password", "") : null;
            // Requires either a supplied password or an entryId to check.
            if (supplied == null && string.IsNullOrEmpty(request.Option("entryId", ""))) return FeatureResponse.Error("检查密码需要 password，或解锁保管库后提供 entryId。");
            // The online leak lookup is on unless pwned=false is sent.
            var result = await vault.CheckPasswordAsync(supplied, request.Option("entryId", ""), request.BoolOption("pwned", true), cancellationToken).ConfigureAwait(false);
            // Risk means weak, reused, or a leak count above zero, e.g. pwnedCount 3 alone marks
            // risk.
            bool risk = VaultJson.Boolean(result, "weak", false) || VaultJson.Boolean(result, "reused", false) || VaultJson.Int32(result, "pwnedCount", 0) > 0;
            // A failed online lookup still returns success, with a message that the lack of a leak
            // cannot be concluded.
            if (result.ContainsKey("pwnedError")) return FeatureResponse.Success(risk ? "本地检查发现风险，且在线泄露查询失败。" : "本地弱码/复用检查完成，但在线泄露查询失败，不能据此认定未泄露。", result);
            return FeatureResponse.Success(risk ? "检查完成：发现弱码、复用或泄露风险。" : "检查完成：未发现当前检查项风险。", result);
        }
        /// <summary>
        /// A masterPassword key wins even when empty; only its absence falls back to "password".
        /// </summary>
        private static string MasterPassword(FeatureRequest request) { return request.Options.ContainsKey("masterPassword") ? request.Option("masterPassword", "") : request.Option("password", ""); }
        /// <summary>
        /// The operation option overrides Action; the result is trimmed and lowercased, e.g. "
        /// Unlock " becomes "unlock".
        /// </summary>
        private static string Operation(FeatureRequest request) { return request.Option("operation", string.IsNullOrWhiteSpace(request.Action) ? "status" : request.Action).Trim().ToLowerInvariant(); }
        private static string EmptyToNull(string value) { return string.IsNullOrWhiteSpace(value) ? null : value; }
        /// <summary>
        /// A null callback is ignored; every report marks the step as cancellable.
        /// </summary>
        private static void Report(Action<FeatureProgress> progress, int percent, string message) { if (progress != null) progress(new FeatureProgress { Percent = percent, Message = message, CanCancel = true }); }
    }
}
