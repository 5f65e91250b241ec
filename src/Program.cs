/*
 * Alternates between the connect dialog and the viewer window until the user cancels the dialog or
 * the viewer asks not to return to it. One Settings object is loaded once, shared with both
 * windows, and saved after each dialog and after each viewer session. A failed connection shows
 * its message and loops back to the dialog.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace MacVnc {
    internal static class Program {
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main() {
            // Any failure of this call is ignored and startup carries on.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Exceptions on the UI thread are shown in a message box instead of ending the
            // process.
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) {
                MessageBox.Show(e.Exception.ToString(), "MacVNC error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            Settings settings = Settings.Load();
            while(true) {
                string host; int port; string pass;
                using(ConnectDialog cd = new ConnectDialog(settings)) {
                    if(cd.ShowDialog() != DialogResult.OK) return;
                    host = cd.HostName; port = cd.Port; pass = cd.Password;
                }
                settings.Save();

                // A fresh client is made for each attempt. On failure it is closed before the
                // dialog reappears.
                RfbClient client = new RfbClient();
                try {
                    Cursor.Current = Cursors.WaitCursor;
                    client.Connect(host, port, pass, 10000);
                } catch(Exception ex) {
                    client.Close();
                    Cursor.Current = Cursors.Default;
                    MessageBox.Show(ex.Message, "MacVNC - couldn't connect", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    continue;
                }
                Cursor.Current = Cursors.Default;

                ViewerForm vf = new ViewerForm(client, settings, new ConnectionInfo(host, port, pass));
                // This blocks until the viewer form closes. The viewer's ReturnToConnect flag then
                // decides whether the loop continues.
                Application.Run(vf);
                settings.Save();

                if(!vf.ReturnToConnect) return;
                // otherwise loop: show the connect dialog again
            }
        }
    }

    internal sealed class ConnectionInfo {
        public readonly string Host;
        public readonly int Port;
        public readonly string Password;
        public ConnectionInfo(string host, int port, string password) {
            Host = host; Port = port; Password = password;
        }
    }
}
