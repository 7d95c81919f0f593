/*
 * Detects locally installed Edge and Chrome executables and launches one of them: in private mode,
 * with an unpacked extension in a separate profile, or in a fresh throwaway profile for a payment
 * page. Each public entry point resolves a browser through SelectBrowser, which rescans disk and
 * registry on every call, then starts it through Launch and returns a FeatureResponse whose data
 * dictionary describes what was done. The payment path first validates the URL and walks its
 * redirect chain with header-only requests, collecting findings and a Risky flag. It then refuses
 * to launch if browser policy turns off SmartScreen or Safe Browsing, or if the result is risky
 * and the request lacks confirmed=true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace BelmeFen
{
    internal static class PrivacyBrowser
    {
        /// <summary>
        /// One detected browser: Kind is the "edge" or "chrome" key that every other method
        /// compares against, and Path is an executable that existed when AddCandidate checked it.
        /// </summary>
        private sealed class BrowserInfo
        {
            public string Kind;
            public string Name;
            public string Path;

            /// <summary>
            /// "detected" is always true because BrowserInfo is only created for executables found
            /// on disk.
            /// </summary>
            public Dictionary<string, object> ToDictionary()
            {
                return new Dictionary<string, object> {
                    {"kind", Kind}, {"name", Name}, {"path", Path}, {"detected", true}
                };
            }
        }

        /// <summary>
        /// Mutable result of the redirect precheck. Risky only ever goes from false to true,
        /// Findings holds dictionaries built by Finding, and each Chain entry is one requested hop
        /// with url, https and, once answered, status.
        /// </summary>
        private sealed class PaymentAnalysis
        {
            public Uri OriginalUrl;
            public Uri FinalUrl;
            public List<object> Findings { get; } = new List<object>();
            public List<Dictionary<string, object>> Chain { get; } = new List<Dictionary<string, object>>();
            public bool Risky;
            public bool Prechecked;

            public Dictionary<string, object> ToDictionary()
            {
                // OriginalUrl and FinalUrl must both be set before this is called;
                // AnalyzePaymentUrlAsync sets both when it constructs the object, so the call is
                // valid even if no hop got an answer.
                return new Dictionary<string, object> {
                    {"originalUrl", OriginalUrl.AbsoluteUri},
                    {"finalUrl", FinalUrl.AbsoluteUri},
                    {"risky", Risky},
                    {"prechecked", Prechecked},
                    {"findings", Findings},
                    {"redirectChain", Chain}
                };
            }
        }

        /// <summary>
        /// Lists detected browsers for any feature name; only "adBlock" also runs the upward search
        /// for the extension folder and reports its path, or an empty string when none is found.
        /// </summary>
        public static FeatureResponse Status(string feature, FeatureRequest request)
        {
            List<BrowserInfo> browsers = DetectBrowsers();
            Dictionary<string, object> data = new Dictionary<string, object> {
                {"browsers", browsers.Select(item => item.ToDictionary()).ToList()},
                {"browserCount", browsers.Count},
                {"systemWideBlocking", false}
            };
            if (feature == "adBlock")
            {
                string extension = FindExtensionDirectory();
                data["extensionFound"] = extension != null;
                data["extensionPath"] = extension ?? "";
                data["scope"] = "browser-extension";
            }
            return FeatureResponse.Success("已检测本机浏览器。", data);
        }

        /// <summary>
        /// Browser option "" or "auto" prefers Edge over Chrome. A blank url opens about:blank;
        /// anything else must pass ValidateHttpUrl and is passed to the browser in its normalized
        /// AbsoluteUri form.
        /// </summary>
        public static FeatureResponse OpenPrivate(FeatureRequest request)
        {
            BrowserInfo browser;
            // Selection failures carry BrowserData so the caller can see which browsers and
            // extension folder were actually found.
            try { browser = SelectBrowser(request.Option("browser", "")); }
            catch (Exception ex) { return FeatureResponse.Error(ex.Message, BrowserData()); }
            string url = request.Option("url", "");
            if (!string.IsNullOrWhiteSpace(url))
            {
                try { url = ValidateHttpUrl(url).AbsoluteUri; }
                catch (Exception ex) { return FeatureResponse.Error(ex.Message); }
            }
            else url = "about:blank";
            try
            {
                // Edge and Chrome use different switch names for the same private window; any kind
                // other than "edge" gets the Chrome switch.
                string modeArgument = browser.Kind == "edge" ? "--inprivate" : "--incognito";
                Launch(browser.Path, new[] { modeArgument, "--new-window", url });
                return FeatureResponse.Success("已启动 " + browser.Name + " 隐私窗口；该模式不等同于匿名上网。", new Dictionary<string, object> {
                    {"browser", browser.Kind},
                    {"executable", browser.Path},
                    {"privateMode", browser.Kind == "edge" ? "InPrivate" : "Incognito"},
                    {"launched", true},
                    {"systemWideBlocking", false}
                });
            }
            catch (Exception ex) { return FeatureResponse.Error("无法启动隐私浏览器：" + ex.Message); }
        }

        /// <summary>
        /// Requires a browser-extension folder containing manifest.json before it launches
        /// anything, and never touches the user's normal profile because a dedicated user-data-dir
        /// is passed together with --load-extension.
        /// </summary>
        public static FeatureResponse OpenAdBlock(FeatureRequest request)
        {
            BrowserInfo browser;
            try { browser = SelectBrowser(request.Option("browser", "")); }
            catch (Exception ex) { return FeatureResponse.Error(ex.Message, BrowserData()); }
            string extension = FindExtensionDirectory();
            if (extension == null)
            {
                return FeatureResponse.Error("未找到包含 manifest.json 的源工程 browser-extension；未执行安装，也未启用任何系统级拦截。", BrowserData());
            }
            // The profile path is fixed per browser kind, for example
            // LocalApplicationData\BelmeFenPCManager\ExtensionProfiles\edge, so repeated calls
            // reuse the same profile and its state.
            string profileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelmeFenPCManager", "ExtensionProfiles", browser.Kind);
            try
            {
                Directory.CreateDirectory(profileRoot);
                // The management page is passed as the final argument, so the browser opens it in
                // the new profile.
                string page = browser.Kind == "edge" ? "edge://extensions/" : "chrome://extensions/";
                Launch(browser.Path, new[] {
                    "--user-data-dir=" + profileRoot,
                    "--load-extension=" + extension,
                    "--no-first-run",
                    "--no-default-browser-check",
                    page
                });
                return FeatureResponse.Success("已请求在独立 " + browser.Name + " 配置文件加载解包扩展，并打开扩展管理页。若浏览器策略拒绝加载，请在扩展页检查开发者模式；此功能不提供系统级广告拦截。", new Dictionary<string, object> {
                    {"browser", browser.Kind},
                    {"executable", browser.Path},
                    {"extensionPath", extension},
                    {"extensionsPageOpened", true},
                    // Launch 仅验证浏览器进程已启动；扩展是否被浏览器策略接受需要在扩展页人工确认。
                    {"unpackedLoadRequested", true},
                    {"permanentInstallClaimed", false},
                    {"scope", "browser-extension"},
                    {"systemWideBlocking", false}
                });
            }
            catch (Exception ex) { return FeatureResponse.Error("无法打开浏览器扩展页：" + ex.Message, BrowserData()); }
        }

        /// <summary>
        /// Steps run in a fixed order: require url, precheck redirects, return early when
        /// checkOnly, pick a browser, check its safety policy, require confirmation for risky
        /// results, then launch. Cancellation escapes as an exception; every other failure becomes
        /// an error response.
        /// </summary>
        public static async Task<FeatureResponse> SafePaymentAsync(FeatureRequest request, bool checkOnly, CancellationToken cancellationToken)
        {
            string rawUrl = request.Option("url", "");
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return FeatureResponse.Error("safePayment 需要 url，且仅允许 http/https。");
            }
            PaymentAnalysis analysis;
            try { analysis = await AnalyzePaymentUrlAsync(rawUrl, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Aborting a request through the token surfaces as an ordinary exception; this
                // check turns that case back into cancellation instead of reporting it as a failed
                // check.
                cancellationToken.ThrowIfCancellationRequested();
                // 预检是网络功能；解析、DNS、TLS 或代理异常必须返回为功能错误，不能泄漏给调度器。
                return FeatureResponse.Error("支付 URL 安全检查失败：" + ex.Message);
            }
            // checkOnly succeeds even for risky URLs and returns before any browser detection or
            // registry policy read.
            if (checkOnly)
            {
                return FeatureResponse.Success(analysis.Risky ? "检测到支付链接风险，未启动浏览器。" : "支付链接预检完成，未启动浏览器。", analysis.ToDictionary());
            }
            BrowserInfo browser;
            try { browser = SelectBrowser(request.Option("browser", "")); }
            catch (Exception ex) { return FeatureResponse.Error(ex.Message, analysis.ToDictionary()); }
            string browserSmartScreen;
            try { browserSmartScreen = CheckBrowserProtection(browser); }
            catch (Exception ex) { return FeatureResponse.Error(ex.Message, analysis.ToDictionary()); }
            // confirmed=true only bypasses the risk gate; the policy check above has already run
            // and cannot be overridden.
            if (analysis.Risky && !request.BoolOption("confirmed"))
            {
                Dictionary<string, object> data = analysis.ToDictionary();
                data["requiresConfirmation"] = true;
                data["launched"] = false;
                return FeatureResponse.Error("检测到 IDN、非 HTTPS、可疑跳转或预检异常。确认风险后可用 confirmed=true 继续；本次未启动支付页面。", data);
            }
            // A new GUID per launch gives each payment session an empty profile without cookies or
            // extensions; the directory is not removed by this method.
            string profileDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelmeFenPCManager", "SafePayment", browser.Kind, Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(profileDirectory);
                // 使用临时 user-data-dir 与 extensions disabled，避免个人扩展/Cookie 进入支付会话。
                Launch(browser.Path, new[] {
                    "--user-data-dir=" + profileDirectory,
                    "--no-first-run",
                    "--no-default-browser-check",
                    "--disable-sync",
                    "--disable-extensions",
                    "--new-window",
                    analysis.FinalUrl.AbsoluteUri
                });
                Dictionary<string, object> data = analysis.ToDictionary();
                data["browser"] = browser.Kind;
                data["isolatedProfile"] = true;
                data["launched"] = true;
                // The label returned by CheckBrowserProtection is reported so the caller can see
                // which browser protection is expected to be active.
                data["smartScreen"] = browserSmartScreen;
                data["extensionsDisabled"] = true;
                return FeatureResponse.Success("已启动隔离 " + browser.Name + " 支付会话；使用浏览器自带 SmartScreen/安全浏览，未通过启动参数禁用。", data);
            }
            catch (Exception ex) { return FeatureResponse.Error("无法启动隔离支付会话：" + ex.Message, analysis.ToDictionary()); }
        }

        public static Uri ValidateHttpUrl(string value)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(value) || value.Length > 4096 || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri))
            {
                throw new InvalidOperationException("URL 无效。");
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException("仅允许 http/https URL。");
            }
            if (string.IsNullOrWhiteSpace(uri.IdnHost) || !string.IsNullOrEmpty(uri.UserInfo))
            {
                throw new InvalidOperationException("URL 主机无效或包含用户凭据。");
            }
            return uri;
        }

        /// <summary>
        /// 预检真实请求中的每一跳。
        /// 只读取响应头，不下载页面；用户仍需在浏览器中加载实际页面。
        /// </summary>
        private static async Task<PaymentAnalysis> AnalyzePaymentUrlAsync(string url, CancellationToken cancellationToken)
        {
            // Validation exceptions are not caught here; they reach SafePaymentAsync, which
            // reports them as a failed check.
            Uri original = ValidateHttpUrl(url);
            PaymentAnalysis analysis = new PaymentAnalysis { OriginalUrl = original, FinalUrl = original };
            InspectUri(original, "原始 URL", analysis);
            Uri current = original;
            // Keys compare ignoring case, so two hops whose AbsoluteUri differs only in letter
            // case count as a loop.
            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // At most six requests are made, for redirects 0 through 5. If the sixth answer is
            // still a redirect, FinalUrl becomes a target that was never requested and
            // too-many-redirects is recorded.
            for (int redirects = 0; redirects <= 5; redirects++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // On a revisit the loop stops with FinalUrl left at the repeated target, which was
                // already requested once.
                if (!visited.Add(current.AbsoluteUri))
                {
                    analysis.Risky = true;
                    analysis.Findings.Add(Finding("redirect-loop", "检测到跳转循环。"));
                    break;
                }
                // The chain entry is added before the request so a hop whose request throws still
                // appears in redirectChain, only without status.
                analysis.Chain.Add(new Dictionary<string, object> { {"url", current.AbsoluteUri}, {"https", current.Scheme == Uri.UriSchemeHttps} });
                HttpStatusCode status = default(HttpStatusCode);
                string location = null;
                // Set inside the exception filter so the GET retry below can dispose the rejected
                // HEAD response; the assignment also happens when the filter ends up false.
                HttpWebResponse errorResponse = null;
                bool retryWithGet = false;
                try
                {
                    using (HttpWebResponse response = await GetHeadersAsync(current, "HEAD", cancellationToken).ConfigureAwait(false))
                    {
                        status = response.StatusCode;
                        location = response.Headers["Location"];
                    }
                }
                catch (WebException ex) when ((errorResponse = ex.Response as HttpWebResponse) != null
                    && (errorResponse.StatusCode == HttpStatusCode.MethodNotAllowed
                        || errorResponse.StatusCode == HttpStatusCode.NotImplemented))
                {
                    // Only 405 and 501 answers to HEAD trigger a GET retry. WebExceptions without
                    // an HTTP response, such as DNS failures or timeouts, and any other exception
                    // type leave the method.
                    retryWithGet = true;
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse)
                {
                    // Error statuses that arrive as WebException are read like a normal answer, so
                    // a Location header on them is still followed.
                    using (HttpWebResponse failedResponse = (HttpWebResponse)ex.Response)
                    {
                        status = failedResponse.StatusCode;
                        location = failedResponse.Headers["Location"];
                    }
                }
                if (retryWithGet)
                {
                    // HEAD 失败不是 HTTP 风险信号；改用 0-0 GET 并立即释放连接，仅读取状态和跳转头。
                    errorResponse.Dispose();
                    // Failures of the retry that carry no HTTP response propagate out of the
                    // analysis, as with HEAD.
                    try
                    {
                        using (HttpWebResponse response = await GetHeadersAsync(current, "GET", cancellationToken).ConfigureAwait(false))
                        {
                            status = response.StatusCode;
                            location = response.Headers["Location"];
                        }
                    }
                    catch (WebException ex) when (ex.Response is HttpWebResponse)
                    {
                        using (HttpWebResponse failedResponse = (HttpWebResponse)ex.Response)
                        {
                            status = failedResponse.StatusCode;
                            location = failedResponse.Headers["Location"];
                        }
                    }
                }
                // Reached only after some hop produced an HTTP status; an exception on the first
                // request leaves Prechecked false, but the analysis object is then discarded
                // anyway.
                analysis.Prechecked = true;
                // Stores the numeric status on the entry added for this hop, for example 301 or
                // 200.
                analysis.Chain[analysis.Chain.Count - 1]["status"] = (int)status;
                int statusCode = (int)status;
                // Any non-3xx status, or a 3xx without Location, ends the chain at the current
                // URL. For example, 200 ends it, while 302 with Location /pay continues.
                if (statusCode < 300 || statusCode > 399 || string.IsNullOrWhiteSpace(location))
                {
                    analysis.FinalUrl = current;
                    break;
                }
                Uri next = ValidateHttpUrl(new Uri(current, location).AbsoluteUri);
                // Only an https-to-http step counts as a downgrade; an http hop is also flagged
                // not-https by InspectUri.
                if (next.Scheme != Uri.UriSchemeHttps && current.Scheme == Uri.UriSchemeHttps)
                {
                    analysis.Risky = true;
                    analysis.Findings.Add(Finding("https-downgrade", "跳转从 HTTPS 降级为 HTTP。"));
                }
                if (!string.Equals(Authority(next), Authority(current), StringComparison.OrdinalIgnoreCase))
                {
                    analysis.Risky = true;
                    analysis.Findings.Add(Finding("cross-origin-redirect", "跳转到不同的站点 origin：" + Authority(next)));
                }
                InspectUri(next, "跳转 URL", analysis);
                analysis.FinalUrl = next;
                current = next;
                // Checked after the hop is applied, so the finding is added only when the sixth
                // response is itself a redirect.
                if (redirects == 5)
                {
                    analysis.Risky = true;
                    analysis.Findings.Add(Finding("too-many-redirects", "跳转超过 5 次，已停止预检。"));
                }
            }
            return analysis;
        }

        /// <summary>
        /// Makes one request without following redirects so every hop is seen. The caller owns the
        /// returned response and must dispose it; HTTP error statuses arrive as WebException
        /// carrying the response.
        /// </summary>
        private static async Task<HttpWebResponse> GetHeadersAsync(Uri uri, string method, CancellationToken cancellationToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.AllowAutoRedirect = false;
            // 超时与取消均通过 Abort 直接中断同一个请求。
            request.Timeout = 10000;
            // Limits each read or write on the connection to 10000 ms.
            request.ReadWriteTimeout = 10000;
            request.UserAgent = "BelmeFen-Safe-Payment/1.54";
            // No mutual authentication is required of the server.
            request.AuthenticationLevel = System.Net.Security.AuthenticationLevel.None;
            if (method == "GET")
            {
                // HEAD 被拒绝时的兼容：仅请求首字节范围，不下载页面。
                request.AddRange(0, 0);
            }
            // 老系统默认 TLS 可能过弱；提升到 TLS 1.2。
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // The linked source fires when either the caller's token or the 10000 ms deadline
            // taken from request.Timeout trips, and both paths call Abort on this request.
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(request.Timeout);
                // Disposing the registration once the response arrives stops a later cancellation
                // from aborting a request that already completed.
                using (timeout.Token.Register(request.Abort))
                {
                    return (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Adds not-https and idn findings for a single URL; prefix only labels the messages, so
        /// the original URL and each redirect target are reported separately.
        /// </summary>
        private static void InspectUri(Uri uri, string prefix, PaymentAnalysis analysis)
        {
            if (uri.Scheme != Uri.UriSchemeHttps)
            {
                analysis.Risky = true;
                analysis.Findings.Add(Finding("not-https", prefix + " 未使用 HTTPS。"));
            }
            // xn-- 可能是合法国际化域名，但银行/支付场景以异常显示和钓鱼站识别优先处理。
            string idn = uri.IdnHost ?? "";
            // Flags a host that contains xn-- in its ASCII form, or whose Host differs from
            // IdnHost, which covers hosts written with non-ASCII characters.
            if (idn.IndexOf("xn--", StringComparison.OrdinalIgnoreCase) >= 0 || !string.Equals(uri.Host, idn, StringComparison.OrdinalIgnoreCase))
            {
                analysis.Risky = true;
                analysis.Findings.Add(Finding("idn", prefix + " 使用国际化域名（Punycode: " + idn + "），请核对品牌域名。"));
            }
        }

        /// <summary>
        /// Returns a description of the expected browser protection or throws when policy sets it
        /// to 0; a missing policy value counts as not disabled.
        /// </summary>
        private static string CheckBrowserProtection(BrowserInfo browser)
        {
            // 透明声明：本工具不修改 Microsoft/Google 浏览器安全策略，也不取消 SmartScreen 或安全浏览。
            // SmartScreen 已由浏览器或管理员策略禁用时 fail closed；否则把浏览器内域名信誉检查作为额外保护。
            if (browser.Kind == "edge")
            {
                // Edge is only tested for SmartScreenEnabled set to 0.
                if (PolicyDisabled(@"Software\Policies\Microsoft\Edge", "SmartScreenEnabled"))
                {
                    throw new InvalidOperationException("Edge 策略已禁用 SmartScreen，已拒绝将其作为安全支付会话启动。");
                }
                return "Microsoft Edge SmartScreen（浏览器默认，策略未禁用）";
            }
            // Chrome is refused when either SafeBrowsingEnabled or SafeBrowsingProtectionLevel is
            // 0.
            if (PolicyDisabled(@"Software\Policies\Google\Chrome", "SafeBrowsingEnabled") || PolicyZero(@"Software\Policies\Google\Chrome", "SafeBrowsingProtectionLevel"))
            {
                throw new InvalidOperationException("Chrome 策略已禁用安全浏览，已拒绝将其作为安全支付会话启动。");
            }
            return "Google Safe Browsing（浏览器默认，策略未禁用）";
        }

        /// <summary>
        /// Applies exactly the same zero test as PolicyZero.
        /// </summary>
        private static bool PolicyDisabled(string path, string name)
        {
            return PolicyZero(path, name);
        }

        /// <summary>
        /// Reads the value from HKCU first, then HKLM, and returns true as soon as either parses as
        /// the integer 0; the string "0" also counts, and non-numeric values are ignored. Registry
        /// exceptions are not caught here; SafePaymentAsync turns them into an error response.
        /// </summary>
        private static bool PolicyZero(string path, string name)
        {
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (RegistryKey key = root.OpenSubKey(path, false))
                {
                    object value = key == null ? null : key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    int number;
                    if (value != null && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out number) && number == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// An explicit kind matches case-insensitively and takes the first candidate in
        /// DetectBrowsers order; blank or "auto" picks Edge if any Edge was found, otherwise
        /// Chrome.
        /// </summary>
        private static BrowserInfo SelectBrowser(string requested)
        {
            List<BrowserInfo> browsers = DetectBrowsers();
            if (!string.IsNullOrWhiteSpace(requested) && requested != "auto")
            {
                BrowserInfo selected = browsers.FirstOrDefault(item => string.Equals(item.Kind, requested, StringComparison.OrdinalIgnoreCase));
                if (selected == null) throw new InvalidOperationException("未检测到指定的 Edge/Chrome 浏览器。");
                return selected;
            }
            BrowserInfo edge = browsers.FirstOrDefault(item => item.Kind == "edge");
            BrowserInfo chrome = browsers.FirstOrDefault(item => item.Kind == "chrome");
            BrowserInfo chosen = edge ?? chrome;
            if (chosen == null) throw new InvalidOperationException("未检测到 Microsoft Edge 或 Google Chrome。");
            return chosen;
        }

        /// <summary>
        /// Order matters because SelectBrowser takes the first match: the fixed install paths win
        /// over App Paths entries, and AddCandidate drops repeated paths.
        /// </summary>
        private static List<BrowserInfo> DetectBrowsers()
        {
            List<BrowserInfo> candidates = new List<BrowserInfo>();
            AddCandidate(candidates, "edge", "Microsoft Edge", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"));
            AddCandidate(candidates, "edge", "Microsoft Edge", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"));
            AddCandidate(candidates, "chrome", "Google Chrome", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"));
            AddCandidate(candidates, "chrome", "Google Chrome", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"));
            AddCandidate(candidates, "chrome", "Google Chrome", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe"));
            AddAppPath(candidates, "edge", "Microsoft Edge", "msedge.exe");
            AddAppPath(candidates, "chrome", "Google Chrome", "chrome.exe");
            return candidates;
        }

        /// <summary>
        /// Reads the default value of the App Paths key in each hive, strips surrounding quotes,
        /// and ignores any registry error so that one hive failing does not stop the scan.
        /// </summary>
        private static void AddAppPath(List<BrowserInfo> candidates, string kind, string name, string executable)
        {
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                try
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    using (RegistryKey key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + executable))
                    {
                        string value = key == null ? null : key.GetValue("") as string;
                        if (!string.IsNullOrWhiteSpace(value)) AddCandidate(candidates, kind, name, value.Trim('"'));
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Adds the entry only if the file exists and no earlier candidate has the same path,
        /// compared ignoring case.
        /// </summary>
        private static void AddCandidate(List<BrowserInfo> candidates, string kind, string name, string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path) && !candidates.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                candidates.Add(new BrowserInfo { Kind = kind, Name = name, Path = path });
            }
        }

        /// <summary>
        /// Tries the base, assembly and current directories, skipping repeats, and climbs from each
        /// through at most 10 levels, the start included. For example, C:\app\bin\Release checks
        /// C:\app\bin\Release\browser-extension, then C:\app\bin\browser-extension, and so on. The
        /// first folder with manifest.json wins.
        /// </summary>
        private static string FindExtensionDirectory()
        {
            List<string> starts = new List<string>();
            try { starts.Add(AppDomain.CurrentDomain.BaseDirectory); } catch { }
            try { starts.Add(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ""); } catch { }
            try { starts.Add(Environment.CurrentDirectory); } catch { }
            foreach (string start in starts.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // An empty or invalid start makes the DirectoryInfo constructor throw, the catch
                // leaves current null, and that start is skipped.
                DirectoryInfo current = null;
                // 仅向上最多查找 10 级，防止从驱动器根或不安全路径过度扩大加载范围。
                try { current = new DirectoryInfo(start); } catch { }
                for (int depth = 0; current != null && depth < 10; depth++, current = current.Parent)
                {
                    string candidate = Path.Combine(current.FullName, "browser-extension");
                    if (File.Exists(Path.Combine(candidate, "manifest.json"))) return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Error payload describing the environment; the disk and registry scan and the extension
        /// search run fresh each time it is called.
        /// </summary>
        private static Dictionary<string, object> BrowserData()
        {
            return new Dictionary<string, object> {
                {"browsers", DetectBrowsers().Select(item => item.ToDictionary()).ToList()},
                {"extensionPath", FindExtensionDirectory() ?? ""},
                {"extensionFound", FindExtensionDirectory() != null},
                {"systemWideBlocking", false}
            };
        }

        /// <summary>
        /// Quotes every argument, starts the browser without the shell from its own folder, and
        /// only confirms that a process was created. The Process object is disposed at once, which
        /// releases the handle while the browser keeps running.
        /// </summary>
        private static void Launch(string executable, IEnumerable<string> arguments)
        {
            Process process = Process.Start(new ProcessStartInfo {
                FileName = executable,
                Arguments = string.Join(" ", arguments.Select(Quote).ToArray()),
                UseShellExecute = false,
                CreateNoWindow = false,
                WorkingDirectory = Path.GetDirectoryName(executable) ?? ""
            });
            if (process == null)
            {
                throw new InvalidOperationException("浏览器进程未创建。");
            }
            process.Dispose();
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes embedded quotes: a"b becomes "a\"b", and
        /// C:\dir\ becomes "C:\dir\\". A null value becomes "".
        /// </summary>
        internal static string Quote(string value)
        {
            string escaped = (value ?? "").Replace("\"", "\\\"");
            if (escaped.EndsWith("\\", StringComparison.Ordinal)) escaped += "\\"; // 闭合引号前保留尾随反斜杠
            return "\"" + escaped + "\"";
        }

        private static string Authority(Uri uri)
        {
            return uri.Scheme + "://" + uri.IdnHost + (uri.IsDefaultPort ? "" : ":" + uri.Port.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The code is the stable key shown in the findings list; the message is the text shown to
        /// the user.
        /// </summary>
        private static Dictionary<string, object> Finding(string code, string message)
        {
            return new Dictionary<string, object> { {"code", code}, {"message", message} };
        }
    }
}
