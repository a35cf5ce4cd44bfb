/*
 * Checks for, downloads and launches signed installer releases for the "client" or "operator"
 * role. Check fetches a small JSON manifest, parses it strictly, verifies its signature and
 * returns an UpdateRelease only if it is newer than the installed version. Download verifies that
 * release again and streams the installer into a temporary .part file beside the destination,
 * hashing it as it goes. It then adds an internet-zone mark and renames the file into place.
 * LaunchVerified hashes the saved file once more and calls the launch callback only on a match, so
 * the same UpdateRelease passes through all three calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Holds the manifest fields as read. Sha256 is compared against lowercase hex digests, so only a
/// lowercase value can match.
/// </summary>
sealed class UpdateRelease {
    internal readonly string Role;
    internal readonly string Version;
    internal readonly string Sha256;
    internal readonly string Signature;
    internal readonly long Size;

    internal UpdateRelease(string role, string version, long size, string sha256, string signature) {
        Role = role;
        Version = version;
        Size = size;
        Sha256 = sha256;
        Signature = signature;
    }
}

static class UpdateService {
    /// <summary>
    /// Upper bound for both the manifest response and the operator proof body.
    /// </summary>
    const int MaxMetadata = 4096;
    const long MaxInstaller = 128L * 1024 * 1024;
    /// <summary>
    /// Key material passed to Trust.Check for every release signature.
    /// </summary>
    const string UpdateKey = "BgIAAAAkAABSU0ExAAgAAAEAAQDx0w163LD1ZEOXIyBxbowwofJyp4k6NisV9Vvob5V8M7hIrrJVLmHsS4lhL8+PLB/ZfcBOQxjToF1iG5FrWBdWa/Cl9tlztoNbeke6ZUP+PANgwTKicN8DLzDw7qoUkradStnhA/QYhhcQ2THwFAY+q4bX934Sl9ygd6obVqlQaEyDh+FMh0y+SQIV6iSXLSGHDoD0QKhrbt4oSC/5QnxxtjE7TopABv/yoMknPK10bOGFpEfu39Wfh27ioXorac7EdXCKqzvSBorL2C3JRqiWJRzrA9HofXteuaYi5iRmjKK0ZB69gGZzq+Z0ouedHdeoC+V8urT7gyeLMz1x712m";
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// \G anchors each match where the previous one ended, so fields must follow one another with
    /// only whitespace between them. Each value is 1 to 344 characters from a restricted set, and
    /// group 3 captures the separator after it.
    /// </summary>
    static readonly Regex Field = new Regex(@"\G[ \t\r\n]*""(role|version|size|sha256|signature)""[ \t\r\n]*:[ \t\r\n]*""([a-zA-Z0-9./+=]{1,344})""[ \t\r\n]*([,}])");

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    static InvalidDataException BadManifest() {
        return new InvalidDataException("Не удалось подтвердить выпуск DiagMost. Проверьте обновления позже.");
    }

    // System.Version accepts more than numeric dotted release IDs; accept exactly x.y.z.
    static Version ParseVersion(string value) {
        // Length 17 fits three five-digit parts and two dots. Leading zeros are rejected, so
        // "1.02.3" fails and each version has only one spelling. "70000.0.0" passes the pattern
        // but fails the 65535 check below.
        if (value == null || value.Length > 17 || !Regex.IsMatch(value, @"\A(?:0|[1-9][0-9]{0,4})(?:\.(?:0|[1-9][0-9]{0,4})){2}\z"))
            throw BadManifest();
        var parsed = new Version(value);
        if (parsed.Major > 65535 || parsed.Minor > 65535 || parsed.Build > 65535) throw BadManifest();
        return parsed;
    }

    /// <summary>
    /// Checks the role, a size between 1 byte and 128 MiB, 64 hex digits and the version, then
    /// checks the signature over a canonical string. For example, role client, version 1.2.3, size
    /// 1024 and hash h give ".../update/v1/client/1.2.3/1024/h".
    /// </summary>
    static void Verify(UpdateRelease item) {
        if (item == null || (item.Role != "client" && item.Role != "operator") || item.Size <= 0
                || item.Size > MaxInstaller || !Trust.Hex(item.Sha256, 64))
            throw BadManifest();
        ParseVersion(item.Version);
        var message = "DiagMost/update/v1/" + item.Role + "/" + item.Version + "/" +
            item.Size.ToString(Invariant) + "/" + item.Sha256;
        if (!Trust.Check(UpdateKey, message, item.Signature)) throw BadManifest();
    }

    /// <summary>
    /// Needs exactly five fields in any order with no repeats: a comma after each of the first
    /// four, "}" after the fifth, and nothing after that. The size must survive a round trip, so
    /// "+5" and "007" are rejected. The role must be the one that was requested.
    /// </summary>
    static UpdateRelease Parse(byte[] data, int length, string role) {
        var text = Encoding.ASCII.GetString(data, 0, length).Trim(' ', '\t', '\r', '\n');
        if (text.Length < 2 || text[0] != '{') throw BadManifest();
        var values = new Dictionary<string, string>();
        var pos = 1;
        for (var i = 0; i < 5; i++) {
            var m = Field.Match(text, pos);
            if (!m.Success || values.ContainsKey(m.Groups[1].Value) ||
                    m.Groups[3].Value != (i == 4 ? "}" : ",")) throw BadManifest();
            values.Add(m.Groups[1].Value, m.Groups[2].Value);
            pos += m.Length;
        }
        long size;
        if (pos != text.Length || values["role"] != role ||
                !long.TryParse(values["size"], NumberStyles.None, Invariant, out size) ||
                size.ToString(Invariant) != values["size"])
            throw BadManifest();
        var release = new UpdateRelease(role, values["version"], size, values["sha256"], values["signature"]);
        Verify(release);
        return release;
    }

    /// <summary>
    /// Caching and redirects are turned off. The manifest gets a 10-second timeout and the
    /// installer 30 seconds. Plain http is accepted only in test mode and only for 127.0.0.1.
    /// </summary>
    static HttpWebRequest Request(string role, string suffix) {
        if (role != "client" && role != "operator") throw BadManifest();
        var uri = new Uri("https://updates.example/updates/" + role + suffix);
        if (uri.Scheme != "https" && (!PublicRoot.TestMode || uri.Scheme != "http" || uri.Host != "127.0.0.1"))
            throw new InvalidOperationException("Для обновления требуется защищённое соединение.");
        var req = (HttpWebRequest)WebRequest.Create(uri);
        req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        req.AllowAutoRedirect = false;
        req.KeepAlive = false;
        req.Timeout = req.ReadWriteTimeout = suffix == ".json" ? 10000 : 30000;
        if (uri.IsLoopback) req.Proxy = null;
        return req;
    }

    /// <summary>
    /// A WebException that carries a response still goes through the status mapping. With no
    /// response, it becomes an "unavailable" error. Any status that is not accepted closes the
    /// response before the matching exception is thrown.
    /// </summary>
    static HttpWebResponse Open(HttpWebRequest req, byte[] body, bool allowEmpty) {
        HttpWebResponse res;
        try {
            if (body != null) {
                req.Method = "POST";
                req.ContentType = "application/json";
                req.ContentLength = body.Length;
                using (var stream = req.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }
            res = (HttpWebResponse)req.GetResponse();
        } catch (WebException ex) {
            res = ex.Response as HttpWebResponse;
            if (res == null)
                throw new InvalidOperationException("Сервер обновлений недоступен. Проверьте подключение и повторите попытку.", ex);
        }
        var code = (int)res.StatusCode;
        if (code == 200 || (allowEmpty && code == 204)) return res;
        res.Close();
        if (code == 401 || code == 403)
            throw new InvalidOperationException("Не удалось подтвердить доступ. Проверьте лицензию оператора и время на ПК.");
        if (code == 409 || code == 410)
            throw new InvalidOperationException("Выпуск изменился. Проверьте обновления ещё раз.");
        throw new InvalidOperationException("Сервер обновлений временно недоступен (HTTP " + code + ").");
    }

    /// <summary>
    /// The installed version is parsed first, so a malformed one throws before any request is made.
    /// The whole call is limited to 15 seconds by aborting the request. A 204 response means there
    /// is no release.
    /// </summary>
    internal static UpdateRelease Check(string role, string current) {
        var installed = ParseVersion(current);
        var req = Request(role, ".json");
        using (var cancel = new CancellationTokenSource(15000))
        using (cancel.Token.Register(req.Abort)) {
            using (var res = Open(req, null, true)) {
                if (res.StatusCode == HttpStatusCode.NoContent) return null;
                if (res.ContentLength > MaxMetadata) throw BadManifest();
                using (var input = res.GetResponseStream()) {
                    var data = new byte[MaxMetadata + 1];
                    var total = 0;
                    int read;
                    while (total < data.Length && (read = input.Read(data, total, data.Length - total)) > 0) total += read;
                    if (total > MaxMetadata || res.ContentLength >= 0 && res.ContentLength != total)
                        throw BadManifest();
                    var found = Parse(data, total, role);
                    return ParseVersion(found.Version) > installed ? found : null;
                }
            }
        }
    }

    // Mark the downloaded installer as coming from the internet zone.
    static void MarkInternet(string path) {
        // Uses the Win32 values GENERIC_WRITE, CREATE_ALWAYS and FILE_ATTRIBUTE_NORMAL with no
        // sharing, and writes the ":Zone.Identifier" alternate stream. That stream only exists on
        // volumes that support alternate streams, which is why the error asks for NTFS.
        using (var handle = CreateFile(path + ":Zone.Identifier", 0x40000000, 0, IntPtr.Zero, 2, 128, IntPtr.Zero))
        {
            if (handle.IsInvalid)
                throw new IOException("Не удалось сохранить метку безопасности Windows. Выберите папку на диске NTFS.");
            using (var stream = new FileStream(handle, FileAccess.Write))
            {
                var data = Trust.Bytes("[ZoneTransfer]\r\nZoneId=3\r\n");
                stream.Write(data, 0, data.Length);
                stream.Flush(true);
            }
        }
    }

    /// <summary>
    /// Needs an already normalized drive path such as C:\Temp\a.exe, with no second colon (which
    /// rules out stream names) and on a fixed drive. C:\Temp\..\a.exe fails because its full path
    /// differs, and UNC paths fail the drive-letter check.
    /// </summary>
    internal static void CheckLaunchPath(string path) {
        if (string.IsNullOrEmpty(path) || path.Length < 4 || path[1] != ':' || path[2] != '\\' ||
                path.IndexOf(':', 2) >= 0 || !string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetFullPath(path), path, StringComparison.OrdinalIgnoreCase) ||
                new DriveInfo(Path.GetPathRoot(path)).DriveType != DriveType.Fixed)
            throw new IOException("Сохраните установщик на локальном диске с расширением .exe.");
        // Walks up every ancestor directory, so a link anywhere above the file is rejected.
        for (var parent = new DirectoryInfo(Path.GetDirectoryName(path)); parent != null; parent = parent.Parent)
            if ((parent.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Для запуска выберите локальную папку без ссылок и перенаправлений.");
    }

    /// <summary>
    /// The file stays open with FileShare.Read while it is hashed and while launch runs. Nobody can
    /// write to it between the check and the launch.
    /// </summary>
    internal static void LaunchVerified(UpdateRelease release, string role, string current, string path, Action<string> launch) {
        Verify(release);
        if (release.Role != role || ParseVersion(release.Version) <= ParseVersion(current)) throw BadManifest();
        CheckLaunchPath(path);
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var hash = SHA256.Create())
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 ||
                    file.Length != release.Size ||
                    BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "").ToLowerInvariant() != release.Sha256)
                throw new InvalidDataException("Файл изменился после скачивания. Скачайте обновление заново.");
            launch(path);
        }
    }

    static InvalidDataException BadFile() {
        return new InvalidDataException("Размер или контрольная сумма не совпадают. Установщик не сохранён. Проверьте обновления ещё раз.");
    }

    /// <summary>
    /// The file is opened with CreateNew, so an existing temp file throws instead of being
    /// overwritten. Progress runs from 0 to 99 and is reported only when it changes; with a size of
    /// 200, 100 bytes read gives 49. The value 100 is left to Download, after the rename.
    /// </summary>
    static void Receive(HttpWebResponse response, UpdateRelease item, string temp, Action<int> progress, CancellationToken token) {
        if (response.ContentLength >= 0 && response.ContentLength != item.Size) throw BadFile();
        using (var input = response.GetResponseStream())
        using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var hash = SHA256.Create())
        {
            var data = new byte[65536];
            long total = 0;
            int count;
            var percent = -1;
            while ((count = input.Read(data, 0, data.Length)) > 0) {
                token.ThrowIfCancellationRequested();
                total += count;
                if (total > item.Size) throw BadFile();
                output.Write(data, 0, count);
                hash.TransformBlock(data, 0, count, data, 0);
                var value = (int)(99L * total / item.Size);
                if (progress != null && value != percent) progress(percent = value);
            }
            hash.TransformFinalBlock(new byte[0], 0, 0);
            if (total != item.Size || BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant() != item.Sha256) throw BadFile();
            // Flushes to disk before the caller marks and renames the file.
            output.Flush(true);
        }
    }

    /// <summary>
    /// The temp file sits in the destination folder, so File.Move is a rename on the same volume.
    /// Operator downloads POST a proof built from "version/sha256". There is a 15-minute limit on
    /// top of the caller's token.
    /// </summary>
    internal static void Download(UpdateRelease release, string destination, Func<string, string> operatorProof, Action<int> percent, CancellationToken cancel) {
        cancel.ThrowIfCancellationRequested();
        Verify(release);
        var dest = Path.GetFullPath(destination);
        // The check for a second colon rejects alternate-stream names.
        if (!string.Equals(Path.GetExtension(dest), ".exe", StringComparison.OrdinalIgnoreCase) ||
                dest.IndexOf(':', 2) >= 0)
            throw new IOException("Укажите имя установщика с расширением .exe.");
        if (File.Exists(dest)) throw new IOException("Файл уже существует. Выберите другое имя.");
        var temp = Path.Combine(Path.GetDirectoryName(dest), ".dm-" + Guid.NewGuid().ToString("N") + ".part");
        var req = Request(release.Role, ".exe");
        byte[] body = null;
        if (release.Role == "operator") {
            if (operatorProof == null) throw new InvalidOperationException("Требуется активная лицензия оператора.");
            body = Encoding.UTF8.GetBytes(operatorProof(release.Version + "/" + release.Sha256));
            if (body.Length == 0 || body.Length > MaxMetadata) throw BadManifest();
        }
        using (var work = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
            work.CancelAfter(TimeSpan.FromMinutes(15));
            try {
                work.Token.ThrowIfCancellationRequested();
                using (work.Token.Register(req.Abort))
                using (var res = Open(req, body, false))
                    Receive(res, release, temp, percent, work.Token);
                MarkInternet(temp);
                work.Token.ThrowIfCancellationRequested();
                File.Move(temp, dest);
            } catch (Exception ex) {
                // If the caller cancelled, OperationCanceledException replaces the original error.
                // Only the internal time limit is reported as a TimeoutException.
                cancel.ThrowIfCancellationRequested();
                if (work.IsCancellationRequested)
                    throw new TimeoutException("Время загрузки истекло. Попробуйте ещё раз.", ex);
                throw;
            } finally {
                // Runs on success too: after a successful Move, temp no longer exists, so nothing
                // is deleted.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        if (percent != null) percent(100);
    }
}
