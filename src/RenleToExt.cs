/*
 * Registers a signature key for this plugin's update file, starts a Transport and adds RenleTo
 * items to the KeePass main and entry menus. Transport gets a factory that builds a Handler bound
 * to the KeePass host, and each menu click also builds its own Handler. Main-menu merging works on
 * whatever Handler.OpenDbs returns, while the entry-menu actions touch only the selected entries
 * of the active database. Initialize stores the host that the menu handlers use, and Terminate
 * stops the Transport it started.
 */
using System.Windows.Forms;
using KeePass.Plugins;
using KeePass.Util;
using KeePassLib;

namespace RenleTo {
    /// <summary>
    /// RenleTo: KeePass plugin that starts the transport for the companion app
    /// and adds menu items for managing passkeys in the open databases.
    /// </summary>
    public sealed class RenleToExt : Plugin
    {
        /// <summary>
        /// Stays null when Initialize returns early on a null host, which is why Terminate checks
        /// it.
        /// </summary>
        private Transport transport;
        private IPluginHost host;

        // KeePass automatic updates, RSA-signed RSA key also hardcoded (never trust automatically loaded keys)
        private const string UpdateFile = "https://updates.example/connect/version.txt";
        /// <summary>
        /// Handed to UpdateCheckEx.SetFileSigKey together with UpdateFile, so the key is tied to
        /// that exact file URL.
        /// </summary>
        private const string UpdateKey =
            "<RSAKeyValue><Modulus>krB9Pbuy02akJX4IMRFs4K7cVx0NK4InCiW6nE6Ptbb8VOJ0Yef810jt8gPm2W4tYMC4J9pUyCBje" +
            "5z9gw9RqKbuau9FaNhXo8NxfJQdhoiPElJwb7dBRJAP6cIEbUoY0Vvo7SKSLkpSPmIdP+xZvcadzxzYIKapHGO2ai4wm2/0tRa08" +
            "8QRY2W41LBHVkU97mgRU0txoFF9KXjB9IZzObVTN9HSp8jsN4YDc7brm+Zz1X9+8/nwwedmcYAPgNfOt5AlC7Tll7BPpwsEzqchw" +
            "b1NxvlH7gpCNuN+wzwAe/79i9fl4nXUg2MV2ZFovj/W03pjdbwi2Jw0+Vtbs1nAlxZoAzIGO12lVh8BOrfGwKMEGrZGRR0uJoVjd" +
            "K6dD0cvOqeoHFi0IINfMzw+ezTLcCZWWCz/LaVrhZL6nLsBw0ZEDO2ujk9zSJ58T7QLpfVYiUxjHvJfWGPguyYSvOobJPv8NtUY3" +
            "3k576+xG6GFtN08RLgUXMRhKJ030a+9q2lT7fUOy879CCJ8XmoQ00OWuqI9xHHWxjoR+1dwQLRfz4QOYFcGa8UC0UoIkqVHfJUKo" +
            "laH1UxpLp5vvH7idoqkYxaR5fZzI/9/nNsd+XZYq+74KN9qLHAOBuDQzFZ1XZFRHdpLbiDCHYuogr+7cTVKr2Hdekx9FdeQCBleb" +
            "5FoBLM=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Returns the same constant that the signing key was registered for, so the update check
        /// and the key refer to one file.
        /// </summary>
        public override string UpdateUrl { get { return UpdateFile; } }

        public override bool Initialize(IPluginHost host) {
            // Returning false here leaves host and transport unset, and the plugin does not start.
            if (host == null) return false;
            this.host = host;
            UpdateCheckEx.SetFileSigKey(UpdateFile, UpdateKey);
            // Passes a factory rather than one Handler, so each call produces a new Handler that
            // captures this host.
            transport = new Transport(() => new Handler(host));
            transport.Start();
            return true;
        }

        public override ToolStripMenuItem GetMenuItem(PluginMenuType t) {
            if (t == PluginMenuType.Main) {
                var root = new ToolStripMenuItem("RenleTo");
                var merge = new ToolStripMenuItem(Dialogs.T("Merge passkeys into login entries …", "Passkeys in Login-Einträge zusammenführen …"));
                merge.Click += delegate {
                    var h = new Handler(host);
                    // The Handler built here lives only for this click, and the merge covers the
                    // databases that OpenDbs reports.
                    h.MergePasskeys(h.OpenDbs());
                };
                root.DropDownItems.Add(merge);
                return root;
            }
            if (t == PluginMenuType.Entry) {
                var root = new ToolStripMenuItem("RenleTo");
                // Remove passkeys from the selected entries at the user's request
                var rem = new ToolStripMenuItem(Dialogs.T("Remove passkey …", "Passkey entfernen …"));
                rem.Click += delegate {
                    var db = host.Database;
                    var es = host.MainWindow.GetSelectedEntries();
                    // Does nothing when no database is open or no entry is selected.
                    if (db != null && db.IsOpen && es != null && es.Length > 0)
                        new Handler(host).RemovePasskeysInteractive(db, es);
                };
                // Forget remembered site decisions only, so the next connection asks again
                var forget = new ToolStripMenuItem(Dialogs.T("Forget site decisions (ask again)", "Gespeicherte Freigaben vergessen (wieder fragen)"));
                forget.Click += delegate {
                    var db = host.Database;
                    var es = host.MainWindow.GetSelectedEntries();
                    if (db == null || !db.IsOpen || es == null || es.Length == 0) return;
                    // n is the count returned by ForgetEntries, inserted into the message as {0}.
                    int n = new Handler(host).ForgetEntries(db, es);
                    Dialogs.Info(host.MainWindow, "RenleTo", string.Format(
                        Dialogs.T("{0} remembered decisions removed. KeePass asks again next time.",
                                  "{0} gespeicherte Freigaben entfernt. KeePass fragt beim nächsten Mal wieder."), n));
                };
                root.DropDownItems.Add(rem);
                root.DropDownItems.Add(forget);
                return root;
            }
            // Other menu types get no RenleTo item.
            return null;
        }

        public override void Terminate() {
            // Stops the transport started in Initialize.
            if (transport != null) transport.Stop();
        }
    }
}
