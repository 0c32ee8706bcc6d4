// Stands in for MiscUtil's MiscUtil.Compression.Vcdiff.VcdiffDecoder, which no registry here serves:
// a plain RFC 3284 (VCDIFF) decoder with the default code table; secondary compression
// and custom code tables are not supported.
using System;
using System.IO;

namespace MiscUtil.Compression.Vcdiff
{
    public static class VcdiffDecoder
    {
        private const int NOOP = 0, ADD = 1, RUN = 2, COPY = 3;

        /// <summary>
        /// The default code table: for each instruction byte, type, size and mode of its first and second instruction
        /// </summary>
        private static readonly int[,] CodeTable = BuildCodeTable();

        private static int[,] BuildCodeTable()
        {
            var table = new int[256, 6];
            var index = 0;
            Action<int[]> add = row =>
            {
                for (var i = 0; i < row.Length; i++) table[index, i] = row[i];
                index++;
            };
            add(new[] { RUN, 0, 0 });
            for (var size = 0; size <= 17; size++) add(new[] { ADD, size, 0 });
            for (var mode = 0; mode <= 8; mode++)
            {
                add(new[] { COPY, 0, mode });
                for (var size = 4; size <= 18; size++) add(new[] { COPY, size, mode });
            }
            for (var mode = 0; mode <= 5; mode++)
                for (var addSize = 1; addSize <= 4; addSize++)
                    for (var copySize = 4; copySize <= 6; copySize++) add(new[] { ADD, addSize, 0, COPY, copySize, mode });
            for (var mode = 6; mode <= 8; mode++)
                for (var addSize = 1; addSize <= 4; addSize++) add(new[] { ADD, addSize, 0, COPY, 4, mode });
            for (var mode = 0; mode <= 8; mode++) add(new[] { COPY, 4, mode, ADD, 1, 0 });
            return table;
        }

        /// <summary>
        /// Writes to output the target that delta makes of original
        /// </summary>
        public static void Decode(Stream original, Stream delta, Stream output)
        {
            // A bad header throws InvalidDataException in this stub, while MiscUtil throws its own
            // VcdiffFormatException.
            if (ReadByte(delta) != 0xD6 || ReadByte(delta) != 0xC3 || ReadByte(delta) != 0xC4 || ReadByte(delta) != 0)
                throw new InvalidDataException("Not a VCDIFF delta");
            if (ReadByte(delta) != 0)
                throw new NotSupportedException("Secondary compression and custom code tables are not supported");

            int winIndicator;
            while ((winIndicator = delta.ReadByte()) != -1)
                DecodeWindow(winIndicator, original, delta, output);
        }

        private static void DecodeWindow(int winIndicator, Stream original, Stream delta, Stream output)
        {
            var source = new byte[0];
            if ((winIndicator & 3) != 0)
            {
                source = new byte[ReadInt(delta)];
                var segment = (winIndicator & 1) != 0 ? original : output;
                var position = segment.Position;
                segment.Position = ReadInt(delta);
                segment.ReadExactly(source);
                segment.Position = position;
            }

            ReadInt(delta); // length of the delta encoding
            var target = new byte[ReadInt(delta)];
            if (ReadByte(delta) != 0)
                throw new NotSupportedException("Secondary compression is not supported");
            int dataLength = ReadInt(delta), instructionsLength = ReadInt(delta), addressesLength = ReadInt(delta);
            var data = ReadSection(delta, dataLength);
            var instructions = ReadSection(delta, instructionsLength);
            var addresses = ReadSection(delta, addressesLength);

            var near = new int[4];
            var same = new int[3 * 256];
            var nextNear = 0;
            var written = 0;
            while (instructions.Position < instructions.Length)
            {
                var code = ReadByte(instructions);
                for (var half = 0; half < 6; half += 3)
                {
                    int type = CodeTable[code, half], size = CodeTable[code, half + 1], mode = CodeTable[code, half + 2];
                    if (type == NOOP) continue;
                    if (size == 0) size = ReadInt(instructions);
                    switch (type)
                    {
                        case ADD:
                            data.ReadExactly(target, written, size);
                            break;
                        case RUN:
                            Array.Fill(target, (byte)ReadByte(data), written, size);
                            break;
                        default:
                            var here = source.Length + written;
                            int address;
                            if (mode == 0) address = ReadInt(addresses);
                            else if (mode == 1) address = here - ReadInt(addresses);
                            else if (mode < 6) address = near[mode - 2] + ReadInt(addresses);
                            else address = same[(mode - 6) * 256 + ReadByte(addresses)];
                            near[nextNear] = address;
                            nextNear = (nextNear + 1) % near.Length;
                            same[address % same.Length] = address;
                            for (var i = 0; i < size; i++, address++)
                                target[written + i] = address < source.Length ? source[address] : target[address - source.Length];
                            break;
                    }
                    written += size;
                }
            }
            output.Write(target, 0, target.Length);
        }

        private static MemoryStream ReadSection(Stream delta, int length)
        {
            var section = new byte[length];
            delta.ReadExactly(section);
            return new MemoryStream(section);
        }

        /// <summary>
        /// Reads an unsigned big-endian base 128 integer
        /// </summary>
        private static int ReadInt(Stream stream)
        {
            int value = 0, b;
            do
            {
                b = ReadByte(stream);
                value = (value << 7) | (b & 0x7F);
            } while ((b & 0x80) != 0);
            return value;
        }

        private static int ReadByte(Stream stream)
        {
            var b = stream.ReadByte();
            if (b < 0) throw new EndOfStreamException("The VCDIFF delta ends too soon");
            return b;
        }
    }
}
