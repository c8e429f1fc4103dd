/*
 * Checks the EZCloud sign-in dialog: each failure path must put its own Spanish message in the
 * status label, device lists must be cached per account, and JsUnescape must decode escape output.
 * Failures are produced by pointing the private static login address at a closed local port or at
 * a local HttpListener that answers with scripted bodies, then restoring the address.
 */
using System;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ValvoTix.Tests
{
    public class NewConnectionFormTests
    {
        /// <summary>
        /// Read and written by reflection; SignInAt swaps it and must restore it, since every later
        /// sign-in reads it.
        /// </summary>
        private static readonly FieldInfo LoginUrl = typeof(EzCloudClient).GetField("LoginUrl", BindingFlags.NonPublic | BindingFlags.Static);

        private static string SignIn(string dvrOptions, string user, string password)
        {
            // The dialog is shown modeless so the test can click its buttons directly and read the
            // status as soon as the click returns.
            using (NewConnectionForm dialog = new NewConnectionForm(dvrOptions))
            {
                dialog.Show();
                if (user != null)
                {
                    Ui.SignIn(dialog, user, password);
                }
                else
                {
                    // With no user, this clicks sign-in on the fields as they stand, which
                    // exercises the empty-input message.
                    Ui.Find<Button>(dialog, "signIn").PerformClick();
                }
                return Ui.Status(dialog);
            }
        }

        // Signs in with the login address pointed elsewhere, as if the setting named it.
        private static string SignInAt(string loginUrl)
        {
            string configured = (string)LoginUrl.GetValue(null);
            LoginUrl.SetValue(null, loginUrl);
            try
            {
                return SignIn("", "someone@example.com", "x");
            }
            finally
            {
                // Restored in finally so a failed assertion does not leave later tests signing in
                // at the wrong address.
                LoginUrl.SetValue(null, configured);
            }
        }

        [Fact]
        public void EachErrorKindIsShownInTheDialog()
        {
            // A user given only through the dialog options still yields the prompt for both fields
            // when nothing is typed.
            Assert.Equal("Introduce el usuario y la contraseña de EZCloud.", SignIn("user=solo%40example.com", null, null));
            Assert.Equal("Usuario o contraseña de EZCloud incorrectos.", SignIn("", "nobody@example.com", "wrong"));
            // Nothing listens on local port 1, so the request fails to connect and the dialog
            // reports a network problem.
            Assert.Equal("No se pudo conectar con EZCloud. Comprueba la conexión a Internet.", SignInAt("http://127.0.0.1:1/v2/s"));

            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:27950/");
                listener.Start();
                // One reply per request, served in order: a non-JSON body, a JSON error with
                // result 3, and a result-0 reply whose sa value holds a slash. Each SignInAt below
                // consumes exactly one, so a sign-in that made more requests would shift them.
                string[] replies = { "<html>busy</html>", "{\"result\":3,\"description\":\"busy\"}", "{\"result\":0,\"data\":{\"u\":\"x\",\"sa\":\"evil/host\"}}" };
                ThreadPool.QueueUserWorkItem(delegate
                {
                    foreach (string reply in replies)
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes(reply);
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
                Assert.Equal("EZCloud devolvió una respuesta no válida.", SignInAt("http://127.0.0.1:27950/v2/s"));
                Assert.Equal("EZCloud devolvió un error (3: busy).", SignInAt("http://127.0.0.1:27950/v2/s"));
                Assert.Equal("Respuesta de inicio de sesión de EZCloud no válida.", SignInAt("http://127.0.0.1:27950/v2/s"));
            }
        }

        [Fact]
        public void DevicesOfTheAccountAreKeptForTheSessionAndReadFromTheStandIn()
        {
            EzCloudDeviceCache.Save("cache@example.com", new System.Collections.Generic.List<EzCloudDevice>
            {
                new EzCloudDevice { Address = "cached", Name = "", Serial = "S1", Model = "M" }
            });
            // The cached list is found although the typed name has surrounding spaces and upper
            // case, so the cache key ignores both.
            Assert.StartsWith("1 dispositivos. Lista guardada a las", SignIn("", " CACHE@example.com ", "any"));

            Assert.StartsWith("2 dispositivos. Lista actualizada.", SignIn("", "demo@example.com", "demo1234"));
            // A fresh sign-in stores its list in the cache, where TryGet finds it under the
            // account name.
            EzCloudDevice first = EzCloudDeviceCache.TryGet("demo@example.com", out var devices, out _) ? devices[0] : null;
            Assert.Equal("10.1.1.20|Almacén|NVR0001|NVR302-16S|0|True|16",
                string.Join("|", first.Address, first.Name, first.Serial, first.Model, first.Type, first.Online, first.Channels));
            Assert.False(devices[1].Online);
        }

        [Fact]
        public void JsUnescapeReadsEscapeOutputAndKeepsMalformedSequences()
        {
            // %C1 is a two-digit escape decoded as that code point, and %u00F1 is a four-digit
            // one.
            Assert.Equal("Área 5/ñ", EzCloudCredentials.JsUnescape("%C1rea%205%2F%u00F1"));
            // A doubled %, a non-hex pair, a %u with too few digits and a trailing % are all
            // copied through unchanged.
            Assert.Equal("50%%zz%u12%", EzCloudCredentials.JsUnescape("50%%zz%u12%"));
        }
    }
}
