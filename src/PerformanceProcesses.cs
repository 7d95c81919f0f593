using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelmeFen
{
    internal sealed class PerformanceProcessResult
    {
        internal int ExitCode { get; set; }
        internal bool TimedOut { get; set; }
        internal string StandardOutput { get; set; } = "";
        /// <summary>
        /// 标准输出与错误输出合并后按 TrimOutput 截断的文本。
        /// </summary>
        internal string Summary { get; set; } = "";
    }

    /// <summary>
    /// 隐藏运行外部程序并捕获输出；超时或取消时结束该进程。
    /// </summary>
    internal static class PerformanceProcesses
    {
        internal static async Task<PerformanceProcessResult> RunAsync(string fileName, string arguments, int timeoutMilliseconds, CancellationToken cancellationToken, string standardInput = null, bool utf8Output = true)
        {
            var info = new ProcessStartInfo(fileName, arguments ?? "")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = standardInput != null
            };
            // schtasks 等程序按控制台代码页输出，此时保留系统默认编码。
            if (utf8Output) { info.StandardOutputEncoding = Encoding.UTF8; info.StandardErrorEncoding = Encoding.UTF8; }
            using (var process = Process.Start(info))
            {
                if (process == null) throw new InvalidOperationException("进程未创建：" + fileName);
                Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
                if (standardInput != null) { process.StandardInput.Write(standardInput); process.StandardInput.Close(); }
                var watch = Stopwatch.StartNew();
                bool timedOut = false;
                while (!process.HasExited)
                {
                    if (cancellationToken.IsCancellationRequested || watch.ElapsedMilliseconds > timeoutMilliseconds)
                    {
                        try { process.Kill(); } catch (InvalidOperationException) { }
                        cancellationToken.ThrowIfCancellationRequested();
                        timedOut = true;
                        break;
                    }
                    await Task.Delay(50).ConfigureAwait(false);
                }
                // A killed program's own children may keep its output open, so reading waits at
                // most a few seconds after the end.
                await Task.WhenAny(Task.WhenAll(output, error), Task.Delay(5000)).ConfigureAwait(false);
                string outputText = output.Status == TaskStatus.RanToCompletion ? output.Result : "";
                string errorText = error.Status == TaskStatus.RanToCompletion ? error.Result : "";
                return new PerformanceProcessResult
                {
                    ExitCode = timedOut ? -1 : process.ExitCode,
                    TimedOut = timedOut,
                    StandardOutput = outputText,
                    Summary = PerformanceData.TrimOutput((outputText.Trim() + Environment.NewLine + errorText.Trim()).Trim())
                };
            }
        }

        internal static Task<PerformanceProcessResult> RunPowerShellAsync(string script, string input, int timeoutMilliseconds, CancellationToken cancellationToken)
        {
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script ?? ""));
            return RunAsync("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded, timeoutMilliseconds, cancellationToken, input, true);
        }

        internal static void EnsureSuccess(PerformanceProcessResult result, string operation)
        {
            if (result.TimedOut) throw new InvalidOperationException(operation + "超时。" + result.Summary);
            if (result.ExitCode != 0) throw new InvalidOperationException(operation + "失败，退出码 " + result.ExitCode.ToString(CultureInfo.InvariantCulture) + "。" + result.Summary);
        }

        internal static string Quote(string value) { return PrivacyBrowser.Quote(value); }
    }
}
