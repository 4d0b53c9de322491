using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MidaNex.Core.Adapters;
using MidaNex.Core.Archive;
using MidaNex.Core.Gltf;
using MidaNex.Core.Models;

namespace MidaNex.Core.Pipeline;

/// <summary>
/// Turns the adapter's document into one .midaNex archive. Synchronous; callers run it on a worker
/// thread or pump messages from the progress callback.
/// </summary>
public sealed class ExportPipeline
{
    private const string PreviewEntry = "preview/index.html";

    /// <summary>-90° about X, column-major: CAD Z-up becomes glTF Y-up.</summary>
    private static readonly double[] ZUpToYUp = { 1, 0, 0, 0, 0, 0, -1, 0, 0, 1, 0, 0, 0, 0, 0, 1 };

    private readonly ICADAdapter _adapter;
    private readonly GltfJsxRunner? _runner;
    private readonly Func<string, byte[]?> _loadAsset;

    /// <param name="runner">gltfjsx, or null for the builtin writer.</param>
    /// <param name="loadAsset">Reads a viewer asset by forward-slash relative path; null when missing.</param>
    public ExportPipeline(ICADAdapter adapter, GltfJsxRunner? runner, Func<string, byte[]?> loadAsset)
    {
        _adapter = adapter;
        _runner = runner;
        _loadAsset = loadAsset;
    }

    /// <summary>
    /// Never throws: any failure comes back as Success = false with ErrorSummary.
    /// </summary>
    public ExportResult Run(ExportOptions options, IProgress<ExportProgress>? progress)
    {
        var result = new ExportResult();
        var work = Path.Combine(Path.GetTempPath(), "midanex_export_" + Guid.NewGuid().ToString("N"));
        try
        {
            if (string.IsNullOrWhiteSpace(options.OutputPath))
                throw new ArgumentException("The output path is empty.");
            Directory.CreateDirectory(work);

            Report(5, "Reading document");
            var document = _adapter.GetActiveDocument();
            var scene = _adapter.ExtractScene(options, progress);

            Report(40, "Coordinate system");
            if (options.CoordinateSystem == CoordinateSystemPreset.ZUpCad)
                scene.Root.Transform = Multiply(ZUpToYUp, scene.Root.Transform);

            var files = new Dictionary<string, byte[]>();
            var glbPath = Path.Combine(work, "model.glb");
            if (options.WriteGlb)
            {
                Report(50, "Writing model.glb");
                if (!_adapter.TryNativeGltfExport(glbPath, options, out var nativeError))
                {
                    if (!string.IsNullOrEmpty(nativeError))
                        result.Warnings.Add("Native glTF export failed, tessellated scene used: " + nativeError);
                    File.WriteAllBytes(glbPath, SimpleGlbWriter.FromScene(scene));
                }
                files["model.glb"] = File.ReadAllBytes(glbPath);
            }

            if (options.WriteJsx)
            {
                Report(65, "Writing Model.jsx");
                var jsxPath = Path.Combine(work, "Model.jsx");
                string? jsxError = null;
                // gltfjsx reads the GLB, so it runs only when one was written.
                if (_runner != null && options.WriteGlb
                    && _runner.TryRun(glbPath, jsxPath, options.GltfJsxInstance, out jsxError))
                {
                    files["Model.jsx"] = File.ReadAllBytes(jsxPath);
                    // With --instance gltfjsx transforms the GLB first, and its component loads that one.
                    var transformed = Path.Combine(work, "model-transformed.glb");
                    if (File.Exists(transformed)) files["model-transformed.glb"] = File.ReadAllBytes(transformed);
                }
                else
                {
                    if (jsxError != null) result.Warnings.Add("gltfjsx failed, builtin Model.jsx written: " + jsxError);
                    files["Model.jsx"] = Encoding.UTF8.GetBytes(BuiltinGltfJsxWriter.FromScene(scene, "./model.glb"));
                }
            }

            if (options.WriteDriveJson)
            {
                Report(80, "Writing drive.json");
                files["drive.json"] = Encoding.UTF8.GetBytes(MidaNexJson.Serialize(scene));
            }

            string? previewEntry = null;
            if (options.EmbedPreview)
            {
                Report(85, "Embedding preview");
                var page = _loadAsset(PreviewEntry);
                if (page == null)
                {
                    result.Warnings.Add("Preview page not found: " + PreviewEntry);
                }
                else
                {
                    files[PreviewEntry] = page;
                    previewEntry = PreviewEntry;
                }
            }

            Report(90, "Writing archive");
            files["manifest.json"] = Encoding.UTF8.GetBytes(MidaNexJson.Serialize(new MidaNexManifest
            {
                Title = string.IsNullOrWhiteSpace(options.Title) ? document.Name : options.Title,
                PartNumber = options.PartNumber,
                TriangleCount = scene.TriangleCount,
                PreviewEntry = previewEntry,
            }));
            MidaNexPackage.Write(options.OutputPath, files);

            result.Success = true;
            result.ArchivePath = Path.GetFullPath(options.OutputPath);
            Report(100, "Done", result.ArchivePath);
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorSummary = "Export failed: " + (ex.InnerException?.Message ?? ex.Message);
        }
        finally
        {
            try { Directory.Delete(work, true); } catch { }
        }
        return result;

        void Report(int percent, string stage, string? detail = null) =>
            progress?.Report(new ExportProgress { Percent = percent, Stage = stage, Detail = detail });
    }

    private static double[] Multiply(double[] a, double[]? b)
    {
        if (b == null || b.Length != 16) return (double[])a.Clone();
        var m = new double[16];
        for (int col = 0; col < 4; col++)
            for (int row = 0; row < 4; row++)
                for (int k = 0; k < 4; k++)
                    m[col * 4 + row] += a[k * 4 + row] * b[col * 4 + k];
        return m;
    }
}
