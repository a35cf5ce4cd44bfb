/*
 * Wraps a J2534 pass-thru driver DLL that is loaded at run time and answers byte-encoded requests
 * against it. Every outcome comes back as a reply buffer: a 16-byte header (status, value, payload
 * length, text length), up to 79 bytes of text, then a payload. Execute sends each request through
 * ExecuteRequest, which checks lengths and the device and channel IDs this Driver recorded, then
 * calls the matching export through a cached delegate table. Successful open, connect, disconnect,
 * close and voltage calls keep the sets of devices, channels, powered pins and queued reads in
 * step, and Dispose unwinds them. ExecuteBuffered adds read-ahead for single-message protocol-6
 * traffic, TryBattery keeps a separate idle device for voltage readings, and vendor IOCTLs are
 * mapped through VendorCatalog once ConfigureVendor has fixed the profile.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

/// <summary>
/// Describes one symbolic vendor IOCTL: the ID a request names, the tag it must carry, the length
/// kinds of its input and output, and whether its handle must be a device or a channel.
/// </summary>
internal sealed class VendorSpec {
    internal readonly uint Id;
    internal readonly uint Tag;
    internal readonly uint Input;
    internal readonly uint Output;
    internal readonly bool Device;
    internal readonly string Name;
    /// <summary>
    /// When Key is set, the entry applies only to that adapter key and Dll file name, and its own
    /// Id goes to the driver unchanged; when Key is null, the native ID is read from the registry.
    /// </summary>
    internal readonly string Key;
    internal readonly string Dll;

    internal VendorSpec(uint id, uint tag, uint input, uint output, bool device,
                        string name, string key, string dll) {
        Id = id; Tag = tag; Input = input; Output = output;
        Device = device; Name = name; Key = key; Dll = dll;
    }
}

internal static class VendorCatalog {
    /// <summary>
    /// Both entries are device IOCTLs with input kind 0 and an 80-byte ASCII output. Their Key is
    /// null, so their native IDs come from the registry.
    /// </summary>
    static readonly VendorSpec[] Items = new VendorSpec[] {
        new VendorSpec(0x00030000U, 0xDD9121EBU, 0x00000000U, 0x00010001U,
                       true, "GET_VCI_SERIAL_NO", null, null),
        new VendorSpec(0x00030001U, 0x63405897U, 0x00000000U, 0x00010001U,
                       true, "GET_VCI_TYPE", null, null)
    };

    internal static bool ResolveVci(uint requested, object serial, object model,
                                    bool explicitProfile, out uint native) {
        // Turns a symbolic ID into the adapter's native number using the registry values. An
        // absent value falls back to the symbolic ID itself. Example: requesting 0x00030000 with
        // serial 0x00010005 and no model gives serialType 0x00010005 and modelType 0x00030001;
        // both are at least 0x10000 and differ, so native is 0x00010005.
        native = 0;
        if (requested != 0x00030000U && requested != 0x00030001U) return false;
        // Each value must be absent or a DWORD, which arrives boxed as int; a string or other type
        // makes the mapping unusable rather than being converted.
        if ((serial != null && !(serial is int)) || (model != null && !(model is int)))
            return false;
        uint serialType = serial == null ? 0x00030000U : (uint)(int)serial;
        uint modelType = model == null ? 0x00030001U : (uint)(int)model;
        // Equal native numbers would make the two IOCTLs indistinguishable, so such an entry is
        // refused, as is any number below 0x10000.
        if (serialType < 0x00010000U || modelType < 0x00010000U ||
            serialType == modelType) return false;
        // Without an explicit profile, the requested value must really be registered; a default
        // built only from the symbolic ID is not accepted.
        if (!explicitProfile &&
            (requested == 0x00030000U ? serial : model) == null) return false;
        native = requested == 0x00030000U ? serialType : modelType;
        return true;
    }

    // Symbolic IOCTL IDs depend on which adapter registered this DLL
    // basename. Refuse any ambiguous or stale mapping before calling.
    internal static VendorSpec Find(uint id, string adapterKey, string libraryName,
                                    bool naltec, out uint nativeId) {
        // Returns the first catalog entry with this ID, or null on any mismatch or registry error,
        // leaving nativeId at 0.
        nativeId = 0;
        // A backslash in the adapter key is refused, so the lookup below names exactly one key
        // directly under PassThruSupport.04.04.
        if (String.IsNullOrWhiteSpace(adapterKey) || adapterKey.IndexOf('\\') >= 0 ||
            String.IsNullOrWhiteSpace(libraryName)) return null;
        foreach (VendorSpec v in Items) {
            if (v.Id != id) continue;
            if (v.Key != null) {
                // A keyed entry for another adapter or DLL ends the search with null instead of
                // trying later entries.
                if (!String.Equals(v.Key, adapterKey, StringComparison.OrdinalIgnoreCase) ||
                    !String.Equals(v.Dll, libraryName, StringComparison.OrdinalIgnoreCase))
                    return null;
                nativeId = v.Id;
                return v;
            }
            try {
                // Uses the registry view that matches the bitness of the current process.
                RegistryView view = Environment.Is64BitProcess ? RegistryView.Registry64
                                                               : RegistryView.Registry32;
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                                  view))
                using (RegistryKey k = hklm.OpenSubKey(
                    "SOFTWARE\\PassThruSupport.04.04\\" + adapterKey, false)) {
                    if (k == null) return null;
                    // DoNotExpandEnvironmentNames keeps an expandable string as stored; it is then
                    // not an int, and ResolveVci rejects it.
                    object s = k.GetValue("GET_VCI_SERIAL_NO", null,
                                          RegistryValueOptions.DoNotExpandEnvironmentNames);
                    object m = k.GetValue("GET_VCI_TYPE", null,
                                          RegistryValueOptions.DoNotExpandEnvironmentNames);
                    // The naltec flag is passed as explicitProfile, which lets defaults stand in
                    // for missing values.
                    return ResolveVci(id, s, m, naltec, out nativeId) ? v : null;
                }
            }
            catch (System.UnauthorizedAccessException) { return null; }
            catch (System.Security.SecurityException) { return null; }
            catch (System.IO.IOException) { return null; }
        }
        return null;
    }
}

internal sealed partial class Driver : IDisposable {
    /// <summary>
    /// Native layout of a count plus pointer, handed to vendor IOCTLs whose input or output kind is
    /// VendorArray.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ByteArray {
        public uint Count;
        public IntPtr Bytes;
    }

    /// <summary>
    /// Number of 8-byte parameter and value pairs plus a pointer to them, passed as the input of
    /// configuration IOCTLs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ConfigList {
        public uint Count;
        public IntPtr Items;
    }

    /// <summary>
    /// Each delegate matches one driver export with the StdCall convention; Export binds them by
    /// name.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Connect(uint id, uint protocol, uint flags, uint baud, out uint channel);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Filter(uint channel, uint type, IntPtr mask, IntPtr pattern, IntPtr flow, out uint id);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Handle(uint id);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Ioctl(uint channel, uint command, IntPtr input, IntPtr output);

    /// <summary>
    /// LastError and Version fill ANSI buffers the caller sizes; callers here allocate 80
    /// characters for each.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    private delegate int LastError(StringBuilder value);

    /// <summary>
    /// Shared by PassThruReadMsgs and PassThruWriteMsgs: count goes in as the capacity or the
    /// number of messages and comes back as the number handled.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Messages(uint id, IntPtr data, ref uint count, uint timeout);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Open(IntPtr name, out uint id);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Periodic(uint channel, IntPtr message, out uint id, uint interval);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetVoltage(uint device, uint pin, uint voltage);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Stop(uint channel, uint id);

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    private delegate int Version(uint id, StringBuilder firmware, StringBuilder dll, StringBuilder api);

    /// <summary>
    /// A zero handle can be explained through Marshal.GetLastWin32Error because SetLastError is on.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string path, IntPtr reserved, uint flags);

    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr library, string name);

    [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
    private static extern bool FreeLibrary(IntPtr library);
    /// <summary>
    /// Byte size of one PASSTHRU_MSG: six 4-byte fields (24 bytes) plus a 4128-byte data area.
    /// Every message slot in requests and replies uses this stride.
    /// </summary>
    private const int MessageSize = 4152;
    /// <summary>
    /// Status codes written into the reply header.
    /// </summary>
    private const int Unsupported = 1;
    private const int InvalidChannel = 2;
    private const int Failed = 7;
    private const int InvalidDevice = 26;
    private const int InvalidPin = 19;
    private const int ExceededLimit = 12;
    /// <summary>
    /// Limits enforced by CheckCount; the timeout is compared against Stopwatch milliseconds in
    /// ExecuteBuffered.
    /// </summary>
    private const uint MaxMessages = 1024;
    private const uint MaxTimeout = 8000;
    /// <summary>
    /// Values outside the 5000 to 20000 range that ValidPinVoltage also accepts. VoltageOff
    /// additionally marks a battery value that was not read.
    /// </summary>
    private const uint VoltageOff = 0xFFFFFFFF;
    private const uint ShortToGround = 0xFFFFFFFE;
    /// <summary>
    /// TxFlags bit that BlocksSciVoltage refuses on SCI traffic unless programming voltage is
    /// allowed.
    /// </summary>
    private const uint SciTxVoltage = 0x00800000;
    private const string VoltageDenied = "Programming voltage requires permission on the client PC.";
    /// <summary>
    /// Length kinds for VendorSpec.Input and Output; any other kind is a fixed byte count.
    /// </summary>
    private const uint VendorArray = 0x00010000;
    private const uint VendorAscii = 0x00010001;
    private const uint VendorConfig = 0x00010002;
    /// <summary>
    /// Bytes of 0xA5 appended after each vendor buffer and checked after the call.
    /// </summary>
    private const int VendorGuard = 32;
    private static readonly byte[] Empty = new byte[0];
    /// <summary>
    /// Thrown for a request that is well formed but refused; CheckedExecute turns it into a reply
    /// carrying its Status.
    /// </summary>
    private sealed class VendorRequestException : Exception {
        internal readonly int Status;
        internal VendorRequestException(int status, string message) : base(message) {
            Status = status;
        }
    }
    /// <summary>
    /// Driver module handle. It is IntPtr.Zero after Dispose, which also makes BatteryIdle false.
    /// </summary>
    private IntPtr library;
    /// <summary>
    /// Device opened by TryBattery for voltage readings. It is kept out of devices, so requests
    /// cannot address it.
    /// </summary>
    private uint? standby;
    /// <summary>
    /// When false, PassThruSetProgrammingVoltage may only switch pins off, and SCI writes carrying
    /// the voltage TxFlags bit are refused.
    /// </summary>
    internal bool AllowProgrammingVoltage { get; set; }
    /// <summary>
    /// Maps each channel ID to the device it was connected on; only these IDs pass KnownChannel.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<uint, uint> channels = new System.Collections.Generic.Dictionary<uint, uint>();
    /// <summary>
    /// Channels connected with protocol 6, the only ones ExecuteBuffered reads ahead on.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<uint> isoChannels = new System.Collections.Generic.HashSet<uint>();
    /// <summary>
    /// Channels connected with a protocol from 7 to 10.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<uint> sciChannels = new System.Collections.Generic.HashSet<uint>();
    /// <summary>
    /// For each device, the pins last set to a value other than VoltageOff with a success status.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<uint, System.Collections.Generic.HashSet<uint>> activePins =
        new System.Collections.Generic.Dictionary<uint, System.Collections.Generic.HashSet<uint>>();
    /// <summary>
    /// For each channel, one complete read reply taken during read-ahead and handed to the next
    /// read request.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<uint, byte[]> deferredReads =
        new System.Collections.Generic.Dictionary<uint, byte[]>();
    /// <summary>
    /// Device IDs from successful PassThruOpen requests, not counting the standby device.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<uint> devices = new System.Collections.Generic.HashSet<uint>();
    /// <summary>
    /// Delegates cached by export name, so GetProcAddress runs at most once for each function that
    /// resolves.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Delegate> functions =
        new System.Collections.Generic.Dictionary<string, Delegate>();

    public Driver(string path) {
        // A failed load throws, so a constructed Driver always holds a library handle until
        // Dispose.
        library = LoadLibraryEx(path, IntPtr.Zero, 0x1100);
        if (library == IntPtr.Zero) {
            throw new InvalidOperationException("Драйвер адаптера не загрузился. Код Windows " +
                Marshal.GetLastWin32Error() + ".");
        }
    }

    private T Export<T>(string name) where T : class {
        Delegate export;
        // Resolves an export as delegate type T and caches it. A missing export throws
        // MissingMethodException, which CheckedExecute reports as Unsupported.
        if (!functions.TryGetValue(name, out export)) {
            IntPtr address = GetProcAddress(library, name);
            // 32-bit stdcall exports may carry the argument size, at 4 bytes per parameter.
            // Example: PassThruIoctl has 4 parameters, so _PassThruIoctl@16 is tried, then
            // PassThruIoctl@16.
            if (address == IntPtr.Zero && IntPtr.Size == 4) {
                int bytes = typeof(T).GetMethod("Invoke").GetParameters().Length * 4;
                string decorated = name + "@" + bytes.ToString(CultureInfo.InvariantCulture);
                address = GetProcAddress(library, "_" + decorated);
                if (address == IntPtr.Zero) address = GetProcAddress(library, decorated);
            }
            if (address == IntPtr.Zero) throw new MissingMethodException(name);
            export = Marshal.GetDelegateForFunctionPointer(address, typeof(T));
            functions[name] = export;
        }
        return export as T;
    }

    /// <summary>
    /// Builds a reply with the four header integers in BitConverter byte order. Example: status 7,
    /// no payload and text "Bad" give a 19-byte reply with the text at offset 16.
    /// </summary>
    private static byte[] Reply(int status, uint value, byte[] payload, string explanation) {
        byte[] text = Encoding.Default.GetBytes(explanation ?? "");
        // The text is cut at 79 bytes, the same limit used for the version fields.
        int length = Math.Min(text.Length, 79);
        byte[] response = new byte[16 + length + payload.Length];
        Buffer.BlockCopy(BitConverter.GetBytes(status), 0, response, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(value), 0, response, 4, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(payload.Length), 0, response, 8, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(length), 0, response, 12, 4);
        Buffer.BlockCopy(text, 0, response, 16, length);
        Buffer.BlockCopy(payload, 0, response, 16 + length, payload.Length);
        return response;
    }

    /// <summary>
    /// Times the call, runs it, and hands request, reply, origin and start timestamp to
    /// LaptopTrace.Call. ExecuteBuffered passes "prefetch" or "follow" for its own reads.
    /// </summary>
    public byte[] Execute(byte[] request, string origin = "app") {
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        byte[] reply = CheckedExecute(request);
        LaptopTrace.Call(request, reply, origin, started);
        return reply;
    }
    /// <summary>
    /// Only these three exception types become replies; any other exception reaches the caller of
    /// Execute.
    /// </summary>
    private byte[] CheckedExecute(byte[] request) {
        try {
            return ExecuteRequest(request);
        }
        catch (VendorRequestException error) {
            return Reply(error.Status, 0, Empty, error.Message);
        }
        catch (MissingMethodException error) {
            return Reply(Unsupported, 0, Empty, error.Message);
        }
        catch (System.IO.InvalidDataException error) {
            return Reply(Failed, 0, Empty, error.Message);
        }
    }

    /// <summary>
    /// A request is a 24-byte header of op, handle and four arguments (little-endian), followed by
    /// the PASSTHRU_MSG slots the op takes. The op numbers follow the J2534 function order, from
    /// Open (1) to SetProgrammingVoltage (13).
    /// </summary>
    private unsafe byte[] ExecuteRequest(byte[] request) {
        if (request == null || request.Length < 24)
            throw new System.IO.InvalidDataException("J2534 request is too short.");
        // Header offsets 0 to 16 are read here; offset 20 is read only by the vendor IOCTL path
        // and ExecuteBuffered.
        uint op = BitConverter.ToUInt32(request, 0);
        uint handle = BitConverter.ToUInt32(request, 4);
        uint a = BitConverter.ToUInt32(request, 8);
        uint b = BitConverter.ToUInt32(request, 12);
        uint c = BitConverter.ToUInt32(request, 16);
        uint id;
        int result;
        switch (op) {
        case 1: {
            CheckLength(request, 0);
            // The battery device is open between TryBattery calls and has to go first.
            if (!CloseStandby()) return Reply(Failed, 0, Empty, "Could not close the battery device.");
            // PassThruOpen gets no device name, only IntPtr.Zero.
            result = Export<Open>("PassThruOpen")(IntPtr.Zero, out id);
            // Only a successful open registers the ID, which later requests need in order to pass
            // KnownDevice.
            if (result == 0) devices.Add(id);
            return Result(result, id, Empty);
        }
        case 2: {
            CheckLength(request, 0);
            KnownDevice(handle);
            // Pins are switched off before closing, while the device ID is still valid for
            // PassThruSetProgrammingVoltage.
            ReleaseVoltages(handle);
            result = Export<Handle>("PassThruClose")(handle);
            if (result == 0) {
                devices.Remove(handle);
                activePins.Remove(handle);
                // Channels on a closed device are forgotten. The key list is copied because
                // ResetChannel removes entries from the dictionary.
                foreach (uint channel in new System.Collections.Generic.List<uint>(channels.Keys))
                    if (channels[channel] == handle) ResetChannel(channel);
            }
            return Result(result, 0, Empty);
        }
        case 3: {
            CheckLength(request, 0);
            KnownDevice(handle);
            // a, b and c are the protocol, flags and baud rate.
            result = Export<Connect>("PassThruConnect")(handle, a, b, c, out id);
            if (result == 0) {
                // ResetChannel first drops any state left by an earlier channel with the same ID.
                ResetChannel(id);
                channels[id] = handle;
                if (a == 6) isoChannels.Add(id);
                if (IsSci(a)) sciChannels.Add(id);
            }
            return Result(result, id, Empty);
        }
        case 4: {
            CheckLength(request, 0);
            KnownChannel(handle);
            result = Export<Handle>("PassThruDisconnect")(handle);
            if (result == 0) ResetChannel(handle);
            return Result(result, 0, Empty);
        }
        case 5: {
            CheckLength(request, 0);
            // a is the message capacity and b the timeout.
            CheckCount(a, b);
            KnownChannel(handle);
            uint count = a;
            // Capacity is at most 1024 slots, which is 4,251,648 bytes.
            byte[] messages = new byte[(int)a * MessageSize];
            fixed (byte* data = messages)
                result = Export<Messages>("PassThruReadMsgs")(handle, new IntPtr(data), ref count, b);
            // A count above the requested capacity cannot describe the slots in this buffer, so
            // the reply is refused.
            if (count > a) throw new System.IO.InvalidDataException("The driver returned more messages than requested.");
            // A timeout or an empty buffer is an answer, not a failure: the messages read so far
            // come back with it.
            if (result != 0 && result != 9 && result != 16) return Result(result, 0, Empty);
            // Example: a = 3 and the driver returns 1 message, so the payload shrinks to 4152
            // bytes and the reply value is 1.
            if (count < a) Array.Resize(ref messages, (int)count * MessageSize);
            // Reply is used directly, so a timeout status comes back with its messages and no
            // error text.
            return Reply(result, count, messages, null);
        }
        case 6: {
            CheckCount(a, b);
            // CheckCount runs first, so an oversized a is refused before it enters the length
            // product.
            CheckLength(request, (int)a);
            KnownChannel(handle);
            for (int i = 0; i < (int)a; i++) {
                // Slot i starts at 24 + i * 4152.
                CheckMessageSize(request, 24 + i * MessageSize);
                if (BlocksSciVoltage(handle, request, 24 + i * MessageSize))
                    return Reply(Failed, 0, Empty, VoltageDenied);
            }
            uint count = a;
            // Messages are passed in place from the pinned request; count returns as the number
            // the driver took.
            fixed (byte* data = request)
                result = Export<Messages>("PassThruWriteMsgs")(handle, new IntPtr(data + 24), ref count, b);
            return Result(result, count, Empty);
        }
        case 7: {
            // One message slot; a is the repeat interval.
            CheckLength(request, 1);
            KnownChannel(handle);
            CheckMessageSize(request, 24);
            if (BlocksSciVoltage(handle, request, 24)) return Reply(Failed, 0, Empty, VoltageDenied);
            fixed (byte* data = request)
                result = Export<Periodic>("PassThruStartPeriodicMsg")(handle, new IntPtr(data + 24), out id, a);
            return Result(result, id, Empty);
        }
        case 8:
        case 10: {
            CheckLength(request, 0);
            KnownChannel(handle);
            // a is the periodic message ID or filter ID to stop.
            result = Export<Stop>(op == 8 ? "PassThruStopPeriodicMsg" : "PassThruStopMsgFilter")(handle, a);
            return Result(result, 0, Empty);
        }
        case 9: {
            // Mask and pattern always come; the flow-control message only when [12] is 1.
            if (b > 1) throw new System.IO.InvalidDataException("Invalid filter message count.");
            // a is the filter type. The slots are mask, pattern and the optional flow-control
            // message, each 4152 bytes apart.
            CheckLength(request, 2 + (int)b);
            KnownChannel(handle);
            for (int i = 0; i < 2 + (int)b; i++) CheckMessageSize(request, 24 + i * MessageSize);
            fixed (byte* data = request)
                result = Export<Filter>("PassThruStartMsgFilter")(handle, a, new IntPtr(data + 24),
                    new IntPtr(data + 24 + MessageSize),
                    b == 1 ? new IntPtr(data + 24 + 2 * MessageSize) : IntPtr.Zero, out id);
            return Result(result, id, Empty);
        }
        case 11: {
            CheckLength(request, 0);
            KnownDevice(handle);
            StringBuilder firmware = new StringBuilder(80), dll = new StringBuilder(80), api = new StringBuilder(80);
            result = Export<Version>("PassThruReadVersion")(handle, firmware, dll, api);
            if (result != 0) return Result(result, 0, Empty);
            // Three 80-byte fields, each ending in a zero byte: firmware, DLL and API version.
            byte[] payload = new byte[240];
            string[] fields = { firmware.ToString(), dll.ToString(), api.ToString() };
            for (int i = 0; i < 3; i++) {
                byte[] text = Encoding.Default.GetBytes(fields[i]);
                // Each field is cut at 79 bytes, and the rest of its 80 stays zero, which supplies
                // the terminator.
                Buffer.BlockCopy(text, 0, payload, i * 80, Math.Min(text.Length, 79));
            }
            return Reply(0, 0, payload, null);
        }
        case 12:
            // a is the IOCTL ID; for vendor IOCTLs, b and c are the input length and output
            // capacity.
            return ExecuteIoctl(request, handle, a, b, c);
        case 13: {
            CheckLength(request, 0);
            KnownDevice(handle);
            // Validation runs before the permission check, so a malformed request gets InvalidPin
            // even when voltage is not allowed.
            if (!ValidPinVoltage(a, b)) return Reply(InvalidPin, 0, Empty, "Invalid pin or voltage.");
            // Switching off is always permitted, so pins can still be released.
            if (!AllowProgrammingVoltage && b != VoltageOff) return Reply(Failed, 0, Empty, VoltageDenied);
            return Result(ApplyVoltage(handle, a, b), 0, Empty);
        }
        default:
            return Reply(Unsupported, 0, Empty, "Unsupported J2534 function.");
        }
    }

    /// <summary>
    /// Vendor IOCTLs (0x10000 and up) carry their input after the header, with its length at [12],
    /// the output capacity at [16] and the catalog tag at [20]. GET_CONFIG and SET_CONFIG carry
    /// [12] bytes of 8-byte parameter and value pairs.
    /// </summary>
    private unsafe byte[] ExecuteIoctl(byte[] request, uint handle, uint ioctl, uint b, uint c) {
        int result;
        // IDs from 0x10000 up take the vendor path; the input is everything after the 24-byte
        // header.
        if (ioctl >= 0x00010000) {
            byte[] payload;
            fixed (byte* data = request)
                result = RunVendorIoctl(handle, ioctl, b, c, BitConverter.ToUInt32(request, 20),
                                        new IntPtr(data + 24), (uint)request.Length - 24, out payload);
            return Result(result, 0, payload);
        }
        switch (ioctl) {
        case 3:
        case 14: {
            CheckLength(request, 0);
            KnownDevice(handle);
            uint value = VoltageOff;
            // value starts as VoltageOff and is returned as the reply value even when the driver
            // fails.
            result = Export<Ioctl>("PassThruIoctl")(handle, ioctl, IntPtr.Zero, (IntPtr)(&value));
            return Result(result, value, Empty);
        }
        case 7:
        case 8:
        case 9:
        case 10:
            CheckLength(request, 0);
            KnownChannel(handle);
            result = Export<Ioctl>("PassThruIoctl")(handle, ioctl, IntPtr.Zero, IntPtr.Zero);
            // IOCTL 8 also discards any reply kept by read-ahead for this channel.
            if (result == 0 && ioctl == 8) deferredReads.Remove(handle);
            return Result(result, 0, Empty);
        case 1:
        case 2: {
            // b must be a nonzero whole number of pairs and exactly match the bytes after the
            // header. Example: b = 16 means two pairs and a 40-byte request.
            if (b == 0 || b % 8 != 0 || request.Length != 24 + b)
                throw new System.IO.InvalidDataException("Invalid configuration list.");
            KnownChannel(handle);
            // The pairs are copied so the driver works on a private buffer; for IOCTL 1 the filled
            // copy is returned as the payload.
            byte[] pairs = new byte[b];
            Buffer.BlockCopy(request, 24, pairs, 0, pairs.Length);
            fixed (byte* items = pairs) {
                ConfigList list = new ConfigList { Count = b / 8, Items = new IntPtr(items) };
                result = Export<Ioctl>("PassThruIoctl")(handle, ioctl, new IntPtr(&list), IntPtr.Zero);
            }
            return Result(result, 0, ioctl == 1 ? pairs : Empty);
        }
        default:
            return Reply(Unsupported, 0, Empty, "Unsupported IOCTL.");
        }
    }

    /// <summary>
    /// A failing call carries the driver's PassThruGetLastError text; a driver without that export
    /// leaves the text empty so its status still comes back.
    /// </summary>
    private byte[] Result(int status, uint value, byte[] payload) {
        if (status == 0) return Reply(0, value, payload, null);
        StringBuilder text = new StringBuilder(80);
        try {
            // A nonzero return from PassThruGetLastError clears any partial text, so only the
            // status is reported.
            if (Export<LastError>("PassThruGetLastError")(text) != 0) text.Length = 0;
        }
        catch (MissingMethodException) { text.Length = 0; }
        // A failing call never returns its payload.
        return Reply(status, value, Empty, text.ToString());
    }

    private static void CheckLength(byte[] request, int messages) {
        // Example: two message slots need exactly 24 + 2 * 4152 = 8328 bytes.
        if (request.Length != 24 + messages * MessageSize)
            throw new System.IO.InvalidDataException("J2534 request has the wrong length.");
    }

    private static void CheckCount(uint count, uint timeout) {
        // A zero count is malformed and becomes Failed; too large a count or timeout becomes
        // ExceededLimit.
        if (count == 0) throw new System.IO.InvalidDataException("J2534 message count is zero.");
        if (count > MaxMessages || timeout > MaxTimeout)
            throw new VendorRequestException(ExceededLimit, "Message count or timeout exceeds the limit.");
    }

    private void KnownDevice(uint device) {
        // Only IDs from successful open requests pass; the standby device does not.
        if (!devices.Contains(device)) throw new VendorRequestException(InvalidDevice, "Unknown device ID.");
    }

    private void KnownChannel(uint channel) {
        if (!channels.ContainsKey(channel)) throw new VendorRequestException(InvalidChannel, "Unknown channel ID.");
    }

    /// <summary>
    /// Waiting out a network loss is safe only while no pin carries programming voltage or a short
    /// to ground; open devices and channels may stay.
    /// </summary>
    internal bool SafeToWait {
        get {
            foreach (System.Collections.Generic.HashSet<uint> pins in activePins.Values)
                if (pins.Count != 0) return false;
            return true;
        }
    }

    // PassThruClose may reuse a channel ID. Drop any bytes queued by the
    // closed session so they cannot answer the next request.
    private void ResetChannel(uint channel) {
        channels.Remove(channel);
        isoChannels.Remove(channel);
        sciChannels.Remove(channel);
        deferredReads.Remove(channel);
    }

    private static bool IsSci(uint protocol) {
        // Protocol IDs 7 through 10 are treated as SCI here.
        return protocol >= 7 && protocol <= 10;
    }

    private bool BlocksSciVoltage(uint channel, byte[] request, int offset) {
        // Reads the message's TxFlags at offset 8. Either the message's own protocol field or a
        // channel connected as SCI makes the bit count.
        return !AllowProgrammingVoltage &&
               (BitConverter.ToUInt32(request, offset + 8) & SciTxVoltage) != 0 &&
               (IsSci(BitConverter.ToUInt32(request, offset)) ||
                sciChannels.Contains(channel));
    }

    private static void CheckMessageSize(byte[] data, int offset) {
        // DataSize at offset 16 may not exceed the 4128-byte data area after a message's 24 header
        // bytes.
        if (BitConverter.ToUInt32(data, offset + 16) > 4096 + 32) {
            throw new System.IO.InvalidDataException("J2534 DataSize exceeds the message buffer.");
        }
    }

    private static bool ValidPinVoltage(uint pin, uint voltage) {
        // Pin 15 takes only VoltageOff or ShortToGround. The other accepted pins are 0, 6, 9 and
        // 11 to 14, with VoltageOff or 5000 to 20000. Example: pin 12 at 18000 passes, while pin
        // 15 at 12000 and pin 12 at 4000 fail.
        if (pin == 15) return voltage == VoltageOff || voltage == ShortToGround;
        if (pin != 0 && pin != 6 && pin != 9 && (pin < 11 || pin > 14) && pin != 15)
            return false;
        if (voltage != VoltageOff && (voltage < 5000 || voltage > 20000)) return false;
        return true;
    }

    private int ApplyVoltage(uint device, uint pin, uint voltage) {
        System.Collections.Generic.HashSet<uint> pins;
        // The entry is created on first use and stays until the device is closed, which keeps
        // BatteryIdle false meanwhile.
        if (!activePins.TryGetValue(device, out pins)) {
            pins = new System.Collections.Generic.HashSet<uint>();
            activePins.Add(device, pins);
        }
        // At most one pin other than 15 may be powered. Example: with pin 12 active, powering pin
        // 13 returns InvalidPin without calling the driver, while pin 12 again or pin 15 goes
        // through.
        if (voltage != VoltageOff && pin != 15)
            foreach (uint active in pins)
                if (active != 15 && active != pin) return InvalidPin;
        int result = Export<SetVoltage>("PassThruSetProgrammingVoltage")(device, pin, voltage);
        // The set changes only on success, so it follows what the driver accepted.
        if (result == 0) {
            if (voltage == VoltageOff) pins.Remove(pin);
            else pins.Add(pin);
        }
        return result;
    }

    private void ReleaseVoltages(uint device) {
        System.Collections.Generic.HashSet<uint> pins;
        if (!activePins.TryGetValue(device, out pins)) return;
        // The set is copied because ApplyVoltage removes from it. Failures are ignored and leave
        // their pin recorded.
        foreach (uint pin in new System.Collections.Generic.List<uint>(pins))
            ApplyVoltage(device, pin, VoltageOff);
    }

    private static bool IsIndication(byte[] data, int offset) {
        // The message at offset has protocol 6 and at least one of RxStatus bits 0x0B set; callers
        // pass 16 to skip a reply header.
        return BitConverter.ToUInt32(data, offset) == 6 &&
               (BitConverter.ToUInt32(data, offset + 4) & 0x0B) != 0;
    }

    internal static bool IsHeartbeat(byte[] request) {
        // Matches a one-message write request (op 6, count 1) whose message has protocol 6,
        // TxFlags 0x40, DataSize 6 and the six fixed data bytes starting at offset 48.
        return request.Length == MessageSize + 24 &&
            BitConverter.ToUInt32(request, 0) == 6 &&
            BitConverter.ToUInt32(request, 8) == 1 &&
            BitConverter.ToUInt32(request, 24) == 6 &&
            BitConverter.ToUInt32(request, 32) == 0x40 &&
            BitConverter.ToUInt32(request, 40) == 6 &&
            request[48] == 0 && request[49] == 0 && request[50] == 7 &&
            request[51] == 0xDF && request[52] == 0x3E && request[53] == 0x80;
    }

    public byte[] ExecuteFast(byte[] request, out uint millivolts,
                              Action<byte[]> early = null) {
        // millivolts is always VoltageOff here; the request runs through ExecuteBuffered.
        millivolts = VoltageOff;
        return ExecuteBuffered(request, early);
    }

    internal bool BatteryIdle {
        // True only while the library is loaded and no device, channel or pin entry exists, so
        // battery polling never overlaps client sessions.
        get { return library != IntPtr.Zero && devices.Count == 0 && channels.Count == 0 && activePins.Count == 0; }
    }
    /// <summary>
    /// Stopwatch timestamp before which TryBattery does not try again.
    /// </summary>
    private long retryBatteryAt;
    /// <summary>
    /// Set once the standby device has given a reading; CloseStandby clears it, so the next
    /// TryBattery reopens.
    /// </summary>
    private bool standbyReady;

    // Closes the cached measuring device. Reports failure rather than
    // silently dropping the handle.
    private bool CloseStandby() {
        // The flag drops even if the close fails, which forces a reopen attempt later.
        standbyReady = false;
        if (!standby.HasValue) return true;
        // On failure the handle is kept, so a later call can try to close it again.
        if (Export<Handle>("PassThruClose")(standby.Value) != 0) return false;
        standby = null;
        return true;
    }

    internal unsafe bool TryBattery(out uint millivolts) {
        millivolts = VoltageOff;
        if (!BatteryIdle || System.Diagnostics.Stopwatch.GetTimestamp() < retryBatteryAt)
            return false;
        try {
            Ioctl io = Export<Ioctl>("PassThruIoctl");
            uint device;
            if (!standbyReady) {
                // Both exports are resolved before anything is opened, so a driver lacking either
                // one throws MissingMethodException before PassThruOpen runs.
                Export<Handle>("PassThruClose");
                if (!CloseStandby()) return false;
                if (Export<Open>("PassThruOpen")(IntPtr.Zero, out device) != 0) return false;
                standby = device;
            }
            uint value = VoltageOff;
            // IOCTL 3 reads into value. A reading above 65535 counts as a failure and closes the
            // standby device.
            if (io(standby.Value, 3, IntPtr.Zero, (IntPtr)(&value)) != 0
                || value > 65535) {
                CloseStandby();
                return false;
            }
            standbyReady = true;
            millivolts = value;
            return true;
        }
        catch (MissingMethodException) { return false; }
        finally {
            // Any attempt inside the try that yields no reading, including a missing export,
            // postpones the next try by 15 seconds of Stopwatch ticks.
            if (millivolts == VoltageOff) retryBatteryAt =
                System.Diagnostics.Stopwatch.GetTimestamp() +
                15L * System.Diagnostics.Stopwatch.Frequency;
        }
    }

    // Concatenates [header][msg][msg]...
    private static byte[] Batch(byte[] header, byte[][] frames, int start, int end) {
        // Each frame is a read reply whose message starts after its 16-byte header. Example: a
        // 4168-byte header and two frames give 12,472 bytes.
        if (start == end) return header;
        byte[] batch = new byte[header.Length + (end - start) * MessageSize];
        Buffer.BlockCopy(header, 0, batch, 0, header.Length);
        for (int i = start; i < end; i++)
            Buffer.BlockCopy(frames[i], 16, batch, header.Length + (i - start) * MessageSize,
                             MessageSize);
        return batch;
    }

    private static bool PendingResponse(byte[] request, byte[] frame) {
        // The request must be a one-message write with DataSize at least 5 and TxFlags bit 0x80
        // clear. The frame must have protocol 6, none of RxStatus bits 0x8B, DataSize 7, and data
        // bytes 0x7F, the request's byte at offset 52, then 0x78.
        return request.Length == MessageSize + 24 &&
            BitConverter.ToUInt32(request, 40) >= 5 &&
            (BitConverter.ToUInt32(request, 32) & 0x80) == 0 &&
            BitConverter.ToUInt32(frame, 16) == 6 &&
            (BitConverter.ToUInt32(frame, 20) & 0x8B) == 0 &&
            BitConverter.ToUInt32(frame, 32) == 7 &&
            frame[44] == 0x7F && frame[45] == request[52] && frame[46] == 0x78;
    }

    public byte[] ExecuteBuffered(byte[] request, Action<byte[]> early = null) {
        // Short requests go straight to Execute, which reports them as too short.
        if (request.Length < 24) return Execute(request);
        uint command = BitConverter.ToUInt32(request, 0);
        uint channel = BitConverter.ToUInt32(request, 4);
        uint count = BitConverter.ToUInt32(request, 8);
        byte[] deferred;
        // A plain read that would pass ExecuteRequest's checks is answered from the queued reply
        // without calling the driver; at most one reply is queued per channel.
        if (command == 5 && request.Length == 24 && count > 0 && count <= MaxMessages &&
            BitConverter.ToUInt32(request, 12) <= MaxTimeout &&
            deferredReads.TryGetValue(channel, out deferred)) {
            deferredReads.Remove(channel);
            LaptopTrace.Event("deferred_return");
            return deferred;
        }
        var clock = System.Diagnostics.Stopwatch.StartNew();
        byte[] first = Execute(request);
        // Read-ahead applies only to a one-message read or write on a protocol-6 channel that
        // succeeded with value 1 and has nothing queued.
        if ((command != 5 && command != 6) || count != 1 || !isoChannels.Contains(channel) ||
            deferredReads.ContainsKey(channel) || BitConverter.ToInt32(first, 0) != 0 ||
            BitConverter.ToUInt32(first, 4) != 1) return first;
        // Writes need a protocol-6 message, and reads need an indication in the returned message.
        if (command == 6 && BitConverter.ToUInt32(request, 24) != 6) return first;
        if (command == 5 && !IsIndication(first, 16)) return first;
        // Window = what the tester allots less what the write used, capped at 90 ms.
        int window = 90;
        // [12] is the client's timeout, and for reads the elapsed time includes the first read.
        // Example: timeout 50 with a first read of 20 ms gives a 30 ms window; writes keep 90.
        int allotted = BitConverter.ToInt32(request, 12);
        if (command == 5) window = Math.Min(window, allotted - (int)clock.ElapsedMilliseconds);
        if (window <= 0) return first;
        bool hasHeartbeat = IsHeartbeat(request);
        // [20] becomes the window after an early send. Early delivery also needs a callback, a
        // write without heartbeat, a timeout of at least 500, and [20] from 100 to 180.
        int extraEcus = BitConverter.ToInt32(request, 20);
        bool allowEarly = early != null && command == 6 && !hasHeartbeat && allotted >= 500 &&
            extraEcus >= 100 && extraEcus <= 180;
        int sent = 0;
        var idleTimer = System.Diagnostics.Stopwatch.StartNew();
        // Follow-up read request: op 5, the same channel, count 1, and the timeout in byte 12.
        byte[] msg = new byte[24];
        msg[0] = 5;
        Buffer.BlockCopy(request, 4, msg, 4, 4);
        msg[8] = 1;
        byte[][] frames = new byte[8][];
        int nFrames = 0;
        // At most 8 follow-up reads.
        for (int i = 0; i < 8; i++) {
            long remaining = window - idleTimer.ElapsedMilliseconds;
            if (remaining <= 0) break;
            // With early delivery possible and nothing sent yet, a read after a frame whose
            // RxStatus bit 2 is clear waits at most 25 ms before the batch goes out.
            bool bridge = allowEarly && sent == 0 && nFrames > 0 && nFrames < 8 &&
                (BitConverter.ToUInt32(frames[nFrames - 1], 20) & 2) == 0;
            if (bridge) remaining = Math.Min(remaining, 25);
            // remaining never exceeds 180 (90 or the [20] window), so it fits the single timeout
            // byte.
            msg[12] = (byte)remaining;
            byte[] reply = Execute(msg, sent > 0 ? "follow" : "prefetch");
            int status = BitConverter.ToInt32(reply, 0);
            if (status != 0) {
                bool empty = (status == 9 || status == 16) &&
                             BitConverter.ToUInt32(reply, 4) == 0;
                // Any other failure is kept whole for the next read on this channel and ends
                // read-ahead.
                if (!empty) { deferredReads[channel] = reply; break; }
                // An empty read ends read-ahead except once: the frames so far go to early with
                // the first reply, and reading continues for the [20] window from now.
                if (!allowEarly || sent != 0 || nFrames <= 0 || i + 1 >= 8) break;
                early(Batch(first, frames, 0, nFrames));
                sent = nFrames;
                window = extraEcus;
                idleTimer.Restart();
                continue;
            }
            // Only single-message replies are kept.
            if (BitConverter.ToUInt32(reply, 4) != 1) break;
            frames[nFrames++] = reply;
            // A heartbeat write ends when a frame with RxStatus bit 8 and DataSize at least 4
            // starts with the same four data bytes as the request's message.
            bool echoed = hasHeartbeat &&
                          (BitConverter.ToUInt32(reply, 20) & 8) != 0 &&
                          BitConverter.ToUInt32(reply, 32) >= 4 &&
                          BitConverter.ToUInt32(reply, 40) ==
                              BitConverter.ToUInt32(request, 48);
            // Reading continues only after an indication or, with early delivery, a pending
            // response.
            bool answered = IsIndication(reply, 16) || (allowEarly &&
                            PendingResponse(request, reply));
            if (echoed || !answered) break;
        }
        // Without an early send, the first reply and all frames return together.
        if (sent == 0) return Batch(first, frames, 0, nFrames);
        // After an early send, only the later frames return, under a fresh header holding status
        // 0, the frame count, the payload length and no text.
        byte[] rest = Batch(new byte[16], frames, sent, nFrames);
        Buffer.BlockCopy(BitConverter.GetBytes(nFrames - sent), 0, rest, 4, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(rest.Length - 16), 0, rest, 8, 4);
        return rest;
    }

    public void Dispose() {
        // A second call returns here.
        if (library == IntPtr.Zero) return;
        // Order: standby device, pins, channels, devices, then the module; driver statuses are
        // ignored.
        CloseStandby();
        foreach (uint device in devices) ReleaseVoltages(device);
        foreach (var channel in channels) {
            try { Export<Handle>("PassThruDisconnect")(channel.Key); }
            catch (MissingMethodException) { }
        }
        foreach (uint device in devices) {
            try { Export<Handle>("PassThruClose")(device); }
            catch (MissingMethodException) { }
        }
        FreeLibrary(library);
        library = IntPtr.Zero;
    }

    /// <summary>
    /// Adapter profile, fixed once by ConfigureVendor and read by RunVendorIoctl.
    /// </summary>
    private string vendorKey;
    private string vendorLibrary;
    private bool vendorNaltec;
    private bool vendorConfigured;

    internal void ConfigureVendor(string adapterKey, string libraryName, bool naltec) {
        // The profile may be set only once, and only before any device, channel or standby device
        // is open.
        if (vendorConfigured || devices.Count != 0 || channels.Count != 0 || standby.HasValue)
            throw new InvalidOperationException("Cannot change a running adapter profile.");
        // libraryName must be a bare file name with no directory part.
        if (String.IsNullOrWhiteSpace(libraryName) ||
            System.IO.Path.GetFileName(libraryName) != libraryName)
            throw new ArgumentException("Expected a driver file name.", "libraryName");
        // The catalog still validates this string before every IOCTL.
        vendorKey = adapterKey;
        vendorLibrary = libraryName;
        vendorNaltec = naltec;
        vendorConfigured = true;
    }

    private static bool VendorLength(uint kind, uint length, bool output) {
        // Example: kind 4 with length 4 passes; VendorAscii passes only as an 80-byte output;
        // VendorArray allows 1 to 65536 bytes.
        if (kind == VendorArray) return length >= 1 && length <= 0x10000;
        if (kind == VendorAscii) return output && length == 80;
        return kind <= 4096 && kind == length;
    }

    private static byte[] VendorBuffer(uint length) {
        // Zero length yields null, which the fixed statements turn into a null pointer.
        if (length == 0) return null;
        byte[] full = new byte[(int)length + VendorGuard];
        // Give every declared buffer the same 32-byte witness.
        for (int i = (int)length; i < full.Length; i++) full[i] = 0xA5;
        return full;
    }

    private static void CheckVendorGuard(byte[] bytes) {
        if (bytes == null) return;
        // Checks the last 32 bytes, which VendorBuffer filled with 0xA5.
        for (int i = bytes.Length - VendorGuard; i < bytes.Length; i++)
            if (bytes[i] != 0xA5)
                throw new System.IO.InvalidDataException("Vendor IOCTL buffer overrun.");
    }

    private unsafe int RunVendorIoctl(uint handle, uint id, uint inputBytes,
                                      uint outputBytes, uint tag, IntPtr data,
                                      uint length, out byte[] payload) {
        // Checks the profile, handle kind and lengths, then calls the driver on private guarded
        // copies and re-checks them. It returns the driver status, with payload holding the output
        // bytes.
        payload = Empty;
        if (!vendorConfigured)
            throw new VendorRequestException(Unsupported, "No local vendor IOCTL profile.");
        uint native;
        VendorSpec v = VendorCatalog.Find(id, vendorKey, vendorLibrary,
                                          vendorNaltec, out native);
        // The mapped native ID must be at least 0x8000, and the request's tag at [20] must equal
        // the entry's Tag.
        if (v == null || v.Id != id || native < 0x00008000 || tag != v.Tag)
            throw new VendorRequestException(Unsupported, "Unsupported vendor IOCTL or profile mismatch.");
        if (v.Device && !devices.Contains(handle))
            throw new VendorRequestException(InvalidDevice, "Vendor IOCTL requires an open device.");
        if (!v.Device && !channels.ContainsKey(handle))
            throw new VendorRequestException(InvalidChannel, "Vendor IOCTL requires an open channel.");
        bool configList = v.Input == VendorConfig;
        // Config lists need 8 to 512 bytes of pairs, an output capacity equal to the input, and no
        // separate output kind; other IOCTLs check each side with VendorLength.
        bool goodLengths = configList
            ? (v.Output == 0 && inputBytes >= 8 && inputBytes <= 512 &&
               inputBytes % 8 == 0 &&
               outputBytes == inputBytes)
            : (VendorLength(v.Input, inputBytes, false) &&
               VendorLength(v.Output, outputBytes, true));
        // length is the byte count after the header, so the input must fill the request exactly.
        if (length != inputBytes || !goodLengths)
            throw new System.IO.InvalidDataException("Invalid vendor IOCTL lengths.");

        byte[] inputCopy = VendorBuffer(inputBytes);
        // Config lists get no output buffer; the driver's changes come back in the input copy.
        byte[] outputCopy = configList ? null : VendorBuffer(outputBytes);
        if (inputCopy != null)
            Marshal.Copy(data, inputCopy, 0, (int)inputBytes);
        // The caller's output buffer and declared length are controlled by
        // our 32-bit server. Keep the 64-bit native ABI in a private copy.
        if (v.Output == VendorAscii)
            for (int k = 0; k < (int)outputBytes; k++) outputCopy[k] = 0xFF;

        fixed (byte* inputPin = inputCopy)
        fixed (byte* outputPin = outputCopy) {
            IntPtr inputAddress = new IntPtr(inputPin);
            IntPtr outputAddress = new IntPtr(outputPin);
            ByteArray byteArray = new ByteArray { Count = inputBytes, Bytes = inputAddress };
            ByteArray outputArray = new ByteArray { Count = outputBytes, Bytes = outputAddress };
            // All descriptors are built, but only the ones matching the kinds replace the raw
            // addresses.
            ConfigList configPair = new ConfigList { Count = inputBytes / 8, Items = inputAddress };
            if (configList) inputAddress = new IntPtr(&configPair);
            else if (v.Input == VendorArray) inputAddress = new IntPtr(&byteArray);
            if (v.Output == VendorArray) outputAddress = new IntPtr(&outputArray);
            int result = Export<Ioctl>("PassThruIoctl")(handle, native,
                                                         inputAddress, outputAddress);
            if (result != 0) return result;
            // Reject overruns in either direction.
            CheckVendorGuard(inputCopy);
            CheckVendorGuard(outputCopy);
            // The driver must leave the input descriptors as they were given.
            if (v.Input == VendorArray) {
                if (byteArray.Bytes != new IntPtr(inputPin) || byteArray.Count != inputBytes)
                    throw new System.IO.InvalidDataException("Invalid vendor input descriptor.");
            }
            if (configList) {
                if (configPair.Items != new IntPtr(inputPin) || configPair.Count != inputBytes / 8)
                    throw new System.IO.InvalidDataException("Invalid vendor configuration descriptor.");
            }
            // An array output may shrink its Count, and the new count becomes the payload length.
            if (v.Output == VendorArray) {
                if (outputArray.Bytes != new IntPtr(outputPin) || outputArray.Count > outputBytes)
                    throw new System.IO.InvalidDataException("Invalid vendor output descriptor.");
                outputBytes = outputArray.Count;
            }
            if (v.Output == VendorAscii) {
                // Example: the driver writes "AB" and a zero, so terminator is 2 and the payload
                // is 3 bytes including the zero.
                int terminator = Array.IndexOf(outputCopy, (byte)0, 0, (int)outputBytes);
                if (terminator < 0)
                    throw new System.IO.InvalidDataException("Unterminated vendor string.");
                for (int k = 0; k < terminator; k++)
                    if (outputCopy[k] > 127)
                        throw new System.IO.InvalidDataException("Expected an ASCII vendor string.");
                outputBytes = (uint)(terminator + 1);
            }
            if (outputBytes != 0) {
                payload = new byte[outputBytes];
                // Config lists return the updated pairs from the input copy.
                Buffer.BlockCopy(configList ? inputCopy : outputCopy, 0, payload, 0,
                                 (int)outputBytes);
            }
            return 0;
        }
    }
}
