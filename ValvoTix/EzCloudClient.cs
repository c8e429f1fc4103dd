/*
 * Signs in to the cloud service with the account name and a lowercase hex MD5 of the password,
 * then lists the recorders registered to the account. ListDevices drives the flow: Login posts to
 * the regional address of the EzCloudLoginUrl setting and gets back an internal user and an assigned server host, and these
 * two build a Basic Authorization header for a GET to that server. Each reply goes through Send,
 * which turns network failures and unparseable bodies into EzCloudException, and then EnsureOk,
 * which maps the result code. Device entries are read field by field with lenient readers that
 * fall back to defaults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ValvoTix
{
    /// <summary>
    /// Cliente mínimo del servicio cloud EZCloud: inicia sesión y lista los dispositivos
    /// de la cuenta. Ningún dato (MD5 de la contraseña, credenciales) se escribe en la salida de depuración.
    /// </summary>
    internal sealed class EzCloudClient
    {
        // Dirección del servicio regional, del ajuste EzCloudLoginUrl; no depende del usuario.
        private static readonly string LoginUrl = System.Configuration.ConfigurationManager.AppSettings["EzCloudLoginUrl"]
            ?? "https://global.ezcloud.uniview.com/v2/s";
        /// <summary>
        /// Used for both the overall request timeout and each stream read or write, so one slow
        /// step waits at most 15 seconds.
        /// </summary>
        private const int TimeoutMs = 15000;

        // Códigos de respuesta de la nube que se tratan como credenciales incorrectas.
        private const int ResultUserPwdNotMatch = 16;
        private const int ResultFormatIllegal = 25;

        private readonly string _user;
        /// <summary>
        /// Only its MD5 is ever sent; the raw text is read solely by Md5Hex.
        /// </summary>
        private readonly string _password;

        internal EzCloudClient(string user, string password)
        {
            _user = user;
            _password = password;
        }

        /// <summary>Inicia sesión y devuelve todos los dispositivos NVR de la cuenta.</summary>
        internal List<EzCloudDevice> ListDevices()
        {
            // Runs before the first request so the protocol setting is in place when the
            // connection is opened.
            EnableTls12();
            // The same hash serves as the login "p" field and as the password half of the Basic
            // credentials.
            string md5 = Md5Hex(_password);

            string internalUser;
            string server;
            Login(md5, out internalUser, out server);

            // Pairs the internal user returned by login, not the typed account name, with the hash
            // as "user:md5" in UTF-8, then Base64.
            string basicAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes(internalUser + ":" + md5));
            // Login has already checked the server name against HostRegex, so it can only
            // contribute a host name to this URL.
            Dictionary<string, object> response = Send("GET", "https://" + server + "/v4/m", null, basicAuth);
            EnsureOk(response);

            List<EzCloudDevice> devices = new List<EzCloudDevice>();
            // JavaScriptSerializer returns JSON arrays as object[]; a missing or non-array "data"
            // yields an empty list instead of an error.
            IEnumerable data = response.ContainsKey("data") ? response["data"] as IEnumerable : null;
            if (data == null)
            {
                return devices;
            }
            foreach (object item in data)
            {
                // Elements that are not JSON objects are skipped.
                Dictionary<string, object> raw = item as Dictionary<string, object>;
                if (raw != null)
                {
                    devices.Add(ToDevice(raw));
                }
            }
            return devices;
        }

        /// <summary>
        /// Envía una petición POST con JSON a la URL regional del ajuste EzCloudLoginUrl y, si el resultado es 0,
        /// lee `u` (usuario interno) y `sa` (servidor asignado).
        /// </summary>
        private void Login(string md5, out string internalUser, out string server)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> request = new Dictionary<string, object>();
            // Every field is sent as a string, including the "false" flag.
            request["cf"] = "false";
            request["u"] = _user;
            request["p"] = md5;
            request["t"] = "Register";

            Dictionary<string, object> response = Send("POST", LoginUrl, serializer.Serialize(request), null);
            EnsureOk(response);

            Dictionary<string, object> data = response.ContainsKey("data")
                ? response["data"] as Dictionary<string, object> : null;
            internalUser = data != null ? GetString(data, "u") : null;
            server = data != null ? GetString(data, "sa") : null;

            // Any missing value, or a server name containing characters outside HostRegex, aborts
            // before a URL is built from it.
            if (string.IsNullOrEmpty(internalUser) || string.IsNullOrEmpty(server) || !HostRegex.IsMatch(server))
            {
                throw new EzCloudException(EzCloudErrorKind.InvalidResponse,
                    "Respuesta de inicio de sesión de EZCloud no válida.");
            }
        }

        private static Dictionary<string, object> Send(string method, string url, string body, string basicAuth)
        {
            string responseText;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                request.Timeout = TimeoutMs;
                request.ReadWriteTimeout = TimeoutMs;
                request.Accept = "*/*";
                // Each call opens its own connection rather than reusing one.
                request.KeepAlive = false;
                if (basicAuth != null)
                {
                    // Set directly so the credentials go out with the first request instead of
                    // after a 401 challenge.
                    request.Headers[HttpRequestHeader.Authorization] = "Basic " + basicAuth;
                }
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    request.ContentType = "application/x-www-form-urlencoded";
                    // Uses the UTF-8 byte count, so names with non-ASCII characters are measured
                    // correctly.
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    responseText = reader.ReadToEnd();
                }
            }
            catch (WebException)
            {
                // GetResponse also throws WebException for non-success HTTP statuses, so server
                // errors land here as network errors and their bodies are not read.
                throw new EzCloudException(EzCloudErrorKind.Network, "No se pudo conectar con EZCloud. Comprueba la conexión a Internet.");
            }

            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Raises the serializer's length limit so long device lists still parse.
                serializer.MaxJsonLength = 16777216;
                // A top-level JSON array or scalar makes the cast return null and falls through to
                // the error below.
                Dictionary<string, object> result = serializer.DeserializeObject(responseText) as Dictionary<string, object>;
                if (result != null)
                {
                    return result;
                }
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            // Reached both when parsing throws and when the JSON is not an object.
            throw new EzCloudException(EzCloudErrorKind.InvalidResponse, "EZCloud devolvió una respuesta no válida.");
        }

        /// <summary>
        /// Comprueba el código de resultado: 0 es correcto, los códigos 16 y 25 se consideran
        /// credenciales incorrectas y cualquier otro es un error genérico.
        /// </summary>
        private static void EnsureOk(Dictionary<string, object> response)
        {
            // A missing or non-numeric "result" becomes -1, so it is reported as a failure, never
            // as success.
            int result = GetInt(response, "result", -1);
            if (result == 0)
            {
                return;
            }
            if (result == ResultUserPwdNotMatch || result == ResultFormatIllegal)
            {
                throw new EzCloudException(EzCloudErrorKind.BadCredentials,
                    "Usuario o contraseña de EZCloud incorrectos.");
            }
            // For example, result 3 with description "busy" yields the message ending "(3: busy)";
            // without a description it ends "(3)".
            string detail = GetString(response, "description");
            throw new EzCloudException(EzCloudErrorKind.InvalidResponse,
                "EZCloud devolvió un error (" + result.ToString(CultureInfo.InvariantCulture) +
                (string.IsNullOrEmpty(detail) ? "" : ": " + detail) + ").");
        }

        private static EzCloudDevice ToDevice(Dictionary<string, object> raw)
        {
            // Missing text fields become empty strings, a missing type becomes -1 and missing
            // channels 0, so every device is complete.
            return new EzCloudDevice
            {
                Address = GetString(raw, "n") ?? "",
                Name = GetString(raw, "n2") ?? "",
                Serial = GetString(raw, "sn") ?? "",
                Model = GetString(raw, "t") ?? "",
                Type = GetInt(raw, "dvt", -1),
                Online = GetBool(raw, "os"),
                Channels = GetInt(raw, "supportVideoChannelNums", 0)
            };
        }

        private static string GetString(Dictionary<string, object> raw, string key)
        {
            object value;
            if (!raw.TryGetValue(key, out value) || value == null)
            {
                return null;
            }
            // Invariant culture keeps numbers like 1.5 as "1.5"; a JSON true becomes "True".
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static int GetInt(Dictionary<string, object> raw, string key, int fallback)
        {
            string text = GetString(raw, key);
            double d;
            // Parsing as double accepts "4", "4.0" and "4.7"; the cast truncates toward zero, so
            // "4.7" gives 4 and "-1.5" gives -1.
            return text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                ? (int)d
                : fallback;
        }

        private static bool GetBool(Dictionary<string, object> raw, string key)
        {
            string text = GetString(raw, key);
            // Matches JSON true (converted to "True") and the number 1; anything else, including a
            // missing key, is false.
            return text != null && (text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1");
        }

        /// <summary>MD5 hexadecimal (en minúsculas) de la contraseña introducida por el usuario.</summary>
        private static string Md5Hex(string value)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(value));
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    // "x2" pads each byte to two lowercase hex digits, so the 16-byte hash gives
                    // 32 characters.
                    builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                }
                return builder.ToString();
            }
        }

        /// <summary>Activa TLS 1.2 en .NET Framework 4.x, donde no está activo por defecto.</summary>
        private static void EnableTls12()
        {
            try
            {
                // The OR keeps whichever protocols were already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
                // No aplica: se usa la pila por defecto.
            }
        }

        /// <summary>
        /// Allows only letters, digits, dots and hyphens, so no port, path, credentials or scheme
        /// can be carried.
        /// </summary>
        private static readonly Regex HostRegex = new Regex("^[A-Za-z0-9.-]+$",
            RegexOptions.CultureInvariant);
    }
}
