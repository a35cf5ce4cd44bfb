/*
 * Routes by arguments: a lone --agent or --check-adapter runs the console agent and returns its
 * exit code; otherwise a session-local mutex allows one GUI instance, whose form runs in operator
 * mode only for a lone --operator.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Net;

internal static class Program {
    [STAThread]
    static int Main(string[] args) {
        // Set before either branch, so both modes use TLS 1.2.
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        if(args.Length==1&&(args[0]=="--agent" || args[0]=="--check-adapter")){
            Console.OutputEncoding=System.Text.Encoding.UTF8;
            return args[0]=="--check-adapter" ? Agent.CheckAdapter() : Agent.Run();
        }
        bool created;
        // The using block keeps the mutex owned while the form runs; created is false when another
        // process in this session already holds it.
        using(var mutex=new Mutex(true,@"Local\J2534 Connect",out created)){
            if(!created){MessageBox.Show("DiagMost уже открыт.");return 0;}
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            new MainForm(args.Length==1&&args[0]=="--operator").RunWithUpdates();
            return 0;
        }
    }
}
