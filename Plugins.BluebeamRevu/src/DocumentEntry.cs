/*
 * Immutable record of one parsed recent-file entry; the retriever uses Directory, FileName and
 * LastWriteTime, while Index, Subject and Comments are carried but unused.
 */
using System;

class DocumentEntry
{
    public DocumentEntry(string directory, string fileName, DateTime lastWriteTime, int index, string subject, string comments)
    {
        Directory = directory;
        FileName = fileName;
        LastWriteTime = lastWriteTime;
        Index = index;
        Subject = subject;
        Comments = comments;
    }

    public string Directory { get; }

    public string FileName { get; }

    public DateTime LastWriteTime { get; }

    public int Index { get; }

    public string Subject { get; }

    public string Comments { get; }
}
