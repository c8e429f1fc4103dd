/*
 * Asks for the EZCloud account, signs in and lists the account's recorders. The list of the last
 * account is reused from EzCloudDeviceCache while it is fresh. Picking a device closes the dialog
 * with OK and leaves it in SelectedDevice. The account fields start from the "user" and
 * "password" values of the player's DVR options, which the page writes with escape().
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ValvoTix
{
    internal sealed class NewConnectionForm : Form
    {
        private readonly TextBox _user;
        private readonly TextBox _password;
        private readonly FlatButton _signIn;
        private readonly ListBox _devices;
        private readonly FlatButton _connect;
        private readonly Label _status;

        /// <summary>
        /// Null until Connect finds a selected device. Connect also writes null when nothing is
        /// selected, so callers should read this only after the dialog returns OK.
        /// </summary>
        internal EzCloudDevice SelectedDevice { get; private set; }

        /// <summary>
        /// Builds every control in code at fixed pixel positions inside the 440 by 460 client area.
        /// dvrOptions may be null, which OptionValue reads as empty, so both boxes start blank.
        /// </summary>
        internal NewConnectionForm(string dvrOptions)
        {
            Text = "Nueva conexión";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(440, 460);
            BackColor = DarkTheme.Background;
            ForeColor = DarkTheme.Text;
            Font = DarkTheme.Body;

            Controls.Add(new Label { Text = "Cuenta EZCloud", Font = DarkTheme.Title, Location = new Point(20, 16), AutoSize = true });
            Controls.Add(new Label { Text = "Usuario", ForeColor = DarkTheme.TextSecondary, Location = new Point(20, 56), AutoSize = true });
            _user = NewTextBox("user", 76);
            Controls.Add(new Label { Text = "Contraseña", ForeColor = DarkTheme.TextSecondary, Location = new Point(20, 108), AutoSize = true });
            _password = NewTextBox("password", 128);
            _password.UseSystemPasswordChar = true;
            _user.Text = OptionValue(dvrOptions, "user");
            _password.Text = OptionValue(dvrOptions, "password");

            _signIn = new FlatButton { Name = "signIn", Text = "Iniciar sesión", Primary = true, Location = new Point(310, 164) };
            _signIn.Click += delegate { SignIn(); };
            Controls.Add(_signIn);
            // With this as AcceptButton, Enter in either text box signs in. Connecting is done
            // only with the Conectar button or a double click on the list.
            AcceptButton = _signIn;

            _status = new Label { Name = "status", ForeColor = DarkTheme.TextSecondary, Location = new Point(20, 206), Size = new Size(400, 36) };
            Controls.Add(_status);

            // Rows are drawn by OnDrawDevice. The 36-pixel ItemHeight holds its two text lines, 2
            // and 19 pixels from the row top, and the status dot centred near 18.
            _devices = new ListBox
            {
                Name = "devices",
                Location = new Point(20, 246),
                Size = new Size(400, 150),
                BackColor = DarkTheme.Surface,
                ForeColor = DarkTheme.Text,
                BorderStyle = BorderStyle.FixedSingle,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 36
            };
            _devices.DrawItem += OnDrawDevice;
            // This handler reads _connect, which is only created below. That works because the
            // list has no items yet, so the event cannot fire before the constructor ends.
            _devices.SelectedIndexChanged += delegate { _connect.Enabled = _devices.SelectedItem != null; };
            _devices.DoubleClick += delegate { Connect(); };
            Controls.Add(_devices);

            _connect = new FlatButton { Name = "connect", Text = "Conectar", Enabled = false, Location = new Point(310, 410) };
            _connect.Click += delegate { Connect(); };
            Controls.Add(_connect);
        }

        private TextBox NewTextBox(string name, int top)
        {
            TextBox box = new TextBox
            {
                Name = name,
                Location = new Point(20, top),
                Width = 400,
                BackColor = DarkTheme.Surface,
                ForeColor = DarkTheme.Text,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Reads a string such as user=ana&amp;password=a%20b. It splits on '&amp;', takes the
        /// first part whose key before '=' matches without regard to case, and passes its value
        /// through JsUnescape, so the password here becomes "a b". Parts with no '=' or an empty
        /// key are skipped, and no match gives "".
        /// </summary>
        private static string OptionValue(string options, string key)
        {
            foreach (string part in (options ?? "").Split('&'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return EzCloudCredentials.JsUnescape(part.Substring(eq + 1));
                }
            }
            return "";
        }

        private void SignIn()
        {
            string user = _user.Text.Trim();
            // The list is emptied and Conectar disabled first, so a failed attempt leaves no
            // devices from an earlier sign-in on screen.
            _devices.Items.Clear();
            _connect.Enabled = false;
            try
            {
                if (user.Length == 0 || _password.Text.Length == 0)
                {
                    throw new EzCloudException(EzCloudErrorKind.NoCredentials, "Introduce el usuario y la contraseña de EZCloud.");
                }

                List<EzCloudDevice> devices;
                DateTime savedUtc;
                string source;
                // While the cache holds a fresh list for this user name, that list is shown
                // without any request to the server, and the status tells when it was saved.
                if (EzCloudDeviceCache.TryGet(user, out devices, out savedUtc))
                {
                    source = "Lista guardada a las " + savedUtc.ToLocalTime().ToString("HH:mm") + ".";
                }
                else
                {
                    // ListDevices runs synchronously on the UI thread, so the wait cursor is the
                    // only feedback. The finally block restores the cursor even when the request
                    // throws.
                    UseWaitCursor = true;
                    try
                    {
                        devices = new EzCloudClient(user, _password.Text).ListDevices();
                    }
                    finally
                    {
                        UseWaitCursor = false;
                    }
                    // The cache is written only after ListDevices returns, so a failed request
                    // leaves the saved list as it was.
                    EzCloudDeviceCache.Save(user, devices);
                    source = "Lista actualizada.";
                }

                foreach (EzCloudDevice device in devices)
                {
                    _devices.Items.Add(device);
                }
                // For example, three devices from a list saved at 09:30 local time give "3
                // dispositivos. Lista guardada a las 09:30.". An empty list shows only that the
                // account has none.
                ShowStatus(devices.Count == 0 ? "La cuenta no tiene dispositivos." : devices.Count + " dispositivos. " + source, false);
            }
            catch (EzCloudException ex)
            {
                ShowStatus(ex.Message, true);
                // Only EzCloudException is caught. BadCredentials, or NoCredentials with a user
                // name typed, focuses the password box. NoCredentials with an empty user name
                // focuses the user box. Network and InvalidResponse leave focus where it is.
                TextBox focus = ex.Kind == EzCloudErrorKind.BadCredentials || (ex.Kind == EzCloudErrorKind.NoCredentials && user.Length > 0)
                    ? _password : (ex.Kind == EzCloudErrorKind.NoCredentials ? _user : null);
                if (focus != null)
                {
                    focus.Focus();
                    focus.SelectAll();
                }
            }
        }

        private void ShowStatus(string text, bool error)
        {
            _status.Text = text;
            _status.ForeColor = error ? DarkTheme.Offline : DarkTheme.TextSecondary;
        }

        /// <summary>
        /// Shared by the Conectar button and a double click on the list. With no selected item,
        /// such as after a double click on empty space, the dialog stays open. Setting DialogResult
        /// on a modal dialog closes it.
        /// </summary>
        private void Connect()
        {
            SelectedDevice = _devices.SelectedItem as EzCloudDevice;
            if (SelectedDevice != null)
            {
                DialogResult = DialogResult.OK;
            }
        }

        private void OnDrawDevice(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0)
            {
                return;
            }
            EzCloudDevice device = (EzCloudDevice)_devices.Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush back = new SolidBrush(selected ? DarkTheme.RowSelected : DarkTheme.Surface))
            using (SolidBrush dot = new SolidBrush(device.Online ? DarkTheme.Online : DarkTheme.Offline))
            {
                e.Graphics.FillRectangle(back, e.Bounds);
                e.Graphics.FillEllipse(dot, e.Bounds.X + 8, e.Bounds.Y + 14, 8, 8);
            }
            // A device with an empty name is shown by its serial. The second line joins address,
            // model and channel count with middle dots.
            string name = device.Name.Length > 0 ? device.Name : device.Serial;
            TextRenderer.DrawText(e.Graphics, name, DarkTheme.Body, new Point(e.Bounds.X + 24, e.Bounds.Y + 2), DarkTheme.Text);
            TextRenderer.DrawText(e.Graphics, device.Address + "  ·  " + device.Model + "  ·  " + device.Channels + " canales",
                DarkTheme.BodySmall, new Point(e.Bounds.X + 24, e.Bounds.Y + 19), DarkTheme.TextSecondary);
        }
    }
}
