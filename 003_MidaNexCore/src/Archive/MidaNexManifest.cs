namespace MidaNex.Core.Archive;

/// <summary>
/// manifest.json at the root of a .midaNex archive.
/// </summary>
public sealed class MidaNexManifest
{
    public string? Title { get; set; }
    public string? PartNumber { get; set; }
    public int TriangleCount { get; set; }
    /// <summary>Archive-relative page the viewer opens, e.g. "preview/index.html".</summary>
    public string? PreviewEntry { get; set; }
}
