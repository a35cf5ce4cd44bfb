/*
 * Sends JSON requests to the licensing service and turns its replies into either a string map or a
 * typed exception. Post serializes the body and sends it over HTTPS to a versioned action path. It
 * reads at most 4096 bytes of reply and accepts it only on status 200 with no error key. Known
 * error codes become LicenseFailure with a localized message, and every other failure, including
 * transport and parse errors, is wrapped in one generic InvalidOperationException. Get then pulls
 * required fields from a successful map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Z32Codex {
    // The public RSA key of the hosted activation service.
    static class PublicRoot {
        internal const string Blob = "BgIAAAAkAABSU0ExAAgAAAEAAQDx0w163LD1ZEOXIyBxbowwofJyp4k6NisV9Vvob5V8M7hIrrJVLmHsS4lhL8+PLB/ZfcBOQxjToF1iG5FrWBdWa/Cl9tlztoNbeke6ZUP+PANgwTKicN8DLzDw7qoUkradStnhA/QYhhcQ2THwFAY+q4bX934Sl9ygd6obVqlQaEyDh+FMh0y+SQIV6iSXLSGHDoD0QKhrbt4oSC/5QnxxtjE7TopABv/yoMknPK10bOGFpEfu39Wfh27ioXorac7EdXCKqzvSBorL2C3JRqiWJRzrA9HofXteuaYi5iRmjKK0ZB69gGZzq+Z0ouedHdeoC+V8urT7gyeLMz1x712m";
        internal const string Endpoint = "https://diagmost.evtario.example";
        internal static readonly bool TestMode;
    }
    sealed class LicenseFailure : InvalidOperationException {
        /// <summary>
        /// Error code from the service: revoked, expired, bound, invalid or busy.
        /// </summary>
        internal readonly string Reason;
        internal LicenseFailure(string reason, string text) : base(text) { Reason = reason; }
    }
    static class LicenseApi {
        /// <summary>
        /// A missing or null field is reported as an incomplete response rather than passed on.
        /// </summary>
        internal static string Get(Dictionary<string, string> data, string k) { string v; if (!data.TryGetValue(k, out v) || v == null) throw new InvalidDataException(Lang.T("Неполный ответ службы лицензий.", "Incomplete response from the licensing service.")); return v; }
        internal static Dictionary<string, string> Post(string action, object body) {
            Uri uri = new Uri(PublicRoot.Endpoint + "/v1/" + action);
            // Plain HTTP is refused unless TestMode is set and the target is 127.0.0.1.
            if (uri.Scheme != "https" && !(PublicRoot.TestMode && uri.Scheme == "http" && uri.Host == "127.0.0.1")) throw new InvalidOperationException(Lang.T("Требуется защищённое подключение к службе лицензий.", "A secure connection to the licensing service is required."));
            // These limits apply both to serializing the body and to parsing the reply. Larger or
            // deeper JSON throws and ends in the generic error.
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 4 };
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // Redirects are not followed, so the reply always comes from the requested URI.
            // Getting the response, and each stream read or write, is capped at 10 seconds.
            request.Method = "POST"; request.AllowAutoRedirect = false; request.ContentType = "application/json"; request.ContentLength = bytes.Length; request.Timeout = 10000; request.ReadWriteTimeout = 10000; request.ServicePoint.Expect100Continue = false;
            // Loopback is TestMode only and never passes through a system proxy.
            if (uri.IsLoopback) request.Proxy = null;
            try {
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                // Error statuses arrive as a WebException. Its response is still read so the
                // service's error code can be mapped below. With no response at all, the exception
                // goes to the generic wrapper.
                HttpWebResponse response; try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException ex) { response = ex.Response as HttpWebResponse; if (response == null) throw; }
                using (response) using (Stream stream = response.GetResponseStream()) {
                    // The buffer is one byte larger than the limit. Filling all 4097 bytes shows
                    // that the reply is too long.
                    byte[] buffer = new byte[4097]; int count = 0, n;
                    while (count < buffer.Length && (n = stream.Read(buffer, count, buffer.Length - count)) > 0) count += n;
                    if (count == 0 || count > 4096) throw new InvalidDataException();
                    Dictionary<string, string> data = json.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(buffer, 0, count));
                    if (data == null) throw new InvalidDataException();
                    // A 200 reply that carries an error key is still treated as an error.
                    if (response.StatusCode == HttpStatusCode.OK && !data.ContainsKey("error")) return data;
                    string error; data.TryGetValue("error", out error);
                    switch (error) {
                        case "revoked": throw new LicenseFailure(error, Lang.T("Лицензия отозвана. Обратитесь в ZALVOZO Systems.", "This license has been revoked. Contact ZALVOZO Systems."));
                        case "expired": throw new LicenseFailure(error, Lang.T("Срок лицензии истёк. Нужен новый код активации.", "This license has expired. Enter a new activation key."));
                        case "bound": throw new LicenseFailure(error, Lang.T("Лицензия привязана к другому ПК или профилю Windows. Запросите перенос.", "This license is linked to a different PC or Windows profile. Request a transfer."));
                        // The text depends on the action: resolve, activate, or any other action.
                        case "invalid": throw new LicenseFailure(error, action == "resolve" ? Lang.T("Код сеанса неверен или устарел. Запросите новый код.", "Invalid or expired session code. Ask for a new code.") : action == "activate" ? Lang.T("Код активации недействителен.", "Invalid activation key.") : Lang.T("Лицензия не подтверждена. Проверьте её статус у издателя.", "Could not verify the license. Check its status with the publisher."));
                        case "busy": throw new LicenseFailure(error, Lang.T("Слишком много запросов. Повторите попытку позже.", "Too many requests. Try again later."));
                        // Unknown or missing error codes become the generic service error through
                        // the catch below.
                        default: throw new InvalidDataException();
                    }
                }
            } catch (LicenseFailure) { throw; }
            catch (Exception ex) { throw new InvalidOperationException(Lang.T("Служба DiagMost недоступна или ответ не распознан. Проверьте подключение и повторите попытку.", "The DiagMost service is unavailable or sent an unrecognized response. Check your connection and try again."), ex); }
        }
    }
}
