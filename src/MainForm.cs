using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace BelmeFen
{
    /// <summary>
    /// 主窗口：选择功能、操作和 JSON 选项后交给 FeatureBridge 执行，并显示其回复。
    /// </summary>
    internal sealed class MainForm : Form
    {
        private static readonly object LogSync = new object();
        private static readonly string[] FeatureNames =
        {
            "startup", "speedup", "updates", "clean", "largeFiles", "unusedApps", "diskHealth", "diskScan", "gameMode",
            "privateBrowsing", "adBlock", "safePayment", "passwordSecurity", "passwordManager", "devicePrivacy"
        };
        private readonly ComboBox featureBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 90, Top = 12, Width = 200 };
        private readonly TextBox actionBox = new TextBox { Text = "scan", Left = 380, Top = 12, Width = 200 };
        private readonly TextBox optionsBox = new TextBox { Text = "{}", Left = 90, Top = 46, Width = 680, Height = 70, Multiline = true, ScrollBars = ScrollBars.Vertical };
        private readonly Button runButton = new Button { Text = "运行", Left = 90, Top = 126, Width = 100, Height = 30 };
        private readonly Button cancelButton = new Button { Text = "取消", Left = 200, Top = 126, Width = 100, Height = 30 };
        private readonly ProgressBar progressBar = new ProgressBar { Left = 310, Top = 130, Width = 460, Height = 22 };
        private readonly TextBox logBox = new TextBox { Left = 12, Top = 166, Width = 758, Height = 380, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly Timer signalTimer = new Timer { Interval = 500 };
        private string lastRequestId = "";

        public MainForm()
        {
            Text = "欲盾电脑管家";
            Font = new Font("Noto Sans CJK SC", 9F);
            ClientSize = new Size(782, 558);
            featureBox.Items.AddRange(FeatureNames);
            featureBox.SelectedIndex = 0;
            runButton.Font = cancelButton.Font = Font;
            Controls.AddRange(new Control[]
            {
                new Label { Text = "功能", Left = 12, Top = 15, Width = 70 }, featureBox,
                new Label { Text = "操作", Left = 310, Top = 15, Width = 60 }, actionBox,
                new Label { Text = "选项 JSON", Left = 12, Top = 49, Width = 76 }, optionsBox,
                runButton, cancelButton, progressBar, logBox
            });
            runButton.Click += delegate { Run(); };
            cancelButton.Click += delegate
            {
                if (lastRequestId.Length == 0) return;
                Send(new Dictionary<string, object> { { "requestId", Guid.NewGuid().ToString() }, { "action", "cancel" }, { "options", new Dictionary<string, object> { { "targetRequestId", lastRequestId } } } });
            };
            signalTimer.Tick += delegate { CheckSignal(); };
            signalTimer.Start();
        }

        internal static void DebugLog(string message)
        {
            try
            {
                lock (LogSync)
                {
                    Directory.CreateDirectory(FeatureJournal.AppDataDirectory);
                    File.AppendAllText(Path.Combine(FeatureJournal.AppDataDirectory, "debug.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        private void Run()
        {
            Dictionary<string, object> options;
            try { options = string.IsNullOrWhiteSpace(optionsBox.Text) ? new Dictionary<string, object>() : VaultJson.ParseObject(optionsBox.Text); }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException) { AppendLog("选项不是有效的 JSON 对象：" + ex.Message); return; }
            lastRequestId = Guid.NewGuid().ToString();
            progressBar.Value = 0;
            Send(new Dictionary<string, object> { { "requestId", lastRequestId }, { "feature", featureBox.Text }, { "action", actionBox.Text }, { "options", options } });
        }

        private void Send(Dictionary<string, object> request)
        {
            string raw = VaultJson.Serialize(request);
            AppendLog("> " + raw);
            _ = FeatureBridge.HandleAsync(raw, Reply);
        }

        private void Reply(string message)
        {
            if (IsDisposed) return;
            BeginInvoke(new Action(delegate
            {
                AppendLog(message);
                var reply = VaultJson.ParseObject(message);
                if (VaultJson.String(reply, "cmd", "") == "featureProgress") progressBar.Value = Math.Max(0, Math.Min(100, VaultJson.Int32(reply, "percent", 0)));
            }));
        }

        private void AppendLog(string line) { logBox.AppendText(line + Environment.NewLine); }

        private void CheckSignal()
        {
            try
            {
                if (!File.Exists(Program.SignalFile)) return;
                string url = File.ReadAllText(Program.SignalFile, Encoding.UTF8);
                File.Delete(Program.SignalFile);
                DebugLog("ACTIVATED " + url);
                AppendLog("协议激活：" + url);
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                BringToFront();
            }
            catch (IOException ex) { DebugLog("SIGNAL_EX: " + ex.Message); }
        }
    }
}
