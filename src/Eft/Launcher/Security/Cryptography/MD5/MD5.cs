/*
 * Computes an MD5 digest in managed code: the stream is read in 64-byte blocks, each full block
 * goes through ProcessBlock, and the last partial block is padded with 0x80, zeros and the
 * message's bit length. The four words _a to _d are the only state kept between blocks;
 * SetValueFromStream resets them first, so one instance can hash several streams in turn but not
 * two at once. The digest is the four words written low byte first.
 */
using System;
using System.IO;

namespace Eft.Launcher.Security.Cryptography.MD5
{
    /// <summary>
    /// A managed MD5 (RFC 1321), used when the system implementation cannot be created. It hashes a stream from
    /// its current position to its end; HashAsByteArray is the 16-byte digest.
    /// </summary>
    public class MD5
    {
        /// <summary>
        /// Left-rotation amounts for the 64 steps, four per group of 16 steps, as RFC 1321 gives
        /// them.
        /// </summary>
        private static readonly int[] Shifts =
        {
            7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
            5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
            4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
            6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
        };

        /// <summary>
        /// Built once per process by CreateConstants.
        /// </summary>
        private static readonly uint[] Constants = CreateConstants();

        private uint _a, _b, _c, _d;

        public byte[] HashAsByteArray { get; private set; }

        /// <summary>
        /// The loop runs while Fill returns a full 64 bytes; the first short result (0 to 63 bytes)
        /// ends it, and those bytes are the tail to pad.
        /// </summary>
        public void SetValueFromStream(Stream stream)
        {
            _a = (uint)Md5InitializerConstant.InitialStateA;
            _b = (uint)Md5InitializerConstant.InitialStateB;
            _c = (uint)Md5InitializerConstant.InitialStateC;
            _d = (uint)Md5InitializerConstant.InitialStateD;

            var block = new byte[64];
            long length = 0;
            int filled;
            while ((filled = Fill(stream, block)) == block.Length)
            {
                ProcessBlock(block);
                length += block.Length;
            }
            length += filled;

            // Padding: 0x80, zeros up to 56 bytes mod 64, then the bit length (little-endian).
            block[filled++] = 0x80;
            // Example: a 60-byte tail becomes 61 bytes with 0x80, leaving no room for the 8-byte
            // length, so this block is zero-filled and processed and the length goes into a fresh
            // block of zeros. A 55-byte tail reaches exactly 56 and fits.
            if (filled > 56)
            {
                Array.Clear(block, filled, block.Length - filled);
                ProcessBlock(block);
                filled = 0;
            }
            Array.Clear(block, filled, 56 - filled);
            // length counts bytes; multiplying by 8 after the cast to ulong keeps the bit count in
            // 64 bits.
            var bitLength = (ulong)length * 8;
            for (var i = 0; i < 8; i++)
                block[56 + i] = (byte)(bitLength >> (8 * i));
            ProcessBlock(block);

            var hash = new byte[16];
            WriteWord(hash, 0, _a);
            WriteWord(hash, 4, _b);
            WriteWord(hash, 8, _c);
            WriteWord(hash, 12, _d);
            HashAsByteArray = hash;
        }

        /// <summary>
        /// Splits the block into 16 words and runs the 64 steps on local copies, adding the result
        /// into the state only at the end.
        /// </summary>
        private void ProcessBlock(byte[] block)
        {
            var words = new uint[16];
            for (var i = 0; i < 16; i++)
                words[i] = BitConverter.ToUInt32(block, i * 4);

            uint a = _a, b = _b, c = _c, d = _d;
            for (var i = 0; i < 64; i++)
            {
                uint f;
                int g;
                // Each group of 16 steps has its own mix function and word order g: steps 0 to 15
                // take words in order, 16 to 31 take (5i+1) mod 16, e.g. step 17 takes word 6.
                if (i < 16)
                {
                    f = (b & c) | (~b & d);
                    g = i;
                }
                else if (i < 32)
                {
                    f = (d & b) | (~d & c);
                    g = (5 * i + 1) % 16;
                }
                else if (i < 48)
                {
                    f = b ^ c ^ d;
                    g = (3 * i + 5) % 16;
                }
                else
                {
                    f = c ^ (b | ~d);
                    g = 7 * i % 16;
                }

                // uint arithmetic wraps mod 2^32, which these additions rely on.
                var sum = a + f + Constants[i] + words[g];
                a = d;
                d = c;
                c = b;
                // Rotate left by Shifts[i]; the shifts lie between 4 and 23, so both shift
                // expressions are defined.
                b += (sum << Shifts[i]) | (sum >> (32 - Shifts[i]));
            }

            _a += a;
            _b += b;
            _c += c;
            _d += d;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so reading goes on until the block is
        /// full or a read returns 0 at the end of the stream.
        /// </summary>
        private static int Fill(Stream stream, byte[] block)
        {
            int total = 0, read;
            while (total < block.Length && (read = stream.Read(block, total, block.Length - total)) > 0)
                total += read;
            return total;
        }

        private static void WriteWord(byte[] target, int offset, uint value)
        {
            for (var i = 0; i < 4; i++)
                target[offset + i] = (byte)(value >> (8 * i));
        }

        private static uint[] CreateConstants()
        {
            // K[i] = floor(|sin(i + 1)| * 2^32).
            var constants = new uint[64];
            for (var i = 0; i < 64; i++)
                constants[i] = (uint)(long)Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
            return constants;
        }
    }
}
