/*
 * Turns glTF input into one GLB byte array. FromFile checks the leading bytes: GLB bytes pass
 * through as read, a ZIP goes to FromZip, and glTF JSON text goes to FromGltfJson. FromZip reads
 * every archive entry into a lookup and hands it to FromGltfJson as the resolver. FromGltfJson
 * loads each buffer through LoadBufferBytes and joins them at 4-byte boundaries. It then points
 * every bufferView at the merged buffer and writes the GLB header, the JSON chunk and the BIN
 * chunk. DescribeMagic only formats leading bytes for error messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MidaNex.Core.Gltf;

/// <summary>
/// 真正的 .gltf+glTF.zip 处理（JSON + BIN 外链 → GLB）。
/// StepSharp 的 StepConvertGltfResult.Data 常指向 glTF.zip（PK 头）。
/// </summary>
public static class GltfToGlbConverter
{
    public static byte[] FromFile(string path)
    {
        // A null, blank or missing path ends here as FileNotFoundException before anything is
        // read.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException("glTF file not found", path);
        var bytes = File.ReadAllBytes(path);
        // A GLB starts with the ASCII bytes glTF, and such input is returned as read without
        // further header checks.
        if (bytes.Length >= 4 && bytes[0] == (byte)'g' && bytes[1] == (byte)'l' && bytes[2] == (byte)'T' && bytes[3] == (byte)'F')
            return bytes; // 已是 GLB
        // A ZIP starts with PK; its packed glTF is converted using the archive's other entries as
        // external files.
        if (bytes.Length >= 2 && bytes[0] == (byte)'P' && bytes[1] == (byte)'K')
            return FromZip(bytes);
        // If the first byte opens a JSON object or array, or is whitespace, the input is taken as
        // glTF text, and the file's own folder becomes the base for relative buffer paths.
        if (bytes.Length >= 1 && (bytes[0] == (byte)'{' || bytes[0] == (byte)'[' || char.IsWhiteSpace((char)bytes[0])))
        {
            return FromGltfJson(Encoding.UTF8.GetString(bytes), Path.GetDirectoryName(path) ?? ".");
        }
        // Any other input, an empty file included, is reported with up to its first 8 bytes.
        throw new InvalidDataException($"Unrecognized glTF payload (magic={DescribeMagic(bytes)})");
    }

    public static byte[] FromZip(byte[] zipBytes)
    {
        using var ms = new MemoryStream(zipBytes);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
        // The first entry in archive order whose name ends in .gltf or .glb wins, ignoring case,
        // and a .glb entry is copied out unchanged.
        var gltfEntry = zip.Entries.FirstOrDefault(e =>
            e.Name.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase)
            || e.Name.EndsWith(".glb", StringComparison.OrdinalIgnoreCase));
        if (gltfEntry == null) throw new InvalidDataException("ZIP has no .gltf/.glb entry");

        if (gltfEntry.Name.EndsWith(".glb", StringComparison.OrdinalIgnoreCase))
        {
            using var glbEntry = gltfEntry.Open();
            using var glbMs = new MemoryStream();
            glbEntry.CopyTo(glbMs);
            return glbMs.ToArray();
        }

        string gltfJson;
        using (var js = gltfEntry.Open())
        using (var reader = new StreamReader(js, Encoding.UTF8))
            gltfJson = reader.ReadToEnd();

        // Each named entry, the .gltf included, is stored under its bare file name and under its
        // full path with backslashes turned to slashes. Folder entries have an empty Name and are
        // skipped. If two entries share a file name in different folders, the bare-name key keeps
        // the last one read.
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            if (string.IsNullOrEmpty(entry.Name)) continue;
            using var s = entry.Open();
            using var em = new MemoryStream();
            s.CopyTo(em);
            files[entry.Name] = em.ToArray();
            files[entry.FullName.Replace('\\', '/')] = em.ToArray();
        }

        // baseDir is null, so buffers come only from this lookup: first by the uri's file name,
        // then by the uri as written. A miss makes LoadBufferBytes throw FileNotFoundException.
        return FromGltfJson(gltfJson, null, uri =>
        {
            var key = Path.GetFileName(uri.Replace('\\', '/'));
            if (files.TryGetValue(key, out var v)) return v;
            if (files.TryGetValue(uri, out v)) return v;
            return null;
        });
    }

    /// <summary>
    /// Example: buffers of 10 and 6 bytes land at offsets 0 and 12 after two pad bytes, and the
    /// merged buffer is 20 bytes. A view with buffer 1 and byteOffset 4 becomes buffer 0,
    /// byteOffset 16.
    /// </summary>
    public static byte[] FromGltfJson(string json, string? baseDir, Func<string, byte[]?>? resolveExternal = null)
    {
        var root = JsonNode.Parse(json)?.AsObject()
            ?? throw new InvalidDataException("Invalid glTF JSON");
        var buffers = root["buffers"]?.AsArray() ?? throw new InvalidDataException("glTF has no buffers");

        using var bin = new MemoryStream();
        var newBuffers = new JsonArray();
        var bufferOffsets = new List<(int oldCount, int newOffset, int length)>();

        for (int i = 0; i < buffers.Count; i++)
        {
            var buf = buffers[i]!.AsObject();
            var bytes = LoadBufferBytes(buf, baseDir, resolveExternal);
            int offset = (int)bin.Length;
            while ((bin.Length & 3) != 0) bin.WriteByte(0);
            offset = (int)bin.Length;
            bin.Write(bytes, 0, bytes.Length);
            bufferOffsets.Add((i, offset, bytes.Length));
        }
        while ((bin.Length & 3) != 0) bin.WriteByte(0);

        var binBytes = bin.ToArray();
        // The merged buffer has no uri, which in a GLB marks it as the BIN chunk.
        newBuffers.Add(new JsonObject { ["byteLength"] = binBytes.Length });
        root["buffers"] = newBuffers;

        // Only buffers and bufferViews are rewritten; accessors, images and all other properties
        // pass through unchanged. A view lacking buffer or byteOffset is read as 0.
        var views = root["bufferViews"]?.AsArray();
        if (views != null)
        {
            foreach (var v in views)
            {
                if (v is not JsonObject vo) continue;
                int bufIdx = vo["buffer"]?.GetValue<int>() ?? 0;
                int viewOffset = vo["byteOffset"]?.GetValue<int>() ?? 0;
                if (bufIdx < 0 || bufIdx >= bufferOffsets.Count)
                    throw new InvalidDataException("bufferView references missing buffer");
                var (_, newOffset, _) = bufferOffsets[bufIdx];
                vo["buffer"] = 0;
                vo["byteOffset"] = newOffset + viewOffset;
            }
        }

        var jsonStr = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        var jsonBytes = Encoding.UTF8.GetBytes(jsonStr);
        // Chunk lengths must be multiples of 4: JSON of 1001 bytes gets 3 pad bytes, 1000 bytes
        // gets none. BIN was already padded above, so binPad is 0 here. The 12-byte file header
        // and two 8-byte chunk headers make up the rest of totalLength.
        int jsonPad = (4 - (jsonBytes.Length % 4)) % 4;
        int binPad = (4 - (binBytes.Length % 4)) % 4;
        int totalLength = 12 + 8 + jsonBytes.Length + jsonPad + 8 + binBytes.Length + binPad;

        using var outMs = new MemoryStream(totalLength);
        using var w = new BinaryWriter(outMs);
        w.Write(0x46546C67u); // "glTF"
        // GLB container version 2, then the total file length including headers and padding.
        w.Write(2);
        w.Write(totalLength);
        w.Write(jsonBytes.Length + jsonPad);
        w.Write(0x4E4F534A); // "JSON"
        w.Write(jsonBytes);
        // Padding the JSON chunk with spaces keeps it valid JSON, while the BIN chunk below is
        // padded with zeros.
        for (int i = 0; i < jsonPad; i++) w.Write((byte)0x20);
        w.Write(binBytes.Length + binPad);
        w.Write(0x004E4942); // "BIN\0"
        w.Write(binBytes);
        for (int i = 0; i < binPad; i++) w.Write((byte)0);
        return outMs.ToArray();
    }

    /// <summary>
    /// A buffer without uri yields no bytes when its byteLength is missing or not positive, and is
    /// an error otherwise. Data URIs are decoded in place. Other uris go to the resolver first,
    /// then to baseDir.
    /// </summary>
    private static byte[] LoadBufferBytes(JsonObject buf, string? baseDir, Func<string, byte[]?>? resolveExternal)
    {
        var uri = buf["uri"]?.GetValue<string>();
        if (string.IsNullOrEmpty(uri))
        {
            var len = buf["byteLength"]?.GetValue<int>() ?? 0;
            if (len <= 0) return Array.Empty<byte>();
            throw new InvalidDataException("glTF buffer has no uri");
        }

        if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return DecodeDataUri(uri);

        if (resolveExternal != null)
        {
            var ext = resolveExternal(uri);
            if (ext != null) return ext;
        }

        if (string.IsNullOrEmpty(baseDir))
            throw new FileNotFoundException($"External buffer not found: {uri}");

        var fullBase = Path.GetFullPath(baseDir);
        // The uri is tried as a relative path under baseDir, then by its file name alone in
        // baseDir. Either candidate must be an existing file inside baseDir.
        var candidate = Path.GetFullPath(Path.Combine(fullBase, uri.Replace('/', Path.DirectorySeparatorChar)));
        if (!IsInsideDirectory(candidate, fullBase) || !File.Exists(candidate))
            candidate = Path.GetFullPath(Path.Combine(fullBase, Path.GetFileName(uri)));
        if (!IsInsideDirectory(candidate, fullBase) || !File.Exists(candidate))
            throw new FileNotFoundException($"External buffer not found: {uri}", candidate);
        return File.ReadAllBytes(candidate);
    }

    private static bool IsInsideDirectory(string fullPath, string fullBase)
    {
        // The added separator stops a sibling folder such as /data/models2 from matching a base of
        // /data/models; the comparison is ordinal and case-sensitive.
        var root = fullBase;
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
            && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            root += Path.DirectorySeparatorChar;
        return fullPath.StartsWith(root, StringComparison.Ordinal);
    }

    private static byte[] DecodeDataUri(string uri)
    {
        // Everything after the first base64, marker is decoded. Data URIs without that marker are
        // refused, and bad base64 text throws FormatException.
        int comma = uri.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
        if (comma < 0) throw new InvalidDataException("Unsupported data URI buffer");
        return Convert.FromBase64String(uri.Substring(comma + 7));
    }

    public static string DescribeMagic(byte[] bytes)
    {
        // Shows up to 8 leading bytes as hex and as printable ASCII, with other bytes as dots; a
        // two-byte ZIP start gives 50-4B ('PK').
        if (bytes == null || bytes.Length == 0) return "empty";
        int n = Math.Min(8, bytes.Length);
        var hex = BitConverter.ToString(bytes, 0, n);
        var ascii = new string(bytes.Take(n).Select(b => b >= 32 && b < 127 ? (char)b : '.').ToArray());
        return $"{hex} ('{ascii}')";
    }
}
