using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace MidaNex.Core.Archive;

/// <summary>
/// A .midaNex archive is a plain zip of manifest.json, model.glb, Model.jsx, drive.json and the
/// preview page.
/// </summary>
public static class MidaNexPackage
{
    /// <summary>
    /// The zip is written beside the target and moved over it only when complete, so a failure never
    /// leaves a half-written archive in place of an older one.
    /// </summary>
    public static void Write(string archivePath, IDictionary<string, byte[]> entries)
    {
        var full = Path.GetFullPath(archivePath);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temp = full + ".tmp";
        try
        {
            using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    using var s = zip.CreateEntry(entry.Key, CompressionLevel.Optimal).Open();
                    s.Write(entry.Value, 0, entry.Value.Length);
                }
            }
            if (File.Exists(full)) File.Delete(full);
            File.Move(temp, full);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// A null target means a new folder under the temp path. A file that is not a zip throws
    /// InvalidDataException.
    /// </summary>
    public static string ExtractToDirectory(string archivePath, string? targetDir)
    {
        var dir = targetDir ?? Path.Combine(Path.GetTempPath(), "midanex_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            ZipFile.ExtractToDirectory(archivePath, dir);
        }
        catch when (targetDir == null)
        {
            // Only the folder made here is removed again.
            try { Directory.Delete(dir, true); } catch { }
            throw;
        }
        return dir;
    }
}
