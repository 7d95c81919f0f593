/*
 * Keeps a password vault as one encrypted JSON file. A master password is stretched with Argon2id
 * using parameters stored in the file, and the whole entry list is sealed with AES-256-GCM on
 * every change. Create or Unlock loads the key, KDF parameters and entries into memory and arms a
 * one-shot auto-lock timer; every other member works on that state under SyncRoot and writes
 * changes back through Save. Import and Sync open other vault files with their own passwords and
 * fold their entries in through Merge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace BelmeFen
{
    /// <summary>
    /// 本地加密保管库：主密码经 Argon2id 派生密钥，全部条目作为一个 AES-256-GCM 密文保存；
    /// 密码、密钥和条目从不以明文写入文件。
    /// </summary>
    internal sealed class VaultService
    {
        /// <summary>
        /// Memory is 19 * 1024 = 19456 KiB. These values only seed new vaults; existing files are
        /// opened with the costs stored in their own kdf object.
        /// </summary>
        private const int MemoryKiB = 19 * 1024, Iterations = 2, Parallelism = 1, DefaultAutoLockMinutes = 15;
        /// <summary>
        /// Fields compared by SameEntry; a key outside this list never makes two entries differ.
        /// </summary>
        private static readonly string[] EntryFields = { "id", "title", "site", "username", "password", "notes", "nativeAllowed" };
        internal static readonly VaultService Default = new VaultService(Path.Combine(FeatureJournal.AppDataDirectory, "Vault", "vault.json"));
        private readonly string vaultPath;
        /// <summary>
        /// Null means locked; key, kdf and entries are set together and cleared together by Lock.
        /// </summary>
        private byte[] key;
        private Dictionary<string, object> kdf;
        private List<Dictionary<string, object>> entries;
        private Timer autoLockTimer;
        private int autoLockMinutes = DefaultAutoLockMinutes;
        /// <summary>
        /// Moment the current timer fires, reported by Status; null while locked.
        /// </summary>
        private DateTime? lockAtUtc;

        internal VaultService(string path) { vaultPath = path; }

        /// <summary>
        /// Members that touch the in-memory state take this lock; the timer callback takes it too
        /// through Lock.
        /// </summary>
        internal object SyncRoot { get; } = new object();

        internal Dictionary<string, object> Status()
        {
            lock (SyncRoot)
            {
                var status = new Dictionary<string, object> { { "exists", File.Exists(vaultPath) }, { "unlocked", key != null }, { "autoLockMinutes", autoLockMinutes }, { "lockAtUtc", lockAtUtc.HasValue ? lockAtUtc.Value.ToString("o", CultureInfo.InvariantCulture) : null } };
                // entries is non-null only while unlocked, so the count is reported only then.
                if (key != null) status["entryCount"] = entries.Count;
                return status;
            }
        }

        internal void Create(string masterPassword, bool confirmed)
        {
            if (string.IsNullOrEmpty(masterPassword)) throw new ArgumentException("主密码不能为空。");
            lock (SyncRoot)
            {
                // Overwriting an existing vault needs confirmed=true, so a second Create cannot
                // silently discard stored entries.
                if (File.Exists(vaultPath) && !confirmed) throw new InvalidOperationException("保管库已存在；覆盖需要 confirmed=true。");
                // A fresh 16-byte random salt per vault is stored with the costs so Open can
                // derive the same key later.
                var newKdf = new Dictionary<string, object> { { "name", "Argon2id" }, { "salt", Convert.ToBase64String(RandomBytes(16)) }, { "memoryKiB", MemoryKiB }, { "iterations", Iterations }, { "parallelism", Parallelism } };
                // The key is derived before Lock, so a failing derivation leaves any open session
                // untouched.
                byte[] newKey = DeriveKey(masterPassword, newKdf);
                Lock();
                key = newKey; kdf = newKdf; entries = new List<Dictionary<string, object>>();
                Save();
                StartAutoLock(DefaultAutoLockMinutes);
            }
        }

        internal void Unlock(string masterPassword, int? minutes)
        {
            if (minutes.HasValue && (minutes.Value < 1 || minutes.Value > 1440)) throw new ArgumentException("autoLockMinutes 须为 1 到 1440。");
            lock (SyncRoot)
            {
                if (!File.Exists(vaultPath)) throw new InvalidOperationException("保管库不存在，请先创建。");
                byte[] newKey;
                Dictionary<string, object> newKdf;
                // Open runs before Lock: a wrong password throws CryptographicException and any
                // session already open stays as it was.
                var opened = Open(vaultPath, masterPassword, out newKey, out newKdf);
                Lock();
                key = newKey; kdf = newKdf; entries = opened;
                // Unlock uses the caller's 1 to 1440 minutes or 15 by default; Create always uses
                // 15.
                StartAutoLock(minutes ?? DefaultAutoLockMinutes);
            }
        }

        internal void Lock()
        {
            lock (SyncRoot)
            {
                // The key bytes are zeroed in place before the reference is dropped.
                if (key != null) Array.Clear(key, 0, key.Length);
                key = null; kdf = null; entries = null; lockAtUtc = null;
                // Disposing the timer cancels a pending auto-lock; Create and Unlock depend on
                // this before StartAutoLock arms a new one.
                if (autoLockTimer != null) { autoLockTimer.Dispose(); autoLockTimer = null; }
            }
        }

        internal List<Dictionary<string, object>> ListEntries(string origin)
        {
            lock (SyncRoot)
            {
                RequireUnlocked();
                string host = origin == null ? null : HostOf(origin);
                // Results are copies without the password key, so callers never get passwords here
                // and cannot change stored entries through them.
                return entries.Where(entry => host == null || string.Equals(HostOf(VaultJson.String(entry, "site", "")), host, StringComparison.OrdinalIgnoreCase)).Select(WithoutPassword).ToList();
            }
        }

        /// <summary>
        /// keepNativeAllowed is true when an existing entry is updated without a nativeAllowed
        /// value, so the stored one stays.
        /// </summary>
        internal Dictionary<string, object> SaveEntry(string id, string title, string site, string username, string password, string notes, bool nativeAllowed, bool keepNativeAllowed)
        {
            lock (SyncRoot)
            {
                RequireUnlocked();
                Dictionary<string, object> entry;
                // A null id creates an entry with a new 32-character hex id and an empty password;
                // any other id must exist or FindEntry throws KeyNotFoundException.
                if (id == null)
                {
                    entry = new Dictionary<string, object> { { "id", Guid.NewGuid().ToString("N") }, { "password", "" } };
                    entries.Add(entry);
                }
                else entry = FindEntry(id);
                // Null text fields are stored as empty strings, and a null password keeps the
                // stored one.
                entry["title"] = title ?? ""; entry["site"] = site ?? ""; entry["username"] = username ?? ""; entry["notes"] = notes ?? "";
                if (password != null) entry["password"] = password;
                // A new entry saved with keepNativeAllowed true gets no nativeAllowed key, which
                // HandleNativeRequest reads as false.
                if (!keepNativeAllowed) entry["nativeAllowed"] = nativeAllowed;
                Save();
                return WithoutPassword(entry);
            }
        }

        internal void DeleteEntry(string id, bool confirmed)
        {
            // The confirmation check comes before the lock, so it fails even while the vault is
            // locked.
            if (!confirmed) throw new InvalidOperationException("删除条目需要 confirmed=true。");
            lock (SyncRoot)
            {
                RequireUnlocked();
                // FindEntry throws for an unknown id before anything is removed or saved.
                entries.Remove(FindEntry(id));
                Save();
            }
        }

        internal string GeneratePassword(int length, bool upper, bool lower, bool digits, bool symbols)
        {
            var classes = new List<string>();
            if (upper) classes.Add("ABCDEFGHIJKLMNOPQRSTUVWXYZ");
            if (lower) classes.Add("abcdefghijklmnopqrstuvwxyz");
            if (digits) classes.Add("0123456789");
            if (symbols) classes.Add("!@#$%^&*()-_=+[]{};:,.?/");
            if (classes.Count == 0) throw new ArgumentException("至少选择一种字符类型。");
            string all = string.Concat(classes);
            // One character of each chosen class first, the rest from all of them, then shuffled.
            var chars = classes.Select(set => set[RandomIndex(set.Length)]).ToList();
            while (chars.Count < length) chars.Add(all[RandomIndex(all.Length)]);
            // Fisher-Yates shuffle with the unbiased RandomIndex, so the guaranteed characters are
            // not always in front. A length below the number of chosen classes still yields one
            // character per class: length 2 with all four classes gives 4 characters.
            for (int index = chars.Count - 1; index > 0; index--)
            {
                int other = RandomIndex(index + 1);
                char swap = chars[index]; chars[index] = chars[other]; chars[other] = swap;
            }
            return new string(chars.ToArray());
        }

        internal async Task<Dictionary<string, object>> CheckPasswordAsync(string password, string entryId, bool pwned, CancellationToken cancellationToken)
        {
            bool reused = false;
            lock (SyncRoot)
            {
                // A null password means the stored password of entryId is checked, which needs the
                // vault unlocked; a given password is checked even while locked.
                if (password == null)
                {
                    RequireUnlocked();
                    password = VaultJson.String(FindEntry(entryId), "password", "");
                }
                // Reuse is known only while unlocked: it is true when any entry other than entryId
                // holds the same password text.
                if (key != null) reused = entries.Any(entry => VaultJson.String(entry, "id", "") != entryId && VaultJson.String(entry, "password", "") == password);
            }
            // The strength checks and the network lookup run outside the lock, so a slow lookup
            // does not block other vault calls.
            var reasons = new List<string>();
            // Abcdefgh1234 has 12 characters and three kinds and is not weak; abcdefgh1234 has
            // only two kinds and is.
            if (password.Length < 12) reasons.Add("长度少于 12 个字符");
            // The fourth kind is anything neither letter nor digit, so spaces count with
            // punctuation.
            int kinds = new Func<char, bool>[] { char.IsUpper, char.IsLower, char.IsDigit, c => !char.IsLetterOrDigit(c) }.Count(test => password.Any(test));
            if (kinds < 3) reasons.Add("字符类型少于 3 种");
            var result = new Dictionary<string, object> { { "weak", reasons.Count > 0 }, { "reasons", reasons }, { "reused", reused } };
            if (!pwned) return result;
            // Network, read and parse failures become pwnedError, but a failure caused by
            // cancellation is rethrown as OperationCanceledException.
            try { result["pwnedCount"] = await PwnedCountAsync(password, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is WebException || ex is IOException || ex is FormatException) { cancellationToken.ThrowIfCancellationRequested(); result["pwnedError"] = ex.Message; }
            return result;
        }

        internal void Export(string path, bool confirmed)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("导出需要 path。");
            lock (SyncRoot)
            {
                // The encrypted file is copied as is without unlocking; the copy opens with the
                // same master password.
                if (!File.Exists(vaultPath)) throw new InvalidOperationException("保管库不存在，无法导出。");
                if (File.Exists(path) && !confirmed) throw new InvalidOperationException("目标文件已存在；覆盖需要 confirmed=true。");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.Copy(vaultPath, path, true);
            }
        }

        internal Dictionary<string, object> Import(string path, string sourcePassword, string mode, string resolve, bool confirmed)
        {
            if (mode != "merge" && mode != "replace") throw new ArgumentException("mode 仅支持 merge 或 replace。");
            if (mode == "replace" && !confirmed) throw new InvalidOperationException("replace 会替换全部本地条目，需要 confirmed=true。");
            lock (SyncRoot)
            {
                RequireUnlocked();
                byte[] sourceKey;
                Dictionary<string, object> sourceKdf;
                // The source is opened with its own password and KDF; a wrong sourcePassword
                // throws before the local entries change.
                var incoming = Open(path, sourcePassword, out sourceKey, out sourceKdf);
                if (mode == "replace")
                {
                    // Replace re-encrypts the incoming entries under the local key and KDF, so the
                    // local master password still opens the vault.
                    entries = incoming;
                    Save();
                    return new Dictionary<string, object> { { "added", incoming.Count }, { "updated", 0 }, { "kept", 0 }, { "mode", mode } };
                }
                var result = Merge(incoming, resolve);
                // An unresolved conflict has changed nothing in memory, so nothing is written.
                if (!VaultJson.Boolean(result, "conflict", false)) Save();
                return result;
            }
        }

        /// <summary>
        /// Two-way exchange through folder/belmefen-vault.json, opened with sourcePassword: the
        /// folder's vault is merged in, then the merged vault is written both here and there, each
        /// replaced file backed up first, still encrypted.
        /// </summary>
        internal Dictionary<string, object> Sync(string folder, string sourcePassword, string resolve, bool confirmed)
        {
            if (!confirmed) throw new InvalidOperationException("同步会写入本地和同步文件夹，需要 confirmed=true。");
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) throw new DirectoryNotFoundException("同步文件夹不存在：" + folder);
            lock (SyncRoot)
            {
                RequireUnlocked();
                string remote = Path.Combine(folder, "belmefen-vault.json");
                var result = new Dictionary<string, object> { { "added", 0 }, { "updated", 0 }, { "kept", 0 } };
                // Without a folder vault, the folder copy is written with the local key and KDF.
                byte[] remoteKey = key;
                Dictionary<string, object> remoteKdf = kdf;
                if (File.Exists(remote))
                {
                    // A wrong sourcePassword throws before any file is copied or written.
                    result = Merge(Open(remote, sourcePassword, out remoteKey, out remoteKdf), resolve);
                    // On conflict nothing is merged, backed up or written; the conflicting ids
                    // come back for a retry with resolve.
                    if (VaultJson.Boolean(result, "conflict", false)) { result["action"] = "conflict"; return result; }
                    // One UTC timestamp with milliseconds names both backups, and both copies are
                    // taken before either file is overwritten.
                    string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
                    File.Copy(remote, remote + "." + stamp + ".bak", true);
                    if (File.Exists(vaultPath)) File.Copy(vaultPath, vaultPath + "." + stamp + ".bak", true);
                }
                result["action"] = File.Exists(remote) ? "merged" : "created";
                // Both files end up with the same entries, and each Save draws its own nonce.
                Save();
                // The folder's copy keeps the folder vault's own password and KDF parameters.
                Save(remote, remoteKey, remoteKdf);
                result["path"] = remote;
                return result;
            }
        }

        internal Dictionary<string, object> HandleNativeRequest(object id, string action, string origin)
        {
            // Every reply echoes id and origin and starts with ok false, so each early return
            // carries an error.
            var response = new Dictionary<string, object> { { "id", id ?? "" }, { "origin", origin ?? "" }, { "ok", false } };
            Uri uri;
            // Only absolute http or https origins are served; anything else, null included, gets
            // invalid-origin without taking the lock.
            if (!Uri.TryCreate(origin ?? "", UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) { response["error"] = "invalid-origin"; return response; }
            lock (SyncRoot)
            {
                // status is answered whether locked or not and reveals only the unlocked flag.
                if (action == "status") { response["ok"] = true; response["unlocked"] = key != null; }
                else if (action != "credentials") response["error"] = "unsupported-action";
                else if (key == null) response["error"] = "vault-locked";
                else
                {
                    response["ok"] = true;
                    response["credentials"] = entries.Where(entry => VaultJson.Boolean(entry, "nativeAllowed", false) && string.Equals(HostOf(VaultJson.String(entry, "site", "")), uri.Host, StringComparison.OrdinalIgnoreCase))
                        .Select(entry => new Dictionary<string, object> { { "id", entry["id"] }, { "title", VaultJson.String(entry, "title", "") }, { "username", VaultJson.String(entry, "username", "") }, { "password", VaultJson.String(entry, "password", "") } }).ToList();
                }
            }
            return response;
        }

        /// <summary>
        /// An id on both sides with other content is a conflict: without resolve nothing changes;
        /// "local" keeps ours and "incoming" takes theirs.
        /// </summary>
        private Dictionary<string, object> Merge(List<Dictionary<string, object>> incoming, string resolve)
        {
            // resolve may be null, empty, local or incoming; anything else throws before any
            // comparison.
            if (!string.IsNullOrEmpty(resolve) && resolve != "local" && resolve != "incoming") throw new ArgumentException("resolve 仅支持 local 或 incoming。");
            var conflicts = incoming.Where(entry => entries.Any(local => VaultJson.String(local, "id", "") == VaultJson.String(entry, "id", "") && !SameEntry(local, entry))).Select(entry => VaultJson.String(entry, "id", "")).ToList();
            if (conflicts.Count > 0 && string.IsNullOrEmpty(resolve)) return new Dictionary<string, object> { { "conflict", true }, { "conflictIds", conflicts }, { "added", 0 }, { "updated", 0 }, { "kept", 0 } };
            int added = 0, updated = 0, kept = 0;
            // For local a and b, and incoming a (identical), b (changed) and c (new), conflicts is
            // [b]. Resolving with incoming gives added 1, updated 1, kept 1; with local it gives
            // added 1, updated 0, kept 2.
            foreach (var entry in incoming)
            {
                int index = entries.FindIndex(local => VaultJson.String(local, "id", "") == VaultJson.String(entry, "id", ""));
                // New ids are appended as the incoming dictionary itself; identical entries and
                // conflicts resolved as local count as kept.
                if (index < 0) { entries.Add(entry); added++; }
                else if (conflicts.Contains(VaultJson.String(entry, "id", "")) && resolve == "incoming") { entries[index] = entry; updated++; }
                else kept++;
            }
            return new Dictionary<string, object> { { "conflict", false }, { "added", added }, { "updated", updated }, { "kept", kept } };
        }

        private static bool SameEntry(Dictionary<string, object> left, Dictionary<string, object> right)
        {
            // Fields compare as text, so a missing nativeAllowed ("") differs from false ("False")
            // and the pair conflicts.
            return EntryFields.All(field => VaultJson.String(left, field, "") == VaultJson.String(right, field, ""));
        }

        private void Save() { Save(vaultPath, key, kdf); }

        /// <summary>
        /// Only the entries list is encrypted; kdf and nonce stay readable because Open needs them
        /// before it can derive the key.
        /// </summary>
        private void Save(string file, byte[] fileKey, Dictionary<string, object> fileKdf)
        {
            // A new random 12-byte nonce on every save, since GCM must not reuse a nonce under one
            // key.
            byte[] nonce = RandomBytes(12);
            byte[] plain = Encoding.UTF8.GetBytes(VaultJson.Serialize(new Dictionary<string, object> { { "entries", entries } }));
            VaultFile.WriteJsonAtomic(file, new Dictionary<string, object>
            {
                { "version", 1 }, { "kdf", fileKdf },
                { "cipher", new Dictionary<string, object> { { "name", "AES-256-GCM" }, { "nonce", Convert.ToBase64String(nonce) } } },
                { "data", Convert.ToBase64String(Gcm(true, fileKey, nonce, plain)) }
            });
            // The plaintext bytes are zeroed once encrypted.
            Array.Clear(plain, 0, plain.Length);
        }

        /// <summary>
        /// Reads a vault file with its own KDF parameters; a wrong password fails the GCM tag check
        /// and is a CryptographicException.
        /// </summary>
        private static List<Dictionary<string, object>> Open(string path, string password, out byte[] fileKey, out Dictionary<string, object> fileKdf)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("保管库文件不存在：" + path);
            var document = VaultJson.ParseObject(File.ReadAllText(path, Encoding.UTF8));
            // A missing kdf or cipher object becomes null and fails the format check below.
            fileKdf = VaultJson.Object(document.ContainsKey("kdf") ? document["kdf"] : null);
            var cipher = VaultJson.Object(document.ContainsKey("cipher") ? document["cipher"] : null);
            if (fileKdf == null || cipher == null || VaultJson.String(fileKdf, "name", "") != "Argon2id" || VaultJson.String(cipher, "name", "") != "AES-256-GCM") throw new InvalidDataException("不是受支持的加密保管库文件。");
            fileKey = DeriveKey(password ?? "", fileKdf);
            // A missing nonce or data field reads as empty Base64; decryption yields a JSON object
            // holding the entries array.
            byte[] plain = Gcm(false, fileKey, Convert.FromBase64String(VaultJson.String(cipher, "nonce", "")), Convert.FromBase64String(VaultJson.String(document, "data", "")));
            // A null entries value gives an empty list, and items that are not objects are
            // dropped.
            return (VaultJson.Array(VaultJson.ParseObject(Encoding.UTF8.GetString(plain))["entries"]) ?? new List<object>())
                .Select(VaultJson.Object).Where(entry => entry != null).ToList();
        }

        private static byte[] DeriveKey(string password, Dictionary<string, object> parameters)
        {
            var generator = new Argon2BytesGenerator();
            // Argon2id version 1.3 with the file's salt and costs; a missing cost falls back to
            // the constant above.
            generator.Init(new Argon2Parameters.Builder(Argon2Parameters.Argon2id).WithVersion(Argon2Parameters.Version13)
                .WithSalt(Convert.FromBase64String(VaultJson.String(parameters, "salt", "")))
                .WithMemoryAsKB(VaultJson.Int32(parameters, "memoryKiB", MemoryKiB))
                .WithIterations(VaultJson.Int32(parameters, "iterations", Iterations))
                .WithParallelism(VaultJson.Int32(parameters, "parallelism", Parallelism)).Build());
            // 32 bytes is the AES-256 key length.
            byte[] derived = new byte[32];
            generator.GenerateBytes(Encoding.UTF8.GetBytes(password), derived);
            return derived;
        }

        private static byte[] Gcm(bool encrypt, byte[] secret, byte[] nonce, byte[] input)
        {
            var cipher = new GcmBlockCipher(new AesEngine());
            // With a 128-bit tag, encrypting appends 16 bytes, and decrypting expects and strips
            // them.
            cipher.Init(encrypt, new AeadParameters(new KeyParameter(secret), 128, nonce));
            byte[] output = new byte[cipher.GetOutputSize(input.Length)];
            try
            {
                int length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
                // On decryption DoFinal checks the tag, so a wrong key or any altered byte of
                // nonce or data fails here.
                cipher.DoFinal(output, length);
            }
            catch (InvalidCipherTextException) { throw new CryptographicException("主密码错误或保管库文件已损坏。"); }
            return output;
        }

        /// <summary>
        /// k-anonymity range lookup: only the first five hex digits of the SHA-1 leave the machine.
        /// </summary>
        private static async Task<int> PwnedCountAsync(string password, CancellationToken cancellationToken)
        {
            string hash;
            // BitConverter gives pairs like AB-CD; removing the dashes leaves 40 uppercase hex
            // digits.
            using (var sha = SHA1.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "");
            // When set, the variable replaces the default endpoint, and the five-digit prefix is
            // appended to it directly.
            string baseUrl = Environment.GetEnvironmentVariable("BELMEFEN_PWNED_RANGE_URL");
            if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = "https://api.pwnedpasswords.com/range/";
            // Cancelling the token cancels the download, which surfaces as a WebException that
            // CheckPasswordAsync turns back into cancellation.
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            using (cancellationToken.Register(client.CancelAsync))
            {
                string body = await client.DownloadStringTaskAsync(new Uri(baseUrl + hash.Substring(0, 5))).ConfigureAwait(false);
                foreach (string line in body.Split('\n'))
                {
                    // Each line is SUFFIX:COUNT; Trim removes a trailing carriage return before
                    // the 35 remaining digits are compared, case ignored.
                    string[] parts = line.Trim().Split(':');
                    if (parts.Length == 2 && string.Equals(parts[0], hash.Substring(5), StringComparison.OrdinalIgnoreCase)) return int.Parse(parts[1], CultureInfo.InvariantCulture);
                }
                // No matching suffix means a count of 0.
                return 0;
            }
        }

        private void StartAutoLock(int minutes)
        {
            autoLockMinutes = minutes;
            lockAtUtc = DateTime.UtcNow.AddMinutes(minutes);
            // One-shot timer whose callback calls Lock, which waits for SyncRoot, so it cannot
            // fire into the middle of another operation.
            autoLockTimer = new Timer(delegate { Lock(); }, null, TimeSpan.FromMinutes(minutes), Timeout.InfiniteTimeSpan);
        }

        private void RequireUnlocked() { if (key == null) throw new InvalidOperationException("保管库已锁定，请先解锁。"); }

        private Dictionary<string, object> FindEntry(string id)
        {
            var entry = entries.FirstOrDefault(item => VaultJson.String(item, "id", "") == id);
            if (entry == null) throw new KeyNotFoundException("未找到条目：" + id);
            return entry;
        }

        private static Dictionary<string, object> WithoutPassword(Dictionary<string, object> entry)
        {
            // A new dictionary without the password key; the other values are the same objects.
            return entry.Where(pair => pair.Key != "password").ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        private static string HostOf(string site)
        {
            Uri uri;
            if (Uri.TryCreate(site, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)) return uri.Host;
            return Uri.TryCreate("https://" + site, UriKind.Absolute, out uri) ? uri.Host : site;
        }

        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Unbiased: values past the last whole multiple of the range are drawn again.
        /// </summary>
        private static int RandomIndex(int range)
        {
            // limit is the largest multiple of range that fits. For range 10, uint.MaxValue % 10
            // is 5, so limit is 4294967290 and the six values from there up are redrawn, leaving
            // each digit 429496729 chances.
            uint limit = uint.MaxValue - uint.MaxValue % (uint)range;
            uint value;
            do value = BitConverter.ToUInt32(RandomBytes(4), 0); while (value >= limit);
            return (int)(value % (uint)range);
        }
    }
}
