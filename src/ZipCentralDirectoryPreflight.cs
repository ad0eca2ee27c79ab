/*
 * Reads the ZIP end records directly from the stream and walks every central-directory header
 * before ZipArchive parses anything. It accepts only single-disk archives whose entries are
 * unencrypted and stored uncompressed. Inspect finds the end-of-central-directory record in the
 * file tail and follows the ZIP64 locator and end record when a field holds its all-ones marker.
 * It then range-checks entry count and directory size and requires the directory to end exactly
 * where the next end record begins. ValidateStoredEntries steps header by header through that
 * span, and Inspect returns the results with the stream rewound to zero.
 */
using System.Buffers.Binary;

namespace PelneNix.PackageInstaller;

internal readonly record struct ZipDirectoryInfo(
    long EntryCount,
    long DirectoryOffset,
    long DirectorySize);

// Validate central-directory metadata before ZipArchive materializes its entries. Jaldavia packages must be
// ordinary, single-disk, unencrypted STORE ZIP files.
internal static class ZipCentralDirectoryPreflight
{
    private const uint EndOfCentralDirectorySignature = 0x06054b50;
    private const uint Zip64EndSignature = 0x06064b50;
    private const uint Zip64LocatorSignature = 0x07064b50;

    public static ZipDirectoryInfo Inspect(Stream archive, PackageInstallOptions options)
    {
        // 22 bytes is the smallest end-of-central-directory record, so anything shorter cannot be
        // a ZIP.
        if (!archive.CanRead || !archive.CanSeek || archive.Length < 22 ||
            archive.Length > options.MaximumArchiveBytes)
        {
            throw Invalid("Package archive has an unsupported size.");
        }

        // The end record is 22 bytes plus a comment of up to 65,535 bytes, so this tail covers
        // every place it can start; a 100-byte file is read whole.
        int tailLength = checked((int)Math.Min(22 + ushort.MaxValue, archive.Length));
        byte[] tail = new byte[tailLength];
        archive.Position = archive.Length - tailLength;
        ReadExactly(archive, tail);

        int eocdOffset = -1;
        // Scans backwards from the last possible start, and a signature counts only if its comment
        // length makes the record end exactly at the file end. For a 100-byte file with no
        // comment, the match is at offset 78, since 78 + 22 + 0 = 100.
        for (int offset = tail.Length - 22; offset >= 0; offset--)
        {
            if (U32(tail.AsSpan(offset)) != EndOfCentralDirectorySignature)
            {
                continue;
            }
            int commentLength = U16(tail.AsSpan(offset + 20));
            if (offset + 22 + commentLength == tail.Length)
            {
                eocdOffset = offset;
                break;
            }
        }
        if (eocdOffset < 0)
        {
            throw Invalid("Package is not a complete ZIP archive.");
        }

        ReadOnlySpan<byte> eocd = tail.AsSpan(eocdOffset, 22);
        // The disk-number and start-disk fields at offsets 4 and 6 must both be zero.
        if (U16(eocd[4..]) != 0 || U16(eocd[6..]) != 0)
        {
            throw Invalid("Multi-disk ZIP packages are not supported.");
        }
        ulong entriesOnDisk = U16(eocd[8..]);
        ulong entriesTotal = U16(eocd[10..]);
        ulong size = U32(eocd[12..]);
        ulong recordedOffset = U32(eocd[16..]);
        long absoluteEocdOffset = archive.Length - tailLength + eocdOffset;
        long nextRecordOffset = absoluteEocdOffset;
        // A 16- or 32-bit field at its maximum value means the real value lives in the ZIP64 end
        // record, which is then read instead.
        if (entriesOnDisk == ushort.MaxValue || entriesTotal == ushort.MaxValue ||
            size == uint.MaxValue || recordedOffset == uint.MaxValue)
        {
            // The ZIP64 locator is a fixed 20-byte record that sits immediately before the classic
            // end record.
            long locatorStart = absoluteEocdOffset - 20;
            if (locatorStart < 0)
            {
                throw Invalid("ZIP64 locator is missing.");
            }
            byte[] locator = ReadAt(archive, locatorStart, 20);
            // The locator's start disk must be 0 and its total disk count 1.
            if (U32(locator) != Zip64LocatorSignature ||
                U32(locator.AsSpan(4)) != 0 ||
                U32(locator.AsSpan(16)) != 1)
            {
                throw Invalid("Package has an invalid or multi-disk ZIP64 locator.");
            }
            ulong zip64Offset = U64(locator.AsSpan(8));
            if (zip64Offset > long.MaxValue)
            {
                throw Invalid("ZIP64 metadata offset is out of range.");
            }
            long zip64Start = (long)zip64Offset;
            byte[] zip64 = ReadAt(archive, zip64Start, 56);
            if (U32(zip64) != Zip64EndSignature)
            {
                throw Invalid("ZIP64 end record is missing.");
            }
            ulong eocd64Size = U64(zip64.AsSpan(4));
            // The recorded size excludes the 12-byte signature and size prefix, so the record must
            // end exactly where the locator starts; the size is also capped at 1 MiB.
            if (eocd64Size < 44 || eocd64Size > 1_048_576 ||
                zip64Offset + 12 + eocd64Size != (ulong)locatorStart)
            {
                throw Invalid("ZIP64 end record has an unsupported size or location.");
            }
            if (U32(zip64.AsSpan(16)) != 0 || U32(zip64.AsSpan(20)) != 0)
            {
                throw Invalid("Multi-disk ZIP64 packages are not supported.");
            }
            entriesOnDisk = U64(zip64.AsSpan(24));
            entriesTotal = U64(zip64.AsSpan(32));
            size = U64(zip64.AsSpan(40));
            recordedOffset = U64(zip64.AsSpan(48));
            // With ZIP64, the central directory must end where the ZIP64 end record begins rather
            // than the classic one.
            nextRecordOffset = zip64Start;
        }

        // At least three entries are required; with Open also requiring a manifest and a
        // signature, that leaves room for at least one content entry.
        if (entriesOnDisk != entriesTotal || entriesTotal < 3 ||
            entriesTotal > (ulong)options.MaximumEntries)
        {
            throw Invalid("Package ZIP entry count is outside its supported range.");
        }
        if (size == 0 || size > (ulong)options.MaximumCentralDirectoryBytes ||
            recordedOffset > long.MaxValue || size > long.MaxValue)
        {
            throw Invalid("Package ZIP central directory is outside its supported range.");
        }
        long directoryOffset = (long)recordedOffset;
        long directorySize = (long)size;
        long expectedEnd;
        try
        {
            // An offset plus size past long.MaxValue becomes an InvalidPackage error rather than a
            // wrapped value.
            expectedEnd = checked(directoryOffset + directorySize);
        }
        catch (OverflowException exception)
        {
            throw new PackageInstallException(
                PackageFailureKind.InvalidPackage,
                "Package ZIP offsets overflow.",
                exception);
        }
        // The directory must end exactly at the next end record, so no bytes may sit between the
        // two.
        if (directoryOffset < 0 || expectedEnd != nextRecordOffset)
        {
            throw Invalid("Package ZIP central directory has an invalid location.");
        }
        ValidateStoredEntries(archive, directoryOffset, directorySize, checked((int)entriesTotal));
        archive.Position = 0;
        return new ZipDirectoryInfo((long)entriesTotal, directoryOffset, directorySize);
    }

    private static void ValidateStoredEntries(
        Stream archive,
        long directoryOffset,
        long directorySize,
        int entryCount)
    {
        long directoryEnd = checked(directoryOffset + directorySize);
        archive.Position = directoryOffset;
        byte[] fixedHeader = new byte[46];
        for (int entryIndex = 0; entryIndex < entryCount; entryIndex++)
        {
            // Each header needs its 46 fixed bytes to lie inside the directory span before it is
            // read.
            if (archive.Position > directoryEnd - fixedHeader.Length)
            {
                throw Invalid("Package ZIP central directory is truncated.");
            }
            ReadExactly(archive, fixedHeader);
            if (U32(fixedHeader) != 0x02014b50)
            {
                throw Invalid("Package ZIP central directory entry is malformed.");
            }
            ushort flags = U16(fixedHeader.AsSpan(8));
            ushort method = U16(fixedHeader.AsSpan(10));
            ushort nameLength = U16(fixedHeader.AsSpan(28));
            ushort extraLength = U16(fixedHeader.AsSpan(30));
            ushort commentLength = U16(fixedHeader.AsSpan(32));
            ushort diskStart = U16(fixedHeader.AsSpan(34));
            // Bit 0 of the general-purpose flags marks an encrypted entry.
            if ((flags & 1) != 0)
            {
                throw Invalid("ZIP-level encryption is not supported; Jaldavia payload encryption must be used.");
            }
            if (method != 0)
            {
                throw Invalid("Every .paneopkg entry must use ZIP method STORE (0).");
            }
            if (nameLength == 0 || nameLength > 2048 || diskStart != 0)
            {
                throw Invalid("Package ZIP entry metadata is unsupported.");
            }
            // Skips the variable-length name, extra and comment fields to land on the next header;
            // checked arithmetic keeps a huge sum from wrapping.
            long next = checked(archive.Position + nameLength + extraLength + commentLength);
            if (next > directoryEnd)
            {
                throw Invalid("Package ZIP central directory entry exceeds its directory.");
            }
            archive.Position = next;
        }
        // Landing exactly on the directory end ties the declared entry count to the declared
        // directory size; leftover or missing bytes fail here.
        if (archive.Position != directoryEnd)
        {
            throw Invalid("Package ZIP central directory entry count is inconsistent.");
        }
    }

    private static byte[] ReadAt(Stream input, long offset, int count)
    {
        if (offset < 0 || offset > input.Length - count)
        {
            throw Invalid("Package ZIP metadata is truncated.");
        }
        byte[] buffer = new byte[count];
        input.Position = offset;
        ReadExactly(input, buffer);
        return buffer;
    }

    private static void ReadExactly(Stream input, byte[] buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            // Stream.Read can return fewer bytes than asked, so reads repeat until the buffer is
            // full; a zero read means the stream ended early.
            int read = input.Read(buffer, offset, buffer.Length - offset);
            if (read == 0)
            {
                throw Invalid("Package ZIP metadata is truncated.");
            }
            offset += read;
        }
    }

    private static ushort U16(ReadOnlySpan<byte> value) => BinaryPrimitives.ReadUInt16LittleEndian(value);

    private static uint U32(ReadOnlySpan<byte> value) => BinaryPrimitives.ReadUInt32LittleEndian(value);

    private static ulong U64(ReadOnlySpan<byte> value) => BinaryPrimitives.ReadUInt64LittleEndian(value);

    private static PackageInstallException Invalid(string message) =>
        new(PackageFailureKind.InvalidPackage, message);
}
