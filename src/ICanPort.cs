/*
 * Declares a disposable port that opens, reads byte frames with a millisecond timeout, and writes
 * them.
 */
using System;
using System.Windows.Forms;

internal interface ICanPort : IDisposable
{
    void Open();
    byte[] Read(int timeoutMs);
    void Write(byte[] data);
}
