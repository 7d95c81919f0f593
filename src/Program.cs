using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BelmeFen
{
    internal static class Program
    {
        // Injected assembly names whose resolve requests are logged and left unresolved
        private static readonly string[] KnownMissingInjectedAssemblies =
        {
            "libscent45", "libscent45.dll", "libscent", "libleak", "libleak3"
        };
        /// <summary>
        /// Built from the same folder and file names that Main writes the protocol URL to.
        /// </summary>
        internal static string SignalFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "BelmeFenPCManager", "activate.signal");
            }
        }

        [STAThread]
        static void Main()
        {
            // Attached before anything else so resolve requests during startup are already logged.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            MainForm.DebugLog("PROGRAM_MAIN_ENTER");
            string protocolUrl = null;
            string[] cmdLine = Environment.GetCommandLineArgs();
            // Checked before the protocol and mutex steps, so a host invocation never takes the
            // single-instance mutex.
            if (NativeMessagingHost.IsNativeMessagingInvocation(cmdLine))
            {
                NativeMessagingHost.RunNativeMessagingHost();
                return;
            }
            foreach (string arg in cmdLine)
            {
                // The first argument with the scheme wins; matching ignores case.
                if (arg != null && arg.StartsWith("belmefen://", StringComparison.OrdinalIgnoreCase))
                {
                    protocolUrl = arg;
                    break;
                }
            }
            if (protocolUrl != null)
            {
                // Process was started by browser — signal the running instance.
                try
                {
                    string signalDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BelmeFenPCManager");
                    Directory.CreateDirectory(signalDir);
                    // Overwrites any earlier signal, so only the most recent URL is kept.
                    File.WriteAllText(Path.Combine(signalDir, "activate.signal"), protocolUrl, System.Text.Encoding.UTF8);
                    // A logging failure is swallowed so the process still exits; any failure in
                    // the outer block also exits without starting the window.
                    try { File.AppendAllText(Path.Combine(signalDir, "debug.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " PROTOCOL " + protocolUrl + Environment.NewLine, System.Text.Encoding.UTF8); }
                    catch { }
                    return;
                }
                catch { return; }
            }

            // Single instance check using a Mutex held for the lifetime of the process.
            bool createdNew;
            // createdNew is false when a mutex with this name already exists, which is how a
            // second launch is detected.
            Mutex singleInstanceMutex = new Mutex(true, "BelmeFenPCManager_SingleInstance", out createdNew);
            try
            {
                if (!createdNew)
                {
                    MainForm.DebugLog("SINGLE_INSTANCE_ALREADY_RUNNING");
                    MessageBox.Show("欲盾电脑管家已在运行中。", "欲盾电脑管家", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // A registration failure is ignored and startup continues.
                try { RegisterProtocol(); } catch { }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += (s, ea) => { try { MainForm.DebugLog("THREAD_EX: " + ea.Exception); } catch { } };
                AppDomain.CurrentDomain.UnhandledException += (s, ea) => { try { MainForm.DebugLog("UNHANDLED_EX term=" + ea.IsTerminating + " : " + ea.ExceptionObject); } catch { } };
                // The exception is marked observed after logging so the runtime does not escalate
                // it.
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, ea) => { try { MainForm.DebugLog("TASK_EX: " + ea.Exception); } catch { } ea.SetObserved(); };
                // If IPC fails to start, the failure is logged and the window still opens.
                try { NativeMessagingHost.StartVaultIpc(); } catch (Exception ipcEx) { MainForm.DebugLog("VAULT_IPC_START_EX: " + ipcEx.Message); }

                // The finally block stops IPC even when Application.Run throws.
                try { MainForm.DebugLog("APPLICATION_RUN_BEGIN"); Application.Run(new MainForm()); } finally { NativeMessagingHost.StopVaultIpc(); }
                try { MainForm.DebugLog("APPLICATION_RUN_ENDED"); } catch { }
                // Keep mutex alive until here.
                GC.KeepAlive(singleInstanceMutex);
            }
            finally
            {
                // Runs on every path, including the early return when another instance holds the
                // mutex.
                if (singleInstanceMutex != null) singleInstanceMutex.Dispose();
            }
        }

        // Log resolve requests for known injected assemblies and leave them unresolved.
        private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string name = args.Name;
                int comma = name.IndexOf(',');
                if (comma >= 0) name = name.Substring(0, comma);
                string lower = name.ToLowerInvariant();
                for (int i = 0; i < KnownMissingInjectedAssemblies.Length; i++)
                {
                    if (lower == KnownMissingInjectedAssemblies[i])
                    {
                        MainForm.DebugLog("ASSEMBLY_RESOLVE_BLOCKED: " + name + " (requesting=" + args.RequestingAssembly?.GetName().Name + ")");
                        return null;
                    }
                }
                // This check searches the full requested name, not the stripped one.
                if (args.Name != null && args.Name.IndexOf("360Safe\\safemon", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    MainForm.DebugLog("ASSEMBLY_RESOLVE_SKIPPED: " + name + " (path=360Safe)");
                    return null;
                }
            }
            catch (Exception ex)
            {
                try { MainForm.DebugLog("ASSEMBLY_RESOLVE_EX: " + ex.Message); } catch { }
            }
            return null; // fall through to default resolution
        }

        private static void RegisterProtocol()
        {
            string exe = Application.ExecutablePath;
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\belmefen"))
            {
                key.SetValue("", "URL:BelmeFen Activation");
                key.SetValue("URL Protocol", "");
                using (var iconKey = key.CreateSubKey("DefaultIcon"))
                    iconKey.SetValue("", "\"" + exe + "\",1");
                using (var cmdKey = key.CreateSubKey(@"shell\open\command"))
                    cmdKey.SetValue("", "\"" + exe + "\" \"%1\"");
            }
        }
    }
}
