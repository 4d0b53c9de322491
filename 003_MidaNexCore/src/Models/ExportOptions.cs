namespace MidaNex.Core.Models;

public sealed class ExportOptions
{
    public string OutputPath { get; set; } = "";
    public LodPreset Lod { get; set; }
    public CoordinateSystemPreset CoordinateSystem { get; set; }
    public bool ExportTextures { get; set; }
    public bool IncludeHidden { get; set; }
    public bool WriteJsx { get; set; }
    public bool WriteGlb { get; set; }
    public bool WriteDriveJson { get; set; }
    public bool EmbedPreview { get; set; }
    public bool GltfJsxInstance { get; set; }
    public bool OpenInViewer { get; set; }
    public string? Title { get; set; }
    public string? PartNumber { get; set; }
}

/// <summary>
/// Four tessellation levels. The settings dialog and the CAD adapter name them differently, so each
/// level has a second name with the same value.
/// </summary>
public enum LodPreset
{
    Preview = 0,
    Coarse = Preview,
    Standard = 1,
    Medium = Standard,
    High = 2,
    Maximum = 3,
    UltraHigh = Maximum,
}

public enum CoordinateSystemPreset
{
    ZUpCad,
    YUpGltf,
    PreserveCad,
}
