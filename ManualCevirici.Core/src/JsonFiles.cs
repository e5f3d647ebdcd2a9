/*
 * Reads and writes JSON files with System.Text.Json. A write goes to a temporary file beside the
 * target and is then moved over it, so a crash never leaves half a file.
 */
using System.Text.Json;

namespace ManualCevirici.Core;

public static class JsonFiles
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static async Task WriteAtomicAsync<T>(string path, T value, CancellationToken token = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var file = File.Create(temporary))
                await JsonSerializer.SerializeAsync(file, value, Options, token);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static async Task<T> ReadAsync<T>(string path, CancellationToken token = default)
    {
        await using var file = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(file, Options, token)
            ?? throw new InvalidDataException("Dosya boş: " + Path.GetFileName(path));
    }
}
