using System.Text.Json;

namespace WpdConverter.Core.Licensing;

/// <summary>
/// A per-user state file. Another instance of the app reads and writes the same file: each holds
/// "&lt;file&gt;.lock" while it does, so no count is lost and no file is replaced while the other reads it.
/// </summary>
internal static class StateFile
{
    public static FileStream Lock(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        for (var attempt = 0; ; attempt++)
        {
            try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 100) { Thread.Sleep(50); }
        }
    }

    /// <summary>Writes the value as JSON through a temp file, so a reader never sees half a file.</summary>
    public static void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value));
        File.Move(temp, path, overwrite: true);
    }
}
