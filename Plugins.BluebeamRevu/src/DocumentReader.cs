/*
 * Parses the binary recent-files data into DocumentEntry objects: a header, a count, then per
 * entry a prefix and the entry fields, all read in strict sequence.
 */
using System;
using System.IO;
using System.Linq;

static class DocumentReader
{
    public static DocumentEntry[] ReadDocuments(BinaryReader binaryReader)
    {
        // These header values are read only to advance the stream; their contents are not used.
        _ = binaryReader.ReadUInt32();

        _ = binaryReader.ReadInt64();

        // A count above int.MaxValue casts to a negative number and Enumerable.Range throws, which
        // the caller's catch turns into an empty list.
        var count = (int)binaryReader.ReadUInt32();
        return Enumerable.Range(1, count).Select(index =>
        {
            _ = binaryReader.ReadInt64();
            _ = binaryReader.ReadBoolean();
            return ReadOneFile(binaryReader);
        }).ToArray();
    }

    private static DocumentEntry ReadOneFile(BinaryReader binaryReader)
    {
        // Strings use BinaryReader's length-prefixed form in the reader's encoding; the time below
        // is raw ticks with unspecified kind.
        var directory = binaryReader.ReadString();
        var fileName = binaryReader.ReadString();
        var lastWriteTime = new DateTime(binaryReader.ReadInt64());
        var index = binaryReader.ReadInt32();
        var subject = binaryReader.ReadString();
        var comments = binaryReader.ReadString().Trim();

        return new DocumentEntry(directory, fileName, lastWriteTime, index, subject, comments);
    }
}
