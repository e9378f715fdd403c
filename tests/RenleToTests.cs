/*
 * xUnit tests drive the plugin through a real KeePass main form, a new empty database and a mocked
 * host. Each test gets a fresh instance, and Dispose terminates the extension. Answer arms a timer
 * that closes the next modal dialog with a chosen result, so the plugin's prompts can complete.
 * Get keeps pumping window messages while it waits on HTTP, so the handler's Invoke onto the UI
 * thread can run.
 */
using System.Net.Http;
using System.Windows.Forms;
using KeePass.Forms;
using KeePass.Plugins;
using KeePassLib;
using KeePassLib.Collections;
using KeePassLib.Keys;
using KeePassLib.Security;
using KeePassLib.Serialization;
using Moq;
using Xunit;

namespace RenleTo.Tests {
    public class RenleToTests : System.IDisposable {
        private const string RelyingParty = "KPEX_PASSKEY_RELYING_PARTY", User = "KPEX_PASSKEY_USERNAME";
        private readonly MainForm mf;
        private readonly PwDatabase db;
        private readonly RenleToExt ext = new RenleToExt();
        private readonly IPluginHost host;

        public RenleToTests() {
            KeePass.Program.CommonInit();
            mf = new MainForm();
            // Reading Handle creates the window handle, which Invoke needs.
            _ = mf.Handle;
            db = mf.ActiveDatabase;
            db.New(new IOConnectionInfo(), new CompositeKey());
            host = Mock.Of<IPluginHost>(x => x.MainWindow == mf && x.Database == db);
            ext.Initialize(host);
        }

        public void Dispose() { ext.Terminate(); }

        /// <summary>
        /// Arguments alternate key and value, for example Add("UserName", "bob").
        /// </summary>
        private PwEntry Add(params string[] kv) {
            var e = new PwEntry(true, true);
            for (int i = 0; i < kv.Length; i += 2) e.Strings.Set(kv[i], new ProtectedString(false, kv[i + 1]));
            db.RootGroup.AddEntry(e, true);
            return e;
        }

        private static void Answer(DialogResult r) {
            var t = new Timer { Enabled = true };
            t.Tick += delegate {
                foreach (Form f in Application.OpenForms)
                    if (f.Modal) { t.Dispose(); f.DialogResult = r; return; }
            };
        }

        private static string Get(string site) {
            var t = new HttpClient().GetAsync(Transport.Prefix + "?site=" + site);
            while (!t.IsCompleted) Application.DoEvents();
            return (int)t.Result.StatusCode + " " + t.Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void RequestGivesAllowedOnly() {
            // This entry is already denied, so only the second entry prompts, and the Yes answer
            // leaves just "yes" in the result.
            Add(RelyingParty, "a.com", User, "no").CustomData.Set("RenleTo.Site.a.com", "deny");
            Add(RelyingParty, "a.com", User, "yes");
            Answer(DialogResult.Yes);
            Assert.Equal("200 [{\"" + RelyingParty + "\":\"a.com\",\"" + User + "\":\"yes\"}]", Get("a.com"));
            Assert.Equal("404 no passkey", Get("b.com"));
            ext.Terminate();
            // After Terminate the listener is closed, so the request fails.
            Assert.ThrowsAny<System.Exception>(() => Get("a.com"));
        }

        [Fact]
        public void MergeIntoLoginOnSubdomain() {
            // This entry has the right host but the wrong user, so the merge must skip it.
            Add("UserName", "eve", "URL", "https://a.com"); // another user's
            var login = Add("UserName", "bob", "URL", "https://www.a.com");
            var pk = Add(RelyingParty, "a.com", User, "bob");
            // Closes the "passkeys merged" information box.
            Answer(DialogResult.OK);
            ext.GetMenuItem(PluginMenuType.Main).DropDownItems[0].PerformClick();
            Assert.Equal("bob", login.Strings.ReadSafe(User));
            Assert.DoesNotContain(pk, db.RootGroup.Entries);
            Assert.Equal(pk.Uuid, db.DeletedObjects.GetAt(0).Uuid);
        }

        [Fact]
        public void RemoveAfterYes() {
            var e = Add(RelyingParty, "a.com");
            Answer(DialogResult.Yes);
            // The entry list is refreshed so the new entry is shown and can be selected before the
            // entry menu command runs.
            mf.UpdateUI(false, null, true, null, true, null, false);
            mf.SelectEntries(new PwObjectList<PwEntry> { e }, true, false);
            ext.GetMenuItem(PluginMenuType.Entry).DropDownItems[0].PerformClick();
            Assert.Equal(0u, e.Strings.UCount);
        }

        [Fact]
        public void ForgetCountsDecisions() {
            var e = Add();
            e.CustomData.Set("RenleTo.Site.a.com", "allow");
            e.CustomData.Set("RenleTo.Site.b.com", "deny");
            var h = new Handler(host);
            Assert.Equal(2, h.ForgetEntries(db, new[] { e }));
            // The first call already removed both decisions, so nothing is left to count.
            Assert.Equal(0, h.ForgetEntries(db, new[] { e }));
        }
    }
}
