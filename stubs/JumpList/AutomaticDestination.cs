// Stand-in for the third-party jump-list parser's automatic destination list. The real file is a
// compound file; this stand-in reads a plain list instead: the entries' paths, one a line, newest
// first, in a file of the same name.
using System.Text;

namespace JumpList.Automatic;

public class AutomaticDestination
{
    public AutomaticDestination(byte[] rawBytes, string sourceFile)
    {
        DestListEntries = Encoding.UTF8.GetString(rawBytes)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(path => new DestListEntry { Path = path }).ToList();
    }

    public List<DestListEntry> DestListEntries { get; }
}

public class DestListEntry
{
    public string Path { get; set; }
}
