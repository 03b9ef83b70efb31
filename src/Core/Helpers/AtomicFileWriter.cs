namespace IceWhisper.Core.Helpers;

/// <summary>
/// Replaces a file without leaving it half-written; the old copy is kept as path + ".bak".
/// </summary>
public static class AtomicFileWriter
{
    public static void Write(string path, string content)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temp file sits beside the target so that Move renames it on the same volume.
        var tempPath = path + ".tmp";
        try
        {
            File.WriteAllText(tempPath, content);
            if (File.Exists(path))
            {
                // The backup is taken only after the new content is fully on disk, so a failed
                // write keeps both the old file and the old backup intact.
                File.Copy(path, path + ".bak", overwrite: true);
            }

            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            // Cleanup errors are swallowed so they never hide the original exception.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
            }
        }
    }
}
