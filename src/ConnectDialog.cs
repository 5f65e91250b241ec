/*
 * Shows a fixed-size modal form that asks for a host and a password, and lets the caller read the
 * parsed host, port and password once it closes with OK. The controls sit in a two-column table,
 * with grey hint labels in column 1 on the rows below each field. Clicking Connect runs
 * TryParseHost. Only when parsing succeeds does it set HostName and Port, copy the trimmed text
 * into the shared Settings object, and set DialogResult to OK, which closes the dialog. If parsing
 * fails, a message is shown and the dialog stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MacVnc {
    internal sealed class ConnectDialog : Form {
        readonly Settings settings;
        readonly TextBox hostBox, passBox;

        public ConnectDialog(Settings s) {
            settings = s;
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "MacVNC - Connect";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(10);
            Font = SystemFonts.MessageBoxFont;

            TableLayoutPanel table = new TableLayoutPanel();
            table.ColumnCount = 2; table.AutoSize = true; table.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            table.Location = new Point(10, 10);
            // The box is prefilled from the last saved host, and the Shown handler below uses this
            // to move focus straight to the password box.
            hostBox = new TextBox { Width = 300, Text = s.LastHost };
            passBox = new TextBox { Width = 300, UseSystemPasswordChar = true };
            table.Controls.Add(MakeLabel("Mac address:"), 0, 0);
            table.Controls.Add(hostBox, 1, 0);
            table.Controls.Add(MakeHint("IP address or name, e.g. 192.168.1.20 or my-mac.local\r\n(different port: my-mac.local::5901)"), 1, 1);
            table.Controls.Add(MakeLabel("VNC password:"), 0, 2);
            table.Controls.Add(passBox, 1, 2);
            table.Controls.Add(MakeHint("Set on the Mac: System Settings > General > Sharing >\r\nScreen Sharing (i) > Computer Settings > turn on\r\n\"VNC viewers may control screen with password\".\r\nOnly the first 8 characters are used."), 1, 3);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.AutoSize = true; buttons.Anchor = AnchorStyles.Right;
            buttons.Margin = new Padding(0, 8, 0, 0);
            // Cancel closes the dialog through its DialogResult. Connect has none, so it closes
            // only when its Click handler sets DialogResult after a successful parse.
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            Button connect = new Button { Text = "Connect", AutoSize = true };
            // The panel flows right to left, so Cancel, added first, ends up rightmost.
            buttons.Controls.Add(cancel); buttons.Controls.Add(connect);
            table.Controls.Add(buttons, 1, 4);

            Controls.Add(table);
            AcceptButton = connect; CancelButton = cancel;

            connect.Click += delegate {
                string h; int p;
                if(!TryParseHost(hostBox.Text, out h, out p)) {
                    MessageBox.Show(this, "Please enter the Mac's IP address or name.", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                HostName = h; Port = p;
                // The raw trimmed text is stored, not the parsed host, so a port suffix such as
                // "::5901" is kept for next time. Writing it to disk is left to the caller.
                settings.LastHost = hostBox.Text.Trim();
                DialogResult = DialogResult.OK;
            };
            Shown += delegate { if(hostBox.Text.Length > 0) passBox.Focus(); };
        }

        public string HostName { get; private set; }
        public int Port { get; private set; }
        public string Password { get { return passBox.Text; } }

        static Label MakeLabel(string t) {
            return new Label { Text = t, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 7, 3, 3) };
        }
        static Label MakeHint(string t) {
            return new Label { Text = t, AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(3, 0, 3, 8) };
        }

        public static bool TryParseHost(string input, out string host, out int port) {
            host = null; port = 5900;
            input = (input ?? string.Empty).Trim();
            if(input.Length == 0) return false;
            int dd = input.IndexOf("::", StringComparison.Ordinal);
            if(dd >= 0) {
                host = input.Substring(0, dd);
                if(!int.TryParse(input.Substring(dd + 2), out port)) return false;
            } else {
                int colon = input.IndexOf(':');
                // A single colon is the only case treated as a port separator. Text with several
                // colons keeps its colons inside the host.
                if(colon >= 0 && input.LastIndexOf(':') == colon) {
                    host = input.Substring(0, colon);
                    int p;
                    if(!int.TryParse(input.Substring(colon + 1), out p)) return false;
                    port = (p < 100) ? (5900 + p) : p;          // ":1" means 5901
                } else {
                    host = input;
                }
            }
            // This one range check covers both branches. For example, "h::70000" parses but fails
            // here.
            return host.Length > 0 && port > 0 && port < 65536;
        }
    }
}
