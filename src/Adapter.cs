using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

// A J2534 adapter the user may pick. The library has been validated locally as a Windows DLL
// matching the bitness of the registry view it was registered in.
internal sealed class Adapter {
    public string Key, Label, Library, Family;
    public RegistryView View;   // registry view the registration was read from

    public override string ToString() {
        return Label + " (" + (View == RegistryView.Registry64 ? "64" : "32") + Lang.T(" бит)", "-bit)");
    }

    // Purely descriptive classification — this never grants any software access. Normalise by
    // removing whitespace, dots, underscores and dashes, then require an isolated Scanmatik
    // generation. Do not accept unrelated SM-prefixed products.
    internal static string Identify(string identity) {
        string n = Regex.Replace(identity.ToUpperInvariant(), @"[\s._-]+", "");
        // Mongoose is tested first, so an identity that mentions both Mongoose and Scanmatik is
        // classed as Mongoose.
        if (n.Contains("MONGOOSE")) return "Mongoose";
        // "SM 2 PRO" normalises to "SM2PRO" and matches; "SM 20" becomes "SM20" and is rejected by
        // the digit lookahead.
        if (Regex.IsMatch(n, @"(?:SCANMATIK|СКАНМАТИК|SM)2(?!\d)")) return "SM2";
        if (Regex.IsMatch(n, @"(?:SCANMATIK|СКАНМАТИК|SM)3(?!\d)")) return "SM3";
        return "Other";
    }

    // Accept only a real local PE file which is a DLL of the expected machine type. %VAR% is
    // expanded only inside this process for the display path. Nothing is loaded or run.
    private static string DriverPath(string raw, RegistryView view) {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // %ProgramFiles% on a 64-bit host is "Program Files" for 64-bit processes but "Program Files
        // (x86)" for 32-bit ones. Map the placeholder to the view the registration actually came
        // from; an explicit literal path is left exactly as written.
        bool is64 = view == RegistryView.Registry64;
        if (Environment.Is64BitOperatingSystem) {
            // ProgramW6432 holds the 64-bit folder whatever this process's bitness is.
            string pf = Environment.GetEnvironmentVariable(is64 ? "ProgramW6432" : "ProgramFiles(x86)");
            if (!string.IsNullOrEmpty(pf)) {
                // The evaluator inserts pf literally, so a '$' in the folder name is never read as
                // a substitution token.
                raw = Regex.Replace(raw, @"%ProgramFiles%",
                    delegate(Match m) { return pf; }, RegexOptions.IgnoreCase);
            }
        }
        string p = Environment.ExpandEnvironmentVariables(raw).Trim().Trim('"').Trim().Replace('/', '\\');
        // Only drive-letter absolute paths pass. Searching from index 2 skips the drive colon, so
        // any later colon rejects the path.
        if (!Regex.IsMatch(p, @"^[A-Za-z]:\\") || p.IndexOf(':', 2) >= 0) return null;
        p = Path.GetFullPath(p);
        if (new DriveInfo(Path.GetPathRoot(p)).DriveType == DriveType.Network) return null;
        string name = Path.GetFileName(p);
        if (name.Equals("ConnectJ2534.dll", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("RemoteScanmatik.dll", StringComparison.OrdinalIgnoreCase)) return null;
        string file = p;
        // When the registration's bitness differs from this process, file system redirection would
        // show the other System32; read the file through the directory that view actually means.
        string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The trailing separator stops a folder such as "System32x" from matching the prefix.
        string system32 = Path.Combine(windir, "System32") + "\\";
        if (Environment.Is64BitOperatingSystem &&
            is64 != Environment.Is64BitProcess &&
            p.StartsWith(system32, StringComparison.OrdinalIgnoreCase)) {
            // Sysnative lets a 32-bit process reach the 64-bit System32. SysWOW64 lets a 64-bit
            // process reach the 32-bit copies.
            file = Path.Combine(windir, is64 ? "Sysnative" : "SysWOW64",
                p.Substring(system32.Length));
        }
        // The sharing flags allow inspecting a driver that another process holds open. A missing
        // file throws, and Find catches the exception.
        using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite | FileShare.Delete))
        using (BinaryReader r = new BinaryReader(fs)) {
            // The 64-byte DOS header must be present and must start with the "MZ" signature.
            if (fs.Length < 64 || r.ReadUInt16() != 0x5A4D) return null;
            fs.Position = 60;
            uint lfanew = r.ReadUInt32();
            // lfanew must leave room for the 4-byte PE signature plus the 20-byte file header.
            if (lfanew < 64 || lfanew > fs.Length - 24) return null;
            fs.Position = lfanew;
            if (r.ReadUInt32() != 0x00004550 || r.ReadUInt16() != (is64 ? 0x8664 : 0x014C)) return null;
            fs.Position = lfanew + 22;
            if ((r.ReadUInt16() & 0x2000) == 0) return null;   // must be a dynamic library, not an EXE
        }
        // Returns the registered path, not the redirected one that was read, so the label shows
        // what the registration names.
        return p;
    }

    internal static Adapter FromRegistration(string key, RegistryView view, string label,
                                             string vendor, string raw) {
        if (string.IsNullOrWhiteSpace(key) || key.Equals("Remote Scanmatik Pilot", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("J2534 Connect", StringComparison.OrdinalIgnoreCase)) return null;
        string path = DriverPath(raw, view);
        if (path == null) return null;
        label = string.IsNullOrWhiteSpace(label) ? key : label.Trim();
        // The family is searched across every field, so a generation named only in the vendor or
        // the file name is still found.
        string family = Identify(key + " " + label + " " + vendor + " " + Path.GetFileName(path));
        Match transport = Regex.Match(key, @"(?i)\b(USB|BT|BLUETOOTH|WI-?FI)\b");
        // "X USB" with label "X" becomes "X USB", which keeps transports of the same device apart.
        if (transport.Success && !Regex.IsMatch(label, @"(?i)\b(USB|BT|BLUETOOTH|WI-?FI)\b"))
            label += " " + transport.Value;
        if (family == "SM2" || family == "SM3") {
            string name = family == "SM2" ? "Scanmatik 2 / 2 PRO" : "Scanmatik 3";
            label = name + " — " + label;
        } else if (family == "Mongoose" && label.IndexOf("Mongoose", StringComparison.OrdinalIgnoreCase) < 0) {
            // Key "Mongoose Pro" with label "MFC2" gives "Mongoose Pro — MFC2". If the key already
            // contains the label, the key is used alone.
            label = key.IndexOf("Mongoose", StringComparison.OrdinalIgnoreCase) < 0 ? "Mongoose — " + label
                  : key.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0 ? key : key + " — " + label;
        } else if (!string.IsNullOrWhiteSpace(vendor) && label.IndexOf(vendor, StringComparison.OrdinalIgnoreCase) < 0) {
            label = vendor.Trim() + " — " + label;
        }
        return new Adapter { Key = key, View = view, Label = label, Library = path, Family = family };
    }

    public static List<Adapter> Find() {
        var found = new List<Adapter>();
        RegistryView[] views = Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry32, RegistryView.Registry64 }
            : new[] { RegistryView.Registry32 };
        foreach (RegistryView view in views) {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey list = baseKey.OpenSubKey(@"SOFTWARE\PassThruSupport.04.04")) {
                if (list == null) continue;
                foreach (string key in list.GetSubKeyNames()) {
                    // Catching per entry means one unreadable registration or driver never hides
                    // the others.
                    try {
                        using (RegistryKey sub = list.OpenSubKey(key, false)) {
                            if (sub == null) continue;
                            Adapter a = FromRegistration(key, view, sub.GetValue("Name") as string,
                                sub.GetValue("Vendor") as string,
                                sub.GetValue("FunctionLibrary", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string);
                            if (a != null) found.Add(a);
                        }
                    } catch (IOException) {} catch (UnauthorizedAccessException) {}
                    catch (System.Security.SecurityException) {} catch (ArgumentException) {}
                    catch (NotSupportedException) {}
                }
            }
        }
        // Deterministic order despite being gathered from two registry views.
        found.Sort(delegate(Adapter a, Adapter b) {
            // ToString includes bitness, so entries with the same label from both views still sort
            // consistently.
            return StringComparer.CurrentCultureIgnoreCase.Compare(a.ToString(), b.ToString());
        });
        return found;
    }
}
