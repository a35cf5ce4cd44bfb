/*
 * Binds an Operator license to one Windows user on one machine and signs requests with a
 * non-exportable RSA device key. A container name built from the machine GUID and the user SID
 * names both the device key and the DPAPI entropy, so the license file only unseals for that user
 * and key. Activation sends a signed request, checks the signed grant that comes back and stores
 * it. Later proofs re-read and check that grant, then sign edge, direct, download or session
 * messages. BundleIntegrity separately checks installed files against the release hash table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Z32Codex;

internal static class Activation {
  /// <summary>
  /// Read treats any license file without this marker as unsealed legacy text.
  /// </summary>
  private const string LicensePrefix = "DM3:";
  /// <summary>
  /// License id the server last reported as revoked, expired or invalid in Proof. It is kept only
  /// in memory, so a restart forgets it, and ActivateAsync clears it. Volatile so other threads see
  /// the change.
  /// </summary>
  private static volatile string blocked;
  /// <summary>
  /// The result is the prefix plus Scope plus the uppercase hex SHA-256 of "MachineGuid|user SID",
  /// which is 64 characters. A different Windows user or machine gives a different name, so that
  /// user sees no key and no readable license.
  /// </summary>
  internal static string Container() {
    string machine;
    // The 64-bit registry view makes 32-bit and 64-bit processes read the same MachineGuid.
    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
      using (RegistryKey cryptography = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
        machine = cryptography == null ? null : cryptography.GetValue("MachineGuid") as string;
      }
    }
    if (String.IsNullOrWhiteSpace(machine)) {
      throw new InvalidOperationException(Lang.T("Не удалось определить компьютер.",
        "Could not identify this PC."));
    }
    using (SHA256 sha = SHA256.Create()) {
      return "DiagMost.Operator.v2." + Scope + "." + BitConverter.ToString(
        sha.ComputeHash(Encoding.UTF8.GetBytes(machine + "|" +
          System.Security.Principal.WindowsIdentity.GetCurrent().User.Value))).Replace("-", "");
    }
  }

  /// <summary>
  /// Test mode turns off preferHardware, so only software CSP keys are used there.
  /// </summary>
  internal static DeviceKey Device(bool create = false) { return DeviceKey.Open(Container(), create, !IsTest); }

  internal static bool IsTest { get { return PublicRoot.TestMode; } }

  /// <summary>
  /// First 24 characters of a digest of the embedded constant. The value appears in both the
  /// container name and the license file name, so changing the constant orphans existing keys and
  /// licenses.
  /// </summary>
  private static string Scope { get { return Trust.Digest(
"BgIAAAAkAABSU0ExAAgAAAEAAQDx0w163LD1ZEOXIyBxbowwofJyp4k6NisV9Vvob5V8M7hIrrJVLmHsS4l" +
"hL8+PLB/ZfcBOQxjToF1iG5FrWBdWa/Cl9tlztoNbeke6ZUP+PANgwTKicN8DLzDw7qoUkradStnhA/QYh" +
"hcQ2THwFAY+q4bX934Sl9ygd6obVqlQaEyDh+FMh0y+SQIV6iSXLSGHDoD0QKhrbt4oSC/5QnxxtjE7Top" +
"ABv/yoMknPK10bOGFpEfu39Wfh27ioXorac7EdXCKqzvSBorL2C3JRqiWJRzrA9HofXteuaYi5iRmjKK0ZB69gGZzq+Z0ouedHdeoC+V8urT7gyeLMz1x712m").Substring(0, 24); } }
  /// <summary>
  /// The file name depends only on Scope. Users are separated by the profile folder and by the
  /// DPAPI sealing.
  /// </summary>
  internal static string Location { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiagMost", "licenses", Scope + ".lic"); } }

  /// <summary>
  /// DPAPI entropy tied to the container, so a file sealed for one container cannot be unsealed
  /// with another's entropy.
  /// </summary>
  private static byte[] Binding() {
    return Trust.Bytes("DiagMost/license/v3/" + Container());
  }
  /// <summary>
  /// Protects with machine scope first and then user scope. Unsealing therefore needs both the same
  /// machine and the same Windows user. The output is the marker followed by base64.
  /// </summary>
  private static string Seal(string grant) {
    byte[] entropy = Binding();
    byte[] local = ProtectedData.Protect(Trust.Bytes(grant), entropy, DataProtectionScope.LocalMachine);
    byte[] user = ProtectedData.Protect(local, entropy, DataProtectionScope.CurrentUser);
    return LicensePrefix + Convert.ToBase64String(user);
  }
  /// <summary>
  /// Unwraps in the reverse order of Seal and assumes the caller has already seen the marker. Bad
  /// base64 or a wrong user, machine or entropy throws, and Read turns that into null.
  /// </summary>
  private static string Unseal(string value) {
    byte[] entropy = Binding();
    byte[] user = Convert.FromBase64String(value.Substring(LicensePrefix.Length));
    byte[] local = ProtectedData.Unprotect(user, entropy, DataProtectionScope.CurrentUser);
    return Encoding.ASCII.GetString(ProtectedData.Unprotect(local, entropy, DataProtectionScope.LocalMachine));
  }
  /// <summary>
  /// Writes to a unique temp file, then replaces or moves it into place, so readers never see a
  /// half-written file. The lock file is opened with FileShare.None and is deleted on close. A
  /// second writer therefore gets an IOException while the lock is held.
  /// </summary>
  private static void Store(string grant, bool upgrade) {
    string path = Location;
    string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    using (FileStream guard = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite,
      FileShare.None, 1, FileOptions.DeleteOnClose)) {
      // In upgrade mode, only a legacy file whose plain text still equals the grant is rewritten.
      // If the file is missing, changed or already sealed, the call returns without writing.
      if (upgrade && (!File.Exists(path) || File.ReadAllText(path).Trim() != grant)) return;
      try {
        File.WriteAllText(temporary, Seal(grant), Encoding.ASCII);
        // File.Replace needs an existing destination, so the first write uses Move.
        if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
      } finally {
        // Removes the temp file only when Seal, Replace or Move failed partway; after success it
        // is already gone.
        if (File.Exists(temporary)) File.Delete(temporary);
      }
    }
  }

  private static string[] Read() { bool legacy; return Read(out legacy); }
  /// <summary>
  /// Returns the six fields [id, public blob, nonce, expiry, until, signature] or null. The grant
  /// is checked as an "activate" grant with an empty origin and hash, as Request issued it. It must
  /// also belong to this device's current public key. Only the four listed exception types become
  /// null.
  /// </summary>
  private static string[] Read(out bool legacy) {
    legacy = false;
    try {
      string path = Location;
      // A size cap of 16 KiB stops large files being read before any check runs.
      if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024) return null;
      string value = File.ReadAllText(path).Trim();
      legacy = !value.StartsWith(LicensePrefix, StringComparison.Ordinal);
      string raw = legacy ? value : Unseal(value);
      // Caps the length of the decoded text as well.
      if (raw.Length > 1600) return null;
      string[] p = raw.Split('.');
      if (p.Length != 6 || !Trust.Grant("activate", p[0], p[1], p[2], "", "", p[3], p[4], p[5])) return null;
      // Opens without creating. A missing key throws a CryptographicException, which yields null.
      using (DeviceKey key = Device(false)) return key.PublicBlob == p[1] ? p : null;
    } catch (IOException) { return null;
    } catch (UnauthorizedAccessException) { return null;
    } catch (CryptographicException) { return null;
    } catch (FormatException) { return null; }
  }
  /// <summary>
  /// An expiry of "0" means perpetual. Otherwise the license has expired once expiry is at or
  /// before Trust.Now(); for example, expiry 1000 with now 1000 counts as expired.
  /// </summary>
  private static bool Expired(string[] p) { return p[3] != "0" &&
    !(Int64.Parse(p[3], CultureInfo.InvariantCulture) > Trust.Now()); }
  /// <summary>
  /// Each of these properties re-reads, unseals and verifies the file, and opens the device key, on
  /// every access.
  /// </summary>
  internal static string LicenseId { get { string[] p = Read(); return p == null ? "" : p[0]; } }
  internal static bool IsActive { get { string[] p = Read(); return p != null && blocked != p[0] && !Expired(p); } }
  internal static string Status { get { return FormatStatus(false); } }
  /// <summary>
  /// Checks run in this order: not activated, expired, revoked, perpetual, dated. So an expired
  /// license that was also revoked shows "Expired".
  /// </summary>
  internal static string FormatStatus(bool detailed) {
    string[] p = Read();
    if (p == null) return Lang.T("Не активирована", "Not activated");
    if (Expired(p)) return Lang.T("Срок истёк", "Expired");
    if (blocked == p[0]) return Lang.T("Отозвана", "Revoked");
    if (p[3] == "0") return detailed ? Lang.T("Активна  ·  Бессрочная", "Active  ·  Perpetual")
      : Lang.T("Бессрочная", "Perpetual");
    // Expiry is Unix seconds; for example, 86400 is 2 Jan 1970 00:00 UTC, shown in local time.
    DateTime e = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(
      Int64.Parse(p[3], CultureInfo.InvariantCulture)).ToLocalTime();
    return (detailed ? Lang.T("Активна до ", "Active until ") : Lang.T("До ", "Until ")) +
      e.ToString(Lang.T("dd.MM.yyyy HH:mm", "dd MMM yyyy HH:mm"), CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Signs the request with the device key and a fresh nonce, then verifies the response. The
  /// grant's signature covers this key's blob and this nonce, which ties it to this request. An
  /// empty id, as in activation, accepts any returned id. Trust.Fresh checks expiry and until
  /// against the current time.
  /// </summary>
  private static string[] Request(DeviceKey key, string action, string code, string id, string origin,
      string hash, string lookup, string box) {
    string pub = key.PublicBlob, nonce = Guid.NewGuid().ToString("N");
    // The fields are joined with "/" in a fixed order that the signature covers. The session
    // lookup and box are appended only for that action.
    string text = "DiagMost/request/v2/" + action + "/" + code + "/" + id + "/" + pub + "/" + nonce +
      "/" + origin + "/" + hash;
    if (action == "session") text += "/" + lookup + "/" + box;
    var values = new Dictionary<string, string> {
      {"id", id}, {"code", code}, {"pub", pub}, {"nonce", nonce}, {"origin", origin}, {"pair", hash},
      {"sig", key.Sign(text)}};
    if (action == "session") { values.Add("lookup", lookup); values.Add("box", box); }
    Dictionary<string, string> o = LicenseApi.Post(action, values);
    string gotId = LicenseApi.Get(o, "id"), expiry = LicenseApi.Get(o, "expiry");
    string until = LicenseApi.Get(o, "until"), signature = LicenseApi.Get(o, "signature");
    if ((id != "" && gotId != id) || !Trust.Grant(action, gotId, pub, nonce, origin, hash,
        expiry, until, signature) || !Trust.Fresh(expiry, until, Trust.Now()))
      throw new InvalidDataException(Lang.T(
        "Не удалось проверить подпись или срок действия разрешения. Проверьте часы Windows.",
        "Could not verify the authorization signature or expiry date. Check your Windows clock."));
    // Same field order as the license file, so joining with "." gives exactly what Store writes
    // and Read splits.
    return new string[] {gotId, pub, nonce, expiry, until, signature};
  }

  /// <summary>
  /// Runs on the thread pool. The key is upper-cased and stripped of whitespace and hyphens, so
  /// "ab12-cd34 …" becomes "AB12CD34…". It must then be exactly 32 hex characters.
  /// </summary>
  internal static Task ActivateAsync(string input) {
    return Task.Run(delegate() {
      string code = Regex.Replace((input ?? "").ToUpperInvariant(), @"[\s-]", "");
      if (!Regex.IsMatch(code, @"\A[A-F0-9]{32}\z")) throw new InvalidOperationException(
        Lang.T("Код активации должен содержать 32 символа от 0 до 9 и от A до F.",
        "Enter a 32-character activation key using 0–9 and A–F."));
      // Store's lock and temp files need the licenses folder to exist first.
      Directory.CreateDirectory(Path.GetDirectoryName(Location));
      using (DeviceKey key = Device(true)) {
        string[] g = Request(key, "activate", code, "", "", "", "", "");
        Store(String.Join(".", g), false);
        // Clears any revoke marker so the new grant is usable at once.
        blocked = null;
      }
    });
  }

  internal static string EdgeProof() { return TransportProof(null); }
  /// <summary>
  /// The room must pass Trust.Hex with length 64 before it is signed.
  /// </summary>
  internal static string DirectProof(string room) {
    if (!Trust.Hex(room, 64)) throw new InvalidDataException(
      Lang.T("Некорректный идентификатор соединения.", "Invalid connection ID."));
    return TransportProof(room);
  }
  /// <summary>
  /// Needs a valid, unexpired, unblocked license and the same device key it was issued to. Signs
  /// the edge or direct text with id, time, nonce and, for direct, the room. Returns base64 JSON
  /// without the room, so the receiver must already know it.
  /// </summary>
  private static string TransportProof(string room) {
    string[] p = Read();
    if (p == null || Expired(p) || blocked == p[0]) throw new InvalidOperationException(
      Lang.T("Требуется лицензия оператора.", "An Operator license is required."));
    string now = Trust.Now().ToString(CultureInfo.InvariantCulture), nonce = Guid.NewGuid().ToString("N");
    using (DeviceKey key = Device(false)) {
      if (key.PublicBlob != p[1]) throw new InvalidOperationException(
        Lang.T("Ключ устройства изменился.", "The device key has changed."));
      string prefix = room == null ? "DiagMost/edge/v1/" + p[0] + "/" + now + "/" + nonce :
        "DiagMost/direct/v1/" + p[0] + "/" + now + "/" + nonce + "/" + room;
      string signature = key.Sign(prefix);
      string json = new JavaScriptSerializer().Serialize(new Dictionary<string, string> {
        {"id", p[0]}, {"time", now}, {"nonce", nonce}, {"sig", signature}});
      return Convert.ToBase64String(Encoding.ASCII.GetBytes(json));
    }
  }

  /// <summary>
  /// Expects "version/sha256", for example "1.2.3/" plus 64 lowercase hex characters. Unlike
  /// TransportProof, it returns the JSON text without base64.
  /// </summary>
  internal static string DownloadProof(string reference) {
    string[] p = Read();
    if (p == null || Expired(p) || blocked == p[0]) throw new InvalidOperationException(
      Lang.T("Для скачивания нужна действующая лицензия оператора на этом ПК.",
             "You need an active Operator license on this PC to download the update."));
    if (!Regex.IsMatch(reference, @"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}/[a-f0-9]{64}\z"))
      throw new InvalidDataException(Lang.T("Некорректные данные обновления.", "Invalid update information."));
    // The regex allows exactly one "/", so parts has two entries.
    string[] parts = reference.Split('/');
    string now = Trust.Now().ToString(CultureInfo.InvariantCulture), nonce = Guid.NewGuid().ToString("N");
    using (DeviceKey key = Device(false)) {
      if (key.PublicBlob != p[1]) throw new InvalidOperationException(
        Lang.T("Ключ устройства изменился.", "The device key has changed."));
      string sig = key.Sign("DiagMost/download/v1/" + p[0] + "/" + reference + "/" + now + "/" + nonce);
      string json = new JavaScriptSerializer().Serialize(new Dictionary<string, string> {
        {"id", p[0]}, {"version", parts[0]}, {"sha256", parts[1]}, {"time", now}, {"nonce", nonce},
        {"sig", sig}});
      return json;
    }
  }

  /// <summary>
  /// "dm1-" followed by 32 lowercase hex characters maps to the direct endpoint path using those 32
  /// characters. Any other name becomes a tunnel host name.
  /// </summary>
  internal static string SessionOrigin(string name) {
    if (Regex.IsMatch(name, @"\Adm1-[a-f0-9]{32}\z"))
      return PublicRoot.Endpoint + "/direct/" + name.Substring(4);
    return "https://" + name + ".trycloudflare.com";
  }

  /// <summary>
  /// Checks the license, creates the short code and box, and asks the server for a session grant
  /// bound to the origin and a hash of the pair. Then signs the origin, the pair and the grant
  /// signature. Returns the six grant fields plus that signature, joined with ".".
  /// </summary>
  internal static string Proof(string name, string pair, out string code) {
    bool legacy;
    string[] p = Read(out legacy);
    if (p == null || Expired(p) || blocked == p[0]) throw new InvalidOperationException(
      Lang.T("Активируйте лицензию оператора для этого ПК.", "Activate the Operator license on this PC."));
    string origin = SessionOrigin(name), box;
    code = ShortCode.Create(name, pair, out box);
    using (DeviceKey key = Device(false)) {
      if (key.PublicBlob != p[1]) throw new InvalidOperationException(
        Lang.T("Ключ устройства изменился.", "The device key has changed."));
      try {
        string[] g = Request(key, "session", "", p[0], origin, Trust.PairHash(pair),
          ShortCode.Lookup(code), box);
        string message = key.Sign("DiagMost/session/v2/" + origin + "/" + pair + "/" + g[5]);
        // Reseals a legacy license file only after the server accepted this license.
        if (legacy) Store(String.Join(".", p), true);
        return String.Join(".", g) + "." + message;
      } catch (LicenseFailure failure) {
        // Only these reasons block the license for this process; other failures, such as network
        // errors, leave it usable.
        if (failure.Reason == "revoked" || failure.Reason == "expired" ||
            failure.Reason == "invalid") blocked = p[0];
        throw;
      }
    }
  }
}

/// <summary>
/// Wraps a 2048-bit RSA key that cannot be exported, held either by the platform crypto provider or
/// in a software CSP container. PublicBlob uses the CSP public-blob format for both kinds, so it
/// compares directly with the license's stored blob.
/// </summary>
internal sealed class DeviceKey : IDisposable {
  private static readonly CngProvider Platform = new CngProvider("Microsoft Platform Crypto Provider");
  private const string ProviderPath = @"Software\ZALVOZO Systems\DiagMost\PlatformKeys";
  private readonly RSA key;
  internal string PublicBlob { get; private set; }
  private DeviceKey(RSA rsa) {
    key = rsa;
    try {
      RSACryptoServiceProvider csp = rsa as RSACryptoServiceProvider;
      // Rejects keys of the wrong size and CSP keys that are public-only or exportable. The RSA
      // object is disposed on any failure.
      if (rsa.KeySize != 2048 || (csp != null && (csp.PublicOnly ||
          csp.CspKeyContainerInfo.Exportable))) throw new CryptographicException(
Lang.T("Для активации нужен неизвлекаемый ключ RSA-2048.", "Activation requires a non-exportable RSA-2048 key."));
      PublicBlob = csp == null ? ToPublicBlob(rsa.ExportParameters(false)) :
        Convert.ToBase64String(csp.ExportCspBlob(false));
    } catch { rsa.Dispose(); throw; }
  }
  /// <summary>
  /// Converts CNG parameters to the CSP blob layout. It accepts only exponent 65537 and a 256-byte
  /// modulus whose top bit is set. The modulus bytes are copied reversed, after a fixed header.
  /// </summary>
  private static string ToPublicBlob(RSAParameters p) {
    if (p.Exponent.Length != 3 || p.Exponent[0] != 1 || p.Exponent[1] != 0 ||
        p.Exponent[2] != 1 || p.Modulus.Length != 256 || (p.Modulus[0] & 0x80) == 0)
      throw new CryptographicException(Lang.T("Неподходящий открытый ключ RSA.",
        "Invalid RSA public key."));
    byte[] header = {6, 2, 0, 0, 0, 36, 0, 0, 82, 83, 65, 49, 0, 8, 0, 0, 1, 0, 1, 0};
    byte[] blob = new byte[header.Length + p.Modulus.Length];
    Buffer.BlockCopy(header, 0, blob, 0, header.Length);
    for (int i = 0; i < p.Modulus.Length; i++) blob[header.Length + i] = p.Modulus[p.Modulus.Length - 1 - i];
    return Convert.ToBase64String(blob);
  }
  /// <summary>
  /// Produces a SHA-256 PKCS#1 v1.5 signature, encoded as base64. The CSP path uses the
  /// string-named hash overload.
  /// </summary>
  internal string Sign(string text) {
    byte[] data = Trust.Bytes(text);
    RSACryptoServiceProvider csp = key as RSACryptoServiceProvider;
    byte[] signature = csp == null ? key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) :
      csp.SignData(data, "SHA256");
    return Convert.ToBase64String(signature);
  }
  /// <summary>
  /// With create, the CSP makes a non-exportable key if none exists; otherwise only an existing key
  /// is used. NoPrompt prevents any UI.
  /// </summary>
  private static DeviceKey Software(string container, bool create) {
    CspParameters p = new CspParameters(24, null, container) {
      KeyNumber = 2, Flags = CspProviderFlags.NoPrompt |
        (create ? CspProviderFlags.UseNonExportableKey : CspProviderFlags.UseExistingKey)
    };
    return new DeviceKey(new RSACryptoServiceProvider(2048, p) { PersistKeyInCsp = true });
  }
  /// <summary>
  /// Creates a signing-only, non-exportable 2048-bit platform key, or opens an existing one
  /// silently. Ephemeral, machine-wide or exportable keys are refused.
  /// </summary>
  private static DeviceKey Hardware(string container, bool create) {
    CngKey cng;
    if (create) {
      CngKeyCreationParameters p = new CngKeyCreationParameters { Provider = Platform,
        KeyUsage = CngKeyUsages.Signing, ExportPolicy = CngExportPolicies.None };
      p.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
      cng = CngKey.Create(CngAlgorithm.Rsa, container, p);
    } else cng = CngKey.Open(container, Platform, CngKeyOpenOptions.Silent);
    using (cng) {
      if (cng.IsEphemeral || cng.IsMachineKey || cng.ExportPolicy != CngExportPolicies.None)
        throw new CryptographicException(Lang.T("Проверьте параметры ключа TPM.", "Check the TPM key settings."));
      return new DeviceKey(new RSACng(cng));
    }
  }
  /// <summary>
  /// Order: a hardware key recorded in HKCU must match its stored digest, or the call throws. Next
  /// comes an existing software key, then a detected or newly made hardware key that must pass a
  /// sign-and-verify self-test. A failed self-test falls back to a new software key, unless a
  /// hardware key already existed. A new hardware key's digest is recorded so later opens take the
  /// first branch.
  /// </summary>
  private static DeviceKey Select(string container, bool create, bool preferHardware) {
    string known = null;
    if (preferHardware) using (RegistryKey keys = Registry.CurrentUser.OpenSubKey(ProviderPath))
      if (keys != null) known = keys.GetValue(container) as string;
    if (known != null) {
      DeviceKey hardware = Hardware(container, false);
      if (Trust.Digest(hardware.PublicBlob) == known) return hardware;
      hardware.Dispose();
      throw new CryptographicException(Lang.T(
        "Изменился ключ TPM. Запросите перенос лицензии.", "The TPM key has changed. Request a license transfer."));
    }
    // An existing software container keeps its identity. This path never
    // depends on TPM availability or forces an interactive prompt.
    try { return Software(container, false); }
    catch (CryptographicException e) { if (e.HResult != unchecked((int)0x80090016) &&
      e.HResult != unchecked((int)0x8009000d)) throw; }
    bool exists = false;
    if (preferHardware) try { exists = CngKey.Exists(container, Platform, CngKeyOpenOptions.Silent); }
      catch (CryptographicException) {} catch (PlatformNotSupportedException) {}
    // When not creating, having no key at all is an error.
    if (!exists && !create) throw new CryptographicException(
      Lang.T("Ключ активации на этом ПК не найден.", "No activation key found on this PC."));
    if (preferHardware) {
      DeviceKey created = null;
      try {
        created = Hardware(container, !exists);
        if (!Trust.Check(created.PublicBlob, "DiagMost/platform-key/self-test/v1",
          created.Sign("DiagMost/platform-key/self-test/v1")))
          throw new CryptographicException(Lang.T("Не удалось проверить ключ TPM.", "Could not verify the TPM key."));
      } catch (CryptographicException) {
        // An existing hardware key is never silently swapped for a software one.
        if (created != null) created.Dispose(); if (exists) throw;
        return Software(container, true);
      } catch (PlatformNotSupportedException) {
        if (created != null) created.Dispose(); if (exists) throw;
        return Software(container, true);
      }
      try { using (RegistryKey keys = Registry.CurrentUser.CreateSubKey(ProviderPath)) keys.SetValue(
        container, Trust.Digest(created.PublicBlob), RegistryValueKind.String); return created; }
      catch { created.Dispose(); throw; }
    }
    return Software(container, true);
  }
  /// <summary>
  /// Opening needs no lock. Creation is serialized across processes in the session by a named mutex
  /// derived from the container. The wait lasts up to 20 seconds, and an abandoned mutex counts as
  /// acquired.
  /// </summary>
  internal static DeviceKey Open(string container, bool create, bool preferHardware) {
    if (!create) return Select(container, false, preferHardware);
    using (Mutex mutex = new Mutex(false, "Local\\DiagMost.Key." + Trust.Digest(container))) {
      try { if (!mutex.WaitOne(TimeSpan.FromSeconds(20))) throw new CryptographicException(
        Lang.T("Другой процесс выполняет активацию. Повторите позже.", "Activation is already in progress. Try again later.")); }
      catch (AbandonedMutexException) {}
      try { return Select(container, true, preferHardware); } finally { mutex.ReleaseMutex(); }
    }
  }
  /// <summary>Removes only the explicitly selected software test value.</summary>
  internal void DeleteForTest() {
    if (!PublicRoot.TestMode) throw new InvalidOperationException();
    RSACryptoServiceProvider csp = key as RSACryptoServiceProvider; if (csp == null) throw new InvalidOperationException();
    // Invalidates this handle and clears it. The next create call asks the CSP
    // for a fresh keypair even though the same container name is reused.
    csp.PersistKeyInCsp = false; csp.Clear();
  }
  /// <summary>
  /// Releases only the in-memory handle; the persisted key stays.
  /// </summary>
  public void Dispose() { key.Dispose(); }
}

/// <summary>Installed operator files must match the release hashes.</summary>
internal static class BundleIntegrity {
  /// <summary>
  /// Extensions treated as loadable code. Any such file in the scanned folders must be listed in
  /// ReleaseHashes.Files.
  /// </summary>
  private static readonly HashSet<string> Loadable = new HashSet<string>(new string[]
    {".py", ".pyw", ".pyc", ".pyo", ".pyd", ".dll", ".exe", ".zip", ".pth", "._pth", ".manifest", ".local"},
    StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Scans one folder without recursing and rejects reparse points. The only subdirectory allowed
  /// is operator\python inside operator, so any subdirectory of operator\python throws. Files with
  /// other extensions are ignored.
  /// </summary>
  private static void CheckImports(string root, string folder) {
    foreach (string path in Directory.EnumerateFileSystemEntries(Path.Combine(root, folder))) {
      string relative = Path.Combine(folder, Path.GetFileName(path));
      FileAttributes a = File.GetAttributes(path);
      if ((a & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked component directory or module.");
      if ((a & FileAttributes.Directory) != 0) {
        if (!relative.Equals(@"operator\python", StringComparison.OrdinalIgnoreCase))
          throw new InvalidDataException("Unexpected Python import directory.");
      } else if (Loadable.Contains(Path.GetExtension(path)) && !ReleaseHashes.Files.ContainsKey(relative))
        throw new InvalidDataException("Unexpected executable component.");
    }
  }
  /// <summary>
  /// First checks that the five folders are real directories, not links. Then it runs the import
  /// scans and hashes every listed file. Hashes are compared ordinally against uppercase hex, so
  /// the table's values must be uppercase.
  /// </summary>
  private static void CheckFiles(string root) {
    // The empty entry is the root folder itself.
    foreach (string folder in new string[] {"", "operator", @"operator\python", "x86", "x64"}) {
      FileAttributes a = File.GetAttributes(Path.Combine(root, folder));
      if ((a & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
        throw new InvalidDataException("Invalid component directory.");
    }
    CheckImports(root, "operator"); CheckImports(root, @"operator\python");
    using (SHA256 sha = SHA256.Create()) {
      foreach (KeyValuePair<string, string> item in ReleaseHashes.Files) {
        string path = Path.Combine(root, item.Key);
        // Listed entries must be plain files. A missing one throws an IOException, which Verify
        // wraps.
        if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
          throw new InvalidDataException("Invalid component.");
        using (FileStream stream = File.OpenRead(path)) {
          string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
          if (!String.Equals(item.Value, actual, StringComparison.Ordinal))
            throw new InvalidDataException("Component digest mismatch.");
        }
      }
    }
  }
  /// <summary>
  /// Resolves the root to a full path. IO, data, access and crypto errors are wrapped into a
  /// localized message, with the original as the inner exception. Other exceptions propagate
  /// unchanged.
  /// </summary>
  internal static void Verify(string root) {
    try { CheckFiles(Path.GetFullPath(root)); }
    catch (Exception e) {
      if (!(e is IOException) && !(e is InvalidDataException) &&
          !(e is UnauthorizedAccessException) && !(e is CryptographicException)) throw;
      throw new InvalidOperationException(Lang.T(
        "Не удалось проверить файлы оператора. Закройте DiagMost и переустановите программу из исходного установщика.",
        "Could not verify the Operator files. Close DiagMost and reinstall it using the original installer."), e);
    }
  }
}
