/*
 * Drives MainForm through its controls, with each UI test running its body inside Ui. All and Find
 * walk the control tree to locate a control by type and visible text, and that text follows the
 * chosen language through Lang.T. Tests that change the language, the logging marker or imported
 * files restore them or work in a fresh folder, so later tests see the same state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Xunit;
using static Support;

public class WindowTests {
    /// <summary>
    /// Yields every descendant depth-first, each control before its children.
    /// </summary>
    static IEnumerable<Control> All(Control parent) {
        foreach (Control c in parent.Controls) { yield return c; foreach (Control d in All(c)) yield return d; }
    }

    /// <summary>
    /// Returns the first control of type T whose text matches exactly, and throws when none does so
    /// a missing control fails the test.
    /// </summary>
    static T Find<T>(Form form, string text) where T : Control {
        foreach (Control c in All(form)) if (c is T && c.Text == text) return (T)c;
        throw new Exception("No control " + text);
    }

    [Fact]
    public void MainWindowOpensOnEitherTab() {
        Ui(() => {
            // Both modes must build the same buttons; only the title changes with the mode.
            foreach (bool operatorMode in new[] { false, true })
                using (var form = new MainForm(operatorMode)) {
                    // DoEvents lets the shown form handle its pending messages before the checks.
                    form.Show(); Application.DoEvents();
                    Assert.Equal(operatorMode ? Lang.T("DiagMost  ·  Оператор", "DiagMost  ·  Operator") : Lang.T("DiagMost  ·  Клиент", "DiagMost  ·  Client"), form.Text);
                    Find<ActionButton>(form, Lang.T("Оператор", "Operator"));
                    Find<ActionButton>(form, Lang.T("Клиент", "Client"));
                    Find<ActionButton>(form, Lang.T("Активировать", "Activate"));
                    Find<UpdateButton>(form, Lang.T("Обновления", "Updates"));
                    form.Close();
                }
        });
    }

    [Fact]
    public void LanguageChoiceRelabelsTheWindow() {
        // The saved preference is restored in finally, since ChooseLanguage keeps it beyond the
        // form.
        string before = Lang.Preference;
        Ui(() => {
            using (var form = new MainForm(false)) {
                form.Show(); Application.DoEvents();
                try {
                    form.ChooseLanguage("ru");
                    Assert.Equal("DiagMost  ·  Клиент", form.Text);
                    form.ChooseLanguage("en");
                    Assert.Equal("DiagMost  ·  Client", form.Text);
                    Assert.Equal("en", Lang.Preference);
                } finally { form.ChooseLanguage(before); form.Close(); }
            }
        });
        // Resolve maps auto to Russian for a Russian culture and to English for German.
        Assert.Equal("ru", Lang.Resolve("auto", CultureInfo.GetCultureInfo("ru-RU")));
        Assert.Equal("en", Lang.Resolve("auto", CultureInfo.GetCultureInfo("de-DE")));
    }

    [Fact]
    public void LoggingSwitchWritesTheMarkerFile() {
        // The marker lives outside any temp folder, so the test clicks twice and leaves it absent,
        // as it was at the start.
        string marker = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), "DiagMost", "trace.disabled");
        Ui(() => {
            using (var form = new MainForm(true)) {
                form.Show(); Application.DoEvents();
                CheckBox trace = Find<CheckBox>(form, Lang.T("Записывать журнал J2534", "Enable J2534 logging"));
                // DoDefaultAction clicks the box as a user would; the first click creates the
                // marker and the second removes it.
                trace.AccessibilityObject.DoDefaultAction();
                Assert.True(File.Exists(marker));
                trace.AccessibilityObject.DoDefaultAction();
                Assert.False(File.Exists(marker));
                form.Close();
            }
        });
    }

    [Fact]
    public void OldDataIsImportedOnce() {
        // A fresh temp root keeps the import away from real user data.
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "J2534 Connect", "Logs"));
        File.WriteAllText(Path.Combine(root, "J2534 Connect", "Logs", "J2534-x64.log"), "old");
        // The first import copies the old log into the new folder.
        MainForm.ImportOldData(root);
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "DiagMost", "Logs", "J2534-x64.log")));
        File.WriteAllText(Path.Combine(root, "DiagMost", "Logs", "J2534-x64.log"), "new");
        // A second import leaves the newer file untouched, so existing data is not overwritten.
        MainForm.ImportOldData(root);
        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "DiagMost", "Logs", "J2534-x64.log")));
    }
}
