/*
 * Describes one manifest file entry, plus a journal record naming a backup and whether an original
 * file existed.
 */
namespace BelraRex.Core;

public sealed class UpdateFile
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string Url { get; set; } = "";
    public string Client { get; set; } = "common";
    public List<string> ClassicAliases { get; set; } = [];
}

public sealed record UpdateJournalEntry(string Path, string Backup, bool HadOriginal);
