/*
 * Create draws 12 random characters, encrypts an origin alias and pairing key under AES with a key
 * derived from the code, and appends an HMAC over IV and ciphertext to form a base64 box. Resolve
 * normalizes a typed code, sends only its lookup digest to the license service, and passes the
 * returned box to Open. Open checks the HMAC before decrypting, then accepts either an '@'-marked
 * dm1- alias or a subdomain label. Any failure in Open surfaces as one verification error.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Z32Codex;

// Short session codes: 12 characters from an alphabet without the ambiguous I, O, 0 and 1.
// The code keys an AES box that holds the operator's origin alias and pairing key. A lookup sends only
// a digest of the code, never the code itself.
static class ShortCode {
  private const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
  /// <summary>
  /// The use label separates encryption and MAC keys, so one code yields unrelated keys.
  /// </summary>
  private static byte[] Key(string code, string use) {
    using (var hash = SHA256.Create()) return hash.ComputeHash(Trust.Bytes("DiagMost/code/v1/" + use + "/" + code));
  }
  internal static string Normalize(string input) {
    // Spaces and dashes are stripped, so a code typed in lowercase with group dashes is still
    // accepted.
    var code = Regex.Replace((input ?? "").ToUpperInvariant(), @"[\s-]", "");
    if (code.Length != 12 || !Regex.IsMatch(code, @"\A[" + Alphabet + @"]{12}\z")) {
      throw new InvalidOperationException(Lang.T("Введите 12 символов кода сеанса. Буквы I, O и цифры 0, 1 не используются.",
        "Enter the 12-character session code. It excludes the letters I and O and the digits 0 and 1."));
    }
    return code;
  }
  internal static string Lookup(string code) { return Trust.Digest("DiagMost/code/v1/lookup/" + Normalize(code)); }
  internal static string Create(string name, string pair, out string box) {
    var raw = new byte[12];
    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
    // The low 5 bits index a 32-symbol alphabet, and 256 divides evenly by 32, so every symbol is
    // equally likely.
    var code = ""; foreach (var b in raw) code += Alphabet[b & 31];
    // The '@' marker lets Open tell a dm1- alias from a subdomain label.
    var payload = Regex.IsMatch(name, @"\Adm1-[a-f0-9]{32}\z") ? "@" + name : name;
    var plain = Trust.Bytes(payload + "." + pair);
    using (var aes = Aes.Create()) {
      aes.Key = Key(code, "enc"); aes.GenerateIV();
      using (var enc = aes.CreateEncryptor()) {
        var cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
        var packed = new byte[16 + cipher.Length + 32];
        Buffer.BlockCopy(aes.IV, 0, packed, 0, 16); Buffer.BlockCopy(cipher, 0, packed, 16, cipher.Length);
        using (var mac = new HMACSHA256(Key(code, "mac"))) Buffer.BlockCopy(mac.ComputeHash(packed, 0, packed.Length - 32), 0, packed, packed.Length - 32, 32);
        box = Convert.ToBase64String(packed);
      }
    }
    // Inserting at 8 first keeps position 4 unshifted: ABCDEFGHJKLM becomes ABCD-EFGH-JKLM.
    return code.Insert(8, "-").Insert(4, "-");
  }
  internal static OperatorCode Resolve(string input) {
    var code = Normalize(input);
    var found = LicenseApi.Post("resolve", new { lookup = Lookup(code) });
    return Open(code, LicenseApi.Get(found, "box"));
  }
  internal static OperatorCode Open(string input, string box) {
    var code = Normalize(input);
    try {
      var packed = Convert.FromBase64String(box);
      // The smallest box is 16 IV bytes, one 16-byte cipher block and 32 MAC bytes, which is 64;
      // the limit of 176 allows up to 128 cipher bytes.
      if (packed.Length < 64 || packed.Length > 176 || packed.Length % 16 != 0) throw new InvalidDataException();
      int diff = 0;
      using (var mac = new HMACSHA256(Key(code, "mac"))) {
        var expected = mac.ComputeHash(packed, 0, packed.Length - 32);
        // All 32 bytes are always compared, so timing does not reveal where a mismatch occurs.
        for (int i = 0; i < 32; i++) diff |= expected[i] ^ packed[packed.Length - 32 + i];
      }
      if (diff != 0) throw new InvalidDataException();
      using (var aes = Aes.Create()) {
        var iv = new byte[16]; Buffer.BlockCopy(packed, 0, iv, 0, 16);
        using (var dec = aes.CreateDecryptor(Key(code, "enc"), iv)) {
          // The ciphertext lies between the 16-byte IV and the 32-byte MAC, which is length minus
          // 48.
          var plain = Encoding.ASCII.GetString(dec.TransformFinalBlock(packed, 16, packed.Length - 48));
          var direct = Regex.Match(plain, @"\A@dm1-([a-f0-9]{32})\.([a-f0-9]{32})\z");
          if (direct.Success) {
            return new OperatorCode { Origin = PublicRoot.Endpoint + "/direct/" + direct.Groups[1].Value, Key = direct.Groups[2].Value, Direct = true };
          }
          var parts = Regex.Match(plain, @"\A([a-z0-9-]{1,63})\.([a-f0-9]{32})\z");
          if (!parts.Success) throw new InvalidDataException();
          return new OperatorCode { Origin = "https://" + parts.Groups[1].Value + ".trycloudflare.com", Key = parts.Groups[2].Value };
        }
      }
    } catch (Exception x) {
      throw new InvalidDataException(Lang.T("Не удалось проверить код сеанса. Запросите новый код.", "Could not verify the session code. Ask for a new code."), x);
    }
  }
}
