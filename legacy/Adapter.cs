/*
 * Lists the J2534 pass-thru drivers registered under HKLM in the 32-bit and, on a 64-bit OS, the
 * 64-bit registry views. Each registration passes through FromRegistration, which rejects some
 * keys, validates the DLL path and its PE header via DriverPath, classifies the device with
 * Identify and builds a display label. Find collects the survivors and sorts them by their display
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class Adapter
{
    /// <summary>
    /// Registry subkey name of the registration; Library holds the validated full DLL path and
    /// Family the result of Identify.
    /// </summary>
    public string Key;
    public string Label;
    public string Library;
    public string Family;
    public RegistryView View;

    public override string ToString()
    {
        return Label + " (" + (View == RegistryView.Registry64 ? "64" : "32") + " бит)";
    }

    internal static string Identify(string identity)
    {
        // Uppercasing and removing spaces, dots, underscores and hyphens lets variants match one
        // pattern, e.g. "Scanmatik-2 PRO" becomes "SCANMATIK2PRO", which matches SM2 because the 2
        // is not followed by another digit.
        string text = System.Text.RegularExpressions.Regex.Replace(identity.ToUpperInvariant(), @"[\s._-]+", "");
        if (text.Contains("MONGOOSE")) return "Mongoose";
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"(?:SCANMATIK|СКАНМАТИК|SM)2(?!\d)")) return "SM2";
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"(?:SCANMATIK|СКАНМАТИК|SM)3(?!\d)")) return "SM3";
        return "Other";
    }

    // Return a normalized, nonnetwork path to a DLL whose machine type
    // matches the registry view. No plugin files are loaded or executed.
    private static string DriverPath(string raw, RegistryView view)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        // A 64-bit view must point at an x64 DLL and a 32-bit view at an x86 DLL.
        bool native = view == RegistryView.Registry64;
        if (Environment.Is64BitOperatingSystem)
        {
            string variable = native ? "ProgramW6432" : "ProgramFiles(x86)";
            string programFiles = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrEmpty(programFiles))
            {
                // The substitution runs before general expansion because %ProgramFiles% in this
                // process may name the other bitness's folder. A lambda is used so that any '$' in
                // the folder name is not read as a regex substitution.
                raw = System.Text.RegularExpressions.Regex.Replace(raw, "%ProgramFiles%", m => { return programFiles; }, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
        }
        string path = Environment.ExpandEnvironmentVariables(raw).Trim().Trim('"').Trim().Replace('/', '\\');
        // Requires a local drive-letter path such as C:\..., which excludes UNC and relative paths
        // and any further colon after the drive prefix.
        if (!System.Text.RegularExpressions.Regex.IsMatch(path, "^[A-Za-z]:\\\\") || path.IndexOf(':', 2) >= 0) return null;
        path = Path.GetFullPath(path);
        if (new System.IO.DriveInfo(Path.GetPathRoot(path)).DriveType == System.IO.DriveType.Network) return null;
        string name = Path.GetFileName(path);
        if (string.Equals(name, "ConnectJ2534.dll", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "RemoteScanmatik.dll", StringComparison.OrdinalIgnoreCase)) return null;
        string inspect = path;
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string system32 = Path.Combine(windows, "System32") + "\\";
        // When the process bitness differs from the view's, System32 paths are redirected, so the
        // file is read through Sysnative or SysWOW64 to inspect the DLL the registration actually
        // means; the unredirected path is still what is returned.
        if (Environment.Is64BitOperatingSystem && native != Environment.Is64BitProcess && path.StartsWith(system32, StringComparison.OrdinalIgnoreCase))
        {
            inspect = Path.Combine(windows, native ? "Sysnative" : "SysWOW64", path.Substring(system32.Length));
        }
        // A missing or unreadable file throws here; Find catches that and skips the registration.
        using (FileStream stream = new FileStream(inspect, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (BinaryReader reader = new BinaryReader(stream))
        {
            if (stream.Length < 64 || reader.ReadUInt16() != 0x5A4D) return null;
            stream.Position = 0x3C;
            uint offset = reader.ReadUInt32();
            // The offset must leave room for the 4-byte PE signature and the 20-byte COFF header
            // read below.
            if (offset < 64 || offset > stream.Length - 24) return null;
            stream.Position = offset;
            // Checks the "PE\0\0" signature and the COFF machine field: 0x8664 for x64, 0x014C for
            // x86.
            if (reader.ReadUInt32() != 0x4550 || reader.ReadUInt16() != (native ? 0x8664 : 0x014C)) return null;
            stream.Position = offset + 22;
            // Characteristics sit 22 bytes past the signature start; bit 0x2000 marks the image as
            // a DLL.
            if ((reader.ReadUInt16() & 0x2000) == 0) return null;
        }
        return path;
    }

    internal static Adapter FromRegistration(string key, RegistryView view, string label, string vendor, string raw)
    {
        // These two registrations are always dropped, as are the DLL names rejected in DriverPath.
        if (string.IsNullOrWhiteSpace(key) || string.Equals(key, "Remote Scanmatik Pilot", StringComparison.OrdinalIgnoreCase) || string.Equals(key, "J2534 Connect", StringComparison.OrdinalIgnoreCase)) return null;
        string library = DriverPath(raw, view);
        if (library == null) return null;
        label = string.IsNullOrWhiteSpace(label) ? key : label.Trim();
        string family = Identify(key + " " + label + " " + vendor + " " + Path.GetFileName(library));
        System.Text.RegularExpressions.Match transport = System.Text.RegularExpressions.Regex.Match(key, @"(?i)\b(USB|BT|BLUETOOTH|WI-?FI)\b");
        // Example: key "Scanmatik 2 USB" with label "Scanmatik" gives "Scanmatik USB", because
        // only the key mentions the transport.
        if (transport.Success && !System.Text.RegularExpressions.Regex.IsMatch(label, @"(?i)\b(USB|BT|BLUETOOTH|WI-?FI)\b")) label = label + " " + transport.Value;
        if (family == "SM2" || family == "SM3")
        {
            string product = family == "SM2" ? "Scanmatik 2 / 2 PRO" : "Scanmatik 3";
            label = product + " — " + label;
        }
        else if (family == "Mongoose" && label.IndexOf("Mongoose", StringComparison.OrdinalIgnoreCase) < 0)
        {
            // Example: key "Mongoose Pro GM II" with label "Pro GM II" gives the key itself, since
            // the key contains the label.
            label = key.IndexOf("Mongoose", StringComparison.OrdinalIgnoreCase) < 0 ? "Mongoose — " + label : (key.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0 ? key : key + " — " + label);
        }
        else if (!string.IsNullOrWhiteSpace(vendor) && label.IndexOf(vendor, StringComparison.OrdinalIgnoreCase) < 0)
        {
            label = vendor.Trim() + " — " + label;
        }
        return new Adapter { Key = key, View = view, Label = label, Library = library, Family = family };
    }

    public static List<Adapter> Find()
    {
        List<Adapter> adapters = new List<Adapter>();
        RegistryView[] views = Environment.Is64BitOperatingSystem
            ? new RegistryView[] { RegistryView.Registry32, RegistryView.Registry64 }
            : new RegistryView[] { RegistryView.Registry32 };
        foreach (RegistryView view in views)
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey root = machine.OpenSubKey(@"SOFTWARE\PassThruSupport.04.04"))
            {
                if (root == null) continue;
                foreach (string key in root.GetSubKeyNames())
                {
                    try
                    {
                        using (RegistryKey item = root.OpenSubKey(key, false))
                        {
                            if (item == null) continue;
                            // FunctionLibrary is read unexpanded so DriverPath can substitute the
                            // view-specific Program Files folder first.
                            Adapter adapter = FromRegistration(key, view, item.GetValue("Name") as string, item.GetValue("Vendor") as string, item.GetValue("FunctionLibrary", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string);
                            if (adapter != null) adapters.Add(adapter);
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    catch (System.Security.SecurityException) { }
                    catch (ArgumentException) { }
                    catch (NotSupportedException) { }
                }
            }
        }
        // Sorts by the ToString display text, current culture and case-insensitive, so the same
        // label appears once per view side by side.
        adapters.Sort((left, right) => StringComparer.CurrentCultureIgnoreCase.Compare(left.ToString(), right.ToString()));
        return adapters;
    }
}
