using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Security;

// Active UI language for the calling Windows user.
internal static class Lang {
    private const string Settings = @"Software\DiagMost";
    internal static string Preference { get; private set; }
    internal static bool English { get; private set; }
    internal static CultureInfo Culture { get; private set; }

    /// <summary>
    /// The preference is resolved once here; later changes take effect only through Save.
    /// </summary>
    static Lang() { SetCurrent(ReadPreference()); }

    // Complete labels only; never replace one UI word through global text surgery.
    internal static string T(string russian, string english) {
        return English ? english : russian;
    }

    // The environment variable overrides the user's saved choice without writing it.
    // Malformed registry input means Auto.
    private static string ReadPreference() {
        string forced = Environment.GetEnvironmentVariable("DIAGMOST_AGENT_LANGUAGE");
        // Any other value, including empty or unset, falls through to the saved choice.
        if (forced == "ru" || forced == "en") return forced;
        try {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Settings)) {
                string v = k == null ? null : k.GetValue("Language") as string;
                if (v == "ru" || v == "en") return v;
            }
        } catch (SecurityException) {}
        catch (UnauthorizedAccessException) {}
        catch (IOException) {}
        return "auto";
    }

    // Pure rule; "en" is the Auto fallback for all non-Russian OS cultures.
    internal static string Resolve(string preference, CultureInfo windows) {
        if (preference == "ru" || preference == "en") return preference;
        // Under Auto, a de-DE system resolves to "en" and a ru-RU system to "ru".
        return windows.TwoLetterISOLanguageName == "ru" ? "ru" : "en";
    }

    private static void SetCurrent(string preference) {
        Preference = preference;
        English = Resolve(preference, CultureInfo.CurrentUICulture) == "en";
        // Culture is always one of the two supported cultures, never the system's own, so number
        // and date formatting match the label language.
        Culture = CultureInfo.GetCultureInfo(English ? "en-US" : "ru-RU");
    }

    // Stores the user's choice and applies it immediately.
    internal static void Save(string preference) {
        if (preference != "auto" && preference != "ru" && preference != "en") {
            throw new ArgumentOutOfRangeException("preference");
        }
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Settings)) {
            // A null key is treated as an access failure. The registry is written before
            // SetCurrent, so a failed write leaves the active language unchanged.
            if (k == null) throw new UnauthorizedAccessException();
            k.SetValue("Language", preference, RegistryValueKind.String);
        }
        SetCurrent(preference);
    }
}
