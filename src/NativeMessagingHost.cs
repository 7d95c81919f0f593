/*
 * Runs a browser Native Messaging host that relays length-prefixed JSON messages between a browser
 * extension and a per-user named pipe served by the main process, and registers the host manifests
 * for Edge, Chrome and Firefox. When the browser launches it, RunNativeMessagingHost checks the
 * calling extension id against the allow-list file written by RegisterManifests, then reads frames
 * from standard input, forwards each over the pipe with ForwardRequest and writes the reply to
 * standard output. In the main process, StartVaultIpc runs a loop that serves one pipe client at a
 * time and hands each request to VaultService.Default under its SyncRoot lock. Both sides use the
 * same framing, a 4-byte little-endian length followed by UTF-8 JSON of at most 1 MiB, and the
 * same pipe name derived from the current user's SID. IpcGate guards the IPC task, its
 * cancellation source and the current pipe, which StopVaultIpc and CloseVaultIpcClients dispose to
 * unblock a waiting loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace BelmeFen
{
    public static class NativeMessagingHost
    {
        public const string ManifestName = "com.belmefen.vault";
        /// <summary>
        /// Caps both incoming frame lengths in ReadMessage and serialized responses in
        /// WriteMessage: 1024 * 1024 = 1,048,576 bytes.
        /// </summary>
        private const int MaximumMessageBytes = 1024 * 1024;
        private static readonly object IpcGate = new object();
        /// <summary>
        /// Created together in StartVaultIpc and cleared together in StopVaultIpc; currentClient is
        /// the pipe RunIpcLoop is waiting on or serving, kept here so other threads can dispose it.
        /// All three are touched only under IpcGate.
        /// </summary>
        private static CancellationTokenSource? ipcCancellation;
        private static Task? ipcTask;
        private static NamedPipeServerStream? currentClient;

        public static bool VaultIpcRunning
        {
            get
            {
                lock (IpcGate)
                {
                    // A loop that ended on its own reports false here, and StartVaultIpc would
                    // then start a new one.
                    return ipcTask != null && !ipcTask.IsCompleted;
                }
            }
        }

        public static void RunNativeMessagingHost()
        {
            // Authorization is decided once from the command line before any message is read; an
            // unauthorized host still answers each message, with an unauthorized-extension error,
            // instead of exiting.
            var authorized = IsInvokingExtensionAllowed();
            try
            {
                using var input = Console.OpenStandardInput();
                using var output = Console.OpenStandardOutput();
                // With no cancellation, the loop ends only when stdin closes or a read fails; any
                // exception is swallowed so the process exits quietly.
                ProcessForwardedMessages(input, output, authorized, CancellationToken.None);
            }
            catch
            {
            }
        }

        public static void StartVaultIpc()
        {
            lock (IpcGate)
            {
                // Calling this while the loop is still running does nothing, so repeated starts
                // never create a second pipe server.
                if (ipcTask != null && !ipcTask.IsCompleted) return;
                ipcCancellation = new CancellationTokenSource();
                var token = ipcCancellation.Token;
                ipcTask = Task.Run(() => RunIpcLoop(token), token);
            }
        }

        public static void StopVaultIpc()
        {
            Task? task;
            lock (IpcGate)
            {
                if (ipcCancellation == null) return;
                // Cancelling alone does not unblock WaitForConnection or a blocking Read;
                // disposing the current pipe makes them throw, and RunIpcLoop then sees the
                // cancelled token and breaks.
                ipcCancellation.Cancel();
                try { currentClient?.Dispose(); } catch { }
                task = ipcTask;
                ipcCancellation.Dispose();
                ipcCancellation = null;
                ipcTask = null;
            }
            // The wait runs outside the lock because RunIpcLoop's finally block takes IpcGate;
            // waiting while holding it would stall the loop until the 2000 ms timeout.
            if (task != null)
            {
                try { task.Wait(2000); } catch { }
            }
        }

        /// <summary>
        /// Drops the connected client without stopping the loop: RunIpcLoop catches the resulting
        /// error, finds the token not cancelled, pauses 50 ms and opens a fresh pipe.
        /// </summary>
        public static void CloseVaultIpcClients()
        {
            lock (IpcGate)
            {
                try { currentClient?.Dispose(); }
                catch { }
            }
        }

        public static List<Dictionary<string, object>> RegisterManifests(string browser, IEnumerable<string> extensionIds)
        {
            // Ids are trimmed, blanks dropped and duplicates merged case-insensitively, so " abc "
            // and "ABC" become one entry; an empty result refuses registration.
            var ids = new HashSet<string>((extensionIds ?? Enumerable.Empty<string>()).Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()), StringComparer.OrdinalIgnoreCase);
            if (ids.Count == 0) throw new InvalidOperationException("至少配置一个允许调用的扩展 ID；空列表会保持默认拒绝，不能注册 manifest。");
            var browserList = new List<string>();
            // Browser names may be separated by comma, pipe or semicolon, and null means edge.
            // "all" appends the three supported browsers and ends the scan, so entries after it
            // are not checked.
            foreach (var raw in (browser ?? "edge").Split(new[] { ',', '|', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var normalized = raw.Trim().ToLowerInvariant();
                if (normalized == "all")
                {
                    browserList.AddRange(new[] { "edge", "chrome", "firefox" });
                    break;
                }
                // Any other name throws before anything is written to disk or the registry.
                if (normalized != "edge" && normalized != "chrome" && normalized != "firefox") throw new InvalidOperationException("Native Messaging browser 仅支持 edge、chrome、firefox 或 all。");
                if (!browserList.Contains(normalized)) browserList.Add(normalized);
            }
            if (browserList.Count == 0) throw new InvalidOperationException("必须指定 Native Messaging 浏览器。");
            // Checked against the whole browser list: when Edge or Chrome is included, every id,
            // Firefox-style ones too, must pass the 32-character a–p check.
            foreach (var id in ids) ValidateExtensionId(id, browserList);
            var manifestDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelmeFenPCManager", "NativeMessaging");
            Directory.CreateDirectory(manifestDir);
            var extensionPolicy = new Dictionary<string, object> { ["extensionIds"] = ids.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToList() };
            // This single allow-list, shared by all browsers, is what IsInvokingExtensionAllowed
            // reads when the browser launches the host.
            VaultFile.WriteJsonAtomic(Path.Combine(manifestDir, "allowed-extensions.json"), extensionPolicy);
            // The manifest points at this executable, so the browser relaunches the same program,
            // and IsNativeMessagingInvocation picks out that launch from its arguments.
            var host = Process.GetCurrentProcess().MainModule!.FileName!;
            var results = new List<Dictionary<string, object>>();
            foreach (var target in browserList)
            {
                var manifestPath = Path.Combine(manifestDir, target + "-" + ManifestName + ".json");
                var manifest = new Dictionary<string, object> { ["name"] = ManifestName, ["description"] = "BelmeFen encrypted local vault native messaging host", ["path"] = host, ["type"] = "stdio" };
                if (target == "firefox") manifest["allowed_extensions"] = ids.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToList();
                else manifest["allowed_origins"] = ids.Select(id => "chrome-extension://" + id.ToLowerInvariant() + "/").OrderBy(item => item, StringComparer.Ordinal).ToList();
                VaultFile.WriteJsonAtomic(manifestPath, manifest);
                var registryPath = target == "firefox"
                    ? @"Software\Mozilla\NativeMessagingHosts\" + ManifestName
                    : target == "chrome"
                        ? @"Software\Google\Chrome\NativeMessagingHosts\" + ManifestName
                        : @"Software\Microsoft\Edge\NativeMessagingHosts\" + ManifestName;
                // Each browser looks the host up by name under its own HKCU key, whose default
                // value (empty name) holds the manifest path; writing under HKCU needs no
                // elevation.
                using var key = Registry.CurrentUser.CreateSubKey(registryPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (key == null) throw new UnauthorizedAccessException("无法创建 HKCU Native Messaging 注册表项。");
                key.SetValue("", manifestPath, RegistryValueKind.String);
                results.Add(new Dictionary<string, object> { ["browser"] = target, ["manifest"] = manifestPath, ["registry"] = "HKCU\\" + registryPath, ["hostCommand"] = host + " --native-messaging" });
            }
            return results;
        }

        internal static void ProcessMessages(Stream input, Stream output, VaultService vault, bool authorized, CancellationToken cancellationToken)
        {
            // Only the parsed action is passed on; the raw payload is unused here. Holding
            // SyncRoot serializes pipe requests with other work on the same vault.
            ProcessMessages(input, output, authorized, cancellationToken, (request, payload, id, origin) =>
            {
                var action = VaultJson.String(request, "action", "");
                lock (vault.SyncRoot)
                {
                    return vault.HandleNativeRequest(id, action, origin);
                }
            });
        }

        private static void ProcessForwardedMessages(Stream input, Stream output, bool authorized, CancellationToken cancellationToken)
        {
            // The raw request bytes go to the main process unchanged and are parsed again there;
            // id and origin are used locally only to check the reply.
            ProcessMessages(input, output, authorized, cancellationToken, (request, payload, id, origin) =>
                ForwardRequest(payload, id, origin, CurrentUserPipeName()));
        }

        private static void ProcessMessages(
            Stream input,
            Stream output,
            bool authorized,
            CancellationToken cancellationToken,
            Func<Dictionary<string, object>, byte[], object, string, Dictionary<string, object>> handler)
        {
            // One frame per iteration. Any read error ends the loop, because after a bad length or
            // truncated frame the stream can't be realigned to the next frame.
            while (!cancellationToken.IsCancellationRequested)
            {
                byte[]? payload;
                try
                {
                    payload = ReadMessage(input);
                }
                catch (EndOfStreamException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (InvalidDataException)
                {
                    break;
                }
                catch (IOException)
                {
                    break;
                }

                // Null means the stream ended cleanly before a new length prefix began.
                if (payload == null) return;
                object id = "";
                string origin = "";
                try
                {
                    // The decoder is strict, so invalid UTF-8 throws DecoderFallbackException and
                    // is answered with invalid-message.
                    var request = VaultJson.ParseObject(new UTF8Encoding(false, true).GetString(payload));
                    // Id and origin are captured before the handler runs so every error reply can
                    // echo them; id keeps whatever JSON type the caller sent.
                    if (request.ContainsKey("id")) id = request["id"];
                    origin = VaultJson.String(request, "origin", "");
                    var response = authorized ? handler(request, payload, id, origin) : ErrorResponse(id, origin, "unauthorized-extension");
                    WriteMessage(output, response);
                }
                catch (Exception ex) when (ex is FormatException || ex is DecoderFallbackException || ex is InvalidDataException || ex is ArgumentException)
                {
                    WriteMessage(output, ErrorResponse(id, origin, "invalid-message"));
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    break;
                }
                catch (Exception)
                {
                    WriteMessage(output, ErrorResponse(id, origin, "native-request-failed"));
                }
            }
        }

        private static Dictionary<string, object> ErrorResponse(object? id, string origin, string error)
        {
            return new Dictionary<string, object>
            {
                ["id"] = id ?? "",
                ["origin"] = origin ?? "",
                ["ok"] = false,
                ["error"] = error
            };
        }

        /// <summary>
        /// Each iteration owns one pipe instance, serves one client until its stream ends, then
        /// disposes the pipe and creates a new one.
        /// </summary>
        private static void RunIpcLoop(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                NamedPipeServerStream? pipe = null;
                try
                {
                    pipe = CreatePipeServer();
                    // The pipe is published under the gate before it blocks in WaitForConnection,
                    // so StopVaultIpc or CloseVaultIpcClients can dispose it and unblock the wait;
                    // a stop that came before the pipe was published ends the loop here.
                    lock (IpcGate) currentClient = pipe;
                    cancellationToken.ThrowIfCancellationRequested();
                    pipe.WaitForConnection();
                    // Requests on the pipe are treated as authorized: the forwarding host only
                    // forwards when its extension check passed, and the pipe's ACL from
                    // CreatePipeServer lists only the current user.
                    ProcessMessages(pipe, pipe, VaultService.Default, true, cancellationToken);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is OperationCanceledException || ex is UnauthorizedAccessException)
                {
                    // Outside a stop, these errors are dropped and the loop retries with a new
                    // pipe.
                    if (cancellationToken.IsCancellationRequested) break;
                }
                finally
                {
                    // Cleared only if it still refers to this pipe, so a later pipe published by
                    // another iteration is never forgotten.
                    lock (IpcGate) if (ReferenceEquals(currentClient, pipe)) currentClient = null;
                    try { pipe?.Dispose(); } catch { }
                }
                // The pause keeps the loop from spinning when pipe creation or connection keeps
                // failing.
                if (!cancellationToken.IsCancellationRequested) Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The ACL holds one rule, ReadWrite for the current user's SID; one server instance, byte
        /// mode and 8192-byte buffers.
        /// </summary>
        private static NamedPipeServerStream CreatePipeServer()
        {
            var security = new PipeSecurity();
            var user = WindowsIdentity.GetCurrent().User;
            security.AddAccessRule(new PipeAccessRule(user!, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return new NamedPipeServerStream(
                CurrentUserPipeName(),
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                8192,
                8192,
                security);
        }

        /// <summary>
        /// Both processes derive the name independently: "BelmeFen.Vault." plus 24 uppercase hex
        /// digits from the first 12 bytes of the SHA-256 of the SID, so each Windows user gets a
        /// different pipe. A missing SID hashes "unknown".
        /// </summary>
        internal static string CurrentUserPipeName()
        {
            var sid = WindowsIdentity.GetCurrent().User?.Value ?? "unknown";
            using (var algorithm = SHA256.Create())
            {
                var hash = algorithm.ComputeHash(Encoding.UTF8.GetBytes(sid));
                return "BelmeFen.Vault." + BitConverter.ToString(hash, 0, 12).Replace("-", "");
            }
        }

        /// <summary>
        /// Unreachable main process within the timeout (1500 ms by default) yields
        /// main-process-unavailable; otherwise one frame is sent and exactly one reply frame read.
        /// </summary>
        internal static Dictionary<string, object> ForwardRequest(byte[] payload, object id, string origin, string pipeName, int connectTimeoutMilliseconds = 1500)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None);
                try { client.Connect(connectTimeoutMilliseconds); }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                { return ErrorResponse(id, origin, "main-process-unavailable"); }
                WriteFrame(client, payload);
                var responsePayload = ReadMessage(client);
                if (responsePayload == null) return ErrorResponse(id, origin, "vault-ipc-failure");
                var response = VaultJson.ParseObject(new UTF8Encoding(false, true).GetString(responsePayload));
                // The reply must echo the same id, compared as serialized JSON so 1 and "1"
                // differ, and exactly the same origin string; otherwise it is replaced by
                // invalid-ipc-response.
                if (!response.ContainsKey("id") || VaultJson.Serialize(response["id"]) != VaultJson.Serialize(id ?? "") ||
                    !response.TryGetValue("origin", out object? responseOrigin) || !(responseOrigin is string) ||
                    !string.Equals((string)responseOrigin!, origin ?? "", StringComparison.Ordinal))
                    return ErrorResponse(id, origin, "invalid-ipc-response");
                return response;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is TimeoutException ||
                                       ex is UnauthorizedAccessException || ex is FormatException ||
                                       ex is DecoderFallbackException || ex is InvalidDataException || ex is ArgumentException)
            { return ErrorResponse(id, origin, "vault-ipc-failure"); }
        }

        /// <summary>
        /// True for the explicit --native-messaging flag or for any argument from which
        /// TryGetInvokingExtensionId extracts an id.
        /// </summary>
        internal static bool IsNativeMessagingInvocation(IEnumerable<string> arguments)
        {
            foreach (var argument in arguments ?? Enumerable.Empty<string>())
            {
                if (string.Equals(argument, "--native-messaging", StringComparison.OrdinalIgnoreCase)) return true;
                string? ignored;
                if (TryGetInvokingExtensionId(argument, out ignored)) return true;
            }
            return false;
        }

        /// <summary>
        /// The first argument that yields an id decides; no id, or an allow-list that is missing or
        /// unreadable, means deny.
        /// </summary>
        private static bool IsInvokingExtensionAllowed()
        {
            string? id = null;
            foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
            {
                if (TryGetInvokingExtensionId(argument, out id)) break;
            }
            if (string.IsNullOrWhiteSpace(id)) return false;
            return ReadAllowedExtensionIds().Contains(id);
        }

        private static bool TryGetInvokingExtensionId(string argument, out string? extensionId)
        {
            extensionId = null;
            if (string.IsNullOrEmpty(argument)) return false;
            if (argument.StartsWith("--parent-extension=", StringComparison.OrdinalIgnoreCase))
                extensionId = argument.Substring("--parent-extension=".Length);
            else if (argument.StartsWith("--belmefen-extension-id=", StringComparison.OrdinalIgnoreCase))
                extensionId = argument.Substring("--belmefen-extension-id=".Length);
            else if (Uri.TryCreate(argument, UriKind.Absolute, out Uri? uri))
            {
                if (string.Equals(uri.Scheme, "chrome-extension", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(uri.Scheme, "moz-extension", StringComparison.OrdinalIgnoreCase))
                    extensionId = uri.Host;
            }
            return !string.IsNullOrWhiteSpace(extensionId);
        }

        /// <summary>
        /// Any read or parse failure, including a missing extensionIds key, clears the set so a
        /// partial list never grants access; non-string entries are skipped.
        /// </summary>
        private static HashSet<string> ReadAllowedExtensionIds()
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var manifestDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelmeFenPCManager", "NativeMessaging");
            var path = Path.Combine(manifestDir, "allowed-extensions.json");
            try
            {
                if (!File.Exists(path)) return result;
                var policy = VaultJson.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                foreach (var item in VaultJson.Array(policy["extensionIds"]) ?? new List<object>())
                {
                    if (item is string id && !string.IsNullOrWhiteSpace(id)) result.Add(id);
                }
            }
            catch { result.Clear(); }
            return result;
        }

        private static void ValidateExtensionId(string id, IEnumerable<string> browsers)
        {
            // The general check allows up to 128 letters, digits and . _ @ { } -, which covers
            // Firefox ids such as name@domain or a braced GUID.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 128 || id.Any(char.IsControl) || id.Any(c =>
                !char.IsLetterOrDigit(c) && c != '.' && c != '_' && c != '@' && c != '{' && c != '}' && c != '-'))
                throw new InvalidOperationException("扩展 ID 包含无效字符。");
            if (browsers.Any(item => item == "edge" || item == "chrome"))
            {
                if (id.Length != 32 || id.Any(c => c < 'a' || c > 'p'))
                    throw new InvalidOperationException("Edge/Chrome 扩展 ID 必须是 32 个 a-p 小写字符；未知 ID 不会被默认放行。");
            }
        }

        private static byte[]? ReadMessage(Stream input)
        {
            var lengthBytes = ReadExactly(input, 4);
            if (lengthBytes == null) return null;
            // Little-endian: bytes 05 01 00 00 give 5 + 256 = 261. A high bit in the last byte
            // makes the value negative, which the next check rejects.
            int length = lengthBytes[0] | (lengthBytes[1] << 8) | (lengthBytes[2] << 16) | (lengthBytes[3] << 24);
            if (length < 0 || length > MaximumMessageBytes) throw new InvalidDataException("Native Messaging 帧长度无效。");
            // A zero-length frame is refused rather than treated as an empty message.
            if (length == 0) throw new InvalidDataException("Native Messaging 帧不能为空。");
            var payload = ReadExactly(input, length);
            // A length prefix without its full payload is a truncated frame, reported the same way
            // as an early end.
            if (payload == null) throw new EndOfStreamException();
            return payload;
        }

        private static byte[]? ReadExactly(Stream input, int count)
        {
            var buffer = new byte[count];
            int total = 0;
            while (total < count)
            {
                int read = input.Read(buffer, total, count - total);
                if (read == 0)
                {
                    // Only end of stream before any byte of a 4-byte read returns null; a partial
                    // prefix or payload throws. A 4-byte payload read that gets nothing also
                    // returns null, which ReadMessage then turns into EndOfStreamException.
                    if (total == 0 && count == 4) return null;
                    throw new EndOfStreamException();
                }
                total += read;
            }
            return buffer;
        }

        private static void WriteMessage(Stream output, Dictionary<string, object> response)
        {
            var payload = new UTF8Encoding(false).GetBytes(VaultJson.Serialize(response));
            // An oversized response is replaced by a small error that keeps the id and origin, so
            // the reader never receives a frame above the limit it enforces.
            if (payload.Length > MaximumMessageBytes)
            {
                var id = response.ContainsKey("id") ? response["id"] : "";
                payload = new UTF8Encoding(false).GetBytes(VaultJson.Serialize(ErrorResponse(id, VaultJson.String(response, "origin", ""), "response-too-large")));
            }
            WriteFrame(output, payload);
        }

        private static void WriteFrame(Stream output, byte[] payload)
        {
            // Same little-endian layout that ReadMessage decodes.
            byte[] lengthBytes =
            {
                (byte)(payload.Length & 0xff),
                (byte)((payload.Length >> 8) & 0xff),
                (byte)((payload.Length >> 16) & 0xff),
                (byte)((payload.Length >> 24) & 0xff)
            };
            output.Write(lengthBytes, 0, lengthBytes.Length);
            output.Write(payload, 0, payload.Length);
            // Flushing ensures the peer gets the whole frame before this side blocks on its next
            // read.
            output.Flush();
        }
    }
}
