/*
 * Verifies signed session authorizations with RSA public keys. Accept splits an eight-field dotted
 * answer. It checks that a grant signed with the PublicRoot key covers the embedded session key,
 * host, pair hash and time limits, and that the grant is still current. It then checks a second
 * signature, made with the session key, over the host and pair. Only when all of these pass does
 * it return the first field; any failure throws the same InvalidDataException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Z32Codex {
    static class Trust {
        internal static byte[] Bytes(string text) { return Encoding.ASCII.GetBytes(text); }
        internal static string Digest(string text) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Bytes(text))).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Takes the first 32 hex characters of the digest of a fixed prefix plus the pair. The
        /// grant signs this value instead of the pair itself.
        /// </summary>
        internal static string PairHash(string pair) { return Digest("DiagMost/pair/v2/" + pair).Substring(0, 32); }
        internal static bool Hex(string x, int length) { return x != null && x.Length == length && Regex.IsMatch(x, "\\A[0-9a-f]+\\z"); }
        internal static bool Check(string pub, string text, string sig) {
            // 368 base64 characters decode to a 276-byte CryptoAPI public key blob: type byte
            // 0x06, an 8-byte header, a 12-byte RSA header and a 256-byte modulus. 344 characters
            // decode to a 256-byte signature.
            if (pub == null || sig == null || pub.Length != 368 || sig.Length != 344) return false;
            try { byte[] key = Convert.FromBase64String(pub), sign = Convert.FromBase64String(sig);
                // Encoding the signature again must give back the same text, which rejects
                // non-canonical base64.
                if (key.Length != 276 || key[0] != 0x06 || sign.Length != 256 || Convert.ToBase64String(sign) != sig) return false;
                // An ephemeral key in provider type 24 keeps nothing in a key container. Only a
                // public-only 2048-bit key whose SHA-256 signature over the ASCII text verifies
                // passes.
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey })) { rsa.PersistKeyInCsp = false; rsa.ImportCspBlob(key); return rsa.PublicOnly && rsa.KeySize == 2048 && rsa.VerifyData(Bytes(text), "SHA256", sign); }
            } catch (CryptographicException) { return false; } catch (FormatException) { return false; }
        }
        internal static bool Grant(string action, string id, string pub, string nonce, string origin, string hash, string expiry, string until, string sig) {
            long expires, valid;
            // expiry is 0 or a 10 to 11 digit number no greater than 253402300799. until is
            // exactly 10 digits with no leading zero. pub, origin and hash are checked only
            // through the signature.
            if (!Hex(id, 32) || !Hex(nonce, 32) || expiry == null || until == null ||
                !Regex.IsMatch(expiry, "\\A(0|[1-9][0-9]{9,10})\\z") || !Regex.IsMatch(until, "\\A[1-9][0-9]{9}\\z") ||
                !long.TryParse(expiry, NumberStyles.None, CultureInfo.InvariantCulture, out expires) || expires > 253402300799L ||
                !long.TryParse(until, NumberStyles.None, CultureInfo.InvariantCulture, out valid)) return false;
            return Check(PublicRoot.Blob, "DiagMost/grant/v2/" + action + "/" + id + "/" + pub + "/" + nonce + "/" + origin + "/" + hash + "/" + expiry + "/" + until, sig);
        }
        /// <summary>
        /// until must lie in (now, now + 720], at most 12 minutes ahead. expiry 0 means no limit;
        /// otherwise it must still be in the future. Example: now 1700000000 accepts until
        /// 1700000300 but not 1700000721. Parsing assumes Grant has already checked both formats.
        /// </summary>
        internal static bool Fresh(string expiry, string until, long now) { long expires = long.Parse(until, CultureInfo.InvariantCulture), old = long.Parse(expiry, CultureInfo.InvariantCulture); return expires > now && expires <= now + 720 && (old == 0 || old > now); }
        internal static string Accept(string answer, string host, string pair, long now) {
            // The host must match one of two fixed https patterns, and the same host string is
            // signed in both the grant and the session signature.
            if (answer != null && answer.Length < 1600 && Hex(pair, 32) && host != null && Regex.IsMatch(host, "\\Ahttps://(?:[a-z0-9-]{1,63}\\.trycloudflare\\.com|diagmost\\.evtario\\.example/direct/[a-f0-9]{32})\\z")) {
                string[] fields = answer.Split('.');
                // Fields are, in order: the returned value, id, session key, nonce, expiry, until,
                // grant signature and session signature. Grant runs before Fresh, so Fresh only
                // parses numbers that have been checked.
                if (fields.Length == 8 && Hex(fields[0], 64) && Grant("session", fields[1], fields[2], fields[3], host, PairHash(pair), fields[4], fields[5], fields[6]) && Fresh(fields[4], fields[5], now) && Check(fields[2], "DiagMost/session/v2/" + host + "/" + pair + "/" + fields[6], fields[7])) return fields[0];
            }
            throw new InvalidDataException(Lang.T("Не удалось проверить разрешение на сеанс. Проверьте код, часы и версию DiagMost на обоих ПК.", "Could not verify session authorization. Check the code, clock and DiagMost version on both PCs."));
        }
        /// <summary>
        /// Whole seconds since the Unix epoch, computed from UTC ticks.
        /// </summary>
        internal static long Now() { return (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000000L; }
    }
}
