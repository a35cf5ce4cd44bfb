/*
 * Binds an operator license to one Windows user on one machine, signs proofs with it, and checks
 * installed component files against fixed SHA-256 digests. Activation derives a per-machine,
 * per-user key container name and has DeviceKey open or create a non-exportable RSA-2048 key. It
 * posts a signed request through LicenseApi and stores the returned grant under two layers of
 * DPAPI. Reads unseal the grant, verify it with Trust and require that it names the current key's
 * public blob before any proof is signed. BundleIntegrity rejects links, extra directories and
 * unlisted loadable files, then hashes every listed file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal static class Activation {
    private const string LicensePrefix = "DM3:";
    /// <summary>
    /// License id the server refused during Proof. IsActive, Status and the proof methods compare
    /// it with grant part 0, and a successful ActivateAsync clears it. It lives only in memory, so
    /// a new process forgets it. It is volatile because ActivateAsync writes it from a thread-pool
    /// task.
    /// </summary>
    private static volatile string blocked;
    /// <summary>
    /// Hashes the machine GUID plus the current user's SID with SHA-256 into 64 hex characters,
    /// after a fixed prefix and Scope. A second Windows user on the same machine gets a different
    /// container, and so a different key and sealing entropy.
    /// </summary>
    internal static string Container() {
        // The 64-bit registry view makes a 32-bit process read the real MachineGuid value rather
        // than a WOW64-redirected copy.
        string raw; using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) raw = key == null ? null : key.GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(raw)) throw new InvalidOperationException("Не удалось определить компьютер.");
        using (SHA256 sha = SHA256.Create())
            return "DiagMost.Operator.v2." + Scope + "." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw + "|" + WindowsIdentity.GetCurrent().User.Value))).Replace("-", "");
    }
    internal static DeviceKey Device(bool create = false) {
        return DeviceKey.Open(Container(), create, !IsTest);
    }
    /// <summary>
    /// Passed negated as preferHardware, so in test mode DeviceKey uses only software CSP keys.
    /// </summary>
    internal static bool IsTest { get { return PublicRoot.TestMode; } }
    /// <summary>
    /// The first 24 characters of a digest over a fixed embedded string. It appears in both the
    /// container name and the license file name, so changing the string orphans existing keys and
    /// license files.
    /// </summary>
    private static string Scope {
        get { return Trust.Digest("BgIAAAAkAABSU0ExAAgAAAEAAQDx0w163LD1ZEOXIyBxbowwofJyp4k6NisV9Vvob5V8M7hIrrJVLmHsS4lhL8+PLB/ZfcBOQxjToF1iG5FrWBdWa/Cl9tlztoNbeke6ZUP+PANgwTKicN8DLzDw7qoUkradStnhA/QYhhcQ2THwFAY+q4bX934Sl9ygd6obVqlQaEyDh+FMh0y+SQIV6iSXLSGHDoD0QKhrbt4oSC/5QnxxtjE7TopABv/yoMknPK10bOGFpEfu39Wfh27ioXorac7EdXCKqzvSBorL2C3JRqiWJRzrA9HofXteuaYi5iRmjKK0ZB69gGZzq+Z0ouedHdeoC+V8urT7gyeLMz1x712m").Substring(0, 24); }
    }
    /// <summary>
    /// A per-user path under local application data. Store and Read go through this property, and
    /// ActivateAsync creates its folder.
    /// </summary>
    internal static string Location {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiagMost", "licenses", Scope + ".lic"); }
    }
    /// <summary>
    /// Entropy for both DPAPI layers, derived from the container name. A sealed file copied to
    /// another machine or user fails to unseal even before the public-blob check.
    /// </summary>
    private static byte[] Binding() {
        return Trust.Bytes("DiagMost/license/v3/" + Container());
    }
    /// <summary>
    /// Protects with machine scope first and current-user scope second, and Unseal must undo them
    /// in reverse. The prefix lets Read tell sealed files from plaintext legacy ones.
    /// </summary>
    private static string Seal(string grant) {
        byte[] entropy = Binding();
        byte[] inner = ProtectedData.Protect(Trust.Bytes(grant), entropy, DataProtectionScope.LocalMachine);
        byte[] outer = ProtectedData.Protect(inner, entropy, DataProtectionScope.CurrentUser);
        return LicensePrefix + Convert.ToBase64String(outer);
    }
    /// <summary>
    /// Wrong user, machine or entropy raises CryptographicException, and corrupt base64 raises
    /// FormatException. Read turns both into null.
    /// </summary>
    private static string Unseal(string value) {
        byte[] entropy = Binding();
        byte[] outer = Convert.FromBase64String(value.Substring(LicensePrefix.Length));
        byte[] inner = ProtectedData.Unprotect(outer, entropy, DataProtectionScope.CurrentUser);
        return Encoding.ASCII.GetString(ProtectedData.Unprotect(inner, entropy, DataProtectionScope.LocalMachine));
    }
    /// <summary>
    /// Writes to a uniquely named temp file and then swaps it in, so readers never see a
    /// half-written license. The lock file is opened with FileShare.None and DeleteOnClose, which
    /// serializes writers across processes. A concurrent opener gets an IOException that Store does
    /// not catch.
    /// </summary>
    private static void Store(string grant, bool upgrade) {
        string location = Location; string temp = location + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (FileStream mutex = new FileStream(location + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.None, 1, FileOptions.DeleteOnClose)) {
            // In upgrade mode Store rewrites only a file that still holds this exact grant as
            // plain text. If another writer has already sealed or replaced it, Store leaves the
            // file alone.
            if (upgrade && (!File.Exists(location) || File.ReadAllText(location).Trim() != grant)) return;
            try {
                File.WriteAllText(temp, Seal(grant), Encoding.ASCII);
                // File.Replace needs an existing destination and File.Move needs a missing one.
                // The finally block removes the temp file if either step failed.
                if (File.Exists(location)) File.Replace(temp, location, null);
                else File.Move(temp, location);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
    private static string[] Read() { bool unused; return Read(out unused); }
    /// <summary>
    /// Returns the six grant parts [id, public blob, nonce, expiry, freshness, signature], or null.
    /// The 16 KiB file cap and 1600-character grant cap bound the work done on a tampered file.
    /// Trust.Grant checks the grant as an "activate" grant with empty origin and pair hash,
    /// matching how ActivateAsync calls Request. IO, access, crypto and format failures become
    /// null, including the CryptographicException Device raises when no key exists. Other
    /// exceptions propagate.
    /// </summary>
    private static string[] Read(out bool legacy) {
        legacy = false;
        try {
            string path = Location;
            if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024) return null;
            string value = File.ReadAllText(path).Trim();
            // A value without the prefix is a legacy plaintext grant. Proof uses the legacy flag
            // to reseal it.
            legacy = !value.StartsWith(LicensePrefix, StringComparison.Ordinal);
            string grant = legacy ? value : Unseal(value);
            if (grant.Length > 1600) return null;
            string[] p = grant.Split('.');
            if (p.Length != 6 || !Trust.Grant("activate", p[0], p[1], p[2], "", "", p[3], p[4], p[5])) return null;
            // The grant is accepted only for the key it was issued to. A recreated key makes every
            // stored grant unreadable.
            using (DeviceKey key = Device()) return key.PublicBlob == p[1] ? p : null;
        } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
        catch (CryptographicException) { return null; } catch (FormatException) { return null; }
    }
    /// <summary>
    /// "0" means no expiry. Otherwise the value is Unix seconds, and expiry equal to Trust.Now()
    /// already counts as expired: expiry 1000 at time 1000 is expired.
    /// </summary>
    private static bool Expired(string[] p) { return p[3] != "0" && long.Parse(p[3], CultureInfo.InvariantCulture) <= Trust.Now(); }
    internal static string LicenseId { get { string[] p = Read(); return p == null ? "" : p[0]; } }
    internal static bool IsActive { get { string[] p = Read(); return p != null && blocked != p[0] && !Expired(p); } }
    /// <summary>
    /// Checks run in this order: missing, expired, revoked, then perpetual or dated. A license that
    /// is both blocked and expired reports expiry. Example: expiry "86400" renders as 02.01.1970
    /// 00:00 UTC converted to local time.
    /// </summary>
    internal static string Status {
        get { string[] p = Read(); if (p == null) return "Не активирована"; if (Expired(p)) return "Срок истёк";
            if (blocked == p[0]) return "Отозвана"; return p[3] == "0" ? "Бессрочная" : "До " +
                new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(p[3], CultureInfo.InvariantCulture)).ToLocalTime().ToString("dd.MM.yyyy HH:mm"); }
    }
    /// <summary>
    /// Signs a slash-joined message with the device key and posts the same fields. The message
    /// holds action, code, id, public blob, a fresh nonce, origin and pair hash, plus lookup and
    /// box for sessions. The reply must keep the requested id when one was given. Trust.Grant must
    /// accept its signature over the returned values together with this pub and nonce, and
    /// Trust.Fresh must accept its times. The result has the six-part layout Read parses, so an
    /// activation result can be stored directly.
    /// </summary>
    private static string[] Request(DeviceKey key, string action, string code, string id, string origin, string hash, string lookup, string box) {
        string pub = key.PublicBlob, nonce = Guid.NewGuid().ToString("N");
        string message = "DiagMost/request/v2/" + action + "/" + code + "/" + id + "/" + pub + "/" + nonce +
            "/" + origin + "/" + hash;
        // Session fields are appended in the same order as the body entries, so the server can
        // rebuild the exact signed text.
        if (action == "session") message += "/" + lookup + "/" + box;
        var body = new Dictionary<string, string> { { "id", id }, { "code", code }, { "pub", pub }, { "nonce", nonce },
            { "origin", origin }, { "pair", hash }, { "sig", key.Sign(message) } };
        if (action == "session") { body.Add("lookup", lookup); body.Add("box", box); }
        Dictionary<string, string> r = LicenseApi.Post(action, body);
        string gid = LicenseApi.Get(r, "id"), expires = LicenseApi.Get(r, "expiry"), fresh = LicenseApi.Get(r, "until"),
            signature = LicenseApi.Get(r, "signature");
        // Passing the local nonce into Trust.Grant ties the reply to this request, so an older
        // grant cannot be replayed as this one.
        if ((id != "" && gid != id) || !Trust.Grant(action, gid, pub, nonce, origin, hash, expires, fresh, signature) ||
            !Trust.Fresh(expires, fresh, Trust.Now()))
            throw new InvalidDataException("Не удалось проверить подпись или срок действия разрешения. Проверьте часы Windows.");
        return new[] { gid, pub, nonce, expires, fresh, signature };
    }
    /// <summary>
    /// Runs on the thread pool and opens the key with create set, which DeviceKey.Open serializes
    /// with a named mutex. On success it stores the grant unsealed-then-sealed by Store and clears
    /// any remembered block.
    /// </summary>
    internal static Task ActivateAsync(string input) {
        return Task.Run(delegate() {
            // Upper-cases the input and strips whitespace and hyphens, so "ab12-cd34 …" becomes
            // "AB12CD34…". It must then be exactly 32 hex characters.
            string code = Regex.Replace((input ?? "").ToUpperInvariant(), @"[\s-]", "");
            if (!Regex.IsMatch(code, @"\A[A-F0-9]{32}\z")) throw new InvalidOperationException("Код активации должен содержать 32 символа от 0 до 9 и от A до F.");
            // The folder must exist before Store can create its lock and temp files beside the
            // license.
            Directory.CreateDirectory(Path.GetDirectoryName(Location));
            using (DeviceKey key = Device(true)) { string[] p = Request(key, "activate", code, "", "", "", "", ""); Store(string.Join(".", p), false); blocked = null; }
        });
    }
    /// <summary>
    /// Needs a valid, unexpired, unblocked license. Signs license id, current Trust time and a
    /// nonce, and returns base64 of the ASCII JSON.
    /// </summary>
    internal static string EdgeProof() {
        string[] p = Read(); if (p == null || Expired(p) || blocked == p[0]) throw new InvalidOperationException("Требуется лицензия оператора.");
        string now = Trust.Now().ToString(CultureInfo.InvariantCulture), nonce = Guid.NewGuid().ToString("N");
        using (DeviceKey key = Device()) {
            // This DeviceKey is opened separately from the one Read used, so the blob is compared
            // again before signing.
            if (key.PublicBlob != p[1]) throw new InvalidOperationException("Ключ устройства изменился.");
            string sig = key.Sign("DiagMost/edge/v1/" + p[0] + "/" + now + "/" + nonce);
            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, string> {
                { "id", p[0] }, { "now", now }, { "nonce", nonce }, { "sig", sig } });
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(json));
        }
    }
    /// <summary>
    /// Reference format is "major.minor.patch/sha256hex", for example "1.2.3/" plus 64 lowercase
    /// hex characters. The regex guarantees that Split yields exactly the version and the digest.
    /// The whole reference is signed, but the JSON is returned without base64.
    /// </summary>
    internal static string DownloadProof(string reference) {
        string[] p = Read(); if (p == null || Expired(p) || blocked == p[0]) throw new InvalidOperationException("Для скачивания нужна действующая лицензия оператора на этом ПК.");
        if (!Regex.IsMatch(reference, @"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}/[a-f0-9]{64}\z")) throw new InvalidDataException("Некорректные данные обновления.");
        string[] ver = reference.Split('/');
        string now = Trust.Now().ToString(CultureInfo.InvariantCulture), nonce = Guid.NewGuid().ToString("N");
        using (DeviceKey key = Device()) {
            if (key.PublicBlob != p[1]) throw new InvalidOperationException("Ключ устройства изменился.");
            string sig = key.Sign("DiagMost/download/v1/" + p[0] + "/" + reference + "/" + now + "/" + nonce);
            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, string> {
                { "id", p[0] }, { "version", ver[0] }, { "sha", ver[1] }, { "now", now }, { "nonce", nonce }, { "sig", sig } });
            return json;
        }
    }
    /// <summary>
    /// Creates a short code and box from the tunnel name and pair, then asks the server for a
    /// session grant bound to the HTTPS origin and the pair hash. The device then signs origin, raw
    /// pair and the server signature q[5]. The result is the six response parts plus that
    /// signature, dot-joined. A legacy plaintext file is resealed only after the server accepts the
    /// session.
    /// </summary>
    internal static string Proof(string name, string pair, out string code) {
        bool legacy; string[] p = Read(out legacy); if (p == null || Expired(p) || blocked == p[0]) throw new InvalidOperationException("Активируйте лицензию оператора для этого ПК.");
        string origin = "https://" + name + ".trycloudflare.com", box;
        code = ShortCode.Create(name, pair, out box);
        using (DeviceKey key = Device()) {
            if (key.PublicBlob != p[1]) throw new InvalidOperationException("Ключ устройства изменился.");
            try {
                string[] q = Request(key, "session", "", p[0], origin, Trust.PairHash(pair), ShortCode.Lookup(code), box);
                string sig = key.Sign("DiagMost/session/v2/" + origin + "/" + pair + "/" + q[5]);
                if (legacy) Store(string.Join(".", p), true);
                return string.Join(".", q) + "." + sig;
            } catch (LicenseFailure x) { if (x.Reason == "revoked" || x.Reason == "expired" || x.Reason == "invalid") blocked = p[0]; throw; }
        }
    }
}

/// <summary>
/// Wraps a 2048-bit RSA signing key that must not be exportable, held either by a software CSP
/// container or by the platform CNG provider. Select decides which key to use, and Open serializes
/// creation. Instances own the RSA object and release it in Dispose.
/// </summary>
internal sealed class DeviceKey : IDisposable {
    private static readonly CngProvider Platform = new CngProvider("Microsoft Platform Crypto Provider");
    /// <summary>
    /// Current-user registry key where, per container name, the digest of a hardware key's public
    /// blob is recorded. Select treats a recorded digest as binding.
    /// </summary>
    private const string ProviderPath = @"Software\ZALVOZO Systems\DiagMost\PlatformKeys";
    private readonly RSA key; internal string PublicBlob { get; private set; }
    /// <summary>
    /// Takes ownership of the RSA object. If any check fails it disposes the object before
    /// rethrowing, so callers need no cleanup.
    /// </summary>
    private DeviceKey(RSA rsa) {
        key = rsa;
        try {
            RSACryptoServiceProvider csp = rsa as RSACryptoServiceProvider;
            if (rsa.KeySize != 2048 || (csp != null && (csp.PublicOnly || csp.CspKeyContainerInfo.Exportable)))
                throw new CryptographicException("Для активации нужен неизвлекаемый ключ RSA-2048.");
            PublicBlob = csp != null ? Convert.ToBase64String(csp.ExportCspBlob(false)) : ToPublicBlob(rsa.ExportParameters(false));
        } catch { rsa.Dispose(); throw; }
    }
    /// <summary>
    /// Accepts only exponent 65537 (bytes 01 00 01) and a 256-byte modulus with its top bit set,
    /// which means exactly 2048 bits. It writes the fixed header, then the modulus byte-reversed
    /// from RSAParameters' big-endian order: modulus[0] lands at blob index 275 of 276.
    /// </summary>
    private static string ToPublicBlob(RSAParameters parameters) {
        byte[] exponent = parameters.Exponent, modulus = parameters.Modulus;
        if (exponent.Length != 3 || exponent[0] != 1 || exponent[1] != 0 || exponent[2] != 1 || modulus.Length != 256 || (modulus[0] & 0x80) == 0)
            throw new CryptographicException("Неподходящий открытый ключ RSA.");
        byte[] header = { 6, 2, 0, 0, 0, 0x24, 0, 0, 82, 83, 65, 49, 0, 8, 0, 0, 1, 0, 1, 0 }, blob = new byte[header.Length + modulus.Length];
        Buffer.BlockCopy(header, 0, blob, 0, header.Length);
        for (int i = 0; i < modulus.Length; i++) blob[header.Length + i] = modulus[modulus.Length - 1 - i];
        return Convert.ToBase64String(blob);
    }
    /// <summary>
    /// Produces a SHA-256 PKCS#1 v1.5 signature through whichever API the key type supports,
    /// encoded as base64.
    /// </summary>
    internal string Sign(string text) {
        byte[] data = Trust.Bytes(text);
        RSACryptoServiceProvider csp = key as RSACryptoServiceProvider;
        byte[] sig = csp != null ? csp.SignData(data, "SHA256") :
            key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(sig);
    }
    /// <summary>
    /// With create false the UseExistingKey flag makes a missing container throw
    /// CryptographicException, which Select relies on to move to the hardware path. PersistKeyInCsp
    /// keeps the container after disposal.
    /// </summary>
    private static DeviceKey Software(string container, bool create) {
        CspParameters p = new CspParameters(24) { KeyContainerName = container, KeyNumber = 2,
            Flags = CspProviderFlags.NoPrompt | (create ? CspProviderFlags.UseNonExportableKey : CspProviderFlags.UseExistingKey) };
        return new DeviceKey(new RSACryptoServiceProvider(2048, p) { PersistKeyInCsp = true });
    }
    /// <summary>
    /// Creation asks for a 2048-bit signing key with no export policy. Opening is silent, so no UI
    /// appears. Ephemeral, machine-wide or exportable keys are rejected in both cases.
    /// </summary>
    private static DeviceKey Hardware(string container, bool create) {
        CngKey k;
        if (create) {
            CngKeyCreationParameters p = new CngKeyCreationParameters { Provider = Platform, KeyUsage = CngKeyUsages.Signing, ExportPolicy = CngExportPolicies.None };
            p.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
            k = CngKey.Create(CngAlgorithm.Rsa, container, p);
        } else k = CngKey.Open(container, Platform, CngKeyOpenOptions.Silent);
        using (k) {
            if (k.IsEphemeral || k.IsMachineKey || k.ExportPolicy != CngExportPolicies.None) throw new CryptographicException("Проверьте параметры ключа TPM.");
            return new DeviceKey(new RSACng(k));
        }
    }
    /// <summary>
    /// Resolution order: a recorded hardware digest forces that hardware key with no fallback. Next
    /// comes an existing software container, then (when hardware is preferred) an existing or newly
    /// created platform key. Last is a new software key, or an error when create is false.
    /// </summary>
    private static DeviceKey Select(string container, bool create, bool preferHardware) {
        string expected = null;
        if (preferHardware) using (RegistryKey keys = Registry.CurrentUser.OpenSubKey(ProviderPath))
                if (keys != null) expected = keys.GetValue(container) as string;
        if (expected != null) {
            DeviceKey key = Hardware(container, false);
            if (Trust.Digest(key.PublicBlob) == expected) return key;
            key.Dispose(); throw new CryptographicException("Изменился ключ TPM. Запросите перенос лицензии.");
        }
        // Only these two error codes from opening the software container continue the search. Any
        // other CryptographicException propagates.
        try { return Software(container, false); } catch (CryptographicException x) { if (x.HResult != unchecked((int)0x80090016) && x.HResult != unchecked((int)0x8009000D)) throw; }
        if (preferHardware) {
            // An error while probing the platform provider is treated as no hardware key.
            bool exists; try { exists = CngKey.Exists(container, Platform, CngKeyOpenOptions.Silent); } catch (CryptographicException) { exists = false; } catch (PlatformNotSupportedException) { exists = false; }
            if (exists || create) {
                DeviceKey key = null;
                try {
                    key = Hardware(container, !exists);
                    // A sign-and-verify round trip proves the platform key works before it is
                    // trusted.
                    if (!Trust.Check(key.PublicBlob, "DiagMost/platform-key/self-test/v1", key.Sign("DiagMost/platform-key/self-test/v1"))) throw new CryptographicException("Не удалось проверить ключ TPM.");
                } catch (CryptographicException) { if (key != null) key.Dispose(); if (exists) throw; return Software(container, true); }
                catch (PlatformNotSupportedException) { if (key != null) key.Dispose(); if (exists) throw; return Software(container, true); }
                // Recording the digest makes later calls take the first branch of Select. If the
                // write fails, the key is disposed and the error propagates.
                try {
                    using (RegistryKey keys = Registry.CurrentUser.CreateSubKey(ProviderPath))
                        keys.SetValue(container, Trust.Digest(key.PublicBlob), RegistryValueKind.String);
                    return key;
                } catch { key.Dispose(); throw; }
            }
        }
        if (!create) throw new CryptographicException("Ключ активации на этом ПК не найден.");
        return Software(container, true);
    }
    /// <summary>
    /// Plain opens take no lock. Creation waits up to 20 seconds on a session-local named mutex
    /// derived from the container digest. An abandoned mutex still counts as acquired, and the
    /// finally block releases it.
    /// </summary>
    internal static DeviceKey Open(string container, bool create, bool preferHardware) {
        if (!create) return Select(container, false, preferHardware);
        using (Mutex guard = new Mutex(false, "Local\\DiagMost.Key." + Trust.Digest(container))) {
            try { if (!guard.WaitOne(TimeSpan.FromSeconds(20))) throw new CryptographicException("Другой процесс выполняет активацию. Повторите позже."); }
            catch (AbandonedMutexException) {}
            try { return Select(container, true, preferHardware); } finally { guard.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// Works only in test mode and only for software CSP keys. Turning off persistence before Clear
    /// deletes the container.
    /// </summary>
    internal void DeleteForTest() {
        if (!PublicRoot.TestMode) throw new InvalidOperationException();
        RSACryptoServiceProvider csp = key as RSACryptoServiceProvider;
        if (csp == null) throw new InvalidOperationException();
        csp.PersistKeyInCsp = false;
        csp.Clear();
    }
    public void Dispose() { key.Dispose(); }
}

/// <summary>
/// Maps install-relative paths, compared case-insensitively, to uppercase hex SHA-256 digests.
/// CheckImports treats the keys as the list of allowed loadable files, and CheckFiles hashes each
/// one. Digests must stay uppercase because the comparison with BitConverter output is ordinal.
/// </summary>
internal static class ReleaseHashes {
    internal static readonly Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        { @"operator\relay.py", "92CCACA3920E366B8FFBB9EF42EAC18CE5910AF6CB4DB12FBB92C3F902C8E094" },
        { @"operator\compact_wire.py", "37ADE7A739356CB4BA5BE6E2844CE4B603254B7CFBCCEB3207A2F25FE6EBB794" },
        { @"operator\ws_wire.py", "DEC1EECB822C9326712CCA6D9E537EF2B106A57D4F7DB791B2F85D38D697B140" },
        { @"operator\cloudflared.exe", "D0E5EA55D46D0D28E5B55029F5A960B08751594634EB75E43652AEEB0082BCBA" },
        { @"x86\ConnectJ2534.dll", "3392D77C7E6D623086E9DEFE1C517D0F82FF7A4047A2D7DA857E8C4E66865661" },
        { @"x64\ConnectJ2534.dll", "A7A8A9325925F3A4273AA0BCD1A57416A48B33F761DDF7B513E8335705E35B76" },
        { @"operator\python\_asyncio.pyd", "0E53F227048492830BF0328BBC3BEBC336268821C88C1DA1BA1711855B51CD01" },
        { @"operator\python\_bz2.pyd", "0ADF0680F54EEC173401230DF0AA561AA188C7F4D40E5F2BA790D333C6057D8D" },
        { @"operator\python\_ctypes.pyd", "487D9041455132D74ED26C0EAE514675C31010A926DB0CD6C6F391FCCCC66C42" },
        { @"operator\python\_decimal.pyd", "7E8E5D026E22BE2669B2AC6175FECE6B7FBE2FAF1E456FA4785130832D244955" },
        { @"operator\python\_elementtree.pyd", "5436C3D722E4B7709D20CB9BBB8385253337651417CC6A5D447F7B9E8A9DA7A9" },
        { @"operator\python\_hashlib.pyd", "FC9075F3A836FDCBB826B541F4D1E9382D84C73F830F5F51F8CA3B9CCB9D42CB" },
        { @"operator\python\_lzma.pyd", "09596EE41DADFABE006429F1CBB7505A3006DAA80206AE2DD2D0D8D5936B6229" },
        { @"operator\python\_multiprocessing.pyd", "56BC0F253E74F965D5565377E40737093EE084A8CA4B4347F2F6BB9C15661C6D" },
        { @"operator\python\_overlapped.pyd", "B2DCAEFADF6194783F24184FD074B83983091D46C6B50E88DC8A652A8569D614" },
        { @"operator\python\_queue.pyd", "AA1BC394AC6ED619B2525E631665431E9FBD798CD7D8374755EFED9C3D325539" },
        { @"operator\python\_socket.pyd", "03AC131EC3FA4C550D36FA7C5CAD3601CBE6C8F18E1A65B9BD8A65CE1131F9E1" },
        { @"operator\python\_sqlite3.pyd", "721707B1A66B51E2C1A3BE964F4D5D0C6EB89DC6671B8EA121A10D46F5041338" },
        { @"operator\python\_ssl.pyd", "74BFE7A396737CF5910CF4A789D9CF4263BA6BA93C994CE8D5E2F61FA972097D" },
        { @"operator\python\_uuid.pyd", "0D7589AC0965D1AD7B19BCDFDDC726EEFA5896AAFA6702D68DC9CA6CD58820DC" },
        { @"operator\python\_wmi.pyd", "927AAB8EEF564D2DEE1BBCF8E11F488789F664EAFB4A0D2AACD99E224BE2F10A" },
        { @"operator\python\_zoneinfo.pyd", "12603A4FD550248D86C41D6FAEF73C77B27E20CCF6A942CEA1329AE393742E8B" },
        { @"operator\python\libcrypto-3.dll", "75495FE0E079AB00D49BE740D3C710A0B94E3F74F9648CB7CC9F768FC7F52319" },
        { @"operator\python\libffi-8.dll", "EFF52743773EB550FCC6CE3EFC37C85724502233B6B002A35496D828BD7B280A" },
        { @"operator\python\libssl-3.dll", "8957182A9C385BFD9F3F790921DE2DDC614CF91F99EDBED4E9E5446A46504E32" },
        { @"operator\python\LICENSE.txt", "62BEC384DF47B0328307DB41455FF6EA2559E5546B394AC69148561B21703120" },
        { @"operator\python\pyexpat.pyd", "4095F444C5D0FE9D24C1A46A8630459F8488C5392DC82BE9AF67F4045EA9C368" },
        { @"operator\python\python.cat", "5680216E77E9B59BB555284DD4A754706203AD1E7C617DD6DC5F4B4E94EC6C9F" },
        { @"operator\python\python.exe", "7C2FC2B303A4EE3CC14CC17B47BC6E8BCA98C78792EDD123B846A560DA44B203" },
        { @"operator\python\python3.dll", "A45D898BA8B796F1883FC2FCD55E4736163DFB7CEA825D52E3477F1957DFB45A" },
        { @"operator\python\python313._pth", "35DDF94682FF9AA713A8D63557242AD00F3F28FDD39337F02C3BDA4C0F791577" },
        { @"operator\python\python313.dll", "26026530507A7389E7892CE130E7C1753B32A2DF03EC3721D45AD8C1705D40EB" },
        { @"operator\python\python313.zip", "58AF5BF33DCFDEDF72F60B0926FDB619CC2960C9D4200677531D35F626C8EE24" },
        { @"operator\python\pythonw.exe", "9C1437A2E692E9EC9D8B9EB0FD8A6432F8376510AC81B174437AD6A216C2C84B" },
        { @"operator\python\select.pyd", "F2B8F6008D9E8697700B73FD645A76D83E096E8214A6E31E644DE32F56122F6A" },
        { @"operator\python\sqlite3.dll", "9044E1DEA980CD0514DC2E266E039320E35B00C6326FD2C2D14C6B3301C8518D" },
        { @"operator\python\unicodedata.pyd", "541F46CF1AB49239B008A563EEE6762086C7288F64631CB5CF59451CF22FC70C" },
        { @"operator\python\vcruntime140_1.dll", "A7146C08F89FE5B04541AB507CDB59FF7B44534D4BA3C668A426C6450A03434E" },
        { @"operator\python\vcruntime140.dll", "D1F4225DF2CD877DBF130D5668A021DCE3F94118455FF5EC952061C30AFC9CE7" },
        { @"operator\python\winsound.pyd", "BE5394496D9EF633DC6D81D95C7816F0B0FFA3E90763AF3AA41270FBA0C16FE6" }
    };
}

internal static class BundleIntegrity {
    /// <summary>
    /// Extensions that count as loadable. Path.GetExtension takes the text from the last dot, so
    /// "python313._pth" yields "._pth".
    /// </summary>
    private static readonly HashSet<string> Loadable = new HashSet<string>(new[] {
        ".py", ".pyw", ".pyc", ".pyo", ".pyd", ".dll", ".exe", ".zip", ".pth", "._pth", ".manifest", ".local"
    }, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Scans one folder without recursion. Reparse points are rejected, and the only subdirectory
    /// allowed is operator\python. Files with a loadable extension must be listed in ReleaseHashes;
    /// other files are ignored.
    /// </summary>
    private static void CheckImports(string root, string folder) {
        foreach (string path in Directory.EnumerateFileSystemEntries(Path.Combine(root, folder))) {
            string relative = Path.Combine(folder, Path.GetFileName(path));
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Linked component directory or module.");
            if ((attributes & FileAttributes.Directory) != 0) {
                if (!relative.Equals(@"operator\python", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Unexpected Python import directory.");
            } else if (Loadable.Contains(Path.GetExtension(path)) && !ReleaseHashes.Files.ContainsKey(relative))
                throw new InvalidDataException("Unexpected executable component.");
        }
    }
    /// <summary>
    /// The root and its four component folders must be real directories, not links. A missing one
    /// makes GetAttributes throw an IOException, which Verify converts.
    /// </summary>
    private static void CheckFiles(string root) {
        foreach (string relative in new[] { "", "operator", @"operator\python", "x86", "x64" }) {
            FileAttributes attributes = File.GetAttributes(Path.Combine(root, relative));
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
                throw new InvalidDataException("Invalid component directory.");
        }
        CheckImports(root, "operator");
        CheckImports(root, @"operator\python");
        // One SHA256 instance hashes every file; each ComputeHash call starts fresh.
        using (SHA256 alg = SHA256.Create())
        foreach (KeyValuePair<string, string> item in ReleaseHashes.Files) {
            string path = Path.Combine(root, item.Key);
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new InvalidDataException("Invalid component.");
            using (FileStream stream = File.OpenRead(path)) {
                string digest = BitConverter.ToString(alg.ComputeHash(stream)).Replace("-", "");
                if (!string.Equals(item.Value, digest, StringComparison.Ordinal))
                    throw new InvalidDataException("Component digest mismatch.");
            }
        }
    }
    /// <summary>
    /// Resolves the root to a full path. IO, data, access and crypto failures, including missing
    /// files, become one InvalidOperationException with a reinstall message and the cause as inner
    /// exception. Other exceptions propagate unchanged.
    /// </summary>
    internal static void Verify(string root) {
        try { CheckFiles(Path.GetFullPath(root)); }
        catch (Exception x) {
            if (!(x is IOException) && !(x is InvalidDataException)
                && !(x is UnauthorizedAccessException) && !(x is CryptographicException)) throw;
            throw new InvalidOperationException("Не удалось проверить файлы оператора. Закройте DiagMost и переустановите программу из исходного установщика.", x);
        }
    }
}
