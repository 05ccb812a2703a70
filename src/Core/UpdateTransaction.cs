/*
 * Replaces files under the install root as one unit that can be undone. Commit copies each current
 * target into the .launcher-update workspace, writes a journal naming every target and its backup,
 * then moves the staged files into place. The journal is deleted only when every move succeeds.
 * Recover replays any journal it finds, so a crash mid-commit is undone on the next call, and
 * Prepare runs Recover before clearing the workspace that holds the backups.
 */
using System.IO;
using System.Text.Json;

namespace BelraRex.Core;

public sealed class UpdateTransaction
{
    private readonly string root;
    public UpdateTransaction(string root) => this.root = root;
    private string Workspace => Path.Combine(root, ".launcher-update");
    private string Journal => Path.Combine(Workspace, "journal.json");

    public void Recover()
    {
        UpdatePaths.RejectLinks(root, Workspace);
        if (!File.Exists(Journal)) return;
        var entries = JsonSerializer.Deserialize<List<UpdateJournalEntry>>
            (File.ReadAllText(Journal))
            ?? throw new InvalidDataException("No se puede leer la recuperación de la actualización.");
        // Entries are undone newest first, and a target that had no original was created by the
        // commit, so it is deleted.
        foreach (var entry in entries.AsEnumerable().Reverse())
        {
            var target = UpdatePaths.Resolve(root, entry.Path);
            // Only the file name of the recorded backup is kept, so the backup is always read from
            // the workspace.
            var backup = Path.Combine(Workspace, Path.GetFileName(entry.Backup));
            if (entry.HadOriginal)
            {
                if (!File.Exists(backup))
                    throw new IOException("Falta la copia de recuperación: " + entry.Path);
                File.Copy(backup, target, true);
            }
            else if (File.Exists(target))
            {
                File.Delete(target);
            }
        }
        File.Delete(Journal);
    }

    public void Commit
        (
            IReadOnlyList<(UpdateFile File, string Temp)> files,
            Action<int, int, string>? report = null
        )
    {
        // An empty list writes no journal and touches nothing.
        if (files.Count == 0) return;
        try
        {
            var entries = PrepareJournal(files);
            // The journal is on disk before the first move, so any partial commit can be rolled
            // back.
            WriteJournal(entries);
            for (var index = 0; index < files.Count; index++)
            {
                var (file, staged) = files[index];
                var target = UpdatePaths.Resolve(root, file.Path);
                File.Move(staged, target, true);
                report?.Invoke(index + 1, files.Count, file.Path);
            }
            File.Delete(Journal);
        }
        catch
        {
            // Recover restores from the journal when one was written, and then the original
            // exception is rethrown.
            Recover();
            throw;
        }
    }

    private List<UpdateJournalEntry> PrepareJournal
        (IReadOnlyList<(UpdateFile File, string Temp)> files)
    {
        var entries = new List<UpdateJournalEntry>(files.Count);
        foreach (var (file, staged) in files)
        {
            if (!File.Exists(staged))
                throw new FileNotFoundException("Falta el archivo preparado: " + file.Path, staged);
            var target = UpdatePaths.Resolve(root, file.Path);
            // The target's folder is created here but not recorded, so a rollback leaves it in
            // place.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var hadOriginal = File.Exists(target);
            var backup = Guid.NewGuid().ToString("N") + ".bak";
            if (hadOriginal) File.Copy(target, Path.Combine(Workspace, backup));
            entries.Add(new(file.Path, backup, hadOriginal));
        }
        return entries;
    }

    public string Prepare()
    {
        Recover();
        // Recover must run first, because deleting the workspace before replaying a journal would
        // lose the backups the journal points to.
        if (Directory.Exists(Workspace)) Directory.Delete(Workspace, true);
        Directory.CreateDirectory(Workspace);
        return Workspace;
    }

    private void WriteJournal(List<UpdateJournalEntry> entries)
    {
        // The list is written to a temporary file with write-through and a flushed disk buffer,
        // then moved over journal.json, so a partly written list stays in the .tmp file rather
        // than in the journal.
        var temporary = Journal + ".tmp";
        using (var output = new FileStream
            (
                temporary,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough
            ))
        {
            JsonSerializer.Serialize(output, entries);
            output.Flush(true);
        }
        File.Move(temporary, Journal, true);
    }
}
