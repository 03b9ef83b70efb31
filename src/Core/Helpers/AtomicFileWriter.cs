/*
 * Writes text to a file through a ".tmp" sibling while keeping the previous contents as a ".bak"
 * copy, and reads such files back with a fallback to that copy. Write and Read share only this
 * naming convention: the ".bak" that Read falls back to is the copy Write makes just before
 * replacing the target.
 */
using Serilog;

namespace IceWhisper.Core.Helpers;

public static class AtomicFileWriter
{
    public static void Write(string path, string content)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The content is written to a separate file first, so the target is only replaced by a
        // move once the full text is on disk; if writing throws, the target is left untouched.
        var tempPath = path + ".tmp";
        try
        {
            File.WriteAllText(tempPath, content);
            if (File.Exists(path))
            {
                // The previous version is copied before the move, so Read still has a usable copy
                // if the new file later fails to load; overwrite keeps only one generation.
                File.Copy(path, path + ".bak", overwrite: true);
            }

            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            // Cleanup errors are swallowed so they neither hide an exception from the try block
            // nor fail a write that already succeeded.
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

    /// <summary>
    /// Reads a file written by Write. A missing file gives fallback; one that cannot be read gives
    /// its ".bak" copy, and when that cannot be read either, fallback. Never throws.
    /// </summary>
    public static T Read<T>(string path, Func<string, T> readFromPath, T fallback, string description)
    {
        if (!File.Exists(path))
        {
            return fallback;
        }

        try
        {
            // Any exception from the caller's reader, whether I/O or parsing, sends control to the
            // backup attempt.
            return readFromPath(path);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load {Description:l} from {Path}; attempting backup", description, path);
            var backupPath = path + ".bak";
            if (File.Exists(backupPath))
            {
                try
                {
                    return readFromPath(backupPath);
                }
                catch (Exception backupEx)
                {
                    Log.Warning(backupEx, "Failed to load {Description:l} backup from {Path}", description, backupPath);
                }
            }

            return fallback;
        }
    }
}
