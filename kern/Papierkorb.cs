/*
 * Moves a file to the trash. On Windows this goes through the Visual Basic FileSystem call to the
 * Recycle Bin. Elsewhere the freedesktop layout is followed: the file moves into files, and an
 * info record in info holds its original path and deletion time.
 */
using Microsoft.VisualBasic.FileIO;

namespace IMAGEsize.Rechenkern;

/// <summary>Originale in den Papierkorb: unter Windows der Papierkorb, sonst der Freedesktop-Papierkorb.</summary>
static class Papierkorb
{
    public static void Hinein(string pfad)
    {
        if (OperatingSystem.IsWindows())
        {
            FileSystem.DeleteFile(pfad, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            return;
        }
        // LocalApplicationData is $XDG_DATA_HOME or ~/.local/share, where the home trash lives; it
        // may not exist yet.
        string korb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Trash");
        Directory.CreateDirectory(Path.Combine(korb, "files"));
        Directory.CreateDirectory(Path.Combine(korb, "info"));
        string name = Path.GetFileName(pfad);
        // If a trashed file or info record already uses the name, numbered names are tried: a.jpg
        // becomes a.2.jpg, then a.3.jpg.
        for (int i = 2; File.Exists(Path.Combine(korb, "files", name)) || File.Exists(Path.Combine(korb, "info", name + ".trashinfo")); i++)
            name = $"{Path.GetFileNameWithoutExtension(pfad)}.{i}{Path.GetExtension(pfad)}";
        // Each path segment is percent-escaped and rejoined with slashes, as the Path key expects.
        string ort = string.Join('/', Path.GetFullPath(pfad).Split('/').Select(Uri.EscapeDataString));
        File.WriteAllText(Path.Combine(korb, "info", name + ".trashinfo"),
            $"[Trash Info]\nPath={ort}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
        // The info record is written before the move, so a file is never in the trash without one.
        File.Move(pfad, Path.Combine(korb, "files", name));
    }
}
