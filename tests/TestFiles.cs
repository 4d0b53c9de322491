/*
 * Shared helpers for fresh temp folders, finding the solution's out folder, loading viewer assets,
 * running a demo export and reading archive entries back. The export path feeds Options into
 * ExportPipeline and passes LoadAsset as its asset loader. GlbJson reads the JSON chunk length at
 * byte 12 and the JSON text from byte 20, which follows the 12-byte header and the 8-byte chunk
 * header.
 */
using System.IO.Compression;
using System.Text;
using MidaNex.Core.Adapters;
using MidaNex.Core.Models;
using MidaNex.Core.Pipeline;

namespace MidaNex.Tests;

/// <summary>Temp folders, the built install tree and archive reading shared by the tests.</summary>
internal static class TestFiles
{
    public static string NewDir()
    {
        // The GUID in N format gives 32 hex digits without dashes, so each call gets its own
        // folder, and nothing here deletes it afterwards.
        var dir = Path.Combine(Path.GetTempPath(), "midanex_test_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>The out/ install tree that the README's build lays out beside MidaNex.sln.</summary>
    public static string InstallRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "MidaNex.sln"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "out");
    }

    /// <summary>The viewer's preview page, as the viewer's own loader reads it from WebAssets.</summary>
    public static byte[]? LoadAsset(string relative)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "WebAssets", relative);
        // A missing asset is handed back as null instead of raising an exception.
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    /// <summary>
    /// Every output is switched on, and the Title set here is what the viewer test later expects in
    /// the window caption.
    /// </summary>
    public static ExportOptions Options(string outputPath) => new()
    {
        OutputPath = outputPath,
        WriteGlb = true,
        WriteJsx = true,
        WriteDriveJson = true,
        EmbedPreview = true,
        Title = "Demo Assembly",
        PartNumber = "DEMO-001",
    };

    public static ExportResult ExportDemo(string outputPath, GltfJsxRunner? runner = null, ICADAdapter? adapter = null,
        CoordinateSystemPreset coordinates = CoordinateSystemPreset.ZUpCad)
    {
        var options = Options(outputPath);
        options.CoordinateSystem = coordinates;
        // Without an adapter a DemoCadAdapter is used, and a null runner is passed on unchanged.
        return new ExportPipeline(adapter ?? new DemoCadAdapter("DemoAssembly"), runner, LoadAsset).Run(options, null);
    }

    public static string ReadEntry(string archive, string name)
    {
        using var zip = ZipFile.OpenRead(archive);
        // A missing entry makes GetEntry return null, and the dereference then throws.
        using var reader = new StreamReader(zip.GetEntry(name)!.Open(), Encoding.UTF8);
        return reader.ReadToEnd();
    }

    public static byte[] ReadBytes(string archive, string name)
    {
        using var zip = ZipFile.OpenRead(archive);
        using var ms = new MemoryStream();
        zip.GetEntry(name)!.Open().CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>The JSON chunk of a GLB.</summary>
    public static string GlbJson(byte[] glb) => Encoding.UTF8.GetString(glb, 20, BitConverter.ToInt32(glb, 12));
}
