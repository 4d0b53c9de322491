using System;
using MidaNex.Core.Models;

namespace MidaNex.Core.Adapters;

/// <summary>
/// What the export pipeline asks of a CAD system.
/// </summary>
public interface ICADAdapter
{
    CadDocumentInfo GetActiveDocument();

    /// <summary>
    /// Writes model.glb from the CAD's own glTF export; returns false, with the reason in error when
    /// there is one, so the pipeline falls back to the tessellated scene.
    /// </summary>
    bool TryNativeGltfExport(string glbPath, ExportOptions options, out string? error);

    CadSceneIR ExtractScene(ExportOptions options, IProgress<ExportProgress>? progress);
}
