using System;
using System.Threading;
using Xunit;

// The stand-in adapter holds one device per process, and the window tests share one display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Support {
    /// <summary>Runs window code on its own STA thread, as Program.Main does.</summary>
    internal static void Ui(Action action) {
        Exception fault = null;
        var thread = new Thread(() => { try { action(); } catch (Exception ex) { fault = ex; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start(); thread.Join();
        if (fault != null) throw new Exception(fault.Message, fault);
    }

    /// <summary>A J2534 request: op, handle and three arguments, then empty message slots.</summary>
    internal static byte[] Q(uint op, uint handle, uint a = 0, uint b = 0, uint c = 0, int messages = 0) {
        var q = new byte[24 + 4152 * messages];
        uint[] header = { op, handle, a, b, c };
        for (int i = 0; i < header.Length; i++) Buffer.BlockCopy(BitConverter.GetBytes(header[i]), 0, q, 4 * i, 4);
        return q;
    }

    /// <summary>Fills message slot index with a CAN ID and data on protocol 6 (ISO 15765).</summary>
    internal static byte[] Msg(byte[] q, int index, uint id, params byte[] data) {
        int at = 24 + 4152 * index;
        Buffer.BlockCopy(BitConverter.GetBytes(6u), 0, q, at, 4);
        Buffer.BlockCopy(BitConverter.GetBytes((uint)(4 + data.Length)), 0, q, at + 16, 4);
        for (int i = 0; i < 4; i++) q[at + 24 + i] = (byte)(id >> (24 - 8 * i));
        Buffer.BlockCopy(data, 0, q, at + 28, data.Length);
        return q;
    }

    internal static uint U(byte[] r, int at) { return BitConverter.ToUInt32(r, at); }

    /// <summary>The stand-in adapter as Adapter.Find lists it (stubs/j2534/install).</summary>
    internal static Adapter Sim() {
        Adapter adapter = Adapter.Find().Find(a => a.Key == "j2534sim");
        Assert.True(adapter != null, "stubs/j2534/install registers the stand-in adapter.");
        return adapter;
    }
}
