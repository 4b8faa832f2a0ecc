/*
 * Rewrites a ZIP archive so that every stored entry's data starts on an aligned offset. Align
 * finds the end-of-central-directory record in the file tail and parses each central directory
 * record into an Entry. It then copies local entries to the output in file-offset order. For each
 * stored entry, StripAlignment and AlignedExtra replace the extra field with one that pads the
 * data start. A final pass writes the central directory with each entry's new offset, followed by
 * the patched end record. The input and output must be different paths, because the source stays
 * open while the output is created with no sharing.
 */
using System.Buffers.Binary;
using System.Text;

namespace TelviRix.Core;

/// <summary>
/// Byte-level zipalign (4-byte align, 16 KB for .so): pads local zip entry headers with an
/// alignment extra field so that each start of stored data is a multiple of the required alignment.
/// Does not re-compress or change any data; central directory is updated with new offsets.
/// </summary>
public static class ZipAligner
{
    private const uint LocalSig = 0x04034b50;
    private const uint CentralSig = 0x02014b50;
    private const uint EocdSig = 0x06054b50;
    private const ushort AlignExtraId = 0xD935;   // existing alignment extras are dropped and re-added
    private const int DefaultAlignment = 4;
    private const int PageAlignment = 16384;      // for uncompressed .so entries

    public static void Align(string input, string output)
    {
        using var src = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        if (src.Length > uint.MaxValue) throw new NotSupportedException("zip64 archives are not supported");

        // --- find and parse the end of central directory (no zip64) ---
        var tailLen = (int)Math.Min(src.Length, 65557);
        var tail = new byte[tailLen];
        src.Seek(-tailLen, SeekOrigin.End);
        src.ReadExactly(tail);
        var eocd = -1;
        for (var i = tailLen - 22; i >= 0; i--)
            if (BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(i)) == EocdSig) { eocd = i; break; }
        if (eocd < 0) throw new InvalidDataException("not a zip file (no end of central directory)");

        // End-record fields: offset 10 is the total entry count, 12 the central directory size and
        // 16 its start offset.
        var entryCount = BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(eocd + 10));
        var cdSize = BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(eocd + 12));
        var cdOffset = BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(eocd + 16));
        // The whole record, including any comment, is kept as is; only the size and offset fields
        // are patched before it is written back.
        var eocdRecord = tail.AsSpan(eocd).ToArray();
        if (entryCount == 0xFFFF || cdOffset == 0xFFFFFFFF) throw new NotSupportedException("zip64 archives are not supported");

        // --- read central directory records ---
        var cd = new byte[cdSize];
        src.Seek(cdOffset, SeekOrigin.Begin);
        src.ReadExactly(cd);

        var entries = new List<Entry>(entryCount);
        var p = 0;
        for (var i = 0; i < entryCount; i++)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(cd.AsSpan(p)) != CentralSig)
                throw new InvalidDataException("corrupt central directory");
            var nameLen = BinaryPrimitives.ReadUInt16LittleEndian(cd.AsSpan(p + 28));
            var xLen = BinaryPrimitives.ReadUInt16LittleEndian(cd.AsSpan(p + 30));
            var cLen = BinaryPrimitives.ReadUInt16LittleEndian(cd.AsSpan(p + 32));
            // A central record is 46 fixed bytes followed by the name, extra field and comment.
            var total = 46 + nameLen + xLen + cLen;
            entries.Add(new Entry
            {
                Central = cd.AsSpan(p, total).ToArray(),
                Method = BinaryPrimitives.ReadUInt16LittleEndian(cd.AsSpan(p + 10)),
                LocalOffset = BinaryPrimitives.ReadUInt32LittleEndian(cd.AsSpan(p + 42)),
                Name = Encoding.UTF8.GetString(cd, p + 46, nameLen),
            });
            p += total;
        }

        // Sorting by local offset lets each entry's bytes be copied up to the next entry's header.
        // Any gap bytes travel with the preceding entry.
        var order = entries.OrderBy(e => e.LocalOffset).ToList();

        // --- rewrite with aligned local headers ---
        using var dst = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        var localHeader = new byte[30];
        var copyBuf = new byte[1 << 16];

        for (var i = 0; i < order.Count; i++)
        {
            var e = order[i];
            // The last entry's bytes run up to the start of the central directory, so data
            // descriptors are copied too.
            var nextOffset = i + 1 < order.Count ? order[i + 1].LocalOffset : cdOffset;

            src.Seek(e.LocalOffset, SeekOrigin.Begin);
            src.ReadExactly(localHeader);
            if (BinaryPrimitives.ReadUInt32LittleEndian(localHeader) != LocalSig)
                throw new InvalidDataException("corrupt local header: " + e.Name);
            var nameLen = BinaryPrimitives.ReadUInt16LittleEndian(localHeader.AsSpan(26));
            var extraLen = BinaryPrimitives.ReadUInt16LittleEndian(localHeader.AsSpan(28));

            var name = new byte[nameLen];
            src.ReadExactly(name);
            var extra = new byte[extraLen];
            src.ReadExactly(extra);
            // data from here to nextOffset is copied verbatim

            e.NewLocalOffset = checked((uint)dst.Position);
            var align = DefaultAlignment;
            // Method 0 means stored. Only uncompressed .so entries get 16 KB page alignment; other
            // stored entries get 4 bytes.
            if (e.Method == 0 && e.Name.EndsWith(".so", StringComparison.Ordinal)) align = PageAlignment;
            // dst.Position + 30 + nameLen is where the data would begin with an empty extra field.
            // Compressed entries keep their extra field unchanged.
            var newExtra = e.Method == 0 ? AlignedExtra(StripAlignment(extra), dst.Position + 30 + nameLen, align) : extra;

            BinaryPrimitives.WriteUInt16LittleEndian(localHeader.AsSpan(28), checked((ushort)newExtra.Length));
            dst.Write(localHeader);
            dst.Write(name);
            dst.Write(newExtra);

            // Whatever follows the header, name and extra field in the source is copied byte for
            // byte.
            var toCopy = nextOffset - src.Position;
            while (toCopy > 0)
            {
                var n = src.Read(copyBuf, 0, (int)Math.Min(copyBuf.Length, toCopy));
                if (n <= 0) throw new EndOfStreamException();
                dst.Write(copyBuf, 0, n);
                toCopy -= n;
            }
        }

        // --- central directory with fixed offsets, original insertion order ---
        var newCdOffset = checked((uint)dst.Position);
        // Records are written in their original order, each with offset 42 overwritten by the
        // entry's new local header position.
        foreach (var e in entries)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(e.Central.AsSpan(42), e.NewLocalOffset);
            dst.Write(e.Central);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(eocdRecord.AsSpan(12), checked((uint)(dst.Position - newCdOffset)));
        BinaryPrimitives.WriteUInt32LittleEndian(eocdRecord.AsSpan(16), newCdOffset);
        dst.Write(eocdRecord);
    }

    /// <summary>Strips existing zipalign extra fields (a fresh one is added later); keeps all other extras.</summary>
    private static byte[] StripAlignment(byte[] extra)
    {
        using var ms = new MemoryStream();
        var i = 0;
        while (i + 4 <= extra.Length)
        {
            var id = BinaryPrimitives.ReadUInt16LittleEndian(extra.AsSpan(i));
            var size = BinaryPrimitives.ReadUInt16LittleEndian(extra.AsSpan(i + 2));
            // Parsing stops at a zero id or a record that overruns the buffer, and any bytes from
            // there on are dropped.
            if (id == 0 || i + 4 + size > extra.Length) break;
            if (id != AlignExtraId) ms.Write(extra, i, 4 + size);
            i += 4 + size;
        }
        return ms.ToArray();
    }

    /// <summary>Returns extra field padded so that dataStart (offset of entry data after local header) is a multiple of alignment.</summary>
    private static byte[] AlignedExtra(byte[] extra, long dataStartWithoutExtra, int alignment)
    {
        var dataStart = dataStartWithoutExtra + extra.Length;
        // When the data already lands aligned, no field is added, so a stripped alignment field is
        // simply not replaced.
        if (dataStart % alignment == 0) return extra;
        // Example: with dataStart 1001 and alignment 4, (4 - 1007 % 4) % 4 = 1. The 6-byte header
        // plus 1 pad byte moves the data to 1008 = 4 × 252.
        var padLen = (int)((alignment - (dataStart + 6) % alignment) % alignment); // total added = 6 + padLen
        var result = new byte[extra.Length + 6 + padLen];
        extra.CopyTo(result, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(extra.Length), AlignExtraId);
        // The field holds the alignment value (2 bytes) followed by padLen zero bytes, so its
        // declared size is 2 + padLen.
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(extra.Length + 2), checked((ushort)(2 + padLen)));
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(extra.Length + 4), checked((ushort)alignment));
        return result;
    }

    /// <summary>
    /// Holds a copy of the central record that is patched in place, plus the old and new local
    /// offsets for the two passes.
    /// </summary>
    private sealed class Entry
    {
        public required byte[] Central;
        public uint LocalOffset;
        public uint NewLocalOffset;
        public ushort Method;
        public string Name = "";
    }
}
