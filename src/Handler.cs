/*
 * Answers passkey requests and maintains passkey strings (keys starting with KPEX_PASSKEY_) on
 * entries in all open databases. Request runs Answer on the main window's thread. Answer asks once
 * per entry and site whether to allow it, stores the choice in the entry's custom data, and
 * returns the allowed entries' passkey strings as JSON. ForgetEntries removes those stored
 * choices. MergePasskeys moves passkey strings from password-less passkey entries into a matching
 * login entry. Every change goes through Changed, which marks the database modified and refreshes
 * the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using KeePass.Plugins;
using KeePassLib;

namespace RenleTo {
    public sealed class Handler {
        private const string Passkey = "KPEX_PASSKEY_", RelyingParty = Passkey + "RELYING_PARTY", SitePrefix = "RenleTo.Site.";
        private readonly IPluginHost host;

        public Handler(IPluginHost host) { this.host = host; }

        public List<PwDatabase> OpenDbs() { return host.MainWindow.DocumentManager.GetOpenDatabases(); }

        public string Request(string site) {
            try {
                // Request is called from the listener thread, but Answer shows message boxes and
                // changes databases, so it has to run on the UI thread.
                return (string)host.MainWindow.Invoke(new Func<string>(() => Answer(site)));
            } catch (TargetInvocationException e) { // as Mono wraps it
                throw e.InnerException;
            }
        }

        private string Answer(string site) {
            if (string.IsNullOrEmpty(site)) throw new ProtoError(400, "no site");
            var found = OpenDbs().SelectMany(db => db.RootGroup.GetEntries(true)
                .Where(e => e.Strings.ReadSafe(RelyingParty) == site).Select(e => new { db, e })).ToList();
            if (found.Count == 0) throw new ProtoError(404, "no passkey");
            var allowed = new List<object>();
            foreach (var f in found) {
                // A null value means the user was never asked about this site for this entry. A
                // stored value other than "allow" counts as a denial.
                string d = f.e.CustomData.Get(SitePrefix + site);
                if (d == null) {
                    d = Ask(string.Format(Dialogs.T("Allow {0} for \"{1}\"?", "{0} für \"{1}\" erlauben?"),
                        site, f.e.Strings.ReadSafe(PwDefs.TitleField))) ? "allow" : "deny";
                    f.e.CustomData.Set(SitePrefix + site, d);
                    Changed(f.db);
                }
                // Each allowed entry adds a dictionary holding only its passkey-prefixed strings.
                // One allowed entry therefore serializes to a one-element JSON array of key/value
                // pairs.
                if (d == "allow") allowed.Add(f.e.Strings.Where(s => s.Key.StartsWith(Passkey)).ToDictionary(s => s.Key, s => s.Value.ReadString()));
            }
            // Reached only when matching entries exist but none is allowed, which gives 403 rather
            // than 404.
            if (allowed.Count == 0) throw new ProtoError(403, "denied");
            return new JavaScriptSerializer().Serialize(allowed);
        }

        public void MergePasskeys(List<PwDatabase> dbs) {
            int n = 0;
            foreach (var db in dbs)
                foreach (var pk in db.RootGroup.GetEntries(true).Where(e => e.Strings.Exists(RelyingParty) && e.Strings.ReadSafe(PwDefs.PasswordField) == "").ToList()) {
                    string rp = pk.Strings.ReadSafe(RelyingParty);
                    var login = db.RootGroup.GetEntries(true).FirstOrDefault(e => !e.Strings.Exists(RelyingParty)
                        && e.Strings.ReadSafe(PwDefs.UserNameField) == pk.Strings.ReadSafe(Passkey + "USERNAME")
                        && Uri.TryCreate(e.Strings.ReadSafe(PwDefs.UrlField), UriKind.Absolute, out var u)
                        && ("." + u.Host).EndsWith("." + rp));
                    if (login == null) continue;
                    // Passkey strings overwrite any strings with the same keys on the login.
                    foreach (var s in pk.Strings.Where(s => s.Key.StartsWith(Passkey))) login.Strings.Set(s.Key, s.Value);
                    login.Touch(true);
                    pk.ParentGroup.Entries.Remove(pk);
                    // Recording the deletion makes synchronization remove the entry elsewhere
                    // instead of restoring it.
                    db.DeletedObjects.Add(new PwDeletedObject(pk.Uuid, DateTime.UtcNow));
                    Changed(db);
                    n++;
                }
            Dialogs.Info(host.MainWindow, "RenleTo", string.Format(Dialogs.T("{0} passkeys merged.", "{0} Passkeys zusammengeführt."), n));
        }

        public void RemovePasskeysInteractive(PwDatabase db, PwEntry[] es) {
            if (!Ask(Dialogs.T("Remove the selected entries' passkeys?", "Passkeys der gewählten Einträge entfernen?"))) return;
            foreach (var e in es) {
                foreach (var k in e.Strings.GetKeys().Where(k => k.StartsWith(Passkey))) e.Strings.Remove(k);
                e.Touch(true);
            }
            Changed(db);
        }

        public int ForgetEntries(PwDatabase db, PwEntry[] es) {
            // The keys are copied into a list before removal, so CustomData is not changed while
            // it is being enumerated. Count tallies the keys that Remove reports as removed; for
            // example, two stored decisions give 2, and a second call gives 0.
            int n = es.Sum(e => e.CustomData.Select(kv => kv.Key).Where(k => k.StartsWith(SitePrefix)).ToList().Count(e.CustomData.Remove));
            // The database is marked modified only when something was actually removed.
            if (n > 0) Changed(db);
            return n;
        }

        private bool Ask(string text) {
            return MessageBox.Show(host.MainWindow, text, "RenleTo", MessageBoxButtons.YesNo) == DialogResult.Yes;
        }

        private void Changed(PwDatabase db) {
            db.Modified = true;
            host.MainWindow.UpdateUI(false, null, false, null, true, null, false);
        }
    }
}
