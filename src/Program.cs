/*
 * Chooses a mode from the arguments: a lone "--agent" or "--check-adapter" runs the console Agent
 * code and returns its exit code, and anything else starts one GUI instance of MainForm.
 */
using System;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    private static int Main(string[] args) {
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        if (args.Length == 1 && (args[0] == "--agent" || args[0] == "--check-adapter")) {
            System.Console.OutputEncoding = System.Text.Encoding.UTF8;
            return args[0] == "--check-adapter" ? Agent.CheckAdapter() : Agent.Run();
        }
        bool createdNew;
        // The Local prefix scopes the mutex to the current session, and holding it in this using
        // block keeps other launches out until RunWithUpdates returns.
        using (var mutex = new System.Threading.Mutex(true, "Local\\J2534 Connect", out createdNew)) {
            if (!createdNew) {
                MessageBox.Show(Lang.T("DiagMost уже открыт.", "DiagMost is already open."));
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Operator mode is on only when "--operator" is the single argument.
            new MainForm(args.Length == 1 && args[0] == "--operator").RunWithUpdates();
            return 0;
        }
    }
}
