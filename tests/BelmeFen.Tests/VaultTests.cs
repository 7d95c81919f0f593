/*
 * Runs the password vault through the passwordManager and passwordSecurity operations as the
 * window calls them. It also builds a second VaultService of the test's own to act as the far side
 * of syncs. The tests cover locking, confirmation on destructive steps, what the stored file may
 * reveal, password generation and checking (including a range lookup served by LocalServer),
 * import conflicts, two-way sync, and the browser native-messaging channel. NewVault creates the
 * default vault under master-A with one Shop entry that is allowed for native use, and most tests
 * build on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace BelmeFen.Tests
{
    /// <summary>
    /// The password vault: VaultService.Default through the bridge as the window uses it, and a
    /// second vault of the test's own as the other side of imports and syncs.
    /// </summary>
    public class VaultTests
    {
        private static Dictionary<string, object> Manager(string operation, params object[] pairs)
        {
            var options = new Dictionary<string, object>();
            // Name, value pairs as in the other tests, so an odd count throws
            // IndexOutOfRangeException.
            for (int index = 0; index < pairs.Length; index += 2) options[(string)pairs[index]] = pairs[index + 1];
            return Bridge.Run("passwordManager", operation, options);
        }

        private static Dictionary<string, object> Data(Dictionary<string, object> result) { return VaultJson.Object(result["data"]); }

        private static string NewVault()
        {
            Assert.True((bool)Manager("create", "masterPassword", "master-A", "confirmed", true)["ok"]);
            // Returns the id of the one saved entry. Its password is reused by later tests, and
            // its nativeAllowed flag decides what the browser may receive.
            return (string)VaultJson.Object(Data(Manager("save", "title", "Shop", "site", "https://shop.example", "username", "ann", "password", "Shop-Pass-2024!", "nativeAllowed", true, "confirmed", true))["entry"])["id"];
        }

        [Fact]
        public void CreateLockUnlockSaveListAndDelete()
        {
            string id = NewVault();
            Assert.True((bool)Manager("lock")["ok"]);
            Assert.False((bool)Data(Manager("status"))["unlocked"]);
            // While the vault is locked, list fails, and a wrong master password fails and leaves
            // it locked.
            Assert.False((bool)Manager("list")["ok"]);
            Assert.False((bool)Manager("unlock", "masterPassword", "wrong")["ok"]);
            Assert.False((bool)Data(Manager("status"))["unlocked"]);
            Assert.True((bool)Manager("unlock", "masterPassword", "master-A", "autoLockMinutes", 5)["ok"]);

            // Saving with an existing id and no password edits that entry. nativeAllowed, set only
            // at creation, is still true afterwards.
            Manager("save", "id", id, "title", "Shop 2", "site", "https://shop.example", "username", "ann");
            // A list filtered by the login page's origin must match the entry saved for the bare
            // site, and it returns no password field.
            var entries = VaultJson.Array(Data(Manager("list", "origin", "https://shop.example/login"))["entries"]).Select(VaultJson.Object).ToList();
            Assert.Equal("Shop 2", entries.Single()["title"]);
            Assert.True((bool)entries.Single()["nativeAllowed"]);
            Assert.False(entries.Single().ContainsKey("password"));
            string file = File.ReadAllText(Path.Combine(FeatureJournal.AppDataDirectory, "Vault", "vault.json"));
            // Neither the password nor the username may appear as plain text in the stored vault
            // file.
            Assert.DoesNotContain("Shop-Pass-2024!", file);
            Assert.DoesNotContain("ann", file);

            // Deleting needs confirmation, and afterwards the entry count is 0.
            Assert.False((bool)Manager("delete", "id", id)["ok"]);
            Assert.True((bool)Manager("delete", "id", id, "confirmed", true)["ok"]);
            Assert.Equal(0, Data(Manager("status"))["entryCount"]);
        }

        [Fact]
        public void GenerateAndCheckWeakReusedAndLeakedPasswords()
        {
            var generated = (string)Data(Manager("generate", "length", 16, "symbols", false))["password"];
            Assert.Equal(16, generated.Length);
            // With symbols off, a 16-character password holds only letters and digits, with at
            // least one upper, one lower and one digit. Turning every class off is refused.
            Assert.True(generated.Any(char.IsUpper) && generated.Any(char.IsLower) && generated.Any(char.IsDigit) && generated.All(char.IsLetterOrDigit));
            Assert.False((bool)Manager("generate", "upper", false, "lower", false, "digits", false, "symbols", false)["ok"]);

            NewVault();
            // The Mail entry reuses the Shop password so that the check below can report it as
            // reused.
            Manager("save", "title", "Mail", "site", "mail.example", "username", "ann", "password", "Shop-Pass-2024!");
            string hash;
            // Uppercase hex SHA-1 of "abc", with dashes removed, to match the range lookup's
            // format.
            using (var sha = SHA1.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("abc"))).Replace("-", "");
            string asked = null;
            // The server records the request line it gets. Its reply lists one suffix that does
            // not match, then the real suffix (hash after its first five characters) with a count
            // of 4242.
            using (var range = new LocalServer(request => { asked = request; return LocalServer.Response("200 OK", "0000000000000000000000000000000000A:3\r\n" + hash.Substring(5) + ":4242\r\n"); }))
            {
                Environment.SetEnvironmentVariable("BELMEFEN_PWNED_RANGE_URL", "http://127.0.0.1:" + range.Port + "/range/");
                var weak = Data(Bridge.Run("passwordSecurity", "check", new Dictionary<string, object> { { "password", "abc" } }));
                Assert.True((bool)weak["weak"]);
                Assert.Equal(4242, weak["pwnedCount"]);
                // Only the five-character prefix is sent: the path ends with it, followed by the
                // space before the HTTP version.
                Assert.Contains("/range/" + hash.Substring(0, 5) + " ", asked);
                // With pwned off there is no lookup. The password still counts as reused, because
                // two entries share it, but not as weak.
                var reused = Data(Manager("check", "password", "Shop-Pass-2024!", "pwned", false));
                Assert.True((bool)reused["reused"]);
                Assert.False((bool)reused["weak"]);
            }
            // Port 1 has no server, so the lookup fails, and the check still returns data with a
            // pwnedError key.
            Environment.SetEnvironmentVariable("BELMEFEN_PWNED_RANGE_URL", "http://127.0.0.1:1/range/");
            Assert.True(Data(Manager("check", "password", "abc")).ContainsKey("pwnedError"));
        }

        [Fact]
        public void ExportThenImportWithAConflictResolvedByIncoming()
        {
            string id = NewVault(), export = Path.Combine(Bridge.TempFolder(), "export.json");
            Assert.True((bool)Manager("export", "path", export)["ok"]);
            // A second export to the same path fails, so an existing file is never overwritten.
            Assert.False((bool)Manager("export", "path", export)["ok"]);
            Manager("save", "id", id, "title", "Renamed", "site", "https://shop.example", "username", "ann");
            Assert.False((bool)Manager("import", "path", export, "sourcePassword", "wrong")["ok"]);
            var conflict = Manager("import", "path", export, "sourcePassword", "master-A");
            // The entry was renamed after export, so importing it back collides. The import is
            // refused and names the entry's id as the conflict.
            Assert.False((bool)conflict["ok"]);
            Assert.Equal(new object[] { id }, VaultJson.Array(Data(conflict)["conflictIds"]));
            // resolve incoming takes the exported copy, which counts one update and brings back
            // the title Shop.
            Assert.Equal(1, Data(Manager("import", "path", export, "sourcePassword", "master-A", "resolve", "incoming"))["updated"]);
            Assert.Equal("Shop", VaultJson.Object(VaultJson.Array(Data(Manager("list"))["entries"]).Single())["title"]);
        }

        [Fact]
        public void SyncCreatesThenMergesChangesFromBothSides()
        {
            NewVault();
            string folder = Bridge.TempFolder();
            // The first sync to an empty folder needs confirmation and reports created.
            Assert.False((bool)Manager("sync", "folder", folder, "sourcePassword", "master-A")["ok"]);
            Assert.Equal("created", Data(Manager("sync", "folder", folder, "sourcePassword", "master-A", "confirmed", true))["action"]);

            // The second vault has its own master password, master-B, and reaches the synced file
            // with master-A, the password that file was made with.
            var other = new VaultService(Path.Combine(Bridge.TempFolder(), "other.json"));
            other.Create("master-B", false);
            // The second vault's first sync pulls in the one Shop entry.
            Assert.Equal(1, other.Sync(folder, "master-A", "", true)["added"]);
            other.SaveEntry(null, "Other side", "other.example", "bob", "Other-Pass-2024!", "", false, false);
            // Each side now holds one entry the other lacks. The merge adds one to this vault,
            // bringing it to three, and the second vault's next sync adds the last one.
            other.Sync(folder, "master-A", "", true);
            Manager("save", "title", "This side", "site", "here.example", "username", "ann", "password", "Here-Pass-2024!");

            var merged = Data(Manager("sync", "folder", folder, "sourcePassword", "master-A", "confirmed", true));
            Assert.Equal("merged", merged["action"]);
            Assert.Equal(1, merged["added"]);
            Assert.Equal(3, Data(Manager("status"))["entryCount"]);
            Assert.Equal(1, other.Sync(folder, "master-A", "", true)["added"]);
            Assert.Equal(3, other.ListEntries(null).Count);
            // Syncing leaves .bak files in the folder.
            Assert.NotEmpty(Directory.GetFiles(folder, "*.bak"));
        }

        [Fact]
        public void NativeCredentialsReachTheBrowserOnlyForAllowedEntries()
        {
            NewVault();
            // Hidden shares the site but was saved without nativeAllowed, so it must not reach the
            // browser.
            Manager("save", "title", "Hidden", "site", "https://shop.example", "username", "bob", "password", "Hidden-Pass-2024!");
            string pipeName = "BelmeFen.Test." + Guid.NewGuid().ToString("N");
            using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                // The host serves the pipe on a background task, using the pipe as both input and
                // output over the default vault.
                var serving = Task.Run(() => { server.WaitForConnection(); NativeMessagingHost.ProcessMessages(server, server, VaultService.Default, true, CancellationToken.None); });
                byte[] payload = Encoding.UTF8.GetBytes("{\"id\":5,\"action\":\"credentials\",\"origin\":\"https://shop.example\"}");
                var response = NativeMessagingHost.ForwardRequest(payload, 5, "https://shop.example", pipeName, 5000);
                Assert.True((bool)response["ok"]);
                var credential = VaultJson.Object(VaultJson.Array(response["credentials"]).Single());
                // Exactly one credential comes back: the allowed Shop entry with its password.
                Assert.Equal("Shop-Pass-2024!", credential["password"]);
            }
            Manager("lock");
            Assert.Equal("vault-locked", VaultService.Default.HandleNativeRequest(6, "credentials", "https://shop.example")["error"]);
            // This call runs while the vault is locked and still gets invalid-origin, so the
            // origin is checked before the lock.
            Assert.Equal("invalid-origin", VaultService.Default.HandleNativeRequest(7, "credentials", "file:///etc")["error"]);
        }

        [Fact]
        public void NativeRegisterWritesTheAllowListAndManifests()
        {
            string id = new string('a', 32);
            Assert.False((bool)Manager("nativeRegister", "extensionId", id, "browser", "chrome")["ok"]);
            Assert.True((bool)Manager("nativeRegister", "extensionId", id, "browser", "chrome", "confirmed", true)["ok"]);
            string folder = Path.Combine(FeatureJournal.AppDataDirectory, "NativeMessaging");
            Assert.Contains(id, File.ReadAllText(Path.Combine(folder, "allowed-extensions.json")));
            Assert.Contains("chrome-extension://" + id + "/", File.ReadAllText(Path.Combine(folder, "chrome-com.belmefen.vault.json")));
            // The registry key made by registration is removed afterwards, and false stops a
            // missing key from throwing.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Google\Chrome\NativeMessagingHosts\com.belmefen.vault", false);
        }
    }
}
