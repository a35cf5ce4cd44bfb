// Stand-in for Windows Notepad, which the Operator tab starts to show a log: a read-only window
// with the text of the file named on the command line.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

static class Notepad {
    [STAThread]
    static void Main(string[] args) {
        string path = string.Join(" ", args).Trim('"');
        var text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 10) };
        try { text.Text = File.ReadAllText(path).Replace("\r\n", "\n").Replace("\n", "\r\n"); }
        catch (Exception ex) { text.Text = ex.Message; }
        var window = new Form { Text = Path.GetFileName(path) + " - Notepad", ClientSize = new Size(800, 500) };
        window.Controls.Add(text);
        Application.Run(window);
    }
}
