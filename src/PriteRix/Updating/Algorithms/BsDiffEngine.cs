/*
 * Builds and applies bsdiff binary patches. Create sorts every suffix of the old data, then walks
 * the new data and finds long matches by binary search over that suffix array. For each accepted
 * match it emits a control triple, a run of byte differences against the aligned old bytes and a
 * run of literal bytes, each bzip2-compressed into its own in-memory block that is written after
 * the header. Apply reverses this: for each triple it adds diff bytes to old bytes, copies extra
 * bytes, then moves the old position by a signed step.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.BZip2;

namespace PriteRix.Updating.Algorithms
{
    /// <summary>
    /// The classic bsdiff method. A patch is a 32-byte header ("BSDIFF40", then the compressed lengths of the
    /// control and diff blocks and the new file size, each 8 bytes sign-magnitude little-endian) followed by three
    /// bzip2 blocks: control triples (add length, copy length, old position step), diff bytes (new minus old)
    /// and extra bytes (copied as they are).
    /// </summary>
    internal static class BsDiffEngine
    {
        /// <summary>
        /// Magic (8 bytes), then control length at 8, diff length at 16 and new size at 24, the
        /// positions Apply reads.
        /// </summary>
        private const int HeaderSize = 32;
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("BSDIFF40");

        public static void Create(byte[] oldData, byte[] newData, Stream output, CancellationToken cancellationToken)
        {
            // Holds n+1 suffix start positions of oldData in sorted order, searched at each scan
            // position below.
            var suffixes = SuffixSort(oldData, cancellationToken);

            // The blocks are buffered because the header, written first, needs their compressed
            // lengths.
            var ctrlBlock = new MemoryStream();
            var diffBlock = new MemoryStream();
            var extraBlock = new MemoryStream();
            // IsStreamOwner = false lets disposal finish each bzip2 block while the memory streams
            // stay open for Length and WriteTo.
            using (var ctrl = new BZip2OutputStream(ctrlBlock) { IsStreamOwner = false })
            using (var diff = new BZip2OutputStream(diffBlock) { IsStreamOwner = false })
            using (var extra = new BZip2OutputStream(extraBlock) { IsStreamOwner = false })
            {
                int oldSize = oldData.Length, newSize = newData.Length;
                // lastScan and lastPos mark where the previous alignment starts in the new and old
                // data, and lastOffset is that alignment's old-minus-new displacement.
                int scan = 0, pos = 0, length = 0, lastScan = 0, lastPos = 0, lastOffset = 0;
                var segment = new byte[0];
                while (scan < newSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var oldScore = 0;
                    int scsc;
                    // Each pass skips the bytes of the last match, then tries each later position.
                    // scsc trails scan, and oldScore counts how many of those bytes the previous
                    // alignment already matches.
                    for (scsc = scan += length; scan < newSize; scan++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        length = Search(suffixes, oldData, newData, scan, 0, oldSize, out pos);
                        for (; scsc < scan + length; scsc++)
                            if (scsc + lastOffset < oldSize && oldData[scsc + lastOffset] == newData[scsc])
                                oldScore++;
                        // Stop when the match only repeats the old alignment, or beats it by more
                        // than 8 bytes; a smaller gain is not worth a new triple.
                        if (length == oldScore && length != 0 || length > oldScore + 8)
                            break;
                        // Removes the byte at scan from the score before scan moves on, so
                        // oldScore covers only the current window.
                        if (scan + lastOffset < oldSize && oldData[scan + lastOffset] == newData[scan])
                            oldScore--;
                    }

                    // A match the old alignment already covers is not emitted. At the end of
                    // newData the final triple is always written.
                    if (length == oldScore && scan != newSize)
                        continue;

                    // Extend the previous match forwards and the new one backwards, then split any overlap.
                    int s = 0, bestForward = 0, lengthForward = 0;
                    // The forward run length is the i that maximises 2*s - i. For bytes that
                    // compare equal, equal, differ, differ the scores are 1, 2, 1, 0, so
                    // lengthForward is 2.
                    for (var i = 0; lastScan + i < scan && lastPos + i < oldSize;)
                    {
                        if (oldData[lastPos + i] == newData[lastScan + i])
                            s++;
                        i++;
                        if (s * 2 - i > bestForward * 2 - lengthForward)
                        {
                            bestForward = s;
                            lengthForward = i;
                        }
                    }

                    var lengthBack = 0;
                    // At the end of newData there is no new match to extend backwards, so
                    // lengthBack stays 0.
                    if (scan < newSize)
                    {
                        s = 0;
                        var bestBack = 0;
                        // Uses the same scoring as the forward run, walking back from scan and pos
                        // without passing lastScan or old position 0.
                        for (var i = 1; scan >= lastScan + i && pos >= i; i++)
                        {
                            if (oldData[pos - i] == newData[scan - i])
                                s++;
                            if (s * 2 - i > bestBack * 2 - lengthBack)
                            {
                                bestBack = s;
                                lengthBack = i;
                            }
                        }
                    }

                    if (lastScan + lengthForward > scan - lengthBack)
                    {
                        var overlap = lastScan + lengthForward - (scan - lengthBack);
                        s = 0;
                        int bestSplit = 0, lengthSplit = 0;
                        // s is forward matches minus backward matches over the first i+1 overlap
                        // bytes. The best prefix stays with the forward run and the rest goes to
                        // the backward run.
                        for (var i = 0; i < overlap; i++)
                        {
                            if (newData[lastScan + lengthForward - overlap + i] == oldData[lastPos + lengthForward - overlap + i])
                                s++;
                            if (newData[scan - lengthBack + i] == oldData[pos - lengthBack + i])
                                s--;
                            if (s > bestSplit)
                            {
                                bestSplit = s;
                                lengthSplit = i + 1;
                            }
                        }
                        lengthForward += lengthSplit - overlap;
                        lengthBack -= lengthSplit;
                    }

                    // The bytes between the two runs match neither alignment well, so they are
                    // stored literally.
                    var extraLength = scan - lengthBack - (lastScan + lengthForward);
                    if (segment.Length < Math.Max(lengthForward, extraLength))
                        segment = new byte[Math.Max(lengthForward, extraLength)];
                    for (var i = 0; i < lengthForward; i++)
                        segment[i] = (byte)(newData[lastScan + i] - oldData[lastPos + i]);
                    diff.Write(segment, 0, lengthForward);
                    Buffer.BlockCopy(newData, lastScan + lengthForward, segment, 0, extraLength);
                    extra.Write(segment, 0, extraLength);

                    WriteOffset(ctrl, lengthForward);
                    WriteOffset(ctrl, extraLength);
                    // The signed step from the end of the forward run to the start of the backward
                    // run. It can be negative, which sets the sign bit in WriteOffset.
                    WriteOffset(ctrl, pos - lengthBack - (lastPos + lengthForward));

                    lastScan = scan - lengthBack;
                    lastPos = pos - lengthBack;
                    lastOffset = pos - scan;
                }
            }

            // Runs after the using block, so each compressed block is complete and its length is
            // final.
            WriteBytes(output, Magic);
            WriteOffset(output, ctrlBlock.Length);
            WriteOffset(output, diffBlock.Length);
            WriteOffset(output, newData.Length);
            ctrlBlock.WriteTo(output);
            diffBlock.WriteTo(output);
            extraBlock.WriteTo(output);
            output.Flush();
        }

        /// <summary>
        /// Rebuilds the new file from the seekable original. openPatch must give a new, independent stream over
        /// the whole patch on every call: the three blocks are read side by side.
        /// </summary>
        public static void Apply(Stream input, Func<Stream> openPatch, Stream output)
        {
            long ctrlLength, diffLength, newSize;
            using (var patch = openPatch())
            {
                var header = new byte[HeaderSize];
                ReadExactly(patch, header, 0, HeaderSize);
                for (var i = 0; i < Magic.Length; i++)
                    if (header[i] != Magic[i])
                        throw new InvalidDataException("The patch is not a bsdiff patch.");
                ctrlLength = ReadOffset(header, 8);
                diffLength = ReadOffset(header, 16);
                newSize = ReadOffset(header, 24);
                // Create never writes negative values here, so a set sign bit is treated as
                // damage.
                if (ctrlLength < 0 || diffLength < 0 || newSize < 0)
                    throw new InvalidDataException("The bsdiff patch header is damaged.");
            }

            // Each block gets its own stream and decompressor at the offset the header lengths
            // give, so the three can be read in any interleaving.
            using (var ctrl = OpenBlock(openPatch, HeaderSize))
            using (var diff = OpenBlock(openPatch, HeaderSize + ctrlLength))
            using (var extra = OpenBlock(openPatch, HeaderSize + ctrlLength + diffLength))
            {
                var oldSize = input.Length;
                var buffer = new byte[64 * 1024];
                var oldBuffer = new byte[buffer.Length];
                var triple = new byte[24];
                long newPos = 0, oldPos = 0;
                while (newPos < newSize)
                {
                    ReadExactly(ctrl, triple, 0, triple.Length);
                    var addLength = ReadOffset(triple, 0);
                    var copyLength = ReadOffset(triple, 8);
                    var oldStep = ReadOffset(triple, 16);
                    // No triple may run past newSize, so the output is exactly the header's new
                    // size.
                    if (addLength < 0 || copyLength < 0 || newPos + addLength + copyLength > newSize)
                        throw new InvalidDataException("The bsdiff patch is damaged.");

                    while (addLength > 0)
                    {
                        var count = (int)Math.Min(buffer.Length, addLength);
                        ReadExactly(diff, buffer, 0, count);
                        // Old bytes outside 0..oldSize count as zero. For oldPos = -3 and count
                        // 10, from = 0 and to = 7, so 7 old bytes land at oldBuffer[3..9] and the
                        // first three stay zero.
                        Array.Clear(oldBuffer, 0, count);
                        var from = Math.Max(oldPos, 0);
                        var to = Math.Min(oldPos + count, oldSize);
                        if (from < to)
                        {
                            input.Seek(from, SeekOrigin.Begin);
                            ReadExactly(input, oldBuffer, (int)(from - oldPos), (int)(to - from));
                        }
                        for (var i = 0; i < count; i++)
                            buffer[i] += oldBuffer[i];
                        output.Write(buffer, 0, count);
                        // Add runs advance both positions, but copy runs advance only newPos.
                        oldPos += count;
                        newPos += count;
                        addLength -= count;
                    }

                    while (copyLength > 0)
                    {
                        var count = (int)Math.Min(buffer.Length, copyLength);
                        ReadExactly(extra, buffer, 0, count);
                        output.Write(buffer, 0, count);
                        newPos += count;
                        copyLength -= count;
                    }

                    // Together with the add run's advance, the step lands on the start of the next
                    // alignment in the old data.
                    oldPos += oldStep;
                }
            }
            output.Flush();
        }

        private static Stream OpenBlock(Func<Stream> openPatch, long offset)
        {
            var stream = openPatch();
            stream.Seek(offset, SeekOrigin.Begin);
            return new BZip2InputStream(stream);
        }

        /// <summary>
        /// Read may return fewer bytes than asked, so this loops until count is filled; a zero read
        /// means the stream ended early.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var read = stream.Read(buffer, offset, count);
                if (read == 0)
                    throw new EndOfStreamException("The bsdiff patch ends too early.");
                offset += read;
                count -= read;
            }
        }

        private static long ReadOffset(byte[] buffer, int offset)
        {
            // The magnitude is bytes 0-6 plus the low 7 bits of byte 7, least significant first,
            // and bit 0x80 of byte 7 is the sign. Bytes 05 00 00 00 00 00 00 80 give -5.
            long value = buffer[offset + 7] & 0x7F;
            for (var i = 6; i >= 0; i--)
                value = value * 256 + buffer[offset + i];
            return (buffer[offset + 7] & 0x80) != 0 ? -value : value;
        }

        private static void WriteBytes(Stream stream, byte[] bytes) => stream.Write(bytes, 0, bytes.Length);

        private static void WriteOffset(Stream stream, long value)
        {
            var bytes = new byte[8];
            // Inverse of ReadOffset: -5 is written as 05 00 00 00 00 00 00 80.
            var magnitude = value < 0 ? -value : value;
            for (var i = 0; i < 8; i++, magnitude >>= 8)
                bytes[i] = (byte)magnitude;
            if (value < 0)
                bytes[7] |= 0x80;
            stream.Write(bytes, 0, 8);
        }

        /// <summary>
        /// Finds the longest match of newData[newStart..] among the sorted suffixes of oldData (binary search).
        /// </summary>
        private static int Search(int[] suffixes, byte[] oldData, byte[] newData, int newStart, int start, int end, out int pos)
        {
            // start and end are inclusive indices into suffixes, and Create passes 0 and oldSize,
            // the whole array. The search narrows to two neighbouring suffixes around
            // newData[newStart..].
            while (end - start >= 2)
            {
                var middle = start + (end - start) / 2;
                // Compare stops at the shorter length, so when one is a prefix of the other it
                // returns 0 and moves end.
                if (Compare(oldData, suffixes[middle], newData, newStart) < 0)
                    start = middle;
                else
                    end = middle;
            }

            var startLength = MatchLength(oldData, suffixes[start], newData, newStart);
            var endLength = MatchLength(oldData, suffixes[end], newData, newStart);
            // The longer of the two neighbouring matches wins, and a tie goes to end.
            if (startLength > endLength)
            {
                pos = suffixes[start];
                return startLength;
            }
            pos = suffixes[end];
            return endLength;
        }

        private static int Compare(byte[] oldData, int oldStart, byte[] newData, int newStart)
        {
            var count = Math.Min(oldData.Length - oldStart, newData.Length - newStart);
            for (var i = 0; i < count; i++)
                if (oldData[oldStart + i] != newData[newStart + i])
                    return oldData[oldStart + i] < newData[newStart + i] ? -1 : 1;
            return 0;
        }

        private static int MatchLength(byte[] oldData, int oldStart, byte[] newData, int newStart)
        {
            var i = 0;
            while (oldStart + i < oldData.Length && newStart + i < newData.Length && oldData[oldStart + i] == newData[newStart + i])
                i++;
            return i;
        }

        /// <summary>
        /// Larsson-Sadakane suffix sorting: returns the start positions of the suffixes of data (with the empty
        /// suffix first) in sorted order.
        /// </summary>
        private static int[] SuffixSort(byte[] data, CancellationToken cancellationToken)
        {
            var n = data.Length;
            var sorted = new int[n + 1];
            var rank = new int[n + 1];
            var buckets = new int[256];

            // After counting, prefix sums and a one-place shift, buckets[b] holds the number of
            // bytes smaller than b.
            foreach (var b in data)
                buckets[b]++;
            for (var i = 1; i < 256; i++)
                buckets[i] += buckets[i - 1];
            for (var i = 255; i > 0; i--)
                buckets[i] = buckets[i - 1];
            buckets[0] = 0;

            // Placement starts at slot 1 because slot 0 holds the empty suffix. Afterwards
            // buckets[b] is the last slot of byte b's group.
            for (var i = 0; i < n; i++)
                sorted[++buckets[data[i]]] = i;
            sorted[0] = n;
            // Each suffix's rank is the last slot of its group, so suffixes with equal first bytes
            // share a rank.
            for (var i = 0; i < n; i++)
                rank[i] = buckets[data[i]];
            rank[n] = 0;
            // A group of one is already in its final place and is marked -1, meaning sorted.
            for (var i = 1; i < 256; i++)
                if (buckets[i] == buckets[i - 1] + 1)
                    sorted[buckets[i]] = -1;
            sorted[0] = -1;

            // Each round refines the groups using the rank of the suffix h positions further on,
            // so h doubles. An entry -k marks a run of k sorted slots, and the loop ends once slot
            // 0 holds -(n+1).
            for (var h = 1; sorted[0] != -(n + 1); h += h)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var length = 0;
                var i = 0;
                while (i < n + 1)
                {
                    if (sorted[i] < 0)
                    {
                        // Adjacent sorted runs are merged, and the total length is written at the
                        // start of the run.
                        length -= sorted[i];
                        i -= sorted[i];
                    }
                    else
                    {
                        if (length != 0)
                            sorted[i - length] = -length;
                        // The group length follows from rank being the group's last slot.
                        length = rank[sorted[i]] + 1 - i;
                        Split(sorted, rank, i, length, h);
                        i += length;
                        length = 0;
                    }
                }
                if (length != 0)
                    sorted[i - length] = -length;
            }

            // rank now gives each suffix's final slot, and inverting it fills sorted with suffix
            // positions.
            for (var i = 0; i < n + 1; i++)
                sorted[rank[i]] = i;
            return sorted;
        }

        private static void Split(int[] sorted, int[] rank, int start, int length, int h)
        {
            while (true)
            {
                // In small groups, each pass gathers every entry with the smallest key at the
                // front, ranks them k+j-1 (their last slot) and marks a lone entry sorted.
                if (length < 16)
                {
                    for (int k = start, j; k < start + length; k += j)
                    {
                        j = 1;
                        var x = rank[sorted[k] + h];
                        for (var i = 1; k + i < start + length; i++)
                        {
                            if (rank[sorted[k + i] + h] < x)
                            {
                                x = rank[sorted[k + i] + h];
                                j = 0;
                            }
                            if (rank[sorted[k + i] + h] == x)
                            {
                                Swap(sorted, k + j, k + i);
                                j++;
                            }
                        }
                        for (var i = 0; i < j; i++)
                            rank[sorted[k + i]] = k + j - 1;
                        if (j == 1)
                            sorted[k] = -1;
                    }
                    return;
                }

                // Larger groups are split three ways around the middle entry's key. Counting first
                // fixes the bounds of the less, equal and greater parts.
                var pivot = rank[sorted[start + length / 2] + h];
                int less = 0, equal = 0;
                for (var i = start; i < start + length; i++)
                {
                    if (rank[sorted[i] + h] < pivot)
                        less++;
                    if (rank[sorted[i] + h] == pivot)
                        equal++;
                }
                var lessEnd = start + less;
                var equalEnd = lessEnd + equal;

                // p scans the less part, e fills the equal part and g the greater part, and any
                // entry in the wrong region is swapped out.
                int p = start, e = 0, g = 0;
                while (p < lessEnd)
                {
                    var value = rank[sorted[p] + h];
                    if (value < pivot)
                        p++;
                    else if (value == pivot)
                        Swap(sorted, p, lessEnd + e++);
                    else
                        Swap(sorted, p, equalEnd + g++);
                }
                while (lessEnd + e < equalEnd)
                {
                    if (rank[sorted[lessEnd + e] + h] == pivot)
                        e++;
                    else
                        Swap(sorted, lessEnd + e, equalEnd + g++);
                }

                // The less part is split recursively. The equal part becomes one group ranked by
                // its last slot, and a group of one is marked sorted.
                if (lessEnd > start)
                    Split(sorted, rank, start, lessEnd - start, h);
                for (var i = 0; i < equalEnd - lessEnd; i++)
                    rank[sorted[lessEnd + i]] = equalEnd - 1;
                if (lessEnd == equalEnd - 1)
                    sorted[lessEnd] = -1;

                // The greater part is sorted by the next round of the loop instead of a second recursive call.
                if (start + length <= equalEnd)
                    return;
                length = start + length - equalEnd;
                start = equalEnd;
            }
        }

        private static void Swap(int[] array, int a, int b)
        {
            var tmp = array[a];
            array[a] = array[b];
            array[b] = tmp;
        }
    }
}
