// Stand-in for the adapter driver's installer: registers the simulated J2534 04.04 adapter in
// Mono's registry as a vendor installer does in Windows' (HKLM\SOFTWARE\PassThruSupport.04.04).
using Microsoft.Win32;

static class Register {
    static void Main(string[] args) {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PassThruSupport.04.04\J2534Sim")) {
            key.SetValue("Name", "J2534 Simulator");
            key.SetValue("Vendor", "Stand-in");
            key.SetValue("FunctionLibrary", args[0]);
            key.SetValue("ProtocolsSupported", "ISO15765,CAN");
        }
    }
}
