using System;
using System.IO;

/// <summary>
/// Decompresses a Huffman/LZ block stream into another stream.
/// </summary>
internal sealed class Inflater
{
    /// <summary>
    /// Copies decoded output in 80 KB chunks until the decoder returns no more bytes.
    /// </summary>
    public static void Inflate(Stream input, Stream output)
    {
        byte[] buffer = new byte[81920];
        var decoder = new BlockDecoder(input);
        while (true)
        {
            int read = decoder.Read(buffer, 0, buffer.Length);
            if (read <= 0)
                break;
            output.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Pull-style decoder: each Read resumes from where the previous one stopped, including a match
    /// that was only partly copied.
    /// </summary>
    public sealed class BlockDecoder
    {
        private BitReader reader;
        private HuffmanTrees? trees;
        private bool isFinalBlock;
        private int storedRemaining;
        private long blockStartPosition;
        private long position;
        private bool finished;
        private int pendingLength;
        private bool blockEnded;
        /// <summary>
        /// History window that back-references copy from; it must hold at least as many bytes as
        /// the largest distance.
        /// </summary>
        private OutputWindow window = new OutputWindow(32769);
        /// <summary>
        /// -1 means no block is active and the next header must be read first.
        /// </summary>
        private int blockType = -1;
        private int pendingDistance = -1;

        public BlockDecoder(Stream input)
        {
            reader = new BitReader(input);
        }

        /// <summary>
        /// Fills at most count bytes. It returns fewer only once the final block is done, and 0
        /// when count is 0 or the stream is already finished.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || finished)
                return 0;

            int total = 0;
            while (total < count)
            {
                // Headers are read until a block is active. Once the final block has ended,
                // ReadBlockHeader returns false and this marks the stream finished.
                while (blockType < 0 && !finished)
                    finished = !ReadBlockHeader();
                if (finished)
                    break;

                int read = ReadBlockData(buffer, offset + total, count - total);
                if (read > 0)
                    total += read;
                else
                    blockType = -1;
            }
            return total;
        }

        /// <summary>
        /// Returns false only after the final block is consumed. Block type 1 is raw bytes, 2 uses
        /// the fixed tables, and 6 carries its own code tables.
        /// </summary>
        private bool ReadBlockHeader()
        {
            if (isFinalBlock)
                return false;

            blockStartPosition = reader.BitPosition;
            isFinalBlock = reader.ReadBits(1) > 0;
            blockType = reader.ReadBits(3);
            if (blockType == 1)
            {
                // Raw blocks start on a byte boundary, so any bits left in the current byte are
                // dropped.
                reader.AlignToByte();
                int length = reader.ReadBits(16) ^ 6913;
                storedRemaining = length;
                trees = null;
                // blockEnded stays true for raw blocks so the symbol loop never runs;
                // storedRemaining alone limits the copy.
                blockEnded = true;
            }
            else if (blockType == 2)
            {
                storedRemaining = 0;
                trees = HuffmanTables.FixedTrees;
                blockEnded = false;
            }
            else if (blockType == 6)
            {
                ReadDynamicCodes(reader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes);
                storedRemaining = 0;
                trees = HuffmanTables.CreateTrees(literalCodes, distanceCodes);
                blockEnded = false;
            }

            position = reader.BitPosition;
            return true;
        }

        /// <summary>
        /// Returns the number of bytes written at offset; 0 means the block has nothing more to
        /// give.
        /// </summary>
        private int ReadBlockData(byte[] buffer, int offset, int count)
        {
            int start = offset;
            if (blockType == 1)
            {
                if (storedRemaining > 0)
                {
                    int length = Math.Min(count, storedRemaining);
                    reader.ReadBytes(buffer, offset, length);
                    // Raw bytes also go into the window, because later blocks may refer back to
                    // them.
                    window.Write(buffer, offset, length);
                    storedRemaining -= length;
                    count -= length;
                    offset += length;
                }
            }
            else if (!blockEnded)
            {
                // Finishes a match that the previous call had to cut short when the caller's
                // buffer filled.
                if (pendingLength > 0)
                    CopyMatch(buffer, ref offset, ref count);

                if (count > 0)
                {
                    do
                    {
                        int symbol = ReadSymbol(reader, trees!.Literals);
                        // Symbol 256 ends the block.
                        blockEnded = symbol == 256;
                        if (blockEnded)
                            break;

                        if (symbol < 256)
                        {
                            buffer[offset++] = (byte)symbol;
                            window.WriteByte((byte)symbol);
                            count--;
                            continue;
                        }

                        // Symbols 257 to 285 start a length/distance pair. The length may be
                        // longer than count, and the remainder stays pending.
                        if (symbol <= 285)
                        {
                            int length = ReadLength(reader, symbol);
                            int distance = ReadDistance(reader, trees.Distances);
                            pendingDistance = distance;
                            pendingLength = length;
                            CopyMatch(buffer, ref offset, ref count);
                        }
                    } while (count > 0);
                }
            }

            position = reader.BitPosition;
            return offset - start;
        }

        /// <summary>
        /// Copies up to count bytes of the pending match. The source chunk is capped at the
        /// distance, so when length exceeds distance it is repeated. For example, distance 1 and
        /// length 4 writes the same byte four times.
        /// </summary>
        private void CopyMatch(byte[] buffer, ref int offset, ref int count)
        {
            int length = Math.Min(pendingLength, count);
            byte[] chunk = window.GetBytes(pendingDistance, Math.Min(length, pendingDistance));
            count -= length;
            pendingLength -= length;
            while (length > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset += chunk.Length;
                length -= chunk.Length;
                // Each repeat is also written to the window, so the window stays in step with the
                // output.
                window.Write(chunk, 0, chunk.Length);
            }
            Array.Copy(chunk, 0, buffer, offset, length);
            offset += length;
            window.Write(chunk, 0, length);
        }

        /// <summary>
        /// Discards count decoded bytes; returns false if the stream ends first.
        /// </summary>
        public bool Skip(int count)
        {
            byte[] buffer = new byte[1024];
            int read;
            while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
                count -= read;
            return count <= 0;
        }

        /// <summary>
        /// Decodes and discards everything that is left.
        /// </summary>
        public void ReadToEnd()
        {
            byte[] buffer = new byte[1024];
            while (Read(buffer, 0, 1024) > 0)
            {
            }
        }

        /// <summary>
        /// Walks the tree one bit at a time, taking One on a set bit and Zero otherwise, until it
        /// reaches a leaf.
        /// </summary>
        private static int ReadSymbol(BitReader reader, HuffmanNode node)
        {
            while (node != null && !node.IsLeaf)
                node = reader.ReadBits(1) > 0 ? node.One : node.Zero;
            return node.Symbol;
        }

        private static int ReadLength(BitReader reader, int symbol)
        {
            HuffmanTables.GetLengthBase(symbol, out int baseLength, out int extraBits);
            if (extraBits > 0)
                return baseLength + reader.ReadBits(extraBits);
            return baseLength;
        }

        private static int ReadDistance(BitReader reader, HuffmanNode tree)
        {
            int symbol = ReadSymbol(reader, tree);
            int baseDistance = HuffmanTables.DistanceBase[symbol];
            int extraBits = HuffmanTables.DistanceExtraBits[symbol];
            if (extraBits <= 0)
                return baseDistance;
            int extra = reader.ReadBits(extraBits);
            return baseDistance + extra;
        }

        /// <summary>
        /// Header layout: literal count (257 to 288), distance count (1 to 32), then 4 to 19
        /// three-bit code-length lengths given in CodeLengthOrder. Entries left unset stay 0,
        /// meaning unused.
        /// </summary>
        private void ReadDynamicCodes(BitReader reader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
        {
            int literalCount = reader.ReadBits(5) + 257;
            int distanceCount = reader.ReadBits(5) + 1;
            int codeLengthCount = reader.ReadBits(4) + 4;
            int[] order = HuffmanTables.CodeLengthOrder;
            int[] codeLengthLengths = new int[19];
            for (int i = 0; i < codeLengthCount; i++)
                codeLengthLengths[order[i]] = reader.ReadBits(3);

            HuffmanNode codeLengthTree = HuffmanTables.BuildTree(HuffmanTables.CreateCodes(codeLengthLengths));
            // Literal and distance lengths are read as one run, so a repeat may cross from one
            // table into the other.
            int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);

            literalCodes = new HuffmanCode[literalCount];
            for (int i = 0; i < literalCount; i++)
                literalCodes[i].Length = lengths[i];
            HuffmanTables.AssignCodes(literalCodes);

            distanceCodes = new HuffmanCode[distanceCount];
            for (int i = 0; i < distanceCount; i++)
                distanceCodes[i].Length = lengths[i + literalCount];
            HuffmanTables.AssignCodes(distanceCodes);
        }

        private static int[] ReadCodeLengths(BitReader reader, HuffmanNode tree, int count)
        {
            int[] lengths = new int[count];
            for (int i = 0; i < count; i++)
            {
                int symbol = ReadSymbol(reader, tree);
                if (symbol < 16)
                {
                    lengths[i] = symbol;
                }
                else if (symbol == 16)
                {
                    // Symbol 16 repeats the previous length 3 to 6 times.
                    int repeat = reader.ReadBits(2) + 3;
                    for (int j = 0; j < repeat; j++)
                        lengths[i + j] = lengths[i - 1];
                    i += repeat - 1;
                }
                else if (symbol == 17)
                {
                    // Symbols 17 and 18 write runs of zero lengths, 3 to 10 and 11 to 138. The
                    // array is already zero, so the code only advances the index.
                    int repeat = reader.ReadBits(3) + 3;
                    i += repeat - 1;
                }
                else if (symbol == 18)
                {
                    int repeat = reader.ReadBits(7) + 11;
                    i += repeat - 1;
                }
            }
            return lengths;
        }
    }

    /// <summary>
    /// Reads bits least-significant first from a byte stream and counts how many bits have been
    /// consumed.
    /// </summary>
    private sealed class BitReader
    {
        private uint bitBuffer;
        private int consumedBits;
        private int loadedBits;
        private Stream stream;
        internal long BitPosition;

        internal BitReader(Stream stream)
        {
            this.stream = stream;
        }

        internal int ReadBits(int count)
        {
            BitPosition += count;
            // Bytes are loaded only when the buffered bits cannot cover the request. Each new byte
            // goes above the bits already loaded.
            for (int missing = count - (loadedBits - consumedBits); missing > 0; missing -= 8)
            {
                // ReadByte returns -1 at end of stream, and checked makes that cast throw instead
                // of adding all-ones bits.
                bitBuffer |= checked((uint)stream.ReadByte()) << loadedBits;
                loadedBits += 8;
            }

            int result = (int)(bitBuffer >> consumedBits) & ((1 << count) - 1);
            consumedBits += count;
            if (loadedBits == consumedBits)
            {
                loadedBits = consumedBits = 0;
                bitBuffer = 0u;
                return result;
            }

            // Consumed bits are shifted out so the 32-bit buffer keeps room for new bytes.
            if (consumedBits >= 8)
            {
                bitBuffer >>= consumedBits;
                loadedBits -= consumedBits;
                consumedBits = 0;
            }
            return result;
        }

        /// <summary>
        /// Drops the bits left in the current byte; BitPosition still counts them as consumed.
        /// </summary>
        internal void AlignToByte()
        {
            if (loadedBits != consumedBits)
                BitPosition += loadedBits - consumedBits;
            loadedBits = consumedBits = 0;
            bitBuffer = 0u;
        }

        internal void ReadBytes(byte[] buffer, int offset, int count)
        {
            // A stream may return fewer bytes than asked, so this reads until all are in and
            // throws if the stream ends first.
            stream.ReadExactly(buffer, offset, count);
            BitPosition += count << 3;
        }
    }

    /// <summary>
    /// Ring buffer of the most recent output. position is the next write slot, and it wraps to 0 at
    /// Size.
    /// </summary>
    private sealed class OutputWindow
    {
        private byte[] buffer;
        private int position;
        internal int Size;
        internal long TotalWritten;

        internal OutputWindow(int size)
        {
            Size = size;
            buffer = new byte[size];
        }

        internal void WriteByte(byte value)
        {
            buffer[position++] = value;
            if (position >= Size)
                position = 0;
            TotalWritten++;
        }

        internal void Write(byte[] data, int offset, int count)
        {
            TotalWritten += count;
            // When a write is at least Size, only its last Size bytes can ever be referenced
            // again.
            if (count >= Size)
            {
                Array.Copy(data, offset + count - Size, buffer, 0, Size);
                position = 0;
                return;
            }

            // A write that would run past the end is split, and the second part continues from
            // index 0.
            if (position + count > Size)
            {
                int firstPart = Size - position;
                int secondPart = position + count - Size;
                Array.Copy(data, offset, buffer, position, firstPart);
                Array.Copy(data, offset + firstPart, buffer, 0, secondPart);
                position = secondPart;
                return;
            }

            Array.Copy(data, offset, buffer, position, count);
            position += count;
            if (position == Size)
                position = 0;
        }

        /// <summary>
        /// Returns length bytes starting distance back from position. If that start lies before
        /// index 0, reading continues from the end of the buffer. length must not exceed distance.
        /// </summary>
        internal byte[] GetBytes(int distance, int length)
        {
            byte[] result = new byte[length];
            if (position >= distance)
            {
                Array.Copy(buffer, position - distance, result, 0, length);
            }
            else
            {
                int tail = distance - position;
                if (tail < length)
                {
                    Array.Copy(buffer, Size - tail, result, 0, tail);
                    Array.Copy(buffer, 0, result, tail, length - tail);
                }
                else
                {
                    Array.Copy(buffer, Size - tail, result, 0, length);
                }
            }
            return result;
        }
    }
}
