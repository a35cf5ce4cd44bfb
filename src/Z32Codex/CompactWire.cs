/*
 * Converts between a compact wire form and fixed-width buffers in which every message fills a full
 * slot of Message bytes. UnpackRequest expands a compact request back to the fixed layout; the
 * request is marked by Magic and a one-byte message count. PackReply does the reverse for replies,
 * cutting each slot down to its header plus the data it uses. Both return their input unchanged
 * when it is not in the form they handle, so callers can pass either shape through.
 */
using System;
using System.IO;

namespace Z32Codex {
    static class CompactWire {
        const uint Magic = 0x3143344Au; // "J4C1"
        /// <summary>
        /// Slot width is the 24-byte message header plus MaxData: 24 + 4128 = 4152.
        /// </summary>
        const int Message = 4152;
        const int Header = 24;
        const int MaxData = 4128;
        internal const int MaxMessages = 1024;
        internal const int Limit = 4251776;
        const int Prefix = 5;

        /// <summary>
        /// A compact request holds the 4-byte Magic, a count byte, the 24-byte request header, then
        /// count messages, each cut to 24 + dataCount bytes. The output is that header followed by
        /// count zero-padded slots. Example: one message with 10 data bytes arrives as 5 + 24 + 34
        /// = 63 bytes and expands to 24 + 4152 = 4176.
        /// </summary>
        public static byte[] UnpackRequest(byte[] wire) {
            if (wire.Length < 4 || BitConverter.ToUInt32(wire, 0) != Magic) return wire;
            if (wire.Length < Header + Prefix || wire.Length > Limit) throw new InvalidDataException("Invalid compact request length.");
            int count = wire[4];
            // Offsets 5, 13 and 17 are offsets 0, 8 and 12 of the request header that follows the
            // 5-byte prefix.
            uint op = BitConverter.ToUInt32(wire, 5);
            uint requested = BitConverter.ToUInt32(wire, 13);
            uint flags = BitConverter.ToUInt32(wire, 17);
            // The count must agree with the operation. Op 6 carries 1 to 255 messages and repeats
            // the count in the header. Op 7 carries exactly one. Op 9 carries two or three, as
            // flags is 0 or 1.
            bool countOk = (op == 6 && requested == (uint)count && count >= 1 && count <= 255) ||
                           (op == 7 && count == 1) ||
                           (op == 9 && flags <= 1 && count == 2 + flags);
            if (!countOk || Header + count * Message > Limit) throw new InvalidDataException("Invalid compact request count.");
            byte[] expanded = new byte[Header + count * Message];
            Buffer.BlockCopy(wire, Prefix, expanded, 0, Header);
            int src = Header + Prefix;
            for (int i = 0; i < count; i++) {
                if (wire.Length - src < Header) throw new InvalidDataException("Truncated compact message header.");
                // dataCount sits at offset 16 of each message header. It must fit both MaxData and
                // the bytes that remain, so no slot is overrun and the input is never read past
                // its end.
                uint dataCount = BitConverter.ToUInt32(wire, src + 16);
                if (dataCount > MaxData || dataCount > wire.Length - src - Header) throw new InvalidDataException("Invalid compact message size.");
                int size = Header + (int)dataCount;
                // Bytes of a slot past header plus data stay zero, as the new array was created.
                Buffer.BlockCopy(wire, src, expanded, Header + i * Message, size);
                src += size;
            }
            // Bytes after the last declared message are rejected rather than ignored.
            if (src != wire.Length) throw new InvalidDataException("Unexpected compact request suffix.");
            return expanded;
        }

        public static byte[] PackReply(byte[] wire) {
            // A reply has a 16-byte head (status, read, capacity, textLength), then textLength
            // bytes of text, then whole slots. Input outside the size bounds is returned as is.
            if (wire.Length < 16 + Message || wire.Length > Limit) return wire;
            uint status = BitConverter.ToUInt32(wire, 0), read = BitConverter.ToUInt32(wire, 4);
            uint capacity = BitConverter.ToUInt32(wire, 8), textLength = BitConverter.ToUInt32(wire, 12);
            if (textLength > 79 || capacity % Message != 0 || capacity > (uint)wire.Length) return wire;
            // source covers the 16-byte head plus the textLength bytes after it. The rest must be whole
            // slots.
            int source = 16 + (int)textLength, messageCount = (wire.Length - source) / Message;
            // The slot count must fit the single count byte written below.
            if (messageCount < 1 || messageCount > 255 || wire.Length != source + messageCount * Message) return wire;
            // More slots than capacity covers is allowed only in the narrow case below: 1 to 8
            // extra, capacity of at most one slot, read 1, and status and textLength both 0.
            int extra = messageCount - (int)(capacity / Message);
            bool countOk = extra == 0
                ? read == (uint)messageCount
                : extra >= 1 && extra <= 8 && capacity / Message <= 1 && read == 1 && status == 0 && textLength == 0;
            if (!countOk) return wire;
            int output = Prefix + source;
            // This pass rejects any slot whose dataCount exceeds MaxData before anything is
            // written, so the copy loop can trust the value it reads again.
            for (int r = source; r < wire.Length; r += Message) {
                uint dataCount = BitConverter.ToUInt32(wire, r + 16);
                if (dataCount > MaxData) return wire;
                // Example: one message with 10 data bytes and textLength 0 shrinks from 16 + 4152 =
                // 4168 to 5 + 16 + 34 = 55 bytes.
                output += Header + (int)dataCount;
            }
            // Keep the fixed-width reply if compacting would not make it shorter.
            if (output >= wire.Length) return wire;
            byte[] packed = new byte[output];
            // The packed reply is Magic, the count byte, the unchanged head and text, then each
            // slot cut to header plus data.
            Buffer.BlockCopy(BitConverter.GetBytes(Magic), 0, packed, 0, 4);
            packed[4] = (byte)messageCount;
            Buffer.BlockCopy(wire, 0, packed, 5, source);
            int dst = Prefix + source;
            for (int r = source; r < wire.Length; r += Message) {
                int size = Header + BitConverter.ToInt32(wire, r + 16);
                Buffer.BlockCopy(wire, r, packed, dst, size);
                dst += size;
            }
            return packed;
        }
    }
}
