/*
 * Converts between the full J2534 layout and a smaller compact one. The full layout is a 24-byte
 * header followed by fixed 4152-byte message slots. The compact layout keeps only each message's
 * 24-byte header and used data bytes, behind a 4-byte magic and a count byte. UnpackRequest
 * expands compact requests before they reach the driver, and PackReply shrinks driver replies.
 * Each returns its input unchanged when it does not recognize the layout or cannot make it
 * smaller.
 */
using System;
using System.IO;

static class CompactWire {
  private const uint Magic = 0x3143344Au;
  /// <summary>
  /// A slot is a 24-byte header with the data size at offset 16, followed by up to 4128 data bytes.
  /// </summary>
  private const int Message = 4152, Header = 24, MaxData = 4128;
  internal const int MaxMessages = 1024;
  internal const int Limit = 4251776;
  private const int Prefix = 5;

  public static byte[] UnpackRequest(byte[] wire) {
    // Compact request: magic, count byte, the 24-byte request header at bytes 5..28, then packed
    // messages from byte 29.
    if (wire.Length < 4 || BitConverter.ToUInt32(wire, 0) != Magic) return wire;
    if (wire.Length < 29 || wire.Length > Limit)
      throw new InvalidDataException("Invalid compact request length.");
    int count = wire[4];
    uint operation = BitConverter.ToUInt32(wire, 5);
    uint requested = BitConverter.ToUInt32(wire, 13);
    uint control = BitConverter.ToUInt32(wire, 17);
    // The count must fit the opcode: for 6 it equals the value at header offset 8 and lies in
    // 1..255, for 7 it is 1, and for 9 it is 2 plus a value of 0 or 1 at offset 12. Example:
    // opcode 6 with count 3 expands to 24 + 3*4152 = 12480 bytes.
    bool messageCount = operation == 6 && requested == (uint)count && count > 0 && count <= 255 ||
                        operation == 7 && count == 1 ||
                        operation == 9 && control <= 1 && count == 2 + control;
    if (!messageCount || Header + count * Message > Limit)
      throw new InvalidDataException("Invalid compact request count.");
    byte[] full = new byte[Header + count * Message];
    Buffer.BlockCopy(wire, Prefix, full, 0, Header);
    int source = 29;
    for (int i = 0; i < count; ++i) {
      if (wire.Length - source < Header)
        throw new InvalidDataException("Truncated compact message header.");
      uint size = BitConverter.ToUInt32(wire, source + 16);
      if (size > MaxData || size > wire.Length - source - Header)
        throw new InvalidDataException("Invalid compact message size.");
      int length = Header + (int)size;
      Buffer.BlockCopy(wire, source, full, Header + i * Message, length);
      source += length;
    }
    // Leftover bytes after the last message reject the request.
    if (source != wire.Length)
      throw new InvalidDataException("Unexpected compact request suffix.");
    return full;
  }

  /// <summary>
  /// Full reply layout: a 16-byte header, at most 79 bytes whose count is at offset 12, then whole
  /// slots. The value at offset 8 is the requested byte count, a multiple of 4152. Either the
  /// returned count equals the requested count, or one request gets 1 to 8 extra slots with status
  /// 0 and no extra bytes.
  /// </summary>
  public static byte[] PackReply(byte[] wire) {
    if (wire.Length < 4168 || wire.Length > Limit) return wire;
    uint status = BitConverter.ToUInt32(wire, 0);
    uint returned = BitConverter.ToUInt32(wire, 4);
    uint requested = BitConverter.ToUInt32(wire, 8);
    uint offset = BitConverter.ToUInt32(wire, 12);
    if (offset > 79 || requested % Message != 0 || requested > wire.Length) return wire;
    int bufferStart = 16 + (int)offset;
    int size = (wire.Length - bufferStart) / Message;
    if (size < 1 || size > 255 || wire.Length != bufferStart + size * Message) return wire;
    int count = (int)requested / Message, extra = size - count;
    if (extra == 0) {
      if (returned != (uint)count) return wire;
    } else if (extra < 1 || extra > 8 || count > 1 || returned != 1 ||
               status != 0 || offset != 0) {
      return wire;
    }
    int output = Prefix + bufferStart;
    for (int source = bufferStart; source < wire.Length; source += Message) {
      uint dataSize = BitConverter.ToUInt32(wire, source + 16);
      if (dataSize > MaxData) return wire;
      output += Header + (int)dataSize;
    }
    // Packs only when smaller. Example: one slot holding 8 data bytes, 4168 bytes in total,
    // becomes 5 + 16 + 24 + 8 = 53.
    if (output >= wire.Length) return wire;
    byte[] packed = new byte[output];
    Buffer.BlockCopy(BitConverter.GetBytes(Magic), 0,
      packed, 0, 4);
    packed[4] = (byte)size;
    Buffer.BlockCopy(wire, 0, packed, Prefix, bufferStart);
    int target = Prefix + bufferStart;
    for (int source = bufferStart; source < wire.Length; source += Message) {
      int length = Header + (int)BitConverter.ToUInt32(wire, source + 16);
      Buffer.BlockCopy(wire, source, packed, target, length);
      target += length;
    }
    return packed;
  }
}
